/*
 * Resumes a multi-step operation after an approval answer, explains one tool setting named in a
 * question, and turns a capability result into a chat reply. ContinueAfterApprovalAsync checks the
 * token against the pending operation, records the result on the awaited step, clears the wait,
 * runs the remaining steps and then translates the message, chips and buttons into the request's
 * language. Tool and CapabilityReply both translate their text, remember it in _memory and set
 * LastAnswer. CapabilityReply also advances _toolTask when the tool matches.
 */
using System.Text.Json.Nodes;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Ai;

public sealed partial class PetAgent
{
    public async Task<CapabilityResult> ContinueAfterApprovalAsync(string token, CapabilityResult result, CancellationToken cancel)
    {
        var pending = CurrentOperations;
        // A token that doesn't match, or no awaited step (Awaiting is -1), returns the incoming
        // result unchanged and leaves the operation untouched.
        if (pending != null && pending.Approval == token && pending.Awaiting >= 0)
        {
            var step = pending.Steps[pending.Awaiting];
            _memory.LatestRoute = "operations";
            ChatDiagnostics.Current?.Record("operation_approval_result",
                new { operationId = pending.Id, step = pending.Awaiting, status = result.Status, verified = result.Verified });
            step.Receipt = result;
            // The step is "completed" only when the result is verified and not failed.
            // "unverified" and "cancelled" are kept as they are. Anything else, such as a verified
            // but failed result, becomes "failed".
            step.Status = result.Verified && !result.Failed ? "completed"
                : result.Status is "unverified" or "cancelled" ? result.Status : "failed";
            // Clearing both fields before continuing lets RunOperationsAsync move past this step
            // and stops the same token from being applied again.
            pending.Approval = null; pending.Awaiting = -1;
            // On cancellation the recorded step is kept, and the outcome is returned without
            // running further steps or translating.
            if (cancel.IsCancellationRequested) return OperationOutcome(pending);
            var outcome = await RunOperationsAsync(pending, cancel).ConfigureAwait(false);
            var translated = outcome with
            {
                Message = await MatchReplyLanguageAsync(pending.Request, outcome.Message, cancel).ConfigureAwait(false),
                Suggestions = await ChipsInReplyLanguageAsync(pending.Request, outcome.Suggestions, cancel).ConfigureAwait(false),
                Buttons = await ButtonsInReplyLanguageAsync(outcome.Buttons, cancel).ConfigureAwait(false),
            };
            return translated;
        }
        return result;
    }

    private async Task<ChatReply> Tool(string question, string tool, CancellationToken cancel)
    {
        if (!Registry.IsAvailable("tool_settings")) return null;
        var args = new JsonObject { ["tool_id"] = tool };
        var result = await Registry.RequestAsync("tool_settings", args, cancel).ConfigureAwait(false);
        var settings = result.Evidence?["settings"] as JsonArray;
        // Only settings whose label appears in the question are considered, and the group with the
        // longest matching label is kept; if two settings share that length, the check below
        // returns null instead of choosing one.
        var open = settings?.OfType<JsonObject>().Where(f => f["label"] != null
                && question.Contains(f["label"].ToString(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(f => f["label"].ToString().Length).OrderByDescending(g => g.Key).FirstOrDefault()?.ToArray();
        // Zero matching settings or a tie at the longest label both give null.
        if (open is not { Length: 1 }) return null;
        var field = open[0];
        var unit = field["unit"]?.ToString();
        var unitText = unit is { Length: > 0 } ? $" {unit}" : "";
        // For example, label "Speed", unit "rpm", min 1, max 10 and value 5 give the lines "Range:
        // 1–10 rpm" and "Now: 5 rpm" under the bold label. An Options line appears only for a
        // non-empty choices array.
        var explanation = $"**{field["label"]}**: {field["meaning"]}" +
            (field["choices"] is JsonArray choices && choices.Count > 0 ? $"\nOptions: {string.Join(", ", choices.Select(static c => c?.ToString()))}" : "") +
            (field["min"] != null && field["max"] != null ? $"\nRange: {field["min"]}–{field["max"]}{unitText}" : "") +
            (field["value"]?.ToString() is { Length: > 0 } value ? $"\nNow: {value}{unitText}" : "");
        ChatDiagnostics.Current?.Record("setting_explained", new { toolId = tool, key = field["key"]?.ToString() });
        explanation = await MatchReplyLanguageAsync(question, explanation, cancel).ConfigureAwait(false);
        _memory.Remember(question, Bounded(explanation, 2000));
        _memory.LastAnswer = explanation;
        _memory.LatestRoute = "information";
        return new ChatReply { Text = explanation, Suggestions = await ChipsInReplyLanguageAsync(question, [
            new("Suggest settings", "suggest settings for " + (_knowledge.Tools.Find(tool)?.Name ?? tool))], cancel).ConfigureAwait(false) };
    }

    private async Task<ChatReply> CapabilityReply(string question, string tool, CapabilityResult result, CancellationToken cancel)
    {
        var message = await MatchReplyLanguageAsync(question, CustomerReply.Text(result.Message), cancel).ConfigureAwait(false);
        _memory.Remember(question, Bounded(message, 2000));
        _memory.LastAnswer = message;
        // An empty tool name leaves _lastTool as it was.
        if (tool.Length > 0) _lastTool = tool;
        var current = _toolTask;
        if (current != null && current.Tool == tool)
        {
            _toolTask = current with
            {
                Phase = result.Status == "awaiting_approval" ? "awaiting_approval" : result.Failed ? current.Phase : result.Verified ? "completed" : current.Phase,
                Result = Bounded(result.Message, 2000), Status = result.Status,
                ApprovalToken = result.Status == "awaiting_approval" && result.Buttons is [{ } next] ? next.Target : null
            };
        }
        ChatDiagnostics.Current?.Record("task_finished", new { tool, status = result.Status, verified = result.Verified });
        return result.ToReply().WithText(message);
    }
}
