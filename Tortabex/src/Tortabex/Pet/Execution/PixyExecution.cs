/*
 * Lets an assistant preview, run and later undo a settings-window tool against the open Revit
 * document. PlanAsync reads the open tool window, the document, the selection, a settings
 * signature and a model revision counter, and stores them as a short-lived plan under a random id.
 * RunAsync consumes that plan and re-checks every captured value. It then commits any proposed
 * settings, presses the tool's Run under an ExecutionLease, and watches model changes through
 * ModelWatch until the tool goes quiet. VerifyAsync classifies the reported ids on the Revit API
 * thread, and newly added model elements are kept with fingerprints in a RunRecord so RevertAsync
 * can delete those that are still unchanged. Plans and Runs are shared static dictionaries guarded
 * by Gate, and a plan can be run at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using Tortabex.Bim;
using Tortabex.Pet.ToolSettings;

namespace Tortabex.Pet.Execution;

// Pixy's command system: previewable settings plus one previewable run.
// The assistant may propose a tool and push values into its already-open
// Settings. The person presses Preview, then Run.
internal static class PixyExecution
{
    /// <summary>
    /// Guards Plans and Runs, which are touched from async continuations on different calls;
    /// ModelWatch keeps its own separate lock for event data.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Pending previews keyed by their "plan_" id. RunAsync removes an entry as soon as it looks it
    /// up, and stale entries are pruned only when PlanAsync stores a new plan.
    /// </summary>
    private static readonly Dictionary<string, Plan> Plans = new(StringComparer.Ordinal);
    /// <summary>
    /// Revert points keyed by "run_" id, filled by RunAsync and RegisterEditRun. Expired entries
    /// are pruned only when RunAsync stores a new record, and a record is dropped once RevertAsync
    /// reports a successful revert.
    /// </summary>
    private static readonly Dictionary<string, RunRecord> Runs = new(StringComparer.Ordinal);
    /// <summary>
    /// A plan older than this is refused by RunAsync even if it is still in Plans.
    /// </summary>
    private static readonly TimeSpan PlanLifetime = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Age past which a run record is pruned, measured from FinishedUtc.
    /// </summary>
    private static readonly TimeSpan RunLifetime = TimeSpan.FromHours(8);
    /// <summary>
    /// Upper bound on RunAsync's busy-wait loop; when it is reached the loop breaks and
    /// verification proceeds with whatever changes were seen so far.
    /// </summary>
    private static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Caps the per-element hint and geometry work in VerifyAsync. Elements past the cap are still
    /// counted but are not recorded for revert; with 3001 new elements, verified ends at 3001 and
    /// the "only the first" problem is added, while exactly 3000 adds nothing.
    /// </summary>
    private const int MaxVerified = 3000;
    /// <summary>
    /// The lease of the run in progress. ModelWatch compares its Id inside the change handler to
    /// tell this run's edits from others, and CaptureWork reads it when wrapping deferred work.
    /// </summary>
    private static readonly AsyncLocal<ExecutionLease?> CurrentLease = new();
    /// <summary>
    /// Bumped by the static constructor on each model change and read with Interlocked.Read; a plan
    /// keeps the value it saw so RunAsync can detect later edits.
    /// </summary>
    private static long _revision;
    /// <summary>
    /// Per-window interaction counters. The table holds windows weakly, so a stamp does not keep a
    /// closed window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowStamp> WindowStamps = new();

    /// <summary>
    /// Snapshot of everything a preview saw; RunAsync compares a fresh reading against each field
    /// before pressing Run.
    /// </summary>
    private sealed class Plan
    {
        public string Id = "";
        public string ToolId = "";
        public string ToolName = "";
        /// <summary>
        /// Null when no values were proposed or the proposal changed nothing; RunAsync then skips
        /// ApplyAsync.
        /// </summary>
        public string? ProposalId;
        public string Button = "";
        public List<string> Changes = [];
        public DateTime CreatedUtc;
        public Document Doc = null!;
        /// <summary>
        /// Compared by reference in RunAsync, so a reopened settings window counts as a different
        /// window.
        /// </summary>
        public object Window = null!;
        /// <summary>
        /// Sorted "key=value; ..." signature from SettingsSignatureAsync, taken before any proposal
        /// was made.
        /// </summary>
        public string Settings = "";
        public string Context = "";
        /// <summary>
        /// Active view id and sorted selected ids, in the form built by CurrentDocumentAsync.
        /// </summary>
        public string Selection = "";
        /// <summary>
        /// Approval-input string read on the API thread; when the tool supplies these inputs, they
        /// replace the selection, revision and window-stamp checks.
        /// </summary>
        public string? Inputs;
        /// <summary>
        /// Value of _revision when the plan was captured.
        /// </summary>
        public long Revision;
        /// <summary>
        /// Window interaction stamp at preview time; any mouse press or key in that window
        /// afterwards makes it differ.
        /// </summary>
        public long WindowRevision;
        /// <summary>
        /// ZalnoNiaState.Enabled at preview; RunAsync refuses to run if it has flipped since.
        /// </summary>
        public bool Bim;
    }

    // A run leaves a record that outlives the plan so that what it added can
    // be removed later. Added entries are (UniqueId, fingerprint).
    private sealed class RunRecord
    {
        public string Id = "";
        public string ToolName = "";
        public Document? Doc;
        /// <summary>
        /// An empty fingerprint means none could be computed at verification time, and Revert then
        /// counts that element as changed and keeps it.
        /// </summary>
        public List<(string UniqueId, string Fingerprint)> Added = [];
        /// <summary>
        /// Pruning age is measured from this value.
        /// </summary>
        public DateTime FinishedUtc;

        /// <summary>
        /// When set, Revert hands the whole revert to this delegate and Added is not used.
        /// </summary>
        public Func<Document, RevertReport>? Custom;

        // UniqueIds of elements this tool itself added "for now" — a view a
        // tool opened for the person, say — closed again on revert.
        public IReadOnlyCollection<string>? Created;
    }

    // ----- records -----

    public static string RegisterEditRun(string name, Document doc,
        Func<Document, RevertReport> revert, IReadOnlyCollection<string>? created = null)
    {
        // Stores a revert point for a tool that undoes its own edits. The record has no Added
        // entries, so Revert relies entirely on the supplied delegate, and no pruning happens
        // here.
        var id = NewId("run_");
        lock (Gate) Runs[id] = new()
        {
            Id = id, ToolName = name, Doc = doc, Added = [], FinishedUtc = DateTime.UtcNow,
            Custom = revert, Created = created
        };
        // The returned id is what RevertAsync expects.
        return id;
    }

    // Ties a run's work to the document it was planned for. Validate runs
    // once, before the first captured work; a rejection is recorded and
    // reported instead of running that work.
    internal sealed class ExecutionLease
    {
        /// <summary>
        /// Matched by ModelWatch against CurrentLease to attribute changes to this run.
        /// </summary>
        internal readonly string Id = Guid.NewGuid().ToString("N");
        internal Document? Doc;
        /// <summary>
        /// Cleared in RunAsync's finally block; any captured work that runs after that is rejected.
        /// </summary>
        internal bool Active = true;
        /// <summary>
        /// One-shot check: CaptureWork clears it before the first call, so it runs at most once per
        /// lease even if it throws.
        /// </summary>
        internal Func<UIApplication, bool>? Validate;
        internal Action<string>? OnRejected;
        /// <summary>
        /// Set on every rejection, so it holds the latest reason; RunAsync reports it as a run that
        /// did not happen.
        /// </summary>
        internal string? Rejected;
    }

    /// <summary>
    /// Wraps an action that will run later on the API thread. The lease is read now, at wrap time,
    /// checked when the action finally runs, and made current again around it so changes inside are
    /// attributed to the run.
    /// </summary>
    internal static Action<UIApplication> CaptureWork(Action<UIApplication> action)
    {
        var lease = CurrentLease.Value;
        // Outside a run there is nothing to check, and the action is returned unchanged.
        if (lease is null) return action;
        return app =>
        {
            string? rejected = null;
            try
            {
                // A lease that has ended, or an active document that differs from the planned one
                // (including no active document at all), rejects the work.
                if (!lease.Active || !lease.Doc!.Equals(app.ActiveUIDocument?.Document))
                    rejected = "the settings session changed while Pixy was editing the model";
                else if (lease.Validate is { } validate)
                {
                    // Validate is cleared before it is called, so a throwing check is not retried
                    // on the next captured action.
                    var check = validate;
                    lease.Validate = null;
                    if (!check(app)) rejected = "private controls changed while Pixy was editing";
                }
            }
            catch (Exception ex) { rejected = "the settings session could not be checked: " + ex.Message; }
            // A rejected action is skipped entirely; the reason is stored for RunAsync and passed
            // to the tool, and exceptions from the tool's callback are swallowed.
            if (rejected is not null)
            {
                lease.Rejected = rejected;
                try { lease.OnRejected?.Invoke(rejected); } catch { }
                return;
            }
            // The lease is current only while the action runs and the previous value is restored
            // after, so nested captures see the same lease.
            var previous = CurrentLease.Value;
            CurrentLease.Value = lease;
            try { action(app); }
            finally { CurrentLease.Value = previous; }
        };
    }

    // Every model change bumps the revision a plan was captured at.
    static PixyExecution() => PixyActivity.ModelChanged += _ => Interlocked.Increment(ref _revision);

    /// <summary>
    /// The first stamp for a window attaches preview mouse and key handlers and returns 0. Each
    /// later press bumps the counter, so a plan stamped at 0 followed by one click reads 1 at run
    /// time and is refused.
    /// </summary>
    private static long Stamp(Window window) => WindowStamps.GetValue(window, _ =>
    {
        var stamp = new WindowStamp();
        window.PreviewMouseDown += (_, _) => stamp.Value++;
        window.PreviewKeyDown += (_, _) => stamp.Value++;
        return stamp;
    }).Value;

    /// <summary>
    /// A box object, so the event handlers and the lookup share one counter.
    /// </summary>
    private sealed class WindowStamp { public long Value; }

    // ----- document state, captured on the API thread -----

    private sealed class DocumentState
    {
        public Document? Doc;
        /// <summary>
        /// Active view id, then "|" and the sorted selected ids: view 312 with 9 and 4 selected
        /// gives "312|4,9".
        /// </summary>
        public string Selection = "";
        public string? Inputs;
    }

    /// <summary>
    /// Reads the active document on the Revit thread. The result is null when there is no active
    /// document, when it is read-only, when it is modifiable (a transaction is open), or when the
    /// work cannot be queued.
    /// </summary>
    private static async Task<DocumentState?> CurrentDocumentAsync(CancellationToken cancel,
        Func<UIApplication, string?>? inputs = null)
    {
        // The Revit thread may be busy, so the wait is bounded at 12 s; past
        // it the step fails instead of hanging.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        linked.CancelAfter(TimeSpan.FromSeconds(12));
        // Continuations run asynchronously, so awaiting code does not resume inline inside the
        // Revit callback.
        var done = new TaskCompletionSource<DocumentState?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var token = linked.Token;
        if (!ToolManager.RunInRevitContext(app =>
        {
            // If the bounded wait has already ended, the callback leaves the task unset; the
            // awaiting side has already thrown.
            if (token.IsCancellationRequested) return;
            try
            {
                var ui = app.ActiveUIDocument;
                // Inputs is evaluated in the same callback, so the approval inputs and the
                // selection come from one moment.
                done.TrySetResult(ui is not null && !ui.Document.IsReadOnly &&
                    !ui.Document.IsModifiable
                    ? new DocumentState
                    {
                        Doc = ui.Document,
                        Selection = ui.ActiveView.Id.Value + "|" +
                            string.Join(",", ui.Selection.GetElementIds()
                                .Select(id => id.Value).OrderBy(id => id)),
                        Inputs = inputs?.Invoke(app)
                    }
                    : null);
            }
            catch (Exception ex) { done.TrySetException(ex); }
        })) return null;
        // WaitAsync throws OperationCanceledException on the 12 s limit or on caller cancellation,
        // so callers get an exception rather than null in that case.
        return await done.Task.WaitAsync(token).ConfigureAwait(true);
    }

    // ----- plan -----

    private static async Task<string?> SettingsSignatureAsync(string toolId)
    {
        // Sorted by key, so dictionary order does not matter: {b=2, a=1} yields "a=1; b=2". The
        // result is null when the current values cannot be read.
        var values = await PixyToolSettings.CurrentValuesAsync(toolId).ConfigureAwait(true);
        return values is null ? null : string.Join("; ", values
            .OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
    }

    /// <summary>
    /// Builds a preview without changing the model. Each precondition that fails returns a plan
    /// with an empty id, which RunAsync cannot find; only a plan that passes every check is stored
    /// and gets a usable id.
    /// </summary>
    public static async Task<ExecutionPlan> PlanAsync(string toolId,
        IReadOnlyDictionary<string, string>? values, CancellationToken cancel)
    {
        // A null value set is treated as asking for no settings changes.
        values ??= new Dictionary<string, string>();
        var toolName = PixyToolSettings.ToolName(toolId);
        // A null toolId is looked up as "" and is blocked as an unknown tool.
        if (!ToolSchemas.All.ContainsKey(toolId ?? ""))
            return Blocked(toolId, toolName, "that is not a tool Pixy can set up");
        if (PixyTrialGate.IsOver(toolId))
            return Blocked(toolId, toolName, PixyTrialGate.RunsUsedUpForPet(toolName));
        // Reads the runner state from the open settings window; Safe turns a throwing Blocker or
        // ContextReader into null.
        ReadyState? ready = await PixyToolSettings.OnOpenTool(toolId, (binder, window) => new ReadyState
        {
            Window = window,
            WindowRevision = Stamp(window),
            Inputs = binder.Runner?.ApprovalInputs,
            OnRejected = binder.Runner?.OnRejected,
            CanRun = binder.Runner?.ModifiesModel ?? false,
            Button = binder.Runner?.Button,
            Blocker = Safe(() => binder.Runner?.Blocker?.Invoke()),
            Context = Safe(() => binder.ContextReader?.Invoke()) ?? ""
        }).ConfigureAwait(true);
        if (ready is null)
            return Blocked(toolId, toolName, toolName + "'s settings window is not open — open it first");
        // CanRun comes from ModifiesModel, so a tool that does not change the model has nothing to
        // preview.
        if (!ready.CanRun)
            return Blocked(toolId, toolName, toolName + " has no Run to preview");
        DocumentState? state = await CurrentDocumentAsync(cancel, ready.Inputs)
            .ConfigureAwait(true);
        if (state is null)
            return Blocked(toolId, toolName, "open a project document before asking for an execution plan");
        // Read after the document state; compared again at the end to catch model edits made while
        // the proposal was being prepared.
        var revision = Interlocked.Read(ref _revision);
        // Taken before ProposeAsync, so it reflects the settings as they were before this
        // proposal.
        var conversationState = await SettingsSignatureAsync(toolId).ConfigureAwait(true);

        List<string> changes = [], problems = [];
        string? proposalId = null;
        // Values are proposed only when some are given; otherwise the current settings are
        // summarized instead.
        if (values.Count > 0)
        {
            var proposal = await PixyToolSettings.ProposeAsync(toolId, values, cancel)
                .ConfigureAwait(true);
            // NothingNew is not a problem: re-proposing values that are already set simply yields
            // no changes.
            problems.AddRange(proposal.Problems.Where(p => p != PixyToolSettings.NothingNew));
            if (proposal.HasChanges)
            {
                proposalId = proposal.ProposalId;
                changes.AddRange(proposal.Changes);
            }
            // Any other problem returns a plan with an empty id, so nothing can be run from it.
            if (problems.Count > 0)
                return new ExecutionPlan("", toolId, toolName, [], [], problems,
                    "Settings were not changed; the preview has not been resized or captured", true);
        }

        // A tool that cannot run right now blocks the plan before any
        // preview is built.
        var blockedByMode = ready.Blocker;
        if (!string.IsNullOrEmpty(blockedByMode))
            return new ExecutionPlan("", toolId, toolName, [], changes, problems,
                blockedByMode, true);

        // Preview lines are plain text for the person; only the first two go into the activity
        // log.
        List<string> preview = ["I would run " + toolName + " — press " + ready.Button +
            " once the guard is closed and not before."];
        preview.Add("The document I would change: " +
            (ready.Context.Length > 0 ? ready.Context.Trim() : "the open project"));
        if (changes.Count > 0)
            preview.Add("The settings I would commit first: " +
                string.Join("; ", changes.Select(change => "- " + change)));
        else
        {
            // Without proposed changes, the current settings are shown instead, read through
            // CurrentSummaryAsync.
            var summary = await PixyToolSettings.CurrentSummaryAsync(toolId, 100, true)
                .ConfigureAwait(true);
            preview.Add("Current settings: " +
                (summary.Length > 0 ? summary : "not open to read"));
        }
        if (ToolSchemas.SupportsBim(toolId))
            preview.Add("BIM template: " +
                (ZalnoNiaState.Enabled ? "in use; those guards apply" : "off right now"));
        preview.Add("I would clean up the overlay strokes once — one undo step " +
            "after the run finishes, or after Stop if I stop earlier.");
        preview.Add("I would explain whatever finished, failed, or was stopped short, and " +
            "name any undoable model change as an undo point.");
        // Only tools without approval inputs are held to the revision check here; for the others,
        // RunAsync compares the input strings instead.
        if (ready.Inputs is null && Interlocked.Read(ref _revision) != revision)
            return Blocked(toolId, toolName, "the model changed while settings were being prepared — preview again");

        var id = NewId("plan_");
        lock (Gate)
        {
            // Expired plans are pruned here, and only here.
            foreach (var dead in Plans.Where(p => DateTime.UtcNow - p.Value.CreatedUtc > PlanLifetime)
                .Select(p => p.Key).ToList()) Plans.Remove(dead);
            Plans[id] = new()
            {
                Id = id,
                ToolId = toolId,
                ToolName = toolName,
                ProposalId = proposalId,
                Button = ready.Button,
                Changes = changes,
                CreatedUtc = DateTime.UtcNow,
                Doc = state.Doc!,
                Window = ready.Window,
                WindowRevision = ready.WindowRevision,
                Context = ready.Context,
                Selection = state.Selection,
                Inputs = state.Inputs,
                Settings = conversationState!,
                Revision = revision,
                Bim = ZalnoNiaState.Enabled
            };
        }
        // Only the first two preview lines, the run sentence and the document line, are logged.
        PixyActivity.Record("preview", "Previewed " + toolName + ": " + string.Join(" ", preview.Take(2)));
        return new ExecutionPlan(id, toolId, toolName, preview, changes, problems, null, true);
    }

    /// <summary>
    /// The empty id marks a plan that cannot be run.
    /// </summary>
    private static ExecutionPlan Blocked(string? toolId, string? name, string why) =>
        new("", toolId ?? "", name ?? "", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), why, true);

    // ----- what ran -----

    // Find the opened run window for the exact tool, force-fill the proposal
    // already previewed in Settings, then let that same window run.
    public static async Task<ExecutionReport> RunAsync(string planId, CancellationToken cancel,
        IProgress<string>? progress = null)
    {
        // 1. The plan must exist and be fresh.
        progress?.Report("Checking preview and approval...");
        // Looked up and removed under one lock, so two concurrent runs cannot both consume the
        // same plan.
        Plan? plan;
        lock (Gate)
        {
            // A null id is looked up as "", and an expired plan is refused even though it is still
            // stored.
            if (!Plans.TryGetValue(planId ?? "", out plan) ||
                DateTime.UtcNow - plan.CreatedUtc > PlanLifetime)
                return NotRun("", "that preview is missing or expired — ask for a fresh one", false);
            // Consumed either way: either the run fires, or a later call must
            // ask for a fresh preview.
            Plans.Remove(planId);
        }
        // Cancellation at this point reports a cancelled run with no problem text.
        if (cancel.IsCancellationRequested) return NotRun(plan.ToolName, "", true);
        // The trial gate is checked again because runs may have been used up since the preview.
        if (PixyTrialGate.IsOver(plan.ToolId))
            return NotRun(plan.ToolName, PixyTrialGate.RunsUsedUpForPet(plan.ToolName), false);

        // 2. The settings window identifies the exact module.
        ReadyState? ready = await PixyToolSettings.OnOpenTool(plan.ToolId, (binder, window) => new ReadyState
        {
            Window = window,
            WindowRevision = Stamp(window),
            Inputs = binder.Runner?.ApprovalInputs,
            OnRejected = binder.Runner?.OnRejected,
            CanRun = binder.Runner?.ModifiesModel ?? false,
            Blocker = Safe(() => binder.Runner?.Blocker?.Invoke()),
            Context = Safe(() => binder.ContextReader?.Invoke()) ?? ""
        }).ConfigureAwait(true);
        if (ready is null)
            return NotRun(plan.ToolName, plan.ToolName + "'s settings window is not open anymore — open it and ask again.", false);
        if (!ready.CanRun)
            return NotRun(plan.ToolName, plan.ToolName + " has no Run to perform.", false);

        // 3. Re-check the tool's blocker and the document/window preconditions.
        var blocker = ready.Blocker;
        // The tool's own blocker is read fresh; a non-empty text aborts the run.
        if (!string.IsNullOrEmpty(blocker)) return NotRun(plan.ToolName, blocker, false);
        // May throw on the 12 s timeout; that exception leaves RunAsync uncaught.
        var state = await CurrentDocumentAsync(cancel, ready.Inputs).ConfigureAwait(true);
        // The checks run in order and the first mismatch wins: no document, another document,
        // another window, changed settings, flipped BIM flag, and then either the approval inputs
        // or the selection, window stamp, context text and revision. One click in the window after
        // the preview gives "the project changed".
        var staleReason = state is null ? "project changed after preview; no document action was attempted"
            : !state.Doc!.Equals(plan.Doc) ? "the open document changed"
            : ready.Window != plan.Window ? "the tool window changed"
            : await SettingsSignatureAsync(plan.ToolId).ConfigureAwait(true) != plan.Settings
                ? "the settings changed" : ZalnoNiaState.Enabled != plan.Bim ? "the BIM setting changed"
                : ready.Inputs is not null ? state.Inputs != plan.Inputs ? "the data-only approval inputs changed"
                : null : state.Selection != plan.Selection || ready.WindowRevision != plan.WindowRevision ||
                    ready.Context != plan.Context || Interlocked.Read(ref _revision) != plan.Revision
                    ? "the project changed" : null;
        if (staleReason is not null)
            return NotRun(plan.ToolName, staleReason + "; ask for a fresh preview before proceeding", false);

        // 4. Commit the previewed settings, then press the tool's own Run.
        var changesApplied = new List<string>();
        // Settings are committed only when the preview carried a proposal with changes.
        if (plan.ProposalId is not null)
        {
            progress?.Report("Applying settings...");
            var applied = await PixyToolSettings.ApplyAsync(plan.ProposalId, cancel).ConfigureAwait(true);
            // Deferred, unapplied or problematic commits all stop here, before Run is pressed.
            if (!applied.Applied || applied.Deferred || !string.IsNullOrEmpty(applied.Problem))
                return NotRun(plan.ToolName, applied.Problem ?? "the preview could not be committed", false);
            // The applied changes are reported even if a later step stops the run.
            changesApplied.AddRange(applied.Changes);
        }
        // Give the settings panel a moment to settle before the document is
        // checked again.
        try { await Task.Delay(450, cancel).ConfigureAwait(true); }
        catch (OperationCanceledException)
        {
            // Cancellation during the settle delay reports which settings were already committed,
            // if any.
            return new ExecutionReport("", plan.ToolName, false, false, true, changesApplied, 0, 0, 0,
                Array.Empty<string>(), new[] { changesApplied.Count > 0
                    ? "Cancelled during the panel close; no run was started" : "Cancelled before any action" }, null, false);
        }

        // Re-prove the committed state after the wait and immediately before a
        // fresh lease.
        var launchState = await CurrentDocumentAsync(cancel, ready.Inputs).ConfigureAwait(true);
        // Re-checks the document after the delay; with approval inputs only they are compared,
        // otherwise the selection and revision. The window stamp is checked again when Run is
        // pressed.
        if (launchState is null || !launchState.Doc!.Equals(plan.Doc) ||
            (ready.Inputs is null
                ? launchState.Selection != plan.Selection || Interlocked.Read(ref _revision) != plan.Revision
                : launchState.Inputs != plan.Inputs))
            return NotRun(plan.ToolName,
                "the document changed while the panel was closing; no run was started", false);
        // Validate combines cancellation with a fresh read of the approval inputs and runs at the
        // first captured piece of work.
        var runLease = new ExecutionLease
        {
            Doc = plan.Doc,
            OnRejected = ready.OnRejected,
            Validate = app => !cancel.IsCancellationRequested &&
                (ready.Inputs is null || ready.Inputs(app) == plan.Inputs)
        };
        // The watch counts only changes made while this lease is current.
        var watch = new ModelWatch(plan.Doc, runLease.Id);
        // Started before Run is pressed, so changes Run makes synchronously are already seen.
        watch.Start();
        var start = DateTime.UtcNow;
        // Set once the tool has reported busy, so a later "not busy" can mean it finished.
        var sawBusyState = false;
        try
        {
            // OnOpenTool yields null when the window is gone or the callback declines, and that is
            // reported as not finding the tool.
            if (await PixyToolSettings.OnOpenTool<object?>(plan.ToolId, (binder, window) =>
            {
                cancel.ThrowIfCancellationRequested();
                // Reconfirm the exact window and, without approval inputs,
                // that nobody touched it since the preview.
                if (!ReferenceEquals(window, plan.Window) ||
                    ready.Inputs is null && Stamp(window) != plan.WindowRevision ||
                    !string.IsNullOrEmpty(binder.Runner?.Blocker?.Invoke()))
                    return null;
                // Logged before Run is pressed, so the log shows the attempt even if Run throws.
                PixyActivity.Record("act", "Starting the accepted " + plan.ToolName + " plan: pressing " +
                    plan.Button + " now");
                // Makes the lease current around Run, so synchronous edits and any work wrapped by
                // CaptureWork carry it; the previous value is restored afterwards.
                var previous = CurrentLease.Value;
                CurrentLease.Value = runLease;
                try { binder.Runner!.Run!(); }
                finally { CurrentLease.Value = previous; }
                return true;
            }).ConfigureAwait(true) is null)
                return NotRun(plan.ToolName, plan.ToolName + " could not be found again to press Run", false);
            progress?.Report("Running Printmaking Magic...");

            // 5. Wait until the tool is no longer busy and the model changes
            // have gone quiet, or the run times out.
            while (true)
            {
                // Polls every 300 ms; the delay does not observe cancel, so the loop ends only
                // through the stop rules below or RunTimeout.
                await Task.Delay(300).ConfigureAwait(true);
                // The status is null when the settings window is no longer open.
                var status = await PixyToolSettings.OnOpenTool(plan.ToolId, (binder, window) => new BusyState
                {
                    HasBusy = binder.Runner?.Busy is not null,
                    Busy = Safe(() => binder.Runner?.Busy?.Invoke() ?? false)
                }).ConfigureAwait(true);
                // Before any change LastChangeUtc is DateTime.MinValue, so quietFor is huge; the
                // rules check watch.Any wherever that matters.
                var quietFor = (DateTime.UtcNow - watch.LastChangeUtc).TotalSeconds;
                var ageSeconds = (DateTime.UtcNow - start).TotalSeconds;
                if (status is not null)
                {
                    // With a Busy probe, the loop stops when the tool is idle, has been seen busy
                    // or is older than 2.5 s, and the model is quiet for 1 s. Without a probe, it
                    // stops 3 s after the last change, or at 90 s with none. With the window gone,
                    // the limits are 2.5 s and 20 s. A tool busy until 5 s whose last change is at
                    // 5.2 s stops at the first poll after 6.2 s.
                    if (status.Busy) sawBusyState = true;
                    else if (status.HasBusy
                        ? (sawBusyState || ageSeconds > 2.5) && (!watch.Any || quietFor > 1.0)
                        : (watch.Any ? quietFor > 3.0 : ageSeconds > 90.0)) break;
                }
                else if (watch.Any ? quietFor > 2.5 : ageSeconds > 20.0) break;
                // Hard stop at RunTimeout; verification still follows.
                if (DateTime.UtcNow - start >= RunTimeout) break;
            }
        }
        finally
        {
            // The lease never outlives this call, and the observer is removed
            // even when the wait throws or is cancelled.
            runLease.Active = false;
            // Unsubscribing here means changes after the wait are not counted, and the lease is
            // inactive before verification starts.
            watch.Stop();
        }
        // A rejected run is not completion and leaves no revert point.
        if (runLease.Rejected is { } rejected)
            return NotRun(plan.ToolName, rejected, cancel.IsCancellationRequested);

        // 6. Verify from the model changes Revit reported, not from the
        // tool's own numbers.
        var outcomeAfter = await PixyToolSettings.OnOpenTool(plan.ToolId, (binder, _) => Safe(() => binder.Runner?.Outcome?.Invoke())).ConfigureAwait(true);
        // The tool's own outcome text is reported only as detail; success is judged from the
        // verdict.
        var failureDetail = outcomeAfter;
        progress?.Report("Verifying model changes...");
        // Runs on the API thread against a snapshot of what the watch collected.
        var verdict = await VerifyAsync(watch).ConfigureAwait(true);
        // A revert point exists only when at least one added element was recorded with its
        // UniqueId.
        var revertId = verdict.Added.Count > 0 ? NewId("run_") : "";
        if (revertId.Length > 0)
        {
            lock (Gate)
            {
                // Expired run records are pruned only when a new one is stored.
                foreach (var dead in Runs.Where(r => DateTime.UtcNow - r.Value.FinishedUtc > RunLifetime)
                    .Select(r => r.Key).ToList()) Runs.Remove(dead);
                // This record has no Custom delegate, so Revert deletes from Added by fingerprint.
                Runs[revertId] = new()
                {
                    Id = revertId, ToolName = plan.ToolName, Doc = verdict.Doc!,
                    Added = verdict.Added, FinishedUtc = DateTime.UtcNow
                };
            }
        }
        // The log line uses the verdict's counts, not the tool's own numbers.
        PixyActivity.Record("act", plan.ToolName + ": " + verdict.AddedCount + " added, " +
            verdict.Modified + " modified, " + verdict.Removed + " removed" +
            (verdict.Problems.Count > 0 ? " — " + string.Join(" ", verdict.Problems) : ""));
        // Success needs no problems and at least one new model element. The final flag offers a
        // revert only when a record exists, no foreign change was seen and there were no problems.
        return new ExecutionReport(revertId, plan.ToolName, true,
            verdict.Problems.Count == 0 && verdict.AddedCount > 0, false, changesApplied,
            verdict.AddedCount, verdict.Modified, verdict.Removed, verdict.Created, verdict.Problems,
            string.IsNullOrWhiteSpace(failureDetail) ? null : failureDetail.Trim(),
            revertId.Length > 0 && !watch.ForeignChange && verdict.Problems.Count == 0);
    }

    /// <summary>
    /// An empty reason yields no problem entries, which is how the early cancellation is reported.
    /// </summary>
    private static ExecutionReport NotRun(string tool, string why, bool cancelled = false) =>
        new("", tool ?? "", false, false, cancelled, Array.Empty<string>(), 0, 0, 0,
            Array.Empty<string>(), why.Length > 0 ? new[] { why } : Array.Empty<string>(), null, false);

    /// <summary>
    /// Runner state read from the open settings window at one moment.
    /// </summary>
    private sealed class ReadyState
    {
        public bool CanRun;
        public string? Button;
        /// <summary>
        /// Non-empty text means the tool cannot run now; a throwing Blocker reads as null.
        /// </summary>
        public string? Blocker;
        public string Context = "";
        /// <summary>
        /// Compared by reference against the plan's window.
        /// </summary>
        public object Window = null!;
        public long WindowRevision;
        /// <summary>
        /// When non-null, the string it returns replaces the selection, revision and window-stamp
        /// checks.
        /// </summary>
        public Func<UIApplication, string?>? Inputs;
        public Action<string>? OnRejected;
    }

    private sealed class BusyState
    {
        /// <summary>
        /// Whether the tool offers a Busy probe at all; this decides which stop rule applies.
        /// </summary>
        public bool HasBusy;
        /// <summary>
        /// False also when the probe throws, because Safe maps exceptions to false.
        /// </summary>
        public bool Busy;
    }

    private sealed class Verdict
    {
        public Document? Doc;
        /// <summary>
        /// May hold fewer entries than AddedCount, since elements past MaxVerified are counted but
        /// not recorded.
        /// </summary>
        public List<(string UniqueId, string Fingerprint)> Added = new();
        public int AddedCount;
        public int Modified;
        public int Removed;
        /// <summary>
        /// Summary lines such as "12 Walls", sorted by count, plus an optional line of internal
        /// references.
        /// </summary>
        public List<string> Created = [];
        public List<string> Problems = new();
    }

    /// <summary>
    /// Collects element ids for one document from ModelChanged, counting only events raised while
    /// the matching lease is current.
    /// </summary>
    private sealed class ModelWatch
    {
        private readonly Document _doc;
        private readonly string _correlation;
        public bool ForeignChange { get; private set; }

        public ModelWatch(Document doc, string correlation)
        {
            _doc = doc; _correlation = correlation;
        }
        private readonly object _gate = new();
        /// <summary>
        /// An id may end up in both added and deleted when the run created and then removed it;
        /// VerifyAsync nets these out.
        /// </summary>
        private readonly HashSet<ElementId> _added = new(), _modified = new(), _deleted = new();
        private bool _undone, _rolledBack;
        /// <summary>
        /// Stays at MinValue until the first counted change.
        /// </summary>
        private DateTime _lastChangeUtc = DateTime.MinValue;
        public DateTime LastChangeUtc { get => _lastChangeUtc; private set => _lastChangeUtc = value; }
        public bool Any { get; private set; }

        /// <summary>
        /// Start and Stop must be paired; RunAsync calls Stop in a finally block.
        /// </summary>
        public void Start() => PixyActivity.ModelChanged += OnChanged;
        public void Stop() => PixyActivity.ModelChanged -= OnChanged;

        private void OnChanged(DocumentChangedEventArgs e)
        {
            var doc = e.GetDocument();
            lock (_gate)
            {
                // Changes to other open documents are ignored and do not count as foreign.
                if (!_doc.Equals(doc)) return;
                // If the lease has moved, another API edit was queued behind
                // this run and its changes are not this execution's work;
                // don't count, undo, or delete them.
                if (CurrentLease.Value?.Id != _correlation) { ForeignChange = true; return; }
                // Undo or redo during the run only raises a flag; the ids are still collected.
                if (e.Operation is UndoOperation.TransactionUndone or UndoOperation.TransactionRedone) _undone = true;
                if (e.Operation is UndoOperation.TransactionRolledBack or UndoOperation.TransactionGroupRolledBack) _rolledBack = true;
                foreach (var id in e.GetAddedElementIds()) _added.Add(id);
                foreach (var id in e.GetModifiedElementIds()) _modified.Add(id);
                foreach (var id in e.GetDeletedElementIds()) _deleted.Add(id);
                // Any and LastChangeUtc drive RunAsync's quiet-time stop rules.
                Any = true;
                LastChangeUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns copies taken under the lock, so VerifyAsync works on stable sets even if events
        /// still arrive.
        /// </summary>
        public (Document? Doc, HashSet<ElementId> Added, HashSet<ElementId> Modified,
            HashSet<ElementId> Deleted, bool Undone, bool RolledBack) Snapshot()
        {
            lock (_gate) return (_doc, new(_added), new(_modified), new(_deleted), _undone, _rolledBack);
        }
    }

    // Entered on the API thread: classify this execution's touched model ids
    // and note problems; the document is only read.
    private static async Task<Verdict> VerifyAsync(ModelWatch watch)
    {
        var verdict = new Verdict();
        var changes = watch.Snapshot();
        // No counted change means there is nothing to verify or revert, and a single problem is
        // reported.
        if (changes.Doc is null || !watch.Any)
        {
            verdict.Problems.Add("Revit reported no model changes during the run");
            return verdict;
        }
        // Continuations run asynchronously so the awaiting code does not resume on the Revit
        // thread.
        var done = new TaskCompletionSource<Verdict>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!ToolManager.RunInRevitContext(app =>
        {
            try
            {
                var doc = changes.Doc;
                verdict.Doc = doc;
                // A closed project ends verification with that one problem.
                if (!doc.IsValidObject) { verdict.Problems.Add("the project closed before verification finished"); done.TrySetResult(verdict); return; }
                // Net additions: an element created and then deleted within the run is dropped.
                var added = changes.Added.Where(id => !changes.Deleted.Contains(id))
                    .ToList();
                // Counts pre-existing elements that were deleted and are still missing.
                verdict.Removed = changes.Deleted.Count(id => !changes.Added.Contains(id) &&
                    doc.GetElement(id) is null);
                // Counts pre-existing model-category elements that were changed, leaving out
                // types, views, materials and data storage.
                verdict.Modified = changes.Modified.Count(id => !changes.Added.Contains(id) &&
                    !changes.Deleted.Contains(id) &&
                    doc.GetElement(id) is { Category.CategoryType: CategoryType.Model } element &&
                    element is not (ElementType or View or Material or DataStorage));
                var byCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var hints = new Dictionary<long, string>();
                var missing = 0;
                var missingGeometry = 0;
                var verified = 0;
                foreach (var id in added)
                {
                    var item = doc.GetElement(id);
                    if (item is null) { missing++; continue; }
                    // Only model-category instances count as added; types, views and annotation
                    // are skipped.
                    if (item is ElementType || item.Category is not { CategoryType: CategoryType.Model } ||
                        item is View) continue;
                    verdict.AddedCount++;
                    var category = item.Category.Name;
                    // Per-category tally that feeds the Created summary lines.
                    byCategory[category] = byCategory.TryGetValue(category, out var seen) ? seen + 1 : 1;
                    // Past the cap the element stays counted but gets no hint, geometry check or
                    // revert entry.
                    if (verified++ >= MaxVerified) continue;
                    // Name a model element whose id appears in this element's
                    // name — bounded to six.
                    if (hints.Count < 6)
                        foreach (Match match in Regex.Matches(item.Name ?? "", @"\d{5,12}"))
                        {
                            // A digit run that fails to parse, is the element's own id, or is
                            // already hinted is skipped. A new element named "Tag 123456", where
                            // 123456 is an existing wall, would add that wall's category, name and
                            // id.
                            if (!long.TryParse(match.Value, out var candidate) ||
                                candidate == item.Id.Value || hints.ContainsKey(candidate)) continue;
                            var hinted = doc.GetElement(new ElementId(candidate));
                            if (hinted is null || hinted.Category is not { CategoryType: CategoryType.Model } ||
                                hinted is ElementType) continue;
                            hints[candidate] = hinted.Category.Name + " \"" + hinted.Name +
                                "\" (type/object id " + candidate + ")";
                            // At most one hint per element, and the count check above limits the
                            // whole list to six.
                            break;
                        }
                    // An element without usable geometry still counts as added but is reported as
                    // a problem.
                    if (!HasGeometry(item)) missingGeometry++;
                    var fingerprint = "";
                    // A failed fingerprint leaves "", which makes Revert keep that element.
                    try { fingerprint = BimQuantities.CurrentFingerprint(item); } catch (Exception) { }
                    verdict.Added.Add((item.UniqueId, fingerprint));
                }
                // Sorted by count, largest first, as "count category".
                verdict.Created.AddRange(byCategory.OrderByDescending(c => c.Value)
                    .Select(c => c.Value + " " + c.Key));
                if (hints.Count > 0) verdict.Created.Add("Internal references: " + string.Join(", ", hints.Values));
                if (missing > 0) verdict.Problems.Add(missing + " touched model element(s) no longer exist");
                if (missingGeometry > 0) verdict.Problems.Add(missingGeometry + " new element(s) have no geometry");
                if (verified > MaxVerified) verdict.Problems.Add("only the first " + MaxVerified + " new element(s) were geometry-verified");
                // Any modification or removal of pre-existing elements is reported as a problem,
                // which also removes the revert offer in RunAsync.
                if (verdict.Modified > 0 || verdict.Removed > 0)
                    verdict.Problems.Add("existing guarded model elements changed");
                if (verdict.AddedCount == 0) verdict.Problems.Add("Revit did not report any new model elements");
                if (watch.ForeignChange) verdict.Problems.Add("another model change was queued during the run; inspect Changes before assuming sole authorship");
                if (changes.RolledBack) verdict.Problems.Add("a failed transaction was rolled back; inspect Changes before treating this as complete");
                if (changes.Undone) verdict.Problems.Add("an undone transaction was replayed during the run; inspect Changes before reverting");
            }
            catch (Exception ex) { verdict.Problems.Add("verification failed: " + ex.Message); }
            // Outside the try block, so the task always completes once the callback runs.
            done.TrySetResult(verdict);
        })) { verdict.Problems.Add("the Revit verification context is unavailable"); return verdict; }
        // Waits at most 60 s; on timeout the verdict built so far is returned with a timeout
        // problem added.
        var completed = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(60))).ConfigureAwait(true);
        if (completed != done.Task)
        {
            verdict.Problems.Add("verification timed out after 60 s");
            return verdict;
        }
        // The task has already completed, so reading Result does not block.
        return done.Task.Result;
    }

    /// <summary>
    /// Uses coarse detail; any exception is treated as having no geometry.
    /// </summary>
    private static bool HasGeometry(Element e)
    {
        try
        {
            var geo = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Coarse });
            return geo is not null && Any(geo);
        }
        catch { return false; }

        // Counts solids with faces, meshes with triangles and any curve, descending into
        // instances; other geometry objects do not count.
        static bool Any(GeometryElement geo)
        {
            foreach (var obj in geo)
            {
                if (obj is Solid solid) { if (solid.Faces.Size > 0) return true; continue; }
                if (obj is Mesh mesh) { if (mesh.NumTriangles > 0) return true; continue; }
                if (obj is Curve) return true;
                if (obj is GeometryInstance inst && Any(inst.GetInstanceGeometry())) return true;
            }
            return false;
        }
    }

    // ----- revert: Undo-on-demand, carefully -----

    // The removal is one named transaction; pinned elements and elements
    // changed since the run are kept.
    public static async Task<RevertReport> RevertAsync(string runId, CancellationToken cancel)
    {
        // The record is not removed on lookup, so a failed revert can be retried.
        RunRecord? run;
        lock (Gate)
        {
            if (!Runs.TryGetValue(runId ?? "", out run))
                return new RevertReport(false, 0, 0, "that run is no longer available — nothing was changed");
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Caps the whole revert at 60 s.
        linked.CancelAfter(TimeSpan.FromSeconds(60));
        var request = linked.Token;
        var done = new TaskCompletionSource<RevertReport>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!ToolManager.RunInRevitContext(app =>
        {
            // If the limit has already passed, the callback does nothing and the awaiting side has
            // already thrown.
            if (request.IsCancellationRequested) return;
            var active = app.ActiveUIDocument?.Document;
            // The run's document must still be valid and be the active one; otherwise nothing is
            // touched.
            if (active is null || run.Doc is null || !run.Doc.IsValidObject || !run.Doc.Equals(active))
            {
                done.TrySetResult(new RevertReport(false, 0, 0, "the project being modified is no longer open — nothing was changed"));
                return;
            }
            try
            {
                // Views are closed before the removal; CloseCreatedViews swallows its own errors,
                // so a failure there does not stop the revert.
                CloseCreatedViews(app.ActiveUIDocument!, run);
                done.TrySetResult(Revert(run));
            }
            catch (Exception ex)
            {
                // An exception from Revert, including a rethrown Delete failure after rollback,
                // becomes a failure report.
                done.TrySetResult(new RevertReport(false, 0, 0,
                    "nothing was changed — the undo itself failed: " + ex.Message + "."));
            }
        })) return new RevertReport(false, 0, 0, "the project is not open — nothing was changed");
        // Throws OperationCanceledException on the 60 s limit or on caller cancellation.
        var report = await done.Task.WaitAsync(request).ConfigureAwait(true);
        // Only a successful revert drops the record.
        if (report.Reverted)
            lock (Gate) Runs.Remove(runId);
        return report;
    }

    // A tool may open a view of its own for the work. On revert, the open
    // views this run created are closed, after moving the person to a view
    // that stays if one of them is active.
    private static void CloseCreatedViews(UIDocument ui, RunRecord run)
    {
        // Does nothing unless the run listed views it created.
        if (ui is null || run.Created is null || run.Created.Count == 0) return;
        try
        {
            var doc = ui.Document;
            var created = new HashSet<string>(run.Created, StringComparer.Ordinal);
            // Matches views by UniqueId, because element ids are what the open UI views expose.
            bool IsCreated(ElementId id) => doc.GetElement(id) is { } element &&
                created.Contains(element.UniqueId);
            var open = ui.GetOpenUIViews().ToList();
            var close = open.Where(v => IsCreated(v.ViewId)).ToList();
            if (close.Count == 0) return;
            // Only runs when the active view is one this run created.
            if (IsCreated(ui.ActiveView.Id))
            {
                // The active view cannot be closed; move the person off it first.
                var existing = open.FirstOrDefault(v => !IsCreated(v.ViewId))?.ViewId;
                var target = existing is not null
                    ? doc.GetElement(existing) as View
                    : new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate && v.CanBePrinted &&
                            !created.Contains(v.UniqueId) &&
                            v is ViewPlan or View3D or ViewSheet);
                // With no target the active view stays, and its close attempt below fails
                // silently.
                if (target is not null) ui.ActiveView = target;
            }
            // The open views are re-read after the switch, since the active view may have changed.
            foreach (var view in ui.GetOpenUIViews().ToList().Where(v => IsCreated(v.ViewId)))
                try { view.Close(); } catch { /* closing failed; the stray view stays */ }
        }
        catch { /* closing views is best effort */ }
    }

    private static RevertReport Revert(RunRecord run)
    {
        var doc = run.Doc;
        // A stale document handle ends the revert without changes.
        if (doc is null || !doc.IsValidObject)
            return new RevertReport(false, 0, 0, "the project is no longer open — nothing to revert");
        // A read-only document, or one with an open transaction, is refused.
        if (doc.IsReadOnly || doc.IsModifiable)
            return new RevertReport(false, 0, 0, "the project is busy — try again when it is idle");
        // A run that registered its own revert is undone by that call.
        if (run.Custom is { } custom) return custom(doc);
        // Delete only what the record proves this run made — fingerprint still
        // matching and the object not pinned.
        var delete = new List<ElementId>();
        // gone counts elements already deleted, pinned counts pinned ones, and changed counts
        // fingerprint mismatches or missing fingerprints.
        var gone = 0; var pinned = 0; var changed = 0;
        foreach (var (uniqueId, fingerprint) in run.Added)
        {
            // Looked up by UniqueId, which is what the record stores.
            var item = doc.GetElement(uniqueId);
            if (item is null) { gone++; continue; }
            if (item.Pinned) { pinned++; continue; }
            var current = "";
            try { current = BimQuantities.CurrentFingerprint(item); } catch (Exception) { }
            // A missing or differing fingerprint keeps the element: recorded "a1" with current
            // "a2" counts as changed.
            if (fingerprint.Length == 0 || current.Length == 0 || current != fingerprint) { changed++; continue; }
            delete.Add(item.Id);
        }
        // With nothing to delete, no transaction is opened and the reasons are reported.
        if (delete.Count == 0)
            return new RevertReport(false, 0, pinned + changed,
                "nothing this run added is still eligible to remove — " + Kept(gone, pinned, changed) + ".");
        using var transaction = new Transaction(doc, "Removed " + run.ToolName + " placements");
        transaction.Start();
        ICollection<ElementId> removed;
        // A throwing Delete rolls back and rethrows, and RevertAsync reports that the undo failed.
        try { removed = doc.Delete(delete); }
        catch { transaction.RollBack(); throw; }
        // Delete also returns the dependent elements it removed. If any of them was not on the
        // list, such as an element hosted on a deleted one, everything is rolled back.
        if (removed.Any(id => !delete.Contains(id)))
        {
            transaction.RollBack();
            return new RevertReport(false, 0, delete.Count,
                "the removal would have taken model elements this run did not add — nothing was changed");
        }
        // A commit that does not end in Committed is reported as not accepted.
        if (transaction.Commit() != TransactionStatus.Committed)
            return new RevertReport(false, 0, 0, "Revit did not accept the removal");
        // Counts only the requested ids that were actually removed.
        var n = delete.Count(id => removed.Contains(id));
        var message = "Removed " + n + " " + run.ToolName + " element(s) (Undo still works).";
        if (gone + pinned + changed > 0)
            message += " Kept: " + Kept(gone, pinned, changed) + ".";
        message += " Elements this run changed overall are itemized in Changes.";
        PixyActivity.Record("act", "Removed from " + run.ToolName + ": " + n + " elements");
        // The second number is the kept count, pinned plus changed; already-deleted elements are
        // not included.
        return new RevertReport(true, n, pinned + changed, message);
    }

    /// <summary>The plain reasons nothing was removed (Revert's status line).</summary>
    private static string Kept(int gone, int pinned, int changed)
    {
        // With 2 gone and 1 pinned, the result is "2 already deleted, 1 pinned".
        var parts = new List<string>();
        if (gone > 0) parts.Add(gone + " already deleted");
        if (pinned > 0) parts.Add(pinned + " pinned");
        if (changed > 0) parts.Add(changed + " changed outside this run");
        // The fallback text covers a run whose Added list is empty.
        return parts.Count > 0 ? string.Join(", ", parts) : "no attributable elements remained";
    }

    /// <summary>
    /// Any exception from the read becomes null, so a faulty tool callback cannot abort planning or
    /// running.
    /// </summary>
    private static string? Safe(Func<string?> read)
    {
        try { return read(); } catch (Exception) { return null; }
    }

    /// <summary>
    /// Any exception from the read becomes false.
    /// </summary>
    private static bool Safe(Func<bool> read)
    {
        try { return read(); } catch (Exception) { return false; }
    }

    /// <summary>
    /// Six random bytes become twelve lowercase hex digits after the prefix, for example "plan_"
    /// followed by 12 hex characters.
    /// </summary>
    private static string NewId(string prefix)
    {
        var bytes = new byte[6];
        RandomNumberGenerator.Fill(bytes);
        // BitConverter writes dash-separated pairs; removing the dashes and lowering the case
        // gives the compact form.
        return prefix + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
}
