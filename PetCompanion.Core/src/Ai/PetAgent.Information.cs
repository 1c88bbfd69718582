/*
 * Answers a user's question in read-only mode by building a chat transcript for the language model
 * and running a short tool-calling loop limited to observation tools. Before the model is called,
 * the method runs some lookups itself, such as the current selection, guide and product references
 * and the open tool's settings. It adds each one as a synthetic assistant tool call followed by
 * its result, so the model sees them as evidence it already gathered. The loop then lets the model
 * request up to two more observations per turn until it produces plain text or the pass or size
 * budget runs out. An empty answer falls through to the open tool's choices, the operation status,
 * or a request for more detail, and a real answer is stored in memory and returned with suggestion
 * chips.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Ai;

/// <summary>
/// Revit assistant that answers from observations only; it performs no actions.
/// </summary>
public sealed partial class PetAgent
{
    /// <summary>
    /// The route is recorded in memory first. When the question is about the model, the frame is
    /// dropped, so every later frame check takes the model-question path.
    /// </summary>
    public async Task<ChatReply> AnswerInformationAsync(string question, CancellationToken cancel, Func<bool>? consent = null, string frame = null)
    {
        _memory.LatestRoute = "information";
        // Memory-query tools are offered only while memory is enabled. For a model question, the
        // list is narrowed further to model and memory queries.
        AiTool[] tools = [.. Registry.ModelTools().Where(t => (!t.IsMemoryQuery || _memory.Enabled)
            && (!_modelQuestion || t.IsModelQuery || t.IsMemoryQuery))];
        bool modelQuestion = _modelQuestion;
        if (modelQuestion) frame = null;
        // The names of the three best-matching tools are used only when neither a frame nor a
        // model question has already set the context.
        string[] related = frame == null && !modelQuestion
            ? [.. Matches(question, 3).Select(m => m.Tool.Name)] : [];
        // Only launchable tools are listed, each with its own summary.
        string toolCatalog = Bounded(string.Join("\n", _knowledge.Tools.Tools.Where(t => t.CanLaunch).Select(t => $"- {t.Name}: {t.Summary}")), 3200);
        // One instruction is chosen. A model question directs the model to the model-query tools.
        // With no frame, it gets either the related tool names or, when none matched, the capped
        // catalog. With a frame, it is told to answer from that tool's settings.
        string frameNote = modelQuestion
            ? " This is a question about the open Revit model itself, not about a Pixy tool. Answer it by calling"
                + " project_query (counts, which elements, totals of area/volume/length, breakdowns by type,"
                + " level or a parameter, missing values) or model_health (warnings, unused items, imports, rooms,"
                + " duplicate marks, views, file size) or standards_check (clashes between two categories with"
                + " clash_a and clash_b, default view names, unnamed or empty sheets, missing required values)."
                + " Report the numbers exactly as Revit returned them, with their units; if the category or level"
                + " was not found, say so and offer the ones Revit listed. Do not suggest a Pixy tool unless asked."
            : frame == null
                ? (related.Length == 0
                    ? " If the question is about the open Revit model (how many, which elements, totals, warnings, its"
                        + $" health or quality), call project_query or model_health and report their numbers exactly. If the question is about"
                        + $" Pixy in general, answer from this reviewed list of Pixy tools (group them briefly by"
                        + $" what they make; no tool calls needed):\n{toolCatalog}"
                    : $" Relevant registered tools: {string.Join(", ", related)}. Keep the answer within the user's Revit task. If the target is unclear ask a short question about these tools.")
                : $" The user is working in {_knowledge.Tools.Find(frame)?.Name ?? frame}. A question about that tool is answered"
                    + " from its current settings and notes below; give design advice as values of its own settings, not as a"
                    + " general product or literature search. A question about the Revit model, its elements or what is"
                    + " selected in Revit is answered by reading them (inspect_selection, project_inventory, project_query,"
                    + " model_health, selection_quantities), not from the tool's settings.";
        // The system prompt lists the observation tools and forbids claiming any edit; the chosen
        // frame note is appended to it.
        var messages = new List<AiMessage> { AiMessage.System("READ_ONLY: Answer the current question in its language using observed data or reviewed product references."
            + " Use project_inventory for project contents, project_query for counts/totals/filters of a category,"
            + " model_health for warnings and model quality, standards_check for clashes between categories and"
            + " naming/sheet/required-value standards (no selection needed), selection_quantities for element"
            + " dimensions, tool_settings/tool_inputs for current controls/picked inputs, and search_product/"
            + "tool_details for own-product facts. Only observation adapters are available; no action has been"
            + " performed by this route. Never promise execution or claim an edit. If no source was read, say"
            + " what is unavailable. Name settings by their labels, never their internal keys (Panel Width, not"
            + " panel_width)." + frameNote) };
        // Earlier turns give the model the antecedent of "that quantity" / "what did this plan" instead of
        // answering a fragment as if it stood alone.
        if (Targets(question).Count == 0)
            messages.AddRange(_history.TakeLast(4).Select(m => new AiMessage(m.Role, Bounded(m.Content, 500))));
        // The question goes after any history, so it is the last user turn the model sees.
        messages.Add(AiMessage.User(question));
        // Reading the selection is local, so it is resolved here and appended as evidence.
        if (Registry.IsAvailable("inspect_selection"))
        {
            // The selection is read without its parameters, which keeps this evidence short; it is
            // then capped at 1800 characters.
            var inspect = new JsonObject { ["parameters"] = false };
            CapabilityResult selection = await Registry.RequestAsync("inspect_selection", inspect, cancel).ConfigureAwait(false);
            // The fixed call id "current_selection" pairs the synthetic assistant call with its
            // tool result.
            var selectionCall = new AiToolCall("current_selection", "inspect_selection", inspect.ToJsonString());
            messages.Add(new("assistant", ToolCalls: [selectionCall]));
            messages.Add(AiMessage.ToolResult(selectionCall.Id, Bounded(AiMessage.Readable(selection.ToJson()), 1800)));
        }
        // Pixy's guide and product catalog are grounding for questions ABOUT a tool; they never carry project
        // data, so they are left out while the answer is about the model.
        if (frame != null || _index.Mentioned(question).Count > 0)
            Evidence(messages, "guide_reference", "pixy_guide", JsonSerializer.Serialize(new { query = question }), Guide(question));
        // Product references are skipped for model questions, which keeps product facts out of
        // answers about project data.
        if (!modelQuestion)
            Evidence(messages, "product_reference", "search_product", JsonSerializer.Serialize(new { query = question }), ProductReference(question));
        if (frame != null && Registry.IsAvailable("tool_settings"))
        {
            // The open tool's settings are read directly and compacted to a 4500-character budget,
            // the same budget that applies to results requested later.
            var settings = new JsonObject { ["tool_id"] = frame };
            CapabilityResult current = await Registry.RequestAsync("tool_settings", settings, cancel).ConfigureAwait(false);
            var settingsCall = new AiToolCall("frame_settings", "tool_settings", settings.ToJsonString());
            messages.Add(new("assistant", ToolCalls: [settingsCall]));
            messages.Add(AiMessage.ToolResult(settingsCall.Id, CompactSettingsResult(AiMessage.Readable(current.ToJson()), 4500)));
        }

        // At most three passes within the message budget; tools are offered on the first two.
        string text = "";
        // The size check runs before every pass. For example, if a pass leaves the transcript at
        // 18000 characters and two results add 4000 more, the total reaches 22000 and the loop
        // ends with no text.
        for (int perspective = 0; perspective < 3 && messages.Sum(m => m.Content?.Length ?? 0) <= 19000; perspective++)
        {
            Progress?.Invoke("Preparing reply…");
            // Tools are offered only on passes 0 and 1. Pass 2 gets an empty list, so the model
            // has to answer in text.
            AiTurn turn = await _model.CompleteAsync(messages, perspective < 2 ? tools : [], cancel).ConfigureAwait(false);
            // A malformed turn, or one that claims to have performed an action, is dropped without
            // text, so the fallback below handles it.
            if (turn.InvalidResponse || turn.ClaimsExecution) break;
            if (turn.ToolCalls.Count == 0) { text = CustomerReply.Text(turn.Content); break; }
            // On the last pass, any tool calls are ignored and the content is taken as the answer.
            if (perspective == 2) { text = CustomerReply.Text(turn.Content); break; }
            // Only the calls that will actually run are echoed, so each tool result below has a
            // matching assistant call.
            messages.Add(new("assistant", ToolCalls: [.. turn.ToolCalls.Take(2)]));
            // At most two calls per turn are executed; any further calls in the same turn are
            // left out of the assistant message.
            foreach (AiToolCall call in turn.ToolCalls.Take(2))
            {
                CapabilityResult result;
                try
                {
                    // A call to a tool that was not offered is answered with a failure instead of
                    // being run. Arguments that parse to something other than a JSON object are
                    // replaced by an empty object.
                    result = tools.Any(t => t.Name == call.Name) ? await Registry.RequestAsync(
                            call.Name, JsonNode.Parse(call.ArgumentsJson) as JsonObject ?? new JsonObject(), cancel).ConfigureAwait(false)
                        : CapabilityResult.Fail("Only observations are available.");
                }
                catch (Exception e) when (e is JsonException or ArgumentException)
                { result = CapabilityResult.Fail("Invalid observation request."); }
                string resultJson = AiMessage.Readable(result.ToJson());
                // Settings results are compacted first, so they usually fit under the 4500 limit
                // checked next.
                if (call.Name == "tool_settings") resultJson = CompactSettingsResult(resultJson, 4500);
                // A result over budget is replaced by a capped incomplete notice instead of truncated JSON.
                if (resultJson.Length > 4500) resultJson = JsonSerializer.Serialize(new { status = "incomplete", message = Bounded(result.Message, 1800), next = "Narrow the query; full evidence exceeded this response budget." });
                // Each result is added under the model's own call id.
                messages.Add(AiMessage.ToolResult(call.Id, resultJson));
            }
        }
        // With no answer, fall back to the open tool's choices or the panel's operation status.
        if (text.Trim().Length == 0)
        {
            // The empty answer is recorded in diagnostics before a fallback is chosen.
            ChatDiagnostics.Current?.Record("dead_end_avoided", new { reason = "no_answer", tool = frame });
            // With a frame, the fallback is the tool's choices. Without one, it is the operation
            // status if operations are available, otherwise nothing.
            ChatReply toolReply = frame != null ? await ToolChoicesAsync(question, frame, "no_answer", cancel).ConfigureAwait(false)
                : CurrentOperations != null ? await OperationStatusAsync(question, cancel).ConfigureAwait(false)
                : null;
            // When a fallback reply was produced, it is returned as-is and nothing is stored in
            // memory.
            if (frame != null || CurrentOperations != null) return toolReply;
            text = "I couldn't read enough from Revit or Pixy to answer that. Could you say a bit more about what you need?";
        }
        // Only the text reply is remembered, capped at 2600 characters.
        _memory.Remember(question, Bounded(text, 2600));
        return new ChatReply { Text = text, Suggestions = await AnswerChipsAsync(question, text, cancel).ConfigureAwait(false) };
    }

    /// <summary>Adds a lookup the assistant already made, and its result, as observed data.</summary>
    private static void Evidence(List<AiMessage> messages, string callId, string name, string arguments, string result)
    {
        // The call id ties the assistant's call to its result, which is what lets the model treat
        // a lookup run by this code as its own.
        messages.Add(new("assistant", ToolCalls: [new AiToolCall(callId, name, arguments)]));
        messages.Add(AiMessage.ToolResult(callId, result));
    }
}
