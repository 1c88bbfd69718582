/*
 * Answers one chat turn. It records the question, clears stale progress and takes the approval
 * presented by the previous turn, then tries routes in a fixed order: a remembered preference, a
 * settings restore, approval of the presented plan, a reminder that keeps that plan pending, the
 * local model's direct routes, and finally AskCoreAsync. The first route that produces a reply
 * ends the turn. _presentedApproval is cleared at the start and set again only when a turn ends
 * offering exactly one approval that is the sole pending plan, so an approval can be used only on
 * the turn right after it was shown. AskCoreAsync keeps _offeredUtterances so the next turn can
 * tell whether the user picked one of the suggestions.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Chat;

public sealed partial class ProductBrain : IPetBrain
{
    /// <summary>
    /// Interface callers always get a turn with chip false.
    /// </summary>
    Task<ChatReply> IPetBrain.AskAsync(string question, CancellationToken cancel) => AskAsync(question, cancel);

    /// <summary>
    /// When chip is true, the question is not stored as the turn question, preferences do not
    /// observe it, and its meaning is not read.
    /// </summary>
    public async Task<ChatReply> AskAsync(string question, CancellationToken cancel, bool chip = false)
    {
        cancel.ThrowIfCancellationRequested();
        // Chip turns leave no turn question behind.
        _turnQuestion = chip ? null : question;
        // Clear progress left over from the previous turn.
        Capabilities.ReportProgress(string.Empty);
        // An approval offered by the previous turn is only valid for this turn.
        var presentedApproval = _presentedApproval; _presentedApproval = null;
        // A non-null result means the question was about preferences and is answered from them at
        // once, with no other routing.
        var remembered = chip ? null : _conversationPreferences.Observe(question);
        if (_local is SmartPet tier)
        {
            // Carry the conversation's language preferences to the local model.
            tier.ReplyLanguage = _conversationPreferences.Code;
            tier.PreferredLanguage = _conversationPreferences.PreferredCode;
            // The reply language is pinned only for chip turns, and only once a language code is
            // already known.
            tier.KeepReplyLanguage = chip && _conversationPreferences.Code.Length > 0;
        }
        if (remembered != null)
        {
            (_local as IFactPhraser)?.RememberExchange(question, remembered);
            return Answer(remembered);
        }
        // Read the intent of a short question before routing it.
        string? meaning = null;
        // Only questions of 1 to 12 words have their meaning read; a 15-word question skips this
        // and every meaning-based route below.
        if (!chip && _local is SmartPet understanding && understanding.IsAvailable
            && ConversationRouting.Words(question) is >= 1 and <=12)
        {
            var (language, text) = await understanding.MeaningAsync(question, cancel);
            // An empty meaning leaves meaning null, which turns off the restore route and the
            // cancel, apply and resume checks.
            if (text is { Length: > 0 }) meaning = text;
            // A detected language governs the replies that follow.
            if (language is { Length: > 0 })
            {
                _conversationPreferences.RecordDetectedLanguage(language);
                // Code is read again after recording so the local model uses whatever code the
                // detection produced.
                understanding.ReplyLanguage = _conversationPreferences.Code;
            }
        }
        // A request to restore previous settings is handled before any other route.
        string? restoreAppId = null;
        // Restore is detected from the meaning, not the raw question, so it depends on the step
        // above.
        if (meaning is { Length: > 0 } restoreMeaning
            && ConversationRouting.SettingsRollback(restoreMeaning, out var qualifier))
        {
            ToolSettingsApplyResult restored;
            if (qualifier is not null)
            {
                // A qualifier narrows the restore to a single listed tool.
                var offered = Reference?.Tools.Tools
                    .Where(tool => ConversationRouting.Qualifies(qualifier, tool)).ToArray();
                // Zero matches, several matches, or a missing Reference (offered is null, so null
                // != 1) all lead to asking which tool.
                if (offered?.Length != 1)
                    return Localize(Answer("Which open tool's settings should I restore?"));
                // Without a qualifier, restoreAppId stays null when the host is called.
                restoreAppId = offered[0].Id;
            }
            if (HostInspection is not ICompanionSettingsHistory restoreHost)
                return Localize(Answer("Settings history is unavailable in this host."));
            // Only cancellation of this turn's own token is rethrown; any other exception becomes
            // an unverified, failed reply.
            try { restored = await restoreHost.RestoreSettingsAsync(restoreAppId, cancel); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                ChatDiagnostics.Current?.RecordFailure("settings_restore", exception);
                return Localize(new ChatReply
                    {Text = "The tool could not confirm the restore. Check its current settings.",
                     ActionStatus = "unverified", OperationFailed = true});
            }
            // The restore counts as applied only if it was applied, not deferred, and reported no
            // problem.
            var applied = restored.Applied && !restored.Deferred && restored.Problem is null;
            // Suggestions for the restored tool are dropped, matched by tool name ignoring case,
            // so the apply route cannot reapply them; ToArray takes a snapshot so the removals do
            // not alter the collection while it is enumerated.
            if (applied)
                foreach (var stale in _suggestedSettings.Keys.Where(
                             id => string.Equals(Reference?.Tools.Find(id)?.Name, restored.ToolName, StringComparison.OrdinalIgnoreCase)).ToArray())
                    _suggestedSettings.Remove(stale);
            var turn = applied
                ? $"Restored the previous settings in {restored.ToolName}."
                : restored.Problem ?? "The tool could not confirm the previous settings.";
            (_local as IFactPhraser)?.RememberExchange(question, turn);
            return await SpokenAsync(Localize(new ChatReply
            {
                Text = turn,
                ActionStatus = applied ? "applied" : "failed",
                ActionVerified = applied, OperationFailed = !applied
            }), cancel);
        }
        // Only an explicit approval in the raw question runs the plan; an approval found only in
        // the meaning falls to the next branch.
        if (presentedApproval is not null && ConversationRouting.ExplicitApproval(question))
        {
            // An explicit approval runs the plan presented in the previous turn.
            ChatDiagnostics.Current?.Record("early_route", new { route = "presented_approval" });
            // The approval is refused when other plans are now pending too, so no plan runs that
            // the user was not shown.
            if (!Capabilities.IsSolePending(presentedApproval))
                return Localize(Answer("That approval is no longer the single pending plan. "
                    + "Ask for a fresh plan or use its approval button."));
            var approved = await Capabilities.ApprovePresentedAsync(presentedApproval, cancel);
            // If the approved step leads to exactly one further approval that is again the sole
            // pending plan, that plan becomes reachable next turn.
            if (approved.Status == "awaiting_approval"
                && approved.Buttons is { } nextButtons && nextButtons.Count() == 1
                && nextButtons.First() is { } next
                && Capabilities.IsSolePending(next.Target))
                _presentedApproval = next.Target;
            (_local as SmartPet)?.RememberApprovalResult(presentedApproval, approved);
            (_local as IFactPhraser)?.RememberExchange(question, approved.Message);
            return Localize(approved.ToReply());
        }
        if (presentedApproval is not null
            && (ApprovalText.NeedsClarification(question)
                || meaning is { Length: > 0 } meaningText
                   && ConversationRouting.ExplicitApproval(meaningText))
            && Capabilities.IsSolePending(presentedApproval))
        {
            // No valid direct approval accompanied this turn. Keep exactly one
            // operation reachable rather than silently consuming or forgetting it.
            _presentedApproval = presentedApproval;
            return await SpokenAsync(Localize(new ChatReply
            {
                Text = "I haven't run anything. Use Approve and Run to confirm the displayed plan, "
                     + "or tell me what to change.",
                ActionStatus = "awaiting_approval",
                ActionButtons = [new CompanionAction("capability", "Approve and Run",
                    CompanionActionKind.Capability, presentedApproval)]
            }), cancel);
        }
        // The catch below handles cancellation for every route from here on, including
        // AskCoreAsync.
        try
        {
            ChatReply? direct = null;
            // route stays empty unless TryConversationAsync sets it, and is passed on to
            // AskCoreAsync.
            var route = "";
            // If the local model is missing or unavailable, every direct route is skipped and the
            // turn goes straight to AskCoreAsync.
            if (_local is SmartPet local && local.IsAvailable)
            {
                // A direct command is carried out by the local model.
                if (_index?.DirectCommand(question) is { } command)
                {
                    // Each route below runs only while direct is still null, so the first one that
                    // replies wins.
                    ChatDiagnostics.Current?.Record("early_route", new { route = "direct_command", command.Action, command.ToolId });
                    direct = await local.DirectOperationAsync(
                        question, command.Action, command.ToolId, cancel);
                }
                // A cancel request stops the pending operations.
                if (direct is null && meaning is "cancel"
                    && (presentedApproval is not null || local.HasPendingOperations))
                {
                    // Cancel runs only for a cancel meaning when a plan was presented or
                    // operations are pending.
                    local.CancelOperations();
                    direct = await SpokenAsync(new ChatReply
                        { Text = "Pending steps cancelled. Completed actions remain in place.", ActionStatus = "cancelled" }, cancel);
                    local.RememberExchange(question, direct.Text);
                }
                // A request to apply uses the newest settings suggestion from the last half hour.
                if (direct is null && meaning is "apply" && Capabilities.IsAvailable("settings_apply")
                    && _suggestedSettings
                        .Where(pair => DateTimeOffset.UtcNow - pair.Value.Created < TimeSpan.FromMinutes(30))
                        .OrderByDescending(pair => pair.Value.Created)
                        .Select(pair => pair.Key)
                        .FirstOrDefault() is { } suggestedToolId)
                {
                    // Picks the newest suggestion younger than 30 minutes; with suggestions 10 and
                    // 40 minutes old, the 10-minute one is applied, and if all are older this
                    // route is skipped. The values object is sent empty.
                    ChatDiagnostics.Current?.Record("early_route", new { route = "apply_suggestion", tool = suggestedToolId });
                    var applyResult = await Capabilities.RequestAsync("settings_apply",
                        new JsonObject { ["tool_id"] = suggestedToolId, ["values"] = new JsonObject() }, cancel);
                    local.RememberExchange(question, applyResult.Message);
                    direct = await SpokenAsync(applyResult.ToReply(), cancel);
                }
                // Resume paused operations on request.
                if (direct is null
                    && (meaning is "resume" || ConversationRouting.ExplicitApproval(question))
                    && local.HasResumableOperations)
                {
                    ChatDiagnostics.Current?.Record("early_route", new { route = "pending_continuation" });
                    // Resume fires on a resume meaning or an explicit approval, and only when
                    // paused operations exist.
                    direct = await local.ResumeOperationsAsync(question, cancel);
                }
                // A capability named in the question runs directly.
                if (direct is null)
                    direct = await TryDirectRunAsync(question, cancel);
                // An undo request offers to reverse the last action.
                if (direct is null && UndoAsk.IsMatch(question)
                    && UndoOffer() is { } undo)
                {
                    ChatDiagnostics.Current?.Record("early_route", new { route = "undo_offer" });
                    direct = undo;
                }
                // Free conversation is the last local route, and the only one that sets route.
                if (direct is null)
                    (direct, route) = await local.TryConversationAsync(question, cancel);
            }
            ChatReply? reply = direct;
            // AskCoreAsync runs only when no local route replied.
            reply ??= await AskCoreAsync(question, route, cancel);
            // A single offered approval stays reachable for the next turn.
            if (reply?.ActionStatus == "awaiting_approval"
                && reply.ActionButtons is { Count: 1 } buttons
                && buttons[0] is { Kind: CompanionActionKind.Capability } button
                && Capabilities.IsSolePending(button.Target))
            {
                // Keeps a single sole-pending approval button reachable, so a typed approval next
                // turn can run it.
                _presentedApproval = button.Target;
            }
            // A null reply is returned as it is, without localization.
            return reply is null ? null : Localize(reply);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // A cancelled turn drops its approvals and remembers the interrupted request.
            Capabilities.ForgetApprovals();
            // The interrupted question is kept by the local model before the cancellation
            // propagates.
            if (_local is SmartPet interrupted)
                interrupted.RememberInterruptedRequest(question);
            throw;
        }
    }

    /// <summary>
    /// Marks the question as offered only if it exactly matches, case-sensitively, one of the
    /// suggestion utterances from the previous reply, then stores this reply's suggestions for the
    /// next turn.
    /// </summary>
    async Task<ChatReply?> AskCoreAsync(string question, string route, CancellationToken cancel)
    {
        var offered = _offeredUtterances.Contains(question, StringComparer.Ordinal);
        // Cleared before the await, so if the turn throws, no old suggestions are left to match.
        _offeredUtterances = Array.Empty<string>();
        var reply = await CloudAwareTurnAsync(question, offered, cancel).ConfigureAwait(false);
        // A null reply or one without suggestions leaves the list empty.
        _offeredUtterances = reply?.Suggestions.Select(s => s.Utterance).ToArray() ?? Array.Empty<string>();
        return reply;
    }

}
