/*
 * Opens and closes catalogued tools by posting Revit ribbon commands and then confirming the
 * result. Confirmation comes from an interactive lifecycle record or from a matching WPF window
 * appearing. OpenAsync first checks catalog data and any launch-blocking state, and reuses an
 * already visible window when there is one. Otherwise it resolves the ribbon item and command id,
 * reserves a lifecycle attempt or window reservation, and posts the command from a Revit context
 * callback. It then polls under a ten-second limit linked to the caller's token. CloseAsync closes
 * the single matching window and waits for it to leave the application's window list.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;
using Tortabex.Pet.ToolSettings;
using RevitCommandId = Autodesk.Revit.UI.RevitCommandId;
using RibbonItem = Autodesk.Windows.RibbonItem;

namespace Tortabex.Pet;

internal static class PetToolLauncher
{
    private static ChatReply Failed(string message) => new()
    {
        Text = message,
        OperationFailed = true,
        ActionStatus = InteractiveToolStates.Failed
    };
    private static ChatReply Opened(ToolEntry tool) => new()
    {
        Text = tool.Name + PetStrings.ToolOpened,
        ActionVerified = true,
        ActionStatus = InteractiveToolStates.Completed
    };
    /// <summary>
    /// Running and WaitCancellation both report as Running and verified, and Completed counts as
    /// verified only when ResultVerified is set. Every other state gets a Failed status, but only
    /// Failed, Uncertain and Timeout set OperationFailed. For example, a Cancelled snapshot yields
    /// status Cancelled, unverified and not failed.
    /// </summary>
    private static ChatReply StateReply(ToolLifecycleSnapshot? state)
    {
        if (state == null) return Failed(PetStrings.ToolStateUnavailable);
        if (!state.CurrentDocument) return Failed(PetStrings.ToolStateOtherDocument);
        bool started = state.State is InteractiveToolStates.Running or InteractiveToolStates.WaitCancellation;
        return new ChatReply
        {
            Text = state.Message,
            ActionStatus = started ? InteractiveToolStates.Running : state.State == InteractiveToolStates.Completed ? InteractiveToolStates.Completed : state.State == InteractiveToolStates.Cancelled ? InteractiveToolStates.Cancelled : InteractiveToolStates.Failed,
            ActionVerified = started || (state.State == InteractiveToolStates.Completed && state.ResultVerified),
            OperationFailed = state.State is InteractiveToolStates.Failed or InteractiveToolStates.Uncertain or InteractiveToolStates.Timeout
        };
    }

    /// <summary>
    /// Expected failures come back as replies; only cancellation of the caller's token escapes as
    /// OperationCanceledException.
    /// </summary>
    public static async Task<ChatReply> OpenAsync(
        ToolEntry tool, IPetLog log, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        ChatDiagnostics? trace = ChatDiagnostics.Current;
        string? traceTurn = trace?.TurnId;
        if (tool == null || string.IsNullOrWhiteSpace(tool.RibbonId))
            return Failed(PetStrings.ToolMissingCatalog);
        // Interactive tools are verified through the lifecycle record; all other tools need at
        // least one catalogued window type name to watch for.
        bool interactive = tool.InteractiveLaunch &&
                           InteractiveToolLifecycle.Supports(tool.Id);
        if (tool.Windows.Count == 0 && !interactive)
            return Failed(PetStrings.ToolNotCatalogued);

        var existing = InteractiveToolLifecycle.Read(tool.Id);
        // An interactive tool's own blocking state is reported through StateReply rather than as a
        // generic busy message.
        if (interactive && existing?.BlocksLaunch == true) return StateReply(existing);
        // Any blocking tool, whichever it is, stops this launch, and its message is appended.
        var anyActive = InteractiveToolLifecycle.Read().FirstOrDefault(s => s.BlocksLaunch);
        if (anyActive != null) return Failed(PetStrings.ToolAlreadyRunning + anyActive.Message);
        if (!interactive)
        {
            // Non-interactive tools first look for an open instance, so the command is not posted
            // a second time.
            var matches = MatchingWindows(tool);
            trace?.Record("tool.open.enter", new
            {
                tool = tool.Id,
                windows = matches.Select(w => new { type = w.GetType().Name, loaded = w.IsLoaded, visible = w.IsVisible, state = w.WindowState.ToString(), presented = WindowLaunchState.Presented(w), enabled = w.IsEnabled }).ToArray()
            }, traceTurn);
            // Two or more matching windows cannot be told apart, so the launch refuses rather than
            // pick one.
            if (matches.Length > 1) return Failed(PetStrings.ToolAmbiguousWindow);
            if (matches.Length == 1)
            {
                var existingWindow = matches[0];
                if (!existingWindow.IsVisible)
                    return Failed(PetStrings.ToolExistingNotPresented);
                // The check yields the not-ready message only when the window passed in is this
                // same window and its runner reports busy. Any non-null result aborts the launch.
                string? windowError = await
                    PixyToolSettings.OnOpenTool(tool.Id,
                        (binder, current) => ReferenceEquals(current, existingWindow) &&
                        (binder.Runner?.Busy?.Invoke() ?? false)
                            ? PetStrings.ToolSettingsNotReady : null)
                    .ConfigureAwait(true);
                cancel.ThrowIfCancellationRequested();
                if (windowError != null || !existingWindow.IsEnabled)
                    return Failed(PetStrings.ToolExistingNotPresented);

                // Do not Show() a visible WPF window again.
                bool focused = ModelessToolHost.TryResurface(existingWindow);
                // An empty callback at ContextIdle lets pending layout and render work run before
                // the Presented check.
                await existingWindow.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                if (WindowLaunchState.Presented(existingWindow))
                {
                    WindowLaunchState.Find(tool.Id)?.Set(
                        InteractiveToolStates.Completed, PetStrings.ToolOpenVerified);
                    return Opened(tool);
                }
                return Failed(PetStrings.ToolOpenNotPresentedWarning);
            }

            // With no window open, a leftover reservation whose third item is true blocks the
            // relaunch, and its second item supplies the message text.
            var residual = WindowLaunchState.Find(tool.Id);
            if (residual?.Read().Item3 == true)
                return Failed(PetStrings.ToolWindowTimedOut + residual.Read().Item2 + PetStrings.ToolOpenWarningSuffix);
        }
        RibbonItem? item = null;
        // Lookup failures are logged and turned into a failure reply that names where the command
        // should be.
        try
        {
            item = RibbonTargetLocator.FindCommandItem(Tab.Name,
                                                       tool.RibbonId);
        }
        catch (Exception ex)
        {
            log.Warn("Tool.Open " + tool.Id + " discovery failed: " + ex.Message);
            return Failed("I could not locate the " + tool.Name + " command on the " +
                          Where(tool) + ".");
        }
        // An item without an Id cannot be mapped to a Revit command id.
        if (item == null || string.IsNullOrEmpty(item.Id))
            return Failed("I cannot find the " + tool.Name + " command on the " +
                          Where(tool) + ".");
        RevitCommandId? command = null;
        try
        {
            // A lookup that throws is treated the same as one that finds nothing.
            command = RevitCommandId.LookupCommandId(item.Id);
        }
        catch (Exception ex)
        {
            log.Warn("Tool.Open " + tool.Id + " RevitCommandId lookup skipped: " + ex.Message);
            command = null;
        }
        if (command == null)
            return Failed($"I could not start the {tool.Name} because Revit has not registered its command on the {Where(tool)}.");

        InteractiveToolLifecycle.Attempt? attempt = null;
        // When reservation fails, the snapshot of the busy attempt is reported instead.
        if (interactive && !InteractiveToolLifecycle.TryReserve(tool.Id, out attempt, out var busy))
            return StateReply(busy);
        // A null reservation means one is already pending for this tool.
        var windowAttempt = interactive ? null : WindowLaunchState.Reserve(tool.Id, tool.Name);
        if (!interactive && windowAttempt == null)
            return Failed(PetStrings.ToolWindowAlreadyPending);

        // Unlike Failed, this also records the message on whichever reservation is held, so the
        // stored state matches the reply.
        ChatReply FailLaunch(string message)
        {
            attempt?.Failed(message);
            windowAttempt?.Set(InteractiveToolStates.Failed, message);
            return new ChatReply
            {
                Text = message,
                OperationFailed = true,
                ActionStatus = InteractiveToolStates.Failed
            };
        }

        // The ten-second limit covers dispatch, posting and verification together. The catch below
        // tells this timeout apart from the caller's cancellation.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        linked.CancelAfter(TimeSpan.FromSeconds(10));
        var token = linked.Token;
        // Set inside the Revit callback and read in the catch to decide whether the command may
        // already have run.
        bool posted = false;
        // Continuations run asynchronously so that TrySetResult inside the Revit callback does not
        // run the awaiting code inline.
        var started = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If dispatch is not ready or the request is refused, the callback will not run, so the
        // reservations are failed at once.
        if (!ToolManager.ModelessDispatchReady || !ToolManager.RunInRevitContext(app =>
        {
            // A callback that arrives after the timeout does nothing; started never completes and
            // WaitAsync below throws on the token.
            if (token.IsCancellationRequested) return;
            try
            {
                var doc = app.ActiveUIDocument?.Document;
                trace?.Record("tool.open.dispatch", new
                {
                    tool = tool.Id,
                    revit = app.Application.VersionNumber,
                    document = doc?.Title,
                    view = app.ActiveUIDocument?.ActiveView?.Id.ToString(),
                    selection = app.ActiveUIDocument?.Selection.GetElementIds().Select(id => id.ToString()).ToArray()
                }, traceTurn);
                InteractiveToolLifecycle.SetActiveDocument(doc);
                attempt?.AttachDocument(doc);
                // The checks run in order and the first one that fails supplies the message. A
                // null result means the command was posted. IsModifiable is true while a
                // transaction is open.
                if (doc == null) started.TrySetResult(PetStrings.ToolNoDocument);
                else if (doc.IsModifiable) started.TrySetResult(PetStrings.ToolDocumentBusy);
                else if (!item.IsEnabled) started.TrySetResult(tool.Name + PetStrings.ToolDisabled);
                else if (!app.CanPostCommand(command)) started.TrySetResult(PetStrings.ToolCommandUnavailable + tool.Name + PetStrings.ToolCurrentContext);
                else
                {
                    // A cancellation thrown here lands in the catch below and is reported as a
                    // dispatch failure.
                    token.ThrowIfCancellationRequested();
                    app.PostCommand(command);
                    posted = true;
                    attempt?.Posted();
                    windowAttempt?.Set(InteractiveToolStates.Running, PetStrings.ToolOpenDispatched);
                    started.TrySetResult(null);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Tool.Open " + tool.Id + " dispatch failed: " + ex.Message);
                started.TrySetResult(PetStrings.ToolOpenFailed + tool.Name + PetStrings.ToolCouldNotStart);
            }
        }))
        {
            return FailLaunch(PetStrings.ToolDispatchTimeoutPrefix + tool.Name + PetStrings.ToolDispatchTimeoutSuffix);
        }

        try
        {
            // Throws OperationCanceledException if the token fires before the callback reports
            // back.
            string? dispatchFailure = await started.Task.WaitAsync(token).ConfigureAwait(true);
            if (dispatchFailure != null) return FailLaunch(dispatchFailure);
            // The attempt is polled every 100 ms until it leaves Starting. Only the token bounds
            // this loop.
            if (attempt != null)
            {
                for (;;)
                {
                    var observed = attempt.Read();
                    if (observed == null || observed.State != InteractiveToolStates.Starting)
                        return StateReply(observed);
                    await Task.Delay(100, token).ConfigureAwait(true);
                }
            }
            // 40 polls of 150 ms give about 6 seconds, inside the 10-second limit. A reservation
            // marked Failed meanwhile ends the wait early.
            for (int poll = 0; poll < 40; poll++)
            {
                token.ThrowIfCancellationRequested();
                if (MatchingWindows(tool).Any(WindowLaunchState.Presented))
                {
                    windowAttempt?.Set(InteractiveToolStates.Completed, PetStrings.ToolOpenVerified);
                    return Opened(tool);
                }
                var reservation = windowAttempt?.Read();
                if (reservation is (InteractiveToolStates.Failed, var reason, _))
                    return FailLaunch(reason);
                await Task.Delay(150, token).ConfigureAwait(true);
            }
            // A native Revit modal dialog can keep the window from appearing, so its title is
            // checked and reported.
            windowAttempt?.Set(InteractiveToolStates.Timeout, PetStrings.ToolWindowVerificationTimeout);
            string? modalTitle = WindowLaunchState.OpenDialogTitle();
            if (modalTitle != null)
            {
                trace?.Record("tool.open.native-modal", new { tool = tool.Id, title = modalTitle }, traceTurn);
                // An empty title still signals a dialog, but without a name to quote.
                string detail = modalTitle.Length > 0
                    ? PetStrings.ToolDialogModal + modalTitle + PetStrings.ToolDialogModalCancel
                    : PetStrings.ToolDialogModalGeneric;
                return Failed($"{tool.Name} has opened a Revit dialog{detail}");
            }
            return Failed(PetStrings.ToolOpenedButNotVerified + tool.Name + PetStrings.ToolNoVisibleRender);
        }
        catch (OperationCanceledException)
        {
            // Once posted, the command may still run, so the state becomes Timeout or Uncertain.
            // Before posting it becomes Failed or Cancelled.
            windowAttempt?.Set(posted ? InteractiveToolStates.Timeout : InteractiveToolStates.Failed,
                               posted ? PetStrings.ToolOpenGaveUp : PetStrings.ToolOpenCancelled);
            if (posted) attempt?.Uncertain();
            else attempt?.Cancelled(PetStrings.ToolNotDispatched);
            // Only the caller's cancellation is rethrown; the internal timeout becomes a reply.
            if (cancel.IsCancellationRequested) throw;
            if (posted && attempt != null) return StateReply(attempt.Read());
            return Failed(posted ? PetStrings.ToolOpenedButNotVerified + tool.Name + PetStrings.ToolOpenWarningSuffix
                                 : PetStrings.ToolNotDispatchedPrefix + tool.Name + PetStrings.ToolOpenCancelledDueToTimeout);
        }
    }

    /// <summary>
    /// Returns null when the window closed or none was open, and otherwise an explanatory message.
    /// </summary>
    public static async Task<string?> CloseAsync(
        ToolEntry tool, IPetLog log, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        if (tool == null || tool.Windows.Count == 0)
            return PetStrings.ToolNothingOpened;
        if (Application.Current == null) return PetStrings.ToolMainThreadUnavailable;

        var matches = MatchingWindows(tool);
        // No matching window counts as already closed.
        if (matches.Length == 0) return null;
        if (matches.Length != 1) return PetStrings.ToolCloseMultipleMatches;

        var win = matches[0];
        string? closeError = await PixyToolSettings.OnOpenTool(
                tool.Id,
                (binder, current) => ReferenceEquals(current, win) &&
                                (binder.Runner?.Busy?.Invoke() ?? false)
                    ? PetStrings.ToolSettingsNotReady : null)
            .ConfigureAwait(true);
        cancel.ThrowIfCancellationRequested();
        if (closeError != null || !win.IsEnabled)
            return PetStrings.ToolCloseCancelled;
        bool closed = false;
        // Subscribed before Close so that a synchronous Closed event is still seen; the handler is
        // removed in finally.
        EventHandler onClosed = (_, __) => closed = true;
        win.Closed += onClosed;
        try
        {
            win.Close();
            // Waits up to 30 × 50 ms = 1.5 s for both the Closed event and removal from the window
            // list. A cancelled delay is caught below and reported as a close failure.
            for (int attempt = 0; attempt < 30 && (!closed ||
                                                  MatchingWindows(tool).Length != 0); attempt++)
            {
                await Task.Delay(50, cancel).ConfigureAwait(true);
            }
            if (!closed || MatchingWindows(tool).Length != 0)
                return PetStrings.ToolCloseNotApplied;
            log.Info(PetStrings.ToolClosedDiagnosticPrefix + tool.Id + PetStrings.ToolClosedDiagnosticSuffix);
            return null;
        }
        catch (Exception ex)
        {
            log.Warn(PetStrings.ToolCloseFailedDiagnosticPrefix + tool.Id + PetStrings.ToolOpenFailedDiagnosticSuffix + ex.Message);
            return PetStrings.ToolCloseFailed;
        }
        finally
        {
            win.Closed -= onClosed;
        }
    }

    /// <summary>
    /// Matches only windows whose type is defined in this assembly and whose type name is listed
    /// for the tool. Without a WPF Application the result is empty.
    /// </summary>
    private static Window[] MatchingWindows(ToolEntry tool) =>
        Application.Current?.Windows.Cast<Window>()
            .Where(w => w.GetType().Assembly == typeof(PetToolLauncher).Assembly &&
                        tool.Windows.Contains(w.GetType().Name))
            .ToArray() ?? Array.Empty<Window>();

    /// <summary>
    /// Falls back to a generic place name when the catalog gives no ribbon path.
    /// </summary>
    private static string Where(ToolEntry tool) =>
        string.IsNullOrWhiteSpace(tool.RibbonPath)
            ? PetStrings.ToolPlaceFallback
            : tool.RibbonPath;
}
