using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Messages;

namespace PetCompanion.Core.Ai;

/// <summary>
/// The agent brain: talks to a provider that supports native tool calling, lets
/// it decide which capabilities to use, executes their results, and asks for
/// clarification when required facts are missing. One instance per conversation.
/// </summary>
public sealed partial class PetAgent {
    private async Task<PetCompanion.Core.Chat.ChatReply> RevitTaskAsync(string question, CancellationToken cancel) {
        _memory.LatestRoute = "information";
        _memory.LastRevitTask = DateTimeOffset.UtcNow;
        var revitTools = new HashSet<string>(StringComparer.Ordinal) {
            "revit_navigate", "revit_edit", "revit_export", "standards_check", "project_query",
            "model_health"
        };
        var tools = Registry.ModelTools().Where(t => revitTools.Contains(t.Name)).ToArray();
        if (!tools.Any(t => t.Name is "revit_navigate" or "revit_edit")) {
            // Without a tool that navigates or edits, an action request can't be
            // done here: answer it as a normal question instead.
            return await AnswerInformationAsync(question, cancel).ConfigureAwait(false);
        }
        var messages = new List<AiMessage> {
            AiMessage.System(
                "REVIT_TASK: Do the user's request in the open Revit model with ONE call, in the user's language. "
                + "revit_navigate opens views and sheets or shows, selects, isolates or section-boxes elements (no approval needed). "
                + "revit_edit plans any change to the model (parameters, renumbering, types, colours, templates, sheets, plans, tags, levels, grids, copies, rooms, floors or ceilings from rooms, interior elevations, families placed along walls, importing a spreadsheet back into parameters, repeating what the user just made on other levels); it does not change anything by itself: Revit shows the exact plan and the user approves it. "
                + "revit_export writes schedules to CSV. Revit finds spreadsheets on this PC by the name the user says ('the door schedule' = file Door Schedule), so never ask the user to send or attach a file. "
                + "Put every detail the message gives into its field: a level it names (level), 'after their rooms' (order by_room), a case, a prefix, a start number. "
                + "standards_check, project_query and model_health only read. Call revit_edit or revit_navigate directly: they find the elements themselves and say so when none match, so never check first with project_query and never ask for names you can describe with a category, level, view type or 'all'. "
                + "Fill fields from the message only; never invent names or numbers the user didn't give, except a sensible default the field describes. 'the selected ...' means selection true. "
                + "If a result says a name was not found, retry once with a listed name only when it is plainly the same thing (spelling, plural, Level 1 vs L1); "
                + "for a type, template or view the user chose that does not exist, never pick another one: tell them the names that exist and ask. "
                + "When a plan is refused, keep the same action and correct its fields, or tell the user why; never switch to a different action. If the request is genuinely unclear, ask one short question instead of calling."),
        };
        // Only the last two history entries are kept, each cut to 400 characters, so context stays
        // small next to the system rules.
        messages.AddRange(_history.TakeLast(2).Select(m =>
            new AiMessage(m.Role, Bounded(m.Content, 400))));
        messages.Add(AiMessage.User(question));
        // Lets the model point at this very situation ('how many walls and
        // floors in what I selected?') instead of asking the user what they mean.
        if (Registry.IsAvailable("inspect_selection")) {
            // Asking without parameters keeps the selection summary short. It is also cut to 1200
            // characters below.
            var look = new JsonObject { ["parameters"] = false };
            var result = await Registry.RequestAsync("inspect_selection", look, cancel).ConfigureAwait(false);
            // The selection is posed as a call the assistant already made, with its result, so the
            // model reads it as its own observation rather than as user text.
            var pseudo = new AiToolCall("current_selection", "inspect_selection", look.ToJsonString());
            messages.Add(new AiMessage("assistant", null, new[] { pseudo }));
            messages.Add(AiMessage.ToolResult(pseudo.Id,
                Bounded(AiMessage.Readable(result.ToJson()), 1200)));
        }
        var answer = "";
        string refused = "";
        // One call is the design. A refused change gets at most one more round, to
        // correct its fields; a blocked request then ends with the validator's own
        // sentence shown.
        for (var round = 0; round < 3; round++) {
            Progress?.Invoke("Working in Revit…");
            var turn = await _model.CompleteAsync(messages, tools, cancel).ConfigureAwait(false);
            // A cut-off reply with no call gets a nudge only while a later round remains. On the
            // last round it falls through and ends with whatever text came back.
            if (turn.ToolCalls.Count == 0 && turn.Truncated && round < 2) {
                // Out of room mid-answer: ask for the action call itself.
                messages.Add(AiMessage.User(
                    "Answer with the single Revit action call now, no explanation."));
                continue;
            }
            if (turn.InvalidResponse) {
                break;
            }
            if (turn.ToolCalls.Count == 0) {
                // A reply that claims the work was done without making a call is discarded. The
                // empty answer then falls through to the refusal sentence or the fallback question
                // below.
                answer = turn.ClaimsExecution ? "" : CustomerReply.Text(turn.Content);
                break;
            }
            // Only the first call runs; any further call in the same turn is dropped.
            messages.Add(new AiMessage("assistant", null, turn.ToolCalls.Take(1).ToArray()));
            // Only this first call gets a result appended. The assistant message above holds just
            // this call, so each tool result pairs with exactly one call id.
            var call = turn.ToolCalls[0];
            CapabilityResult result;
            try {
                if (tools.Any(t => t.Name == call.Name)) {
                    // Arguments that parse to a non-object, such as an array or a literal, become
                    // an empty object, so the validator reports the missing fields. Text that does
                    // not parse throws JsonException, which the catch below turns into a failed
                    // result.
                    var args = System.Text.Json.Nodes.JsonNode.Parse(call.ArgumentsJson) as JsonObject
                               ?? new JsonObject();
                    result = await Registry.RequestAsync(call.Name, args, cancel).ConfigureAwait(false);
                }
                else {
                    // The model called a tool outside this set: tell it what is
                    // actually available.
                    result = CapabilityResult.Fail("Use one of the Revit actions.");
                }
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException) {
                // An argument the model invented outside the allowed set: answer the
                // call with the reason instead of taking down the whole turn.
                result = CapabilityResult.Fail("Those fields don't fit the action: " + ex.Message);
            }
            ChatDiagnostics.Current?.Record("revit_task_step",
                new { round, tool = call.Name, status = result.Status });
            // Only a blocked status is kept. A later round that fails in another way leaves the
            // earlier validator sentence available as the fallback answer.
            if (result.Status == "blocked") {
                refused = result.Message;
            }
            // A plan awaiting approval, or a navigation or export that worked, is
            // shown now.
            var actionStarted = result.Status == "awaiting_approval"
                || (call.Name is "revit_navigate" or "revit_export" && !result.Failed);
            if (actionStarted) {
                _memory.Remember(question, Bounded(result.Message, 1200));
                return CustomerReply.Sanitize(result.ToReply());
            }
            // The loop ends on the third round, or on the second when the plan is blocked again.
            // The last result's own message becomes the answer, so the user sees what went wrong
            // rather than the generic fallback.
            if (round == 2 || (result.Status == "blocked" && round == 1)) {
                answer = result.Message;
                break;
            }
            var resultJson = AiMessage.Readable(result.ToJson());
            // A large result is cut to 4500 characters before it goes back to the model for the
            // next round.
            if (resultJson.Length > 4500) {
                resultJson = Bounded(resultJson, 4500);
            }
            messages.Add(AiMessage.ToolResult(call.Id, resultJson));
        }
        // This is reached only when no action started. An empty answer with a saved refusal shows
        // the validator's sentence.
        if (answer.Trim().Length == 0 && refused.Length > 0) {
            // The validator already explained the refusal, so its sentence is the answer.
            answer = refused;
        }
        if (answer.Trim().Length == 0) {
            answer = "I couldn't turn that into a Revit action. "
                     + "Could you say which elements (a category, a level, or the selection) and what to do with them?";
        }
        _memory.Remember(question, Bounded(answer, 1500));
        return new ChatReply { Text = answer };
    }

    /// <summary>Next questions the user can tap, drawn from at most two of the
    /// available tools and given in the language of the reply.</summary>
    internal async Task<PetCompanion.Core.Chat.ChatSuggestion[]> AnswerChipsAsync(string question, string answer, CancellationToken cancel) {
        System.Collections.Generic.List<ToolEntry> settingsTools = _knowledge.Tools.Tools
            .Where(t => t.CanLaunch && t.Windows.Count > 0).ToList();
        // When any tool name contains a space, only such names are kept and every single-word name
        // is dropped. Otherwise all readable and settings tools stay.
        if (settingsTools.Any(t => t.Name.Contains(' '))) {
            settingsTools.RemoveAll(t => !t.Name.Contains(' '));
        }
        // Fixed priority: pattern_generate, then consistency_check, then pattern_preview, then the
        // rest in their listed order. Take(2) means at most two tools feed the chips.
        ToolEntry[] tools = settingsTools.OrderBy(t => t.Name is "pattern_generate" ? 0 : t.Name is "consistency_check" ? 1 : t.Name is "pattern_preview" ? 2 : 3).Take(2).ToArray();
        if (tools.Length == 0) {
            return Array.Empty<PetCompanion.Core.Chat.ChatSuggestion>();
        }
        // With no known settings arguments, the capabilities are refreshed once before reading
        // them again. If there is no refresh hook, the names may stay null.
        if ((SettingsToolArguments()?.Count ?? 0) <= 0 && RefreshCapabilities != null) {
            await RefreshCapabilities(cancel).ConfigureAwait(false);
        }
        var settingNames = SettingsToolArguments()?.Select(n => n?.ToString()).ToHashSet();
        // A null name set is passed on as is when no settings arguments are known.
        PetCompanion.Core.Chat.ChatSuggestion[] raw = tools.SelectMany(t => SuggestionsForTool(t.Name, answer, settingNames)).ToArray();
        return await ChipsInReplyLanguageAsync(question, raw, cancel).ConfigureAwait(false);
    }

    private ToolTaskState? _toolTask { get { return _memory.ToolTask; } set { _memory.ToolTask = value; } }

    /// <summary>The tool ids the host can fill settings for now, as the settings capability lists them; null when it is not registered.</summary>
    private JsonArray? SettingsToolArguments() =>
        Registry.Find("settings_apply")?.InputSchema["properties"]?["tool_id"]?["enum"] as JsonArray;

    /// <summary>Follow-ups for a tool the answer talks about: suggesting its settings when the host can fill them, and opening it.</summary>
    private ChatSuggestion[] SuggestionsForTool(string toolName, string answer, HashSet<string?>? settingTools)
    {
        var tool = _knowledge.Tools.Tools.FirstOrDefault(t => t.Name == toolName);
        if (tool is null || !answer.Contains(tool.Name, StringComparison.OrdinalIgnoreCase)) return [];
        var chips = new List<ChatSuggestion>();
        if (settingTools?.Contains(tool.Id) == true) chips.Add(new("Suggest settings", "suggest settings for " + tool.Name));
        chips.Add(new("Open " + tool.Name, "open " + tool.Name));
        return chips.ToArray();
    }

    /// <summary>The tool task in progress, or null once 30 minutes have passed
    /// since it started.</summary>
    private ToolTaskState? RecentToolTask {
        get {
            var task = _toolTask;
            // The task expires 30 minutes after At. For example, a task started at 10:00 is null
            // from 10:30 on, but it stays stored in memory.
            return task is not null && DateTimeOffset.UtcNow - task.At < TimeSpan.FromMinutes(30) ? task : null;
        }
    }

    /// <summary>
    /// Null or empty gives "", and longer text is cut, not ellipsized. For example,
    /// Bounded("abcdef", 3) gives "abc".
    /// </summary>
    private static string Bounded(string? text, int length) =>
        string.IsNullOrEmpty(text) ? "" : text.Length <= length ? text : text[..length];

    /// <summary>
    /// The words argument is placed inside the pattern unescaped, so callers pass regex
    /// alternations.
    /// </summary>
    private static System.Text.RegularExpressions.Regex ArabicWords(string words) =>
        // A word counts at the start, after a space, or after the Arabic
        // conjunction wa/fa.
        new("(^|[\\s\\u0648\\u0641])(" + words + ")");

    /// <summary>Settles the goal for a task from the message's words and the
    /// model's read of its act.</summary>
    internal static string GroundTaskGoal(string goal, string question, string tool, TurnAct? act = null) {
        // A bare number with a change act turns a suggestion into an apply. The exception is when
        // the word rules settle on a different goal; no word signal counts as agreeing.
        if (goal == "suggest" && act?.Act == "change" && StandaloneNumber.IsMatch(question)
            && (WordGroundedGoal("apply", question) ?? "apply") == "apply") {
            goal = "apply";
        }
        var wordGoal = WordGroundedGoal(goal, question);
        var actGoal = act is null ? null : ActGroundedGoal(goal, act, question);
        // A change act forces apply for any action-like goal unless the words say the request is
        // about something else. This check comes before the lower-impact rule below.
        if (act?.Act == "change" && wordGoal != "other" && goal is "apply" or "suggest" or "generate" or "design_generate") {
            return "apply";
        }
        if (wordGoal is null && actGoal is null) {
            return goal;
        }
        // When both signals speak, the lower-impact goal wins: acting on a
        // loose signal can't be taken back.
        if (wordGoal is null) {
            return actGoal!;
        }
        if (actGoal is null) {
            return wordGoal;
        }
        // On equal impact the word goal wins. Unknown goals have impact 0, so they beat any known
        // goal.
        return Impact(wordGoal) > Impact(actGoal) ? actGoal : wordGoal!;
    }

    /// <summary>
    /// Ranks how hard a goal is to undo. Anything unlisted, such as other or task_status, ranks 0.
    /// </summary>
    private static int Impact(string goal) => goal switch { "suggest" => 1, "open" or "close" => 2, "apply" => 3, "generate" or "design_generate" => 4, _ => 0 };

    /// <summary>The goal that the model's read of the message's act allows.</summary>
    internal static string ActGroundedGoal(string goal, TurnAct act, string question) {
        var a = act.Act;
        // A read of current values with no change, generate or suggest act allows at most opening
        // the tool. Anything else becomes other.
        if (act.CurrentValues
            && a != "change" && a != "generate" && a != "suggest") {
            return a == "open" && goal != "other" ? "open" : "other";
        }
        return goal switch {
            "task_status" => a == "question" ? goal : "other",
            "open" => a == "change" ? "apply"
                : a == "suggest" ? "suggest"
                : a is "open" or "generate" ? goal : "other",
            "close" => a == "close" ? goal : "other",
            "apply" => a is "change" or "generate" ? goal
                : a == "suggest" ? "suggest" : "other",
            // Suggest also holds when an open request asks to be told something too.
            "suggest" => a is "suggest" or "change" || (a == "open" && act.AlsoInfo) ? goal : "other",
            "generate" or "design_generate" => a == "generate" ? goal : a == "change" ? "apply"
                : a == "suggest" ? "suggest" : "other",
            _ => goal,
        };
    }

    internal static string? WordGroundedGoal(string goal, string question) {
        // Arabic rules apply once more than 20% of the message is Arabic, by ArabicShare.
        var arabic = ArabicShare(question) > 0.2;

        // Only plain English or Arabic messages are read by word rules; romanized
        // Arabic and other languages give no word signal.
        if (!arabic && (PetLanguage.RomanizedHint(question).Length > 0
            || (question.Count(char.IsLetter) is var letters && letters > 0
                && question.Count(c => c is >= 'A' and <= 'z' && char.IsLetter(c)) < letters * 0.8)
            || !EnglishMarkers.IsMatch(question))) {
            return null;
        }
        // A generation request may contain a negation elsewhere in the same
        // sentence, so only negated action phrases are dropped.
        var generate = arabic
            ? ArabicGenerateAsk.IsMatch(question)
            : TaskGenerateAsk.IsMatch(System.Text.RegularExpressions.Regex.Replace(
                question,
                @"\b(don'?t|do not|not|never|without|no need to|no)\s+(\w+\s+){0,2}?(generate|regenerate|run|create|build|place)\w*",
                " ",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        // A message that opens like a question, or asks whether something was already created, is
        // never read as a generation request.
        if (!arabic && System.Text.RegularExpressions.Regex.IsMatch(question,
            @"^\s*(what|which|how|did|does|do|why|where|when|was|were|is|are|has|have)\b|\b(did|has|have) (it|that|this|you) (create|make|generate|build|place)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
            generate = false;
        }
        var apply = arabic
            ? ArabicApplyAsk.IsMatch(question)
            : AsksToApply(question) || SwitchAsk.IsMatch(question)
              || System.Text.RegularExpressions.Regex.IsMatch(question, @"\bapply (?:\w+ ){0,3}settings\b",
                  System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // "change", "set" or "select" followed later by a settings noun counts as apply, even
        // without an apply phrase.
        if (!arabic && System.Text.RegularExpressions.Regex.IsMatch(question, @"\b(?:change|set|select)\b.+\b(?:preset|pattern|width|depth|margin|spacing|option)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
            apply = true;
        }
        var values = arabic ? ArabicValuesAsk.IsMatch(question) : ValuesAsk.IsMatch(question);
        var open = arabic ? ArabicOpenAsk.IsMatch(question) : AsksToOpen(question);
        var close = arabic ? ArabicCloseAsk.IsMatch(question) : CloseAsk.IsMatch(question);
        var current = arabic ? ArabicCurrentAsk.IsMatch(question) : AsksCurrentValues(question);
        var status = arabic ? ArabicStatusAsk.IsMatch(question) : StatusAsk.IsMatch(question);

        // Asking for current values without asking to apply reads as a question. Only an open goal
        // that is also worded as open survives.
        if (current && !apply) {
            return goal == "open" && open ? "open" : "other";
        }
        return goal switch {
            "task_status" => status || question.Trim().Length <= 25 ? goal : "other",
            "open" => open ? goal : "other",
            "close" => close ? goal : "other",
            "apply" => apply ? goal : values ? "suggest" : "other",
            "suggest" => values || apply ? goal : "other",
            "generate" or "design_generate" => generate ? goal : apply ? "apply" : values ? "suggest" : "other",
            _ => goal,
        };
    }

    /// <summary>True when the question asks for more than opening a tool, by its
    /// words or by the model's read that it also asks to be told something.</summary>
    internal bool WantsMoreThanOpening(string question) =>
        AsksMoreThanOpening(question) || _turnAct?.AlsoInfo == true;

    /// <summary>
    /// A model read of current values counts unless the act is suggest, since recommending values
    /// is not reading them back.
    /// </summary>
    internal bool WantsCurrentValues(string question) =>
        AsksCurrentValuesAny(question)
        || _turnAct is { CurrentValues: true, Act: not "suggest" };

    /// <summary>One structured read of the whole message: what it asks the
    /// assistant to do, and which facts it mentions. Null when the model answers
    /// unusably: callers then fall back to their own word rules.</summary>
    private async Task<TurnAct?> ClassifyTurnActAsync(IJsonChatModel json, string question, CancellationToken cancel) {
        var schema = new JsonObject {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray(
                "act", "asks_current_values", "also_asks_information",
                "asks_for_randomness_or_fade", "asks_about_selection"),
            ["properties"] = new JsonObject {
                ["act"] = new JsonObject {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(
                        "question", "suggest", "open", "close", "change", "generate"),
                },
                ["asks_current_values"] = new JsonObject { ["type"] = "boolean" },
                ["also_asks_information"] = new JsonObject { ["type"] = "boolean" },
                ["asks_for_randomness_or_fade"] = new JsonObject { ["type"] = "boolean" },
                ["asks_about_selection"] = new JsonObject { ["type"] = "boolean" },
            },
        };
        AiMessage[] messages = {
            AiMessage.System(
                "Classify ONE message sent to an assistant inside Revit. It may be in any language, dialect or romanized writing (for example Arabizi). Judge only what this message itself asks the assistant to DO right now; you see no conversation, so do not assume earlier requests. Output only the JSON. act: question = asks for information, an explanation, a comparison, advice on which tool to use, what happened, or what something is set to; suggest = asks which values or settings to use, without asking to put them in; open = asks to open or show a tool window; close = asks to close one; change = explicitly asks to set, fill in, change, switch, enable or disable settings or fields; generate = explicitly asks to create, generate, build, run or apply a pattern or design onto the model now. A negated request ('don't generate') is not a request for that action. Asking about a past result is a question. When a message asks for several things, act is the strongest change it explicitly requests. asks_current_values: true only when it asks what a tool is currently set to or to read its values back; asking which values to use or recommend is not asking for current values. also_asks_information: true when, besides an action, it also asks to be told, shown or explained something. asks_for_randomness_or_fade: true only when it explicitly asks for random variation, irregularity, fading or a gradient. asks_about_selection: true when it asks about, or depends on, the elements currently selected in Revit."),
            AiMessage.User(Bounded(question, 1000)),
        };
        try {
            var result = await json.CompleteJsonAsync(messages, schema, 90,
                cancel).ConfigureAwait(false);
            // Missing content parses "", which throws JsonException. That lands in the catch below
            // and returns null.
            var body = System.Text.Json.Nodes.JsonNode.Parse(result.Content ?? "")
                       as System.Text.Json.Nodes.JsonObject;
            // Validation runs before the indexers below, so the null-forgiving reads rely on the
            // schema requiring every field.
            CapabilityRegistry.Validate(schema, body ?? new System.Text.Json.Nodes.JsonObject(), "arguments");
            var turn = new TurnAct(
                body["act"]!.ToString(),
                body["asks_current_values"]!.GetValue<bool>(),
                body["also_asks_information"]!.GetValue<bool>(),
                body["asks_for_randomness_or_fade"]!.GetValue<bool>(),
                body["asks_about_selection"]!.GetValue<bool>());
            ChatDiagnostics.Current?.Record("turn_act", new {
                turn.Act, turn.CurrentValues, turn.AlsoInfo, turn.Effects, turn.Selection,
            });
            return turn;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested) {
            ChatDiagnostics.Current?.RecordFailure("turn_act_response", ex);
            return null;
        }
    }

    /// <summary>True when the question asks for more than opening a tool, such
    /// as what it is currently set to.</summary>
    internal static bool AsksMoreThanOpening(string question) =>
        AsksCurrentValues(question) || MoreThanOpen.IsMatch(question ?? "")
        || (ArabicShare(question) > 0.2 && (ArabicCurrentAsk.IsMatch(question) || ArabicMoreAsk.IsMatch(question)));

    /// <summary>Reads a number from a JSON node, whether it holds a number or a
    /// numeric string.</summary>
    private static bool TryNumber(JsonNode? node, out double value) =>
        double.TryParse(node?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
}
