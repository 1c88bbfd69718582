/*
 * Adds and removes handlers on Revit's Idling event from any thread: the change runs at once on
 * the thread recorded by CaptureUiThread and is otherwise queued on the WPF application's
 * dispatcher. Until CaptureUiThread has run, every thread counts as the UI thread.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using WpfApplication = System.Windows.Application;

namespace Tortabex
{
    // Idling subscriptions made off the captured UI thread are marshalled through the WPF
    // dispatcher.
    internal static class PixyIdling
    {
        /// <summary>
        /// -1 means no thread has been captured yet.
        /// </summary>
        private static int _uiThreadId = -1;

        public static void CaptureUiThread()
        {
            _uiThreadId = Environment.CurrentManagedThreadId;
        }

        public static bool OnUiThread
        {
            get { return _uiThreadId < 0 || _uiThreadId == Environment.CurrentManagedThreadId; }
        }

        public static void Subscribe(UIControlledApplication application, EventHandler<IdlingEventArgs> handler)
        {
            // Null arguments are ignored, and exceptions from adding or removing the handler are
            // swallowed.
            if (application == null || handler == null)
            {
                return;
            }

            Marshal(() =>
            {
                try
                {
                    application.Idling += handler;
                }
                catch
                {
                }
            });
        }

        public static void Unsubscribe(UIControlledApplication application, EventHandler<IdlingEventArgs> handler)
        {
            if (application == null || handler == null)
            {
                return;
            }

            Marshal(() =>
            {
                try
                {
                    application.Idling -= handler;
                }
                catch
                {
                }
            });
        }

        private static void Marshal(Action change)
        {
            if (OnUiThread)
            {
                change();
                return;
            }

            // With no WPF Application the change is dropped. InvokeAsync does not wait, so the
            // handler is added or removed some time after the caller returns.
            System.Windows.Threading.Dispatcher dispatcher = WpfApplication.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            try
            {
                dispatcher.InvokeAsync(change);
            }
            catch
            {
            }
        }
    }
}
