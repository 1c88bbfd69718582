/*
 * Tracks modeless tool windows in a lock-guarded static list of weak references, each with an
 * optional callback that returns its document, so a window can be found later without being kept
 * alive. OwnByRevit registers a window and parents it to the process main window. TagTool attaches
 * a fallback tool id, which CloseToolWindows uses to close the windows a predicate reports as
 * locked. CloseWithProjects hooks Revit document events once, so ClosePanels closes the windows of
 * a closing document, or all of them when no non-linked project remains. Both closing paths
 * collect windows under the lock and close them after releasing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Tortabex
{
    /// <summary>Parents tool windows to Revit and closes them with their project.</summary>
    internal static class ModelessToolHost
    {
        /// <summary>
        /// Weak references let closed or collected windows drop out; dead entries are pruned on
        /// each registration and each closing pass.
        /// </summary>
        private static readonly List<(WeakReference<Window> Window, Func<Document>? Document)> Panels = new();
        /// <summary>
        /// Keyed weakly by window, so a tag disappears along with its window.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, string> ToolTags = new();
        /// <summary>
        /// Keeps the document events from being subscribed more than once.
        /// </summary>
        private static bool _closingHooked;

        /// <summary>Owns a window and remembers which document it belongs to.</summary>
        public static void OwnByRevit(Window? window) => OwnByRevit(window, null);

        public static void OwnByRevit(Window? window, Func<Document>? document)
        {
            if (window == null) return;
            lock (Panels)
            {
                // Dropping any existing entry for the same window makes re-registration replace
                // its document callback instead of adding a duplicate.
                Panels.RemoveAll(p => !p.Window.TryGetTarget(out var target) || target == window);
                Panels.Add((new WeakReference<Window>(window), document));
            }
            try
            {
                // Any failure here is ignored and leaves the window without an owner.
                new WindowInteropHelper(window).Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
            }
        }

        internal static void TagTool(Window? window, string? toolId)
        {
            if (window == null || string.IsNullOrWhiteSpace(toolId)) return;
            // AddOrUpdate replaces an earlier tag for the same window.
            try { ToolTags.AddOrUpdate(window, toolId); }
            catch { }
        }

        internal static List<string> CloseToolWindows(Func<string?, bool> isLocked)
        {
            var closed = new List<(Window Window, string Id)>();
            lock (Panels)
            {
                // Entries whose window is not loaded are removed as well, including windows
                // registered but not yet shown.
                Panels.RemoveAll(p => !p.Window.TryGetTarget(out var target) || !target.IsLoaded);
                foreach (var (weak, _) in Panels)
                {
                    if (!weak.TryGetTarget(out var window)) continue;
                    // The id from PixyPageHost wins, and the tag is the fallback; the id may still
                    // be null when passed to isLocked.
                    var id = PixyPageHost.ToolIdOf(window);
                    if (string.IsNullOrEmpty(id)) ToolTags.TryGetValue(window, out id);
                    if (isLocked(id)) closed.Add((window, id));
                }
            }

            // Close and its handlers run after the Panels lock is released.
            foreach (var (window, _) in closed)
            {
                try
                {
                    window.Close();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "Failed to close tool window during undo: " + ex.Message);
                }
            }

            // Ids are deduplicated ignoring case, so windows tagged "Walls" and "walls" yield one
            // id.
            return closed.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Closes tools when their own Revit project closes (membership, not focus).</summary>
        internal static void CloseWithProjects(UIControlledApplication application)
        {
            // Only the first call with a non-null application subscribes.
            if (_closingHooked || application == null) return;
            _closingHooked = true;
            // A window closes if its document is invalid or is the closing one; windows with no
            // callback or a null document stay open.
            application.ControlledApplication.DocumentClosing += (_, e) => ClosePanels(
                bound => bound != null
                         && (!bound.IsValidObject || bound.Equals(e.Document)));
            application.ControlledApplication.DocumentClosed += (sender, _) =>
            {
                // After any close, if no valid non-linked document remains, every tracked window
                // closes, unbound ones included.
                var noProjects = sender is Autodesk.Revit.ApplicationServices.Application app
                                 && !app.Documents.Cast<Document>()
                                     .Any(d => d.IsValidObject && !d.IsLinked);
                if (noProjects) ClosePanels(_ => true);
            };
        }

        /// <summary>Closes tool windows whose Revit project is closing.</summary>
        private static void ClosePanels(Func<Document?, bool> belongsToClosing)
        {
            var closing = new List<Window>();
            lock (Panels)
            {
                Panels.RemoveAll(p => !p.Window.TryGetTarget(out var target) || !target.IsLoaded);
                foreach (var (weak, getDoc) in Panels)
                {
                    if (!weak.TryGetTarget(out var window)) continue;
                    Document? doc = null;
                    // An exception from the callback is treated as a null document.
                    try { doc = getDoc?.Invoke(); }
                    catch { /* project already gone */ }
                    if (belongsToClosing(doc)) closing.Add(window);
                }
            }

            // Each failed close is only traced, so the remaining windows still close.
            foreach (var window in closing)
            {
                try
                {
                    window.Close();
                }
                catch (Exception ex)
                {
                    // Ignore failed close for a single panel.
                    System.Diagnostics.Trace.TraceWarning(
                        "Failed to close goal window for closing project: " + ex.Message);
                }
            }
        }

        /// <summary>Shows a reopened tool again, clearing its minimized state.</summary>
        public static bool TryResurface(Window window)
        {
            // False tells the caller the window can't be reused.
            if (window == null || !window.IsLoaded) return false;
            try
            {
                if (!window.IsVisible) window.Show();
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Runs an action on the window's UI thread.</summary>
        public static void OnUi(Window? window, Action action)
        {
            if (window == null || action == null) return;
            try
            {
                // Invoke blocks until the action finishes on the window's thread; exceptions from
                // the action itself are swallowed too.
                window.Dispatcher.Invoke(action);
            }
            catch
            {
                // window gone
            }
        }
    }
}
