/*
 * Runs the model rounds of one chat turn and then finishes, on the host side, whatever the model's
 * request still needs. RunRoundsAsync sends each model tool call through GuardCapabilityCallAsync
 * and then DispatchForTurnAsync. DispatchForTurnAsync checks requested setting values, asks the
 * Registry to run the call, and hands every receipt to RecordOperation. RecordOperation updates
 * the shared RunState: observations, read facts, launch receipts, the recommended and applied tool
 * sets, and the handoff and refresh flags. After the loop, when RequestSatisfied is false,
 * EnsureRequestedToolOpenAsync and then ContinueRequestAsync complete the request. Call results
 * are cached in the turn's completed dictionary, keyed by name plus arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Ai;

public sealed partial class PetAgent
{
    /// <summary>
    /// Builds a note on allowed ranges for settings that the question names but whose bounds the
    /// reply does not state. Example: a setting {label "Spacing", min 100, max 600, unit "mm"} that
    /// the question names, with the reply "use 150", gives "Allowed range (from the tool's
    /// settings): Spacing: 100–600 mm.". If the reply says "100 to 600" instead, the setting is
    /// skipped.
    /// </summary>
    internal static string RangeFacts(string question, string reply, string? settingsJson)
    {
        // A null question is matched as an empty string; with no settings JSON there is nothing to
        // check against.
        if (!RangeAsk.IsMatch(question ?? "") || string.IsNullOrEmpty(settingsJson)) return "";
        // Malformed JSON is caught below and yields an empty string, so a bad settings payload
        // never breaks the reply.
        try
        {
            if (JsonNode.Parse(settingsJson) is not JsonObject root) return "";
            // Accepts both a whole receipt, where settings sit under "evidence", and bare evidence
            // with settings at the root.
            var settings = (root["evidence"] as JsonObject ?? root)["settings"] as JsonArray;
            if (settings is null) return "";
            // The question, label and key all pass through ProductWords, so matching compares the
            // same word form on both sides.
            var q = ProductWords(question);
            // Collects every number in the reply; a comma decimal such as "2,5" is read as 2.5.
            var values = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Regex.Matches(reply ?? "", @"\d+(?:[.,]\d+)?"),
                m => double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    ? value : double.NaN));
            var facts = new List<string>();
            foreach (var setting in settings.OfType<JsonObject>())
            {
                // Both bounds must read as numbers; a setting without them cannot produce a range.
                if (setting["min"] is not JsonValue minJson || setting["max"] is not JsonValue maxJson
                    || !minJson.TryGetValue<double>(out var min) || !maxJson.TryGetValue<double>(out var max)) continue;
                var label = ProductWords(setting["label"]?.ToString()).Trim();
                var key = ProductWords(setting["key"]?.ToString()).Trim();
                // The label or key must appear in the question as a whole word padded by spaces
                // and be longer than two characters, so very short keys never match by accident.
                if (!(label.Length > 2 && q.Contains(" " + label + " ")
                    || key.Length > 2 && q.Contains(" " + key + " "))) continue;
                // Skips the setting when the reply already contains both min and max, compared
                // with a 1e-9 tolerance.
                if (values.Any(n => Math.Abs(n - min) < 1e-9) && values.Any(n => Math.Abs(n - max) < 1e-9)) continue;
                var unit = setting["unit"]?.ToString();
                // Shows the raw label, or the key when there is no label, rather than the
                // normalized form; a unit is added only when it is non-empty.
                facts.Add((setting["label"]?.ToString() ?? setting["key"]?.ToString())
                    + ": " + min.ToString(CultureInfo.InvariantCulture) + "–"
                    + max.ToString(CultureInfo.InvariantCulture) + (unit is { Length: > 0 } ? " " + unit : ""));
                // At most three ranges are reported.
                if (facts.Count >= 3) break;
            }
            return facts.Count == 0 ? ""
                : "Allowed range (from the tool's settings): " + string.Join("; ", facts) + ".";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>
    /// The operator &amp;&amp; binds tighter than ||, so the Arabic pattern is tried only when
    /// ArabicShare of the question exceeds 0.2.
    /// </summary>
    internal static bool AsksCurrentValuesAny(string question)
        => AsksCurrentValues(question) || ArabicShare(question) > .2 && ArabicCurrentAsk.IsMatch(question ?? "");

    /// <summary>
    /// Only a non-empty answer shorter than 600 characters can count as asking permission; longer
    /// texts are treated as real answers.
    /// </summary>
    internal static bool AsksPermission(string answer) =>
        answer is { Length: > 0 and < 600 } && PermissionAsk.IsMatch(answer.Trim());

    /// <summary>
    /// Round 0 shows "Understanding request…" and every later round shows "Preparing reply…".
    /// </summary>
    private string ReplyActivity(RunState run, int round)
    {
        if (round <= 0) return "Understanding request…";
        return "Preparing reply…";
    }

    /// <summary>
    /// Gives a reply built from reads alone, and only when the turn produced no effect report, no
    /// window action and no pending approval.
    /// </summary>
    private static string? ReadFallback(RunState run)
    {
        if (run.Actions.HasReports || run.WindowActionAttempted || run.ApprovalSummary is not null) return null;
        // All read facts are joined with blank lines; the last stored message for each read id
        // wins.
        if (run.ReadFacts.Count > 0) return string.Join("\n\n", run.ReadFacts.Values);
        // Falls back to the lifecycle fact recorded for the requested tool; with neither, null
        // leaves the caller to use OperationResult.
        return run.Request?.ToolId is { Length: > 0 } tool && run.LifecycleFacts.TryGetValue(tool, out var lifecycle)
            ? "Latest recorded tool result: " + lifecycle : null;
    }

    /// <summary>
    /// Decides per request kind whether the turn already did what was asked; kinds not listed, such
    /// as generate or configure_and_generate, are never satisfied here and are left to
    /// ContinueRequestAsync.
    /// </summary>
    private static bool RequestSatisfied(RunState run)
    {
        if (run.Request is not { } request) return false;
        // Answer-like kinds are done at once. An action counts as done when its goal was attempted
        // as an effect or made as a read. Window kinds count once attempted. Settings kinds count
        // only after a verified receipt for that exact tool.
        var done = request.Kind is "answer" or "design_advice" or "unsupported"
            || request.Kind == "action" && (run.Actions.Attempted(CapabilityRequestPolicy.Goal(request))
                || run.Observations.Contains(CapabilityRequestPolicy.Goal(request)))
            || request.Kind is "open_tool" or "close_tool" && run.WindowActionAttempted
            || request.Kind == "recommend_settings" && run.Recommended.Contains(request.ToolId)
            || request.Kind == "apply_recommended" && run.Applied.Contains(request.ToolId);
        return done;
    }

    /// <summary>
    /// Folds one capability receipt into the RunState; reads and effects take different paths
    /// below.
    /// </summary>
    private void RecordOperation(RunState run, string id, JsonObject args, CapabilityResult result)
    {
        // Marks tools as recommended or applied and fills in the request's tool, unwrapping
        // workflows into their steps first.
        void TrackSettings(string name, JsonObject input, CapabilityResult receipt)
        {
            // A single-step workflow reuses the whole receipt. With several steps, step i is
            // paired with evidence report i, and steps beyond the shorter list are ignored; for
            // example, 3 steps with 2 reports track only the first two.
            if (name == "workflow" && input["steps"] is JsonArray steps)
            {
                if (steps.Count == 1)
                    TrackSettings(steps[0]!["capability"]!.ToString(), (JsonObject)steps[0]!["arguments"]!, receipt);
                else if (receipt.Evidence is JsonArray reports)
                    for (var i = 0; i < Math.Min(steps.Count, reports.Count); i++)
                        if (reports[i] is JsonObject report)
                            TrackSettings(steps[i]!["capability"]!.ToString(), (JsonObject)steps[i]!["arguments"]!,
                                new(report["status"]!.ToString(), report["message"]!.ToString(), report["verified"]?.GetValue<bool>() == true));
                return;
            }
            // The tool comes from a tool_id argument, else a target argument, else it is empty.
            var target = input["tool_id"]?.ToString() ?? input["target"]?.ToString() ?? "";
            if (name is "ui_open_tool" or "ui_close_tool") run.WindowActionAttempted = true;
            if (target.Length > 0)
            {
                // Fills an empty request ToolId from a tool-targeting call, except when the
                // request's goal is a workflow.
                if (Registry.Find(name)?.ToolArgument is not null && run.Request is { } request && request.ToolId is { Length: 0 }
                    && CapabilityRequestPolicy.Goal(request) != "workflow")
                    run.Request = request with { ToolId = target };
            }
            // Only verified receipts count, so a failed suggestion never enables a later apply.
            if (receipt.Verified && name == "settings_suggest") run.Recommended.Add(target);
            // A verified apply also counts as a recommendation, so both recommend and apply
            // requests are satisfied by it.
            if (receipt.Verified && name == "settings_apply") { run.Recommended.Add(target); run.Applied.Add(target); }
        }

        // Progress text for the call, without the trailing ellipsis.
        run.LastActivity = Registry.Activity(id, args).TrimEnd('…');
        Trace?.Invoke("capability_result:" + id + ":" + result.Status);
        // Once the host starts an interactive flow, RunRoundsAsync stops its loop and does no
        // post-loop continuation.
        if (result.Status == "interactive_started") run.InteractiveHandoff = true;
        // An effect may change which capabilities exist; RunRoundsAsync refreshes them after the
        // round.
        if (!run.InteractiveHandoff && Registry.HasEffect(id, args)) run.RefreshNeeded = true;
        if (id == "ui_open_tool"
            && args["target"]?.ToString() is { } launched)
        {
            // Launch receipts are kept per target so that DispatchForTurnAsync can answer a
            // repeated open without launching again.
            run.LaunchReceipts[launched] = result;
            // An interactive launch, or an open that could not be verified, hands the turn over to
            // the host window.
            if (Resolve(launched)?.InteractiveLaunch == true || !result.Verified)
                run.InteractiveHandoff = true;
        }
        // Read-only calls are logged as observations, which RequestSatisfied uses for action
        // goals.
        if (!Registry.HasEffect(id, args))
        {
            run.Observations.Add(id);
            // The message of each of these reads is stored for ReadFallback, and a later read with
            // the same id replaces it.
            if (id is "selection_quantities" or "project_inventory" or "project_query" or "model_health" or "inspect_selection" or "tool_lifecycle")
                run.ReadFacts[id] = result.Message;
            return;
        }
        // A failed capability on a plain conversational turn records no operation receipt:
        // to the person this was plain conversation.
        if (CapabilityRequestPolicy.IsConversation(run.Request) && result.Failed)
            return;
        // Effects are recorded in the action log, and OperationResult mirrors the log's combined
        // result; memory and settings tracking follow.
        run.Actions.Record(Registry, id, args, result);
        run.OperationResult = run.Actions.Result;
        _memory.RecordCapability(id, args, result);
        TrackSettings(id, args, result);
    }
    /// <summary>
    /// Every dispatch of the turn ends in RecordOperation, so the RunState always reflects what was
    /// run.
    /// </summary>
    private async Task<CapabilityResult> DispatchForTurnAsync(RunState run, string id, JsonObject args, CancellationToken cancel)
    {
        // A second open of a target already launched this turn returns the stored receipt; it is
        // recorded again only when the action log has no open attempt yet.
        if (id == "ui_open_tool" && args["target"]?.ToString() is { } launched
            && run.LaunchReceipts.TryGetValue(launched, out var launchReceipt))
        {
            if (!run.Actions.Attempted(id)) RecordOperation(run, id, args, launchReceipt);
            return launchReceipt;
        }
        // A settings refusal from validation replaces the real call, so invalid values never reach
        // the host.
        var receipt = await ValidateRequestedSettingsAsync(run, id, args, cancel).ConfigureAwait(false)
            ?? await Registry.RequestAsync(id, args, cancel).ConfigureAwait(false);
        RecordOperation(run, id, args, receipt);
        return receipt;
    }

    /// <summary>
    /// Opens the requested tool once per run, tracked by PreparedWindows, before the host continues
    /// the request. It returns a receipt to use as the reply, or null to go on.
    /// </summary>
    private async Task<CapabilityResult?> EnsureRequestedToolOpenAsync(RunState run, List<AiMessage> messages, CancellationToken cancel)
    {
        if (run.Request is not { } request || request.ToolId is not { Length: > 0 }
            || Resolve(request.ToolId) is not { CanLaunch: true } tool || !run.PreparedWindows.Add(tool.Id)) return null;
        // Interactive tools are launched directly, and their receipt becomes the reply because the
        // person continues in the tool.
        if (tool.InteractiveLaunch)
        {
            var directLaunch = await DispatchForTurnAsync(run, "ui_open_tool",
                new JsonObject { ["target"] = tool.Id }, cancel).ConfigureAwait(false);
            if (directLaunch.Verified) _lastTool = tool.Id;
            return directLaunch;
        }
        if (!Registry.IsAvailable("open_tool_state")) return null;
        var before = await Registry.RequestAsync("open_tool_state", new JsonObject(), cancel).ConfigureAwait(false);
        // A tool already open needs no preparation.
        if (before.Evidence?["tools"] is JsonArray open
            && open.Any(t => t?["tool_id"]?.ToString() == tool.Id)) return null;
        var openReceipt = await DispatchForTurnAsync(run, "ui_open_tool", new()
        {
            ["target"] = tool.Id
        }, cancel).ConfigureAwait(false);
        // On failure, prefer the turn's combined operation result so that earlier effects are
        // still reported.
        if (openReceipt.Failed || !openReceipt.Verified) return run.OperationResult ?? openReceipt;
        run.HostOpened = tool.Name; _lastTool = tool.Id;
        // Opening adds capabilities, so they are refreshed before the tool state is read again.
        if (RefreshCapabilities is not null) await RefreshCapabilities(cancel).ConfigureAwait(false);
        var after = await Registry.RequestAsync("open_tool_state", new JsonObject(), cancel).ConfigureAwait(false);
        messages.Add(AiMessage.Context("The requested tool was opened and verified as a prerequisite. Continue the same task; do not ask permission to open it again. A Revit selection is not necessarily the tool's required picks. Fresh tool state: " + after.ToJson()));
        // Adds selection and settings context for the model; returning null lets RunRoundsAsync go
        // on to ContinueRequestAsync.
        await ReadGenerationContextAsync(tool.Id, messages, run, new(), cancel).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Adds to the conversation what generation needs: the current selection without parameters,
    /// the tool's settings, and an instruction to keep going past the open step.
    /// </summary>
    private async Task ReadGenerationContextAsync(string tool, List<AiMessage> messages, RunState run,
        Dictionary<string, string> completed, CancellationToken cancel)
    {
        if (Registry.IsAvailable("inspect_selection"))
        {
            var selection = await Registry.RequestAsync("inspect_selection", new() { ["parameters"] = false }, cancel).ConfigureAwait(false);
            messages.Add(AiMessage.Context("Selected model elements (not picked faces): " + selection.ToJson()));
        }
        await PrefetchToolSettingsAsync(tool, messages, run, completed, cancel).ConfigureAwait(false);
        messages.Add(AiMessage.Context("Opening is only a prerequisite. Continue the same generation request with supported settings, then prepare its exact approval plan or report the host's specific missing picks. Do not stop at 'the tool is open'."));
    }

    /// <summary>
    /// Reshapes the model's request so it fits what the calls and the run's goal require; null
    /// input keeps the previous request in RunRoundsAsync.
    /// </summary>
    private AiToolRequest? NormalizeRequest(RunState run, AiToolRequest? request,
        IReadOnlyList<AiToolCall> calls)
    {
        if (request is null) return null;
        var original = request;
        // A generic action is given a specific kind from its capability; unknown capabilities stay
        // "action".
        if (request.Kind == "action") request = request with { Kind = request.Capability switch
        {
            "ui_open_tool" => "open_tool", "ui_close_tool" => "close_tool",
            "settings_suggest" => "recommend_settings", "settings_apply" => "apply_recommended",
            "model_run_tool" => "generate", _ => request.Kind } };
        // Prefer an explicit target argument on the selected tool calls to the model's guessed request.ToolId.
        if (request.ToolId.Length == 0 || (Resolve(request.ToolId) is null
            && Registry.Find(request.ToolId) is not null))
        {
            // Collects distinct tools named by schema-valid calls; a call that does not parse or
            // validate is skipped by the catch.
            var explicitTarget = new HashSet<string>();
            foreach (var call in calls)
            {
                try
                {
                    if (Registry.Find(call.Name)?.ToolArgument is not { } argument) continue;
                    if (JsonNode.Parse(call.ArgumentsJson) is not JsonObject argumentsJson) continue;
                    CapabilityRegistry.Validate(Registry.Find(call.Name)!.InputSchema, argumentsJson);
                    if (Resolve(argumentsJson[argument]?.ToString() ?? "") is { } chosen)
                        explicitTarget.Add(chosen.Id);
                }
                catch (Exception exception) when (exception is ArgumentException or JsonException or InvalidOperationException)
                {
                }
            }
            // The tool is replaced only when exactly one tool was named; two different targets
            // leave the request as it was.
            if (explicitTarget.Count == 1) request = request with { ToolId = explicitTarget.Single() };
        }
        // When the run must generate, opening or handling settings is upgraded to
        // configure_and_generate, so the turn does not stop early.
        if (run.RequiredGoal == "generation" && request.Kind is "open_tool" or "recommend_settings" or "apply_recommended")
            request = request with { Kind = "configure_and_generate", Capability = "model_run_tool" };
        // When the run must apply, a mere recommendation is upgraded to an apply.
        if (run.RequiredGoal == "apply_recommended" && request.Kind == "recommend_settings")
            request = request with { Kind = "apply_recommended", Capability = "settings_apply" };
        // Diagnostic: record every normalization applied after the adapter — the request the
        // adapter returned, the request finally run, and the run's own goal.
        if (request != original) ChatDiagnostics.Current?.Record("request_normalized", new
        {
            adapter = original,
            normalized = request,
            goal = run.RequiredGoal
        }, null);
        // AiToolRequest supports with-expressions, so the comparison above is by value and an
        // unchanged request is not logged.
        return request;
    }
    /// <summary>
    /// Carries the request out on the host side when the model stopped short. It returns the
    /// receipt whose message becomes the reply, or null to keep the model's own answer.
    /// </summary>
    private async Task<CapabilityResult?> ContinueRequestAsync(RunState run, CancellationToken cancel)
    {
        if (run.Request is not { } request || run.ApprovalSummary is not null) return null;
        if (request.Kind is "answer" or "design_advice") return null;
        if (request.Kind == "unsupported") return null;
        // Actions are not run here; a goal that was attempted reports the turn's result.
        if (request.Kind == "action")
            return run.Actions.Attempted(CapabilityRequestPolicy.Goal(request)) ? run.OperationResult : null;
        if (request.Kind is "open_tool" or "close_tool")
        {
            if (run.WindowActionAttempted) return run.OperationResult;
            // When no tool was named, an open uses the remembered launchable tool, and otherwise
            // the only open window is used.
            var windowTool = request.ToolId;
            // Fall back to the remembered tool when it can still be launched.
            if (windowTool.Length == 0 && request.Kind == "open_tool"
                && _lastTool is { Length: > 0 } remembered
                && (_knowledge.Tools.Find(remembered)?.CanLaunch ?? false))
                windowTool = remembered;
            if (windowTool.Length == 0 && Registry.IsAvailable("open_tool_state"))
            {
                var openTools = await Registry.RequestAsync("open_tool_state", new JsonObject(), cancel).ConfigureAwait(false);
                var openWindows = openTools.Evidence?["tools"] as JsonArray;
                if (openWindows is { Count: 1 }) windowTool = openWindows[0]?["tool_id"]?.ToString() ?? "";
            }
            // Marked as attempted before dispatch, so the window step is tried only once per run
            // even when it fails.
            run.WindowActionAttempted = true;
            if (windowTool.Length == 0)
                return run.OperationResult = CapabilityResult.Fail("I couldn't identify one tool window. Name the tool to open or close.");
            var capability = request.Kind == "open_tool" ? "ui_open_tool" : "ui_close_tool";
            var args = new JsonObject { ["target"] = windowTool };
            return await DispatchForTurnAsync(run, capability, args, cancel).ConfigureAwait(false);
        }
        // Runs once per run because ContinuationAttempted is set at the start of this branch.
        if (request.ToolId == "schedule-studio" && request.Kind == "generate" && !run.ContinuationAttempted)
        {
            // Schedule Studio prepares first, with no arguments; its result carries the approval.
            run.ContinuationAttempted = true;
            var prepared = await DispatchForTurnAsync(run, "schedule_make", new(), cancel).ConfigureAwait(false);
            run.OperationResult = prepared;
            // An approval summary stops further continuation, and its buttons replace any earlier
            // ones.
            if (prepared.Status == "awaiting_approval") run.ApprovalSummary = prepared.Message;
            run.Buttons.Clear();
            run.Buttons.AddRange(prepared.Buttons ?? Array.Empty<CompanionAction>());
            return prepared;
        }
        if (RequestSatisfied(run)) return run.OperationResult;
        // A recommendation stops here; it is never executed with default settings.
        if (request.Kind == "recommend_settings") return null;
        // Generation with settings requires a recommendation recorded earlier this turn for that
        // tool.
        if (request.Kind is "configure_and_generate" && !run.Recommended.Contains(request.ToolId)) return null;
        // The generic continuation below runs only once per run.
        if (run.ContinuationAttempted) return null;
        if (RefreshCapabilities is not null) await RefreshCapabilities(cancel).ConfigureAwait(false);
        if (!Registry.IsAvailable("open_tool_state")) return null;
        var openState = await Registry.RequestAsync("open_tool_state", new JsonObject(), cancel).ConfigureAwait(false);
        var tools = (openState.Evidence?["tools"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();
        var tool = request.ToolId;
        // With no tool named, the single open tool is chosen; with several open tools no choice is
        // made.
        if (tool.Length == 0 && tools.Length == 1) tool = tools[0]["tool_id"]!.GetValue<string>();
        var open = tools.FirstOrDefault(t => t["tool_id"]?.ToString() == tool);
        run.ContinuationAttempted = true;
        CapabilityResult result;
        var executesSettings = false;
        if (open is null)
            result = CapabilityResult.Fail(tool.Length == 0
                ? "I couldn't identify one open tool for this request. Name the tool to continue; nothing was generated."
                : "The requested tool is not open. Open it and restore its picked inputs; nothing was generated.");
        // Only the curated recommendation may be reused; there must be one
        // with values rather than falling back to default settings.
        else if (request.Kind is "generate_recommended" or "apply_recommended" or "configure_and_generate"
            && (open["recommended_values"] is not JsonObject curated || curated.Count == 0))
            result = CapabilityResult.Fail("There is no validated recommendation to reuse. Nothing was generated; I have not substituted default settings.");
        else
        {
            // Empty values ask the host to use its stored recommended values;
            // ValidateRequestedSettingsAsync skips empty values.
            var call = request.Kind == "apply_recommended" ? "settings_apply" : "model_run_tool";
            // Returns null without generating unless the request asks for generation;
            // ContinuationAttempted already prevents another try.
            if (call == "model_run_tool" && !GenerationRequested(run.Request)) return null;
            var args = new JsonObject { ["tool_id"] = tool, ["values"] = new JsonObject() };
            result = await DispatchForTurnAsync(run, call, args, cancel).ConfigureAwait(false);
            executesSettings = true;
        }
        // A refusal decided here is recorded under the request's goal with the tool as argument,
        // since no capability ran.
        if (!executesSettings) RecordOperation(run, CapabilityRequestPolicy.Goal(request), new() { ["tool_id"] = tool }, result);
        // Prefers the action log's combined result over this single receipt.
        run.OperationResult = run.Actions.Result ?? result;
        if (result.Status == "awaiting_approval") run.ApprovalSummary = run.OperationResult.Message;
        run.Buttons.Clear(); run.Buttons.AddRange(result.Buttons ?? Array.Empty<CompanionAction>());
        return result;
    }

    public Func<string, JsonObject, CancellationToken, Task<string>>? HostTool { get; set; }

    public Func<CompanionAction, bool>? ActionAvailable { get; set; }

    public Func<string>? VisionState { get; set; }

    /// <summary>
    /// Re-reads the host's capabilities; when null, no refresh happens and the model keeps its
    /// current tool list.
    /// </summary>
    public Func<CancellationToken, Task>? RefreshCapabilities { get; init; }

    /// <summary>
    /// The model's rounds of one turn, at most <see cref="MaxRounds"/>: each round the model either
    /// answers or asks for registered capabilities; each call is checked by the request policy,
    /// the host runs it and its result goes back to the model. A call made before with the same
    /// arguments is answered from <paramref name="completed"/>. When the model stops short of
    /// what its request needs, the host continues the request itself. Returns the model's final
    /// text, else the read-only facts, else the operation's own report; null when there is none.
    /// </summary>
    private async Task<string?> RunRoundsAsync(List<AiMessage> messages, AiTool[] tools, RunState run,
        Dictionary<string, string> completed, CancellationToken cancel)
    {
        string? answer = null;
        // The loop also ends as soon as a call hands the turn to an interactive host flow.
        for (var round = 0; round < MaxRounds && !run.InteractiveHandoff; round++)
        {
            cancel.ThrowIfCancellationRequested();
            Progress?.Invoke(ReplyActivity(run, round));
            // Trims the conversation to the character budget before each model call.
            LimitContext(messages, ContextCharacterBudget);
            var turn = await _model.CompleteAsync(messages, tools, cancel).ConfigureAwait(false);
            // A turn without a request keeps the one from an earlier round.
            run.Request = NormalizeRequest(run, turn.Request, turn.ToolCalls) ?? run.Request;
            if (turn.ConversationContext is { Length: > 0 } note) run.ConversationContext = note;
            // Stays true for the rest of the turn once any round asked for more than an answer.
            if (run.Request is { Kind: not ("answer" or "design_advice" or "unsupported") }) run.EffectRequested = true;
            if (turn.ToolCalls.Count == 0)
            {
                // A reply that claims an action ran is never the answer: only host receipts are.
                if (!turn.InvalidResponse && !turn.ClaimsExecution) answer = turn.Content;
                break;
            }
            // The assistant message that carries the calls must come before their tool results in
            // the conversation.
            messages.Add(new AiMessage("assistant", turn.Content, turn.ToolCalls));
            foreach (var call in turn.ToolCalls)
            {
                // The key uses the raw arguments text, so the same arguments written with
                // different spacing run again.
                var key = call.Name + ":" + call.ArgumentsJson;
                if (!completed.TryGetValue(key, out var result))
                {
                    JsonObject args;
                    // Empty, malformed or non-object arguments become an empty object, and the
                    // call is still dispatched.
                    try { args = JsonNode.Parse(string.IsNullOrWhiteSpace(call.ArgumentsJson) ? "{}" : call.ArgumentsJson) as JsonObject ?? new JsonObject(); }
                    catch (JsonException) { args = new JsonObject(); }
                    // A refusal from the guard stands in for the receipt, and the call is not
                    // dispatched.
                    var receipt = await GuardCapabilityCallAsync(run, call.Name, args, cancel).ConfigureAwait(false)
                        ?? await DispatchForTurnAsync(run, call.Name, args, cancel).ConfigureAwait(false);
                    if (receipt.Status == "awaiting_approval")
                    {
                        run.ApprovalSummary = receipt.Message;
                        run.Buttons.Clear();
                        run.Buttons.AddRange(receipt.Buttons ?? Array.Empty<CompanionAction>());
                    }
                    // Results are cached in readable form; settings reads are compacted with a
                    // limit of 4500.
                    result = AiMessage.Readable(receipt.ToJson());
                    if (call.Name == "tool_settings") result = CompactSettingsResult(result, 4500);
                    completed[key] = result;
                }
                messages.Add(AiMessage.ToolResult(call.Id, result));
            }
            // A pending approval ends the rounds so the person can decide first.
            if (run.ApprovalSummary != null) break;
            // An effect may change what can be called next, so the list is read again.
            if (run.RefreshNeeded && RefreshCapabilities != null)
            {
                await RefreshCapabilities(cancel).ConfigureAwait(false);
                run.RefreshNeeded = false;
                // The model is given the refreshed tool list in the next round.
                tools = Registry.ModelTools();
            }
        }
        // Host-side continuation runs only when nothing was handed off or held for approval and
        // the request is not yet satisfied.
        if (!run.InteractiveHandoff && run.ApprovalSummary == null && !RequestSatisfied(run))
        {
            if (await EnsureRequestedToolOpenAsync(run, messages, cancel).ConfigureAwait(false) is { } opened) return opened.Message;
            if (await ContinueRequestAsync(run, cancel).ConfigureAwait(false) is { } continued) return continued.Message;
        }
        // An empty model answer falls back to read facts and then to the operation's own message.
        return answer is { Length: > 0 } ? answer : ReadFallback(run) ?? run.OperationResult?.Message;
    }

    /// <summary>
    /// Runs one host read on the model's behalf and puts the call and its result in the
    /// conversation, as if the model had asked for it. The result is the host's own JSON; a read
    /// already made this turn under <paramref name="attemptKey"/> is not made again. A read-only
    /// prefetch never runs a capability that has an effect.
    /// </summary>
    private async Task<string> RecordAsync(AiTool tool, JsonObject arguments, List<AiMessage> messages,
        Dictionary<string, string> completed, CancellationToken cancel, string? attemptKey = null,
        bool readOnly = false, Action<string>? onRaw = null)
    {
        // Callers can pass an attemptKey so that reads made under different purposes are cached
        // separately.
        var key = (attemptKey ?? tool.Name) + ":" + arguments.ToJsonString();
        if (completed.TryGetValue(key, out var earlier)) return earlier;
        // The refusal is recorded and cached like any other result.
        var receipt = readOnly && Registry.HasEffect(tool.Name, arguments)
            ? CapabilityResult.Fail("Only reads are allowed here.")
            : await Registry.RequestAsync(tool.Name, arguments, cancel).ConfigureAwait(false);
        var raw = receipt.Evidence?.ToJsonString() ?? receipt.ToJson();
        onRaw?.Invoke(raw);
        // The message count keeps each synthetic call id distinct within the conversation.
        var call = new AiToolCall("prefetch_" + messages.Count, tool.Name, arguments.ToJsonString());
        messages.Add(new AiMessage("assistant", null!, new[] { call }));
        messages.Add(AiMessage.ToolResult(call.Id, tool.Name == "tool_settings" ? CompactSettingsResult(raw, 4500) : raw));
        // The cache keeps the uncompacted result, while the conversation gets the compacted one.
        completed[key] = raw;
        return raw;
    }

    /// <summary>
    /// Checks the values a settings capability is asked to fill against the tool's live settings:
    /// every key must be one the tool lists, and a choice must be one of its options. Returns the
    /// refusal, or null to let the call run (also when the settings cannot be read).
    /// </summary>
    private async Task<CapabilityResult?> ValidateRequestedSettingsAsync(RunState run, string id, JsonObject args, CancellationToken cancel)
    {
        // Only settings calls that carry at least one value are checked.
        if (id is not ("settings_apply" or "settings_suggest") || args["values"] is not JsonObject { Count: > 0 } values
            || !Registry.IsAvailable("tool_settings"))
            return null;
        var read = await Registry.RequestAsync("tool_settings", new JsonObject { ["tool_id"] = args["tool_id"]?.ToString() ?? "" }, cancel).ConfigureAwait(false);
        if (read.Evidence?["settings"] is not JsonArray fields) return null;
        // Keys are compared case-insensitively, and for duplicate keys the last entry wins; for
        // example, "Spacing" matches a listed "spacing".
        var byKey = fields.OfType<JsonObject>().Where(f => f["key"] is not null)
            .GroupBy(f => f["key"]!.ToString(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        var unknown = values.Select(p => p.Key).Where(k => !byKey.ContainsKey(k)).ToArray();
        // The refusal names each unknown key and lists every valid key with its label, so the
        // model can correct the call.
        if (unknown.Length > 0)
            return new CapabilityResult("invalid_arguments", "These settings aren't in the tool: " + string.Join(", ", unknown)
                + ". Use the keys the tool lists: " + string.Join(", ", byKey.Select(p => p.Key + " (" + p.Value["label"] + ")")) + ".");
        foreach (var (key, value) in values)
        {
            // A setting with no choices accepts any value, and a null value is not checked. The
            // first value outside its choices, compared case-insensitively, returns the refusal.
            if (byKey[key]["choices"] is JsonArray { Count: > 0 } choices && value is not null
                && !choices.Any(c => string.Equals(c?.ToString(), value.ToString(), StringComparison.OrdinalIgnoreCase)))
                return new CapabilityResult("invalid_arguments", $"{byKey[key]["label"] ?? key} can only be one of: "
                    + string.Join(", ", choices.Select(c => c?.ToString())) + ".");
        }
        return null;
    }

    /// <summary>
    /// Gives the current operation task the first chance at the turn: a resume or approval word
    /// continues it and a status question reports it. Null leaves the turn to the ordinary answer.
    /// </summary>
    private async Task<ChatReply?> TryOperationTaskAsync(string question, string requestRoute, CancellationToken cancel)
    {
        // Information questions never go to the operation task.
        if (CurrentOperations is null || requestRoute == "information") return null;
        // Resume and apply words are checked before status questions, so a control word always
        // continues the task.
        if (ConversationRouting.PendingControl(question) is "resume" or "apply")
            return await ResumeOperationsAsync(question, cancel).ConfigureAwait(false);
        if (StatusAsk.IsMatch(question ?? ""))
            return await OperationStatusAsync(question!, cancel).ConfigureAwait(false);
        return null;
    }
}
