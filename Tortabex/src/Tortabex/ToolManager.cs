/*
 * Routes tool launches from Pixy onto Revit's API thread through one ExternalEvent and its
 * ToolExecutionHandler queue, which every dispatch method shares. InitializeExternalEvent builds
 * the handler at startup. EnsureExternalEventCreated creates the event later, so dispatch works
 * only once a creation call has succeeded on the API thread. ExecuteTool returns at once and runs
 * an async chain of checks (access, block list, subscription and license, plan gate) before it
 * enqueues the tool and raises the event. RunInRevitContext, TryQueueModeless and ExecuteToolFree
 * skip those checks and enqueue directly; they differ in how they report completion and failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Tortabex
{
    public static class ToolManager
    {
        private static bool _isInitialized = false;
        private const string ToolCatalogRevision = "pxtoolcat-11b99040b7124359b66e89a73b628fe9";

        // External Event for modifying Revit from background scanning thread
        private static ExternalEvent _toolExecutionEvent;
        /// <summary>
        /// This is the queue shared by all dispatch paths. While it or the event is null, each
        /// dispatch method either returns false or reports failure through its callback.
        /// </summary>
        private static ToolExecutionHandler _toolExecutionHandler;

        // CALL THIS ONCE on startup
        public static void InitializeExternalEvent(UIControlledApplication application)
        {
            // Only the handler is built here, and creating the ExternalEvent is left to
            // EnsureExternalEventCreated so that it can be retried. A second call keeps the
            // existing handler and any work already queued on it.
            if (_toolExecutionHandler == null)
            {
                _toolExecutionHandler = new ToolExecutionHandler();
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Idempotently (re)creates the Revit ExternalEvent. If an earlier Create() threw,
        /// a later tool dispatch tries once more instead of failing for the whole session.
        /// </summary>
        private static void EnsureExternalEventCreated()
        {
            // Without a handler there is nothing for the event to wrap, so if
            // InitializeExternalEvent never ran, the event stays null for every later call.
            if (_toolExecutionEvent != null || _toolExecutionHandler == null) return;
            try
            {
                _toolExecutionEvent = ExternalEvent.Create(_toolExecutionHandler);
            }
            catch (Exception)
            {
                // Retried on the next dispatch call.
            }
        }

        /// <summary>
        /// Call once while a Revit command (UIApplication) is running, before any modeless tool
        /// dispatch. ExternalEvent.Create must occur on Revit's API thread.
        /// </summary>
        public static void PrepareModelessDispatch() => EnsureExternalEventCreated();

        /// <summary>True when a modeless tool can be handed to the Revit API thread.</summary>
        internal static bool ModelessDispatchReady => _toolExecutionHandler != null && _toolExecutionEvent != null;

        /// <summary>
        /// Only the flag is cleared here. The handler and event stay set, so later dispatch calls
        /// still queue work.
        /// </summary>
        public static void Dispose()
        {
            _isInitialized = false;
        }

        public static bool ExecuteTool(string toolName, UIDocument uidoc, Document doc, Action<UIDocument, Document> toolAction)
        {
            return ExecuteTool(toolName, uidoc, doc, toolAction, null);
        }

        /// <summary>
        /// Returns true as soon as the async launch starts, so the result only tells that
        /// toolAction was non-null. Whether the tool actually ran is reported later through
        /// startFailed or the launch state.
        /// </summary>
        public static bool ExecuteTool(string toolName, UIDocument uidoc, Document doc, Action<UIDocument, Document> toolAction, Action<string> startFailed)
        {
            if (toolAction == null) return false;
            EnsureExternalEventCreated();
            // Report a Revit-thread failure when there is no click-side prober to own it.
            var launch = Pet.WindowLaunchState.Claim(toolName);
            launch?.Note("Revit thread", null);
            // Every failure, whether from the async checks or from the Revit thread, passes
            // through this wrapper, so the launch is marked TaskFailed before the caller's
            // callback hears of it.
            Action<string> reportFailure = problem =>
            {
                launch?.Set(Pet.WindowLaunchState.Outcomes.TaskFailed, problem);
                startFailed?.Invoke(problem);
            };
            // CallbackFinished sits in finally so the launch state is closed even when the tool
            // throws. The exception still reaches the catch around toolAction in ExecuteToolAsync.
            Action<UIDocument, Document> guardedAction = (ui, model) =>
            {
                launch?.Note("Revit thread", null);
                try { toolAction(ui, model); }
                finally { launch?.CallbackFinished(); }
            };
            // The task is discarded. ExecuteToolAsync catches its own exceptions in its outer
            // catch, so none are left unobserved.
            _ = ExecuteToolAsync(toolName, uidoc, doc, guardedAction, reportFailure, launch);
            return true;
        }

        private static Dispatcher GetUiDispatcher()
        {
            PixyWpfHost.Ensure();
            return Application.Current?.Dispatcher;
        }

        /// <summary>
        /// With no WPF application the action runs inline on the calling thread. Otherwise it is
        /// marshalled to the UI thread and awaited until it finishes.
        /// </summary>
        private static async Task InvokeOnUiDispatcherAsync(Action action)
        {
            var dispatcher = GetUiDispatcher();
            if (dispatcher == null)
            {
                action();
                return;
            }

            await dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Uses the same inline fallback as the non-generic overload but returns the function's
        /// value, for example the bool result of a dialog.
        /// </summary>
        private static async Task<T> InvokeOnUiDispatcherAsync<T>(Func<T> fn)
        {
            var dispatcher = GetUiDispatcher();
            if (dispatcher == null)
                return fn();
            return await dispatcher.InvokeAsync(fn);
        }

        /// <summary>
        /// The steps run in order: normalize the name, track the pick, show the pet, check access,
        /// check the block list, check subscription and license, apply the plan gate, then enqueue.
        /// Each stop reports through startFailed and returns before anything is queued.
        /// </summary>
        private static async Task ExecuteToolAsync(string toolName, UIDocument uidoc, Document doc, Action<UIDocument, Document> toolAction, Action<string> startFailed, Pet.WindowLaunchState launch)
        {
            string canonicalName = null;

            // This reads canonicalName from the enclosing method, so it must only be called after
            // normalization has set it.
            async Task ReportAccessDeniedAsync()
            {
                startFailed?.Invoke("Access blocked");
                DalvaLia.Core.PixyActivity.Track(canonicalName, DalvaLia.Core.ActivityOutcomes.Error, "Failed to start: canAccess=false");
                // When the dedicated dialog reports that it did not handle the case, a generic
                // message box and then the account window are shown instead, both on the UI
                // thread.
                bool handled = await InvokeOnUiDispatcherAsync(() => AuthorizationManager.ShowAccessDeniedDialog(canonicalName));
                if (!handled)
                {
                    await InvokeOnUiDispatcherAsync(() =>
                    {
                        // The reason paragraph appears only when AuthorizationManager holds a
                        // non-empty last error message.
                        string detail = !string.IsNullOrEmpty(AuthorizationManager.LastErrorMessage)
                            ? "Reason: " + AuthorizationManager.LastErrorMessage + "\n\n"
                            : "";
                        ModernMessageBox.Show(
                            $"You do not have access to '{canonicalName}'.\n\n{detail}Sign in with an account that has access, or contact your administrator.",
                            "Revit AI Assistant - Access Denied",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        AuthorizationManager.ShowAccountWindow(null);
                    });
                }
            }

            try
            {
                canonicalName = AuthorizationManager.NormalizeToolName(toolName);

                DalvaLia.Core.PixyActivity.Track(canonicalName, "Picked from Pixy");

                // Show the pet instantly, before the license / server work below, so the pick
                // gets immediate on-screen feedback.
                try { Pet.PixyPetHost.ShowForStartup(PetCompanion.Core.Config.StartupMode.ScreenCenter, doc); }
                catch (Exception) { }

                // The stopwatch times only the access check, and its elapsed milliseconds are
                // attached to the launch note.
                var sw = Stopwatch.StartNew();
                launch?.Note("Background checks", null);
                bool canAccess = await AuthorizationManager.CheckAccessAsync(canonicalName);
                launch?.Note(canAccess ? "Access check passed" : "Access check stopped this", sw.Elapsed.TotalMilliseconds);

                if (!canAccess)
                {
                    // When access fails, both branches stop the launch. If AllowLastOfflineUse
                    // returns true, a license warning is shown; otherwise the access-denied flow
                    // runs.
                    if (AuthorizationManager.AllowLastOfflineUse(canonicalName))
                    {
                        startFailed?.Invoke("Run in offline grace");
                        DalvaLia.Core.PixyActivity.Track(canonicalName, DalvaLia.Core.ActivityOutcomes.Error, "Failed to start: offline grace did not allow the tool");
                        var ofResult = await InvokeOnUiDispatcherAsync(() => ModernMessageBox.Show(
                            "This install is in offline grace, but the offline entitlement did not allow this tool. The internet access check also did not complete, so Pixy will not start the tool.\n\nConnect to the internet or reinstall Pixy with a valid offline entitlement.",
                            "Revit AI Assistant - License Required",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning));
                        return;
                    }

                    await ReportAccessDeniedAsync();
                    return;
                }

                // The block-list check runs on the UI thread. When it blocks, the only report is
                // the startFailed message; no dialog or tracking follows.
                bool isBlocked = await InvokeOnUiDispatcherAsync(() => AuthorizationManager.IsToolBlockedForUser(canonicalName));
                if (isBlocked)
                {
                    startFailed?.Invoke("Access blocked");
                    return;
                }

                // The subscription check runs when either server authorization or local grace
                // applies, and a full license validation follows only under local grace. For
                // example, with grace true and server false, both the subscription check and the
                // validation must pass.
                bool isBackgroundServerAllowed = AuthorizationManager.ShouldAttemptServerAuthorization(canonicalName);
                bool isLocalGraceAllowed = PremiumHardGate.IsInGraceForLicensedFeature(canonicalName);

                if (isBackgroundServerAllowed || isLocalGraceAllowed)
                {
                    // ConfigureAwait(false) lets the rest of the method continue off the UI
                    // thread, which is why every later dialog goes through
                    // InvokeOnUiDispatcherAsync.
                    bool hasSubscription = await AuthorizationManager.HasCurrentPixyProSubscriptionAsync(CancellationToken.None).ConfigureAwait(false);

                    if (!hasSubscription)
                    {
                        startFailed?.Invoke("No active Pixy subscription or valid license.");
                        await InvokeOnUiDispatcherAsync(() => ModernMessageBox.Show(
                            "An active Pixy subscription or a valid license is required to run this tool.\n\nSign in or renew your subscription, then try again.",
                            "Revit AI Assistant - License Required",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning));
                        return;
                    }

                    if (isLocalGraceAllowed)
                    {
                        LicenseValidationResult validation = await AuthorizationManager.ValidateLicenseAsync(canonicalName).ConfigureAwait(false);

                        if (AuthorizationManager.ShouldBlockLicensedTool(validation))
                        {
                            await ReportAccessDeniedAsync();
                            return;
                        }
                    }
                }

                // The plan gate applies only when the testing unlock is enabled, and
                // RequireActivePlan runs on the UI thread.
                if (PremiumHardGate.IsTestingUnlockEnabled())
                {
                    bool allowed = await InvokeOnUiDispatcherAsync(() => PremiumPlanManager.RequireActivePlan());
                    if (!allowed)
                    {
                        startFailed?.Invoke("An active license is required");
                        DalvaLia.Core.PixyActivity.Track(canonicalName, DalvaLia.Core.ActivityOutcomes.Error, "Blocked: plan gate");
                        return;
                    }
                }

                // Creation is retried here because the earlier attempt in ExecuteTool may still
                // have left the event null.
                EnsureExternalEventCreated();
                if (_toolExecutionHandler != null && _toolExecutionEvent != null)
                {
                    _toolExecutionHandler.EnqueueExecution(() =>
                    {
                        try
                        {
                            // "Started" and a success outcome are recorded before the tool runs. A
                            // tool that throws therefore records a success note first and a
                            // failure note after it.
                            DalvaLia.Core.PixyActivity.Track(canonicalName, "Started");
                            try { Pet.PixyPetHost.NoteToolOutcome(canonicalName, true); } catch { }
                            toolAction(uidoc, doc);
                        }
                        catch (Exception ex)
                        {
                            startFailed?.Invoke("Tool failed on the Revit thread");
                            DalvaLia.Core.PixyActivity.Track(canonicalName, DalvaLia.Core.ActivityOutcomes.Error, ex.GetType().Name);
                            try { Pet.PixyPetHost.NoteToolOutcome(canonicalName, false); } catch { }
                        }
                    });
                    // The result of Raise is not checked here, unlike in TryQueueModeless.
                    _toolExecutionEvent.Raise();
                }
                else
                {
                    startFailed?.Invoke("The Revit tool channel is not initialized");
                }
            }
            catch (Exception)
            {
                // Any exception from the checks or dialogs ends here with one generic message, and
                // nothing is queued.
                startFailed?.Invoke("Callback threw before launch");
            }
        }

        /// <summary>
        /// Runs work on the Revit API thread. Use for MODELESS commands (gyms, generators, scanners).
        /// </summary>
        public static bool RunInRevitContext(Action<UIApplication> work)
        {
            if (work == null) return false;
            EnsureExternalEventCreated();
            if (_toolExecutionHandler == null || _toolExecutionEvent == null) return false;

            // Keep busy alive across the Revit-thread queue + execution.
            var done = PixyBusy.Begin();
            // PixyBusy.Begin may return null, and then the work is queued unwrapped. Otherwise
            // done runs after the work, even if the work throws.
            if (done != null)
            {
                var inner = work;
                work = app =>
                {
                    try { inner(app); } finally { done(); }
                };
            }
            _toolExecutionHandler.EnqueueExecution(work);
            _toolExecutionEvent.Raise();
            return true;
        }

        /// <summary>
        /// MODELESS-ONLY entry for the out-of-process window path: marshals work onto Revit's API
        /// thread through the tool channel. `finished` runs after the work, success or failure;
        /// when queuing fails the work is dropped and false is returned with a reason.
        /// </summary>
        internal static bool TryQueueModeless(Action<UIApplication> work, Action finished, out string reason)
        {
            reason = null;
            // Unlike the other entry points, this one does not try to create the event, so
            // PrepareModelessDispatch must have run first.
            if (_toolExecutionEvent == null || _toolExecutionHandler == null)
            {
                reason = "the Revit tool channel is not initialized";
                return false;
            }
            Action<UIApplication> pending = null;
            try
            {
                var authorized = Pet.Execution.PixyExecution.CaptureWork(work);
                pending = app =>
                {
                    try { authorized(app); }
                    finally { finished(); }
                };
                // The exchange lets pending run at most once. The handler takes pending and clears
                // it; when the raise fails, the exchange below clears it instead, so a later
                // handler pass invokes nothing and finished never runs.
                _toolExecutionHandler.EnqueueCaptured(
                    app => System.Threading.Interlocked.Exchange(ref pending, null)?.Invoke(app));
                var request = _toolExecutionEvent.Raise();
                // Only Accepted or Pending count as queued. Any other request value, such as
                // Denied, is written into reason.
                if (request == ExternalEventRequest.Accepted || request == ExternalEventRequest.Pending)
                    return true;
                reason = "Revit tool channel " + request + " - the tool could not reach Revit's thread";
            }
            catch (Exception ex)
            {
                reason = "Revit tool channel failure: " + ex.Message;
            }
            System.Threading.Interlocked.Exchange(ref pending, null);
            return false;
        }

        /// <summary>
        /// Runs toolAction with no authorization, tracking or launch state, and swallows any
        /// exception it throws. True only means the work was queued and the event raised.
        /// </summary>
        public static bool ExecuteToolFree(UIDocument uidoc, Document doc, Action<UIDocument, Document> toolAction)
        {
            if (toolAction == null) return false;

            EnsureExternalEventCreated();
            if (_toolExecutionHandler != null && _toolExecutionEvent != null)
            {
                _toolExecutionHandler.EnqueueExecution(() =>
                {
                    try { toolAction(uidoc, doc); } catch { }
                });
                _toolExecutionEvent.Raise();
                return true;
            }
            return false;
        }

        public static void EnsureToolsFolderExists() { } // deprecated — no longer any tools folder to guard
    }
}
