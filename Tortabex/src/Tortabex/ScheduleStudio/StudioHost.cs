/*
 * Collects finished generation runs, turns their tagged elements into schedule rows, and keeps one
 * schedule session per Revit document along with its window. Publish queues a run, and then the
 * idling handler or a Revit-context dispatch calls Process. Process filters queued ids in
 * time-boxed slices, merges eligible ones into the matching session, and reads rows in further
 * slices while that document is active and not modifiable. After reading, it opens the window or
 * makes schedules automatically. DocumentChanged marks sessions dirty so the next pass rereads
 * them. The companion path is two steps: PrepareCompanion issues a short-lived token bound to a
 * session, window and signature, and RunCompanion redeems it once.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Tortabex.Bim;
using Tortabex.Pet;
using PetCompanion.Core.Chat;

namespace Tortabex.ScheduleStudio;

/// <summary>Coordinates generation runs, the shared safe Revit context, and schedule windows.</summary>
internal static class StudioHost
{
    /// <summary>
    /// Set by Install and cleared by Shutdown. A non-null value turns a second Install into a
    /// no-op, and Publish checks it when a dispatch is refused.
    /// </summary>
    private static UIControlledApplication? _application;
    /// <summary>
    /// Outstanding companion plans keyed by a random token. An entry leaves when it is redeemed,
    /// when it is older than ten minutes, or when the map reaches 24 entries.
    /// </summary>
    private static readonly Dictionary<string, CompanionPlan> CompanionPlans = new();
    /// <summary>
    /// One session per document, matched with SameDocument rather than reference equality.
    /// </summary>
    private static readonly List<StudioSession> Sessions = new();
    /// <summary>
    /// Runs waiting to be filtered. A run stays at the head across several passes until all of its
    /// ids are checked.
    /// </summary>
    private static readonly Queue<PendingRun> Pending = new();
    /// <summary>
    /// Keys built from error type plus message that have already produced a message box, so a
    /// repeated failure pops up only once until Shutdown.
    /// </summary>
    private static readonly HashSet<string> ReportedErrors = new(StringComparer.Ordinal);
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Pixy", "ScheduleStudio", "pixy-schedule-studio.log");

    /// <summary>
    /// A session counts only if it has an open window, so sessions without a window are invisible
    /// to the companion path.
    /// </summary>
    private static StudioSession? CompanionSession(UIApplication app) =>
        Sessions.FirstOrDefault(s => s.Window is not null
            && BimGenerationSession.SameDocument(s.Document, app.ActiveUIDocument?.Document));

    /// <summary>
    /// Reports state without changing anything. requiresConfirmation is true only when the window
    /// has no blocker, and the blocker text is passed through unchanged.
    /// </summary>
    internal static CapabilityResult ReadCompanionState(UIApplication app)
    {
        var session = CompanionSession(app);
        if (session is null)
            return CapabilityResult.Fail("The active view is not an open Pixy schedule.");
        return new CapabilityResult("observed", session.Window!.CompanionSummary, true,
            new System.Text.Json.Nodes.JsonObject
            {
                ["kind"] = "schedule-studio",
                ["scheduleOpen"] = true,
                ["requiresConfirmation"] = session.Window.CompanionBlocker is null,
                ["blocker"] = session.Window.CompanionBlocker,
                ["state"] = "open",
            });
    }

    internal static CapabilityPreparation PrepareCompanion(UIApplication app)
    {
        // Throws instead of returning a failure, so a missing session or a window blocker stops
        // preparation before any token exists.
        var session = CompanionSession(app) ?? throw new CapabilityBlockedException("The active view is not an open Pixy schedule.");
        var blocker = session.Window!.CompanionBlocker;
        if (blocker is not null)
            throw new CapabilityBlockedException(blocker);
        // Expired plans are pruned first. If 24 or more still remain, all are dropped, so an
        // unexpired token can stop working early.
        foreach (var expired in CompanionPlans.Where(p => DateTime.UtcNow - p.Value.Created > TimeSpan.FromMinutes(10))
                     .Select(p => p.Key).ToArray())
            CompanionPlans.Remove(expired);
        if (CompanionPlans.Count >= 24)
            CompanionPlans.Clear();
        var token = Guid.NewGuid().ToString("N");
        // The plan captures the window and its current signature, which MakeForCompanionAsync
        // receives later, tying the confirmed summary to this moment's state.
        CompanionPlans[token] = new CompanionPlan(DateTime.UtcNow, session, session.Window, session.Window.CompanionSignature);
        var plan = new System.Text.Json.Nodes.JsonObject { ["plan"] = token };
        return new CapabilityPreparation(plan, "Companion will make schedules after you confirm this current summary: "
            + session.Window.CompanionSummary + ".");
    }

    internal static Task<CapabilityResult> RunCompanion(UIApplication app, string token, CancellationToken cancel)
    {
        // Remove both fetches and consumes the token, so each token works at most once, even when
        // it is rejected. For example, a plan created eleven minutes earlier is removed and then
        // refused as expired.
        if (!CompanionPlans.Remove(token, out var plan)
            || DateTime.UtcNow - plan.Created > TimeSpan.FromMinutes(10))
            return Task.FromResult(CapabilityResult.Fail("The Revit document changed before the action could run. Nothing was changed; try the action again."));
        // Cancellation is checked after the token is consumed, so a cancelled request also uses up
        // its plan.
        if (cancel.IsCancellationRequested)
            return Task.FromResult(new CapabilityResult("cancelled", "Cancelled; nothing changed.", false, null, null));
        // Both the active document's session and its window must be the exact objects captured at
        // preparation. A window that was closed and reopened is a new object and fails here.
        if (!ReferenceEquals(CompanionSession(app), plan.Session) || !ReferenceEquals(plan.Session.Window, plan.Window))
            return Task.FromResult(CapabilityResult.Fail("The schedule changed before the action had identity proof. Nothing was changed; review the current session and try again."));
        return plan.Window.MakeForCompanionAsync(plan.Signature, cancel);
    }

    public static void Install(UIControlledApplication application)
    {
        // The guard keeps repeated calls from attaching the handlers twice.
        if (_application != null)
            return;
        application.ControlledApplication.DocumentChanged += Changed;
        PixyIdling.Subscribe(application, Idle);
        _application = application;
        // Logs the assembly's informational version and location. The version part is blank when
        // the attribute is absent.
        var version = typeof(StudioHost).Assembly;
        Log("Schedule Studio loaded " + version.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            + " from " + version.Location);
    }

    public static void Shutdown(UIControlledApplication application)
    {
        // Windows are closed before the lists are cleared, and queued runs are dropped without
        // being processed.
        PixyIdling.Unsubscribe(application, Idle);
        application.ControlledApplication.DocumentChanged -= Changed;
        foreach (var session in Sessions)
            session.Window?.Close();
        Sessions.Clear();
        Pending.Clear();
        _application = null;
        BimGenerationSession.Clear();
        ReportedErrors.Clear();
    }

    public static void Publish(BimRun run, IEnumerable<ElementId> ids)
    {
        // Ids are copied into an array at once, so later changes to the caller's sequence do not
        // affect the run.
        Pending.Enqueue(new PendingRun { Document = run.Doc, RunId = run.RunId, Ids = ids.ToArray() });
        Log("Queued " + BimTools.DisplayName(run.Tool) + ", " + run.Count + " tagged element(s) for run " + run.RunId);
        var dispatched = ToolManager.RunInRevitContext(app => Process(app, null));
        // A message is raised only when the dispatch was refused and the host is not installed,
        // since then no idling handler exists to drain the queue.
        if (!dispatched && _application is null)
            ReportFailure(new InvalidOperationException("Revit is busy. Generation is saved; wait for Revit to finish, then open Schedule Studio."));
    }

    private static void Changed(object? sender, DocumentChangedEventArgs e)
    {
        // Only marks the session dirty; the reread happens later in Process. An added element, a
        // read already in progress, or a modified or deleted id that matches a current row
        // triggers it, so edits to unrelated elements are ignored.
        var session = Sessions.FirstOrDefault(s => BimGenerationSession.SameDocument(s.Document, e.GetDocument()));
        if (session is null)
            return;
        var changed = e.GetModifiedElementIds().Concat(e.GetDeletedElementIds()).Select(id => id.Value).ToHashSet();
        if (e.GetAddedElementIds().Count > 0 || session.Reading is not null || session.Rows.Any(row => changed.Contains(row.ElementId)))
            session.Dirty = true;
    }

    private static void Idle(object? sender, IdlingEventArgs args)
    {
        // With a UIApplication sender, Process runs directly and can ask for idling to be raised
        // again. Otherwise work is handed to a Revit-context dispatch only when something is
        // waiting.
        if (sender is UIApplication idleApp)
            Process(idleApp, args);
        else if (Pending.Count > 0 || Sessions.Any(s => s.Dirty || s.Reading is not null || s.AutoOpen))
            ToolManager.RunInRevitContext(application => Process(application, null));
    }

    private static void Process(UIApplication app, IdlingEventArgs? args)
    {
        // Failures inside one session are caught per session below. Anything else lands in the
        // outer handler and is reported without a session.
        try
        {
            BimGenerationSession.Prune();
            // Sessions whose document is no longer valid are closed and dropped before any work
            // touches them.
            foreach (var stale in Sessions.Where(s => !s.Document.IsValidObject).ToList())
            {
                stale.Window?.Close();
                Sessions.Remove(stale);
            }
            // Filtering is capped at 200 element steps or 20 ms per pass, counted across all runs,
            // so one pass never blocks Revit for long. Unfinished work resumes from run.Index on
            // the next pass.
            var start = Stopwatch.StartNew();
            var steps = 0;
            while (Pending.Count > 0 && steps < 200 && start.ElapsedMilliseconds < 20)
            {
                var run = Pending.Peek();
                if (!run.Document.IsValidObject) { Pending.Dequeue(); continue; }
                // While the head run's document is modifiable, the loop stops and leaves the run
                // queued, so runs behind it wait too.
                if (run.Document.IsModifiable)
                    break;
                while (run.Index < run.Ids.Length && steps++ < 200 && start.ElapsedMilliseconds < 20)
                {
                    var element = run.Document.GetElement(run.Ids[run.Index++]);
                    if (element is null)
                        continue;
                    // Only elements whose own stored record is attached and carries this run's id
                    // become candidates, and they are kept by UniqueId.
                    var record = ZalnoNiaStorage.ReadOwn(element);
                    if (record is not null && !record.Detached && record.RunId == run.RunId)
                        run.Eligible.Add(element.UniqueId);
                }
                // Reached when the step or time cap hit mid-run; the run stays at the queue head.
                if (run.Index < run.Ids.Length)
                    break;
                Pending.Dequeue();
                if (run.Eligible.Count == 0)
                {
                    Log("Schedule Studio skipped run " + run.RunId + " because no changed elements were eligible");
                    continue;
                }
                // Runs for the same document merge into one session. Setting Dirty, AutoOpen and
                // FromRun makes the session loop read rows and then open the window or make
                // schedules.
                var session = Sessions.FirstOrDefault(s => BimGenerationSession.SameDocument(s.Document, run.Document));
                if (session is null)
                {
                    session = new StudioSession { Document = run.Document, Project = run.Document.Title,
                        Prefix = BimGenerationSession.Prefix(run.Document) };
                    Sessions.Add(session);
                }
                session.Runs.Add(run.RunId);
                session.Candidates.UnionWith(run.Eligible);
                session.Dirty = true;
                session.AutoOpen = true;
                session.FromRun = true;
            }

            foreach (var session in Sessions)
            {
                try
                {
                    // Each window learns whether its document is active, but reading and opening
                    // happen only for the active document outside a transaction.
                    var active = BimGenerationSession.SameDocument(app.ActiveUIDocument?.Document, session.Document);
                    session.Window?.SetDocumentActive(active);
                    if (!active || session.Document.IsModifiable)
                        continue;
                    if (session.Dirty || session.Reading is not null)
                        ReadBatch(session);
                    // Opening waits until reading has finished and nothing has changed since, so
                    // the first snapshot is complete.
                    if (session.Reading is null && !session.Dirty && session.AutoOpen)
                    {
                        var fromRun = session.FromRun;
                        session.AutoOpen = false;
                        session.FromRun = false;
                        // Only sessions started by a run follow ScheduleAutomation.Mode; others
                        // always open. For example, with "make" plus existing rows and schedules,
                        // schedules are made and no window opens. If Make throws, the window opens
                        // instead. Any other mode does nothing.
                        var automation = fromRun ? ScheduleAutomation.Mode : "open";
                        if (automation == "make" && !AutoMake(session)) Open(session);
                        else if (automation == "open") Open(session);
                        else if (automation == "ask") Log("Schedule automation is set to ask; Schedule Studio did not open");
                    }
                    // Selection is polled at most every 450 ms while a window is open. The window
                    // is told only when the sorted id list differs from the last one.
                    if (session.Window is not null && session.NextSelection <= DateTime.UtcNow)
                    {
                        session.NextSelection = DateTime.UtcNow.AddMilliseconds(450);
                        var selected = app.ActiveUIDocument!.Selection.GetElementIds()
                            .Select(id => id.Value).OrderBy(id => id).ToArray();
                        if (!selected.AsSpan().SequenceEqual(session.LastSelection))
                        {
                            session.LastSelection = selected;
                            session.Window.Highlight(selected);
                        }
                    }
                }
                catch (Exception error)
                {
                    // A failure abandons the current read, the pending refresh callback and
                    // auto-open. The session does not retry until something marks it dirty again.
                    session.Reading = null;
                    session.ReadingRows = null;
                    session.Dirty = false;
                    session.AfterRefresh = null;
                    session.AutoOpen = false;
                    ReportFailure(error, session);
                }
            }
            // Asks Revit to raise idling again without delay only when work remains, so slices
            // continue promptly. The request happens only when called from idling.
            if (Pending.Count > 0 || Sessions.Any(s => BimGenerationSession.SameDocument(app.ActiveUIDocument?.Document, s.Document) && s.Reading is not null))
                args?.SetRaiseWithoutDelay();
        }
        catch (Exception error) { ReportFailure(error); }
    }

    private static bool AutoMake(StudioSession session)
    {
        // Returns false only when Make threw, which makes the caller open the window. Empty rows
        // or schedules count as done, so nothing is made or opened.
        if (session.Rows.Count == 0 || session.Schedules.Count == 0)
            return true;
        try
        {
            var made = TortabexScheduleManager.Make(session.Document, session, session.Schedules);
            Log("Pixy automatically made schedule(s): " + string.Join(", ", made.Created));
            PixyActivity.Record("Schedule",
                "Pixy automatically made schedule(s): "
                + string.Join(", ", made.Created) + ".");
            return true;
        }
        catch (Exception error)
        {
            Log("Pixy automatic schedule creation skipped: " + error.Message);
            return false;
        }
    }

    private static void ReadBatch(StudioSession session)
    {
        // A dirty session restarts reading from the current candidates and discards any read in
        // progress; otherwise the existing read continues. Rows replace session.Rows only after
        // every candidate is read, so the window never receives a partial list.
        if (session.Dirty)
        {
            session.Dirty = false;
            session.Reading = session.Candidates.ToArray();
            session.ReadIndex = 0;
            session.ReadingRows = new List<StudioRow>();
            session.ReadWarnings.Clear();
            session.Window?.SetLoading(true);
        }
        var start = Stopwatch.StartNew();
        var steps = 0;
        // Uses the same 200-step, 20 ms cap as the run filter.
        while (session.ReadIndex < session.Reading!.Length && steps++ < 200 && start.ElapsedMilliseconds < 20)
        {
            var id = session.Reading[session.ReadIndex++];
            try
            {
                var row = StudioData.Read(session.Document, id, session.Runs, session.Fields);
                if (row is not null)
                    session.ReadingRows!.Add(row);
            }
            catch (Exception error)
            {
                // At most five warnings are kept, and later malformed entries are skipped
                // silently. A null row is dropped without any warning.
                if (session.ReadWarnings.Count < 5)
                    session.ReadWarnings.Add("Skipped a malformed BIM Data Capsule: " + error.Message);
            }
        }
        if (session.ReadIndex < session.Reading.Length)
            return;
        session.Rows = session.ReadingRows!;
        session.Reading = null;
        session.ReadingRows = null;
        UpdateSchedules(session);
        session.Window?.AcceptSnapshot(session.Project, session.Rows, session.Fields, session.Schedules, session.ReadWarnings);
        session.Window?.SetLoading(false);
        var after = session.AfterRefresh;
        // The callback is cleared before it runs, so a callback that starts another refresh
        // installs a new one rather than having it wiped.
        session.AfterRefresh = null;
        after?.Invoke();
    }

    private static void UpdateSchedules(StudioSession session)
    {
        // There is always an overall schedule, and per-tool schedules exist only when rows come
        // from more than one tool. With tools A and B, the keys are "__all__", "tool:A" and
        // "tool:B". With only A, there is just "__all__", whose default layout receives A as the
        // single tool.
        var tools = session.Rows.Select(r => r.Tool).Distinct().OrderBy(t => t).ToList();
        var keys = new List<(string Key, string? Tool)> { ("__all__", null) };
        if (tools.Count > 1)
            keys.AddRange(tools.Select(t => ("tool:" + t, (string?)t)));
        foreach (var (key, tool) in keys)
        {
            var schedule = session.Schedules.FirstOrDefault(s => s.Key == key);
            if (schedule is null)
            {
                schedule = new StudioSchedule
                {
                    Key = key,
                    Tool = tool,
                    Name = "Summary - " + (tool ?? "Overall"),
                    Layout = StudioPresets.Default(tool, tools.Count == 1 ? tools[0] : null, session.Fields),
                };
                session.Schedules.Add(schedule);
            }
            // Existing schedules keep their layouts but are normalized against the current fields.
            // Schedules for tools that no longer appear are not removed.
            schedule.Layout.Normalize(session.Fields);
        }
    }

    private static void Open(StudioSession session)
    {
        // The window is created once and then reused. If owning or showing it fails, the half-made
        // window is closed and the error is rethrown. Either way, the window receives the current
        // snapshot.
        ToolManager.PrepareModelessDispatch();
        if (session.Window is null)
        {
            var window = new StudioWindow(session);
            session.Window = window;
            // Clearing the window and the pending refresh on close makes later queued actions for
            // this window do nothing.
            window.Closed += (_, _) => { session.Window = null; session.AfterRefresh = null; };
            try
            {
                ModelessToolHost.OwnByRevit(window);
                window.Show();
                window.Activate();
            }
            catch
            {
                session.Window = null;
                try { window.Close(); } catch { }
                throw;
            }
        }
        else
        {
            ModelessToolHost.TryResurface(session.Window);
        }
        session.Window.AcceptSnapshot(session.Project, session.Rows, session.Fields, session.Schedules, session.ReadWarnings);
        Log("Schedule Studio opened with " + session.Rows.Count + " row(s), " + session.Runs.Count + " run(s)");
    }

    public static void ShowFor(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        // Rejects a missing active document and family documents.
        if (doc is null || doc.IsFamilyDocument)
            throw new InvalidOperationException("Open a BIM 360 project model from the Pixy tab first.");
        ToolManager.PrepareModelessDispatch();
        var session = Sessions.FirstOrDefault(s => BimGenerationSession.SameDocument(s.Document, doc));
        if (session is null)
        {
            session = new StudioSession { Document = doc, Project = doc.Title,
                Prefix = BimGenerationSession.Prefix(doc) };
            Sessions.Add(session);
            // A new session gets its default schedules at once, so the window can open before any
            // rows are read. Marking it dirty and calling Process starts reading immediately.
            UpdateSchedules(session);
        }
        session.Dirty = true;
        session.AutoOpen = true;
        Open(session);
        session.Window!.SetLoading(true);
        Process(app, null);
    }

    public static void ReportFailure(Exception error, StudioSession? session = null)
    {
        // Everything is logged first. A session window shows the message itself. Otherwise, a
        // message box is posted to the WPF dispatcher once per distinct error type and message.
        Log(error.ToString());
        if (session?.Window is not null)
        {
            session.Window.ActionFailed(error.Message);
            return;
        }
        if (!ReportedErrors.Add(error.GetType().FullName + "\0" + error.Message))
            return;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try { ModernMessageBox.Show("Schedule Studio could not continue: " + error.Message
                    + Environment.NewLine + "Details: " + LogPath, "Schedule Studio",
                    MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch (Exception reportError) { Log(reportError.ToString()); }
        });
    }

    private static void Log(string text)
    {
        // Logging never throws, because any IO failure is swallowed. Past 1,000,000 bytes, the log
        // replaces any previous ".1" copy and a fresh file begins.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 1_000_000)
                File.Move(LogPath, LogPath + ".1", true);
            File.AppendAllText(LogPath, DateTime.UtcNow.ToString("u") + " " + text + Environment.NewLine);
        }
        catch { }
    }

    public static void Refresh(StudioSession session, Action after)
    {
        // The refresh starts later inside Revit context, and after runs once, when the next full
        // read completes.
        Queue(session, _ =>
        {
            session.AfterRefresh = after;
            session.Dirty = true;
            session.Window?.SetLoading(true);
        });
    }

    public static void Queue(StudioSession session, Action<UIApplication> action)
    {
        // The window is captured now. If it has been closed or replaced by the time the action
        // runs, the action does nothing. A busy Revit or an inactive project is reported through
        // the window instead of throwing.
        var owner = session.Window;
        if (!ToolManager.RunInRevitContext(app =>
        {
            if (owner is null || !ReferenceEquals(session.Window, owner))
                return;
            if (!BimGenerationSession.SameDocument(app.ActiveUIDocument?.Document, session.Document))
            {
                session.Window?.ActionFailed("The session's project is not the active Revit project. Activate that project, then try again.");
                return;
            }
            try { action(app); }
            catch (Exception error) { session.Window?.ActionFailed(error.Message); }
        }))
            session.Window?.ActionFailed("Revit is busy. Wait for Revit to finish, then try again.");
    }

    public static void Select(StudioSession session, IEnumerable<string> uniqueIds, bool zoom)
    {
        // Ids are deduplicated here and resolved by UniqueId inside Revit context. If none still
        // exist, the session is marked dirty so the next pass rereads it.
        var ids = uniqueIds.Distinct().ToArray();
        Queue(session, app =>
        {
            var found = ids.Select(uid => session.Document.GetElement(uid)).Where(e => e is not null && e.IsValidObject)
                .Select(e => e!.Id).ToList();
            if (found.Count == 0)
            {
                session.Dirty = true;
                session.Window?.ActionFailed("The selected row is no longer in this Revit document. Pixy refreshed the data.");
                return;
            }
            app.ActiveUIDocument!.Selection.SetElementIds(found);
            if (zoom)
                app.ActiveUIDocument.ShowElements(found);
        });
    }

    /// <summary>
    /// What PrepareCompanion binds to a token, checked again by RunCompanion.
    /// </summary>
    private sealed record CompanionPlan(DateTime Created, StudioSession Session, StudioWindow Window, string Signature);

    /// <summary>
    /// Progress of one queued run. Index is the next id to check, and Eligible collects the
    /// UniqueIds that passed the filter.
    /// </summary>
    private sealed class PendingRun
    {
        public Document? Document;
        public string RunId = "";
        public ElementId[] Ids = Array.Empty<ElementId>();
        public int Index;
        public List<string> Eligible = new();
    }
}
