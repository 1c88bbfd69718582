/*
 * Registers two dockable Revit panes at startup, then fills them with a WPF view and shows or
 * hides them through an ExternalEvent whose handler runs in Revit's API context. Show and Hide set
 * _wantShown and raise the event, and Handler.Execute reads that flag to choose between showing
 * (then focusing and repainting) and hiding. Until the first accepted Show, any pane Revit shows
 * by itself, at first idle or on a visibility change, is hidden again through the same event.
 * RegisterAll must run first, since Host, Show and Hide do nothing for an unregistered pane, and
 * ShutdownAll unhooks the events and clears both panes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Tortabex.Pet
{
    /// The pet's own window, docked into Revit. Revit only treats a pane as dockable if it was
    /// registered at startup, so each pane's slot has to exist up front and any *content* has to be
    /// pushed into it later.
    internal sealed class PetPane : PetCompanion.Wpf.IPaneHost
    {
        /// <summary>
        /// Used after a show to force the pane's native window and its child windows to repaint at
        /// once.
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rect, IntPtr region, uint flags);

        private const uint RdwInvalidate = 0x0001;    // invalidate the window
        private const uint RdwFrame = 0x0400;         // redraw the non-client frame too
        private const uint RdwAllChildren = 0x0080;   // redraw child windows (the WPF HwndHost) as well
        private const uint RdwUpdateNow = 0x0100;     // send WM_PAINT now

        /// <summary>
        /// The focus callback calls FocusInput only when the view is a PetChatView; for any other
        /// view the null-conditional makes it a no-op.
        /// </summary>
        internal static readonly PetPane Chat = new PetPane(
            new Guid("8F6A1B2C-9D3E-4E27-B5C8-7D2E1F40A6B3"),
            "Pixy",
            view => (view as PetCompanion.Wpf.Chat.PetChatView)?.FocusInput());

        internal static readonly PetPane Game = new PetPane(
            new Guid("5C9B0A31-3F2D-4B6A-A8E1-9D4C7B652E10"),
            "Space Rook",
            view => (view as FrameworkElement)?.Focus());

        /// <summary>
        /// Set by the first RegisterAll and cleared by ShutdownAll, so the application events are
        /// hooked at most once until shutdown.
        /// </summary>
        private static UIControlledApplication _application;

        private readonly DockablePaneId _id;
        private readonly string _title;
        /// <summary>
        /// Called after Revit shows the pane, with the current view, to move keyboard focus into
        /// it.
        /// </summary>
        private readonly Action<FrameworkElement> _shown;

        /// Holds whatever the dock is showing; the same element is handed to Revit at registration.
        private readonly ContentControl _container = new ContentControl();

        /// <summary>
        /// Created only when registration succeeds; while it is null, Show, Hide and
        /// HideRestoredPane return early.
        /// </summary>
        private ExternalEvent _event;
        /// <summary>
        /// Read only when Execute runs, so if Show and Hide both happen before the event fires, the
        /// later call decides.
        /// </summary>
        private bool _wantShown;
        private bool _registered;

        // Set until the user first shows the pane: until then a pane Revit shows by itself is the
        // startup restore, and it is put away again.
        private bool _suppressRestore = true;

        private PetPane(Guid id, string title, Action<FrameworkElement> shown)
        {
            _id = new DockablePaneId(id);
            _title = title;
            _shown = shown;
        }

        /// <summary>
        /// Each Register call returns early if that pane is already registered, so a repeated call
        /// only retries panes that failed; the events are hooked only on the first call.
        /// </summary>
        internal static void RegisterAll(UIControlledApplication application)
        {
            Chat.Register(application);
            Game.Register(application);

            if (_application != null)
                return;

            _application = application;
            application.DockableFrameVisibilityChanged += OnVisibilityChanged;
            PixyIdling.Subscribe(application, OnStartupIdle);
        }

        /// <summary>
        /// One-shot: it unsubscribes itself before hiding whatever Revit has shown on its own by
        /// the first idle.
        /// </summary>
        private static void OnStartupIdle(object sender, IdlingEventArgs args)
        {
            PixyIdling.Unsubscribe(_application, OnStartupIdle);
            Chat.HideRestoredPane();
            Game.HideRestoredPane();
        }

        /// <summary>
        /// Hidden events are ignored; a pane that appears while restore suppression is on is sent
        /// back to hidden.
        /// </summary>
        private static void OnVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs args)
        {
            if (!args.DockableFrameShown)
                return;

            if (args.PaneId.Equals(Chat._id))
            {
                Chat.HideRestoredPane();
                return;
            }

            if (args.PaneId.Equals(Game._id))
                Game.HideRestoredPane();
        }

        /// <summary>
        /// Raising with _wantShown false makes Execute hide the pane if it is shown; after the
        /// first accepted Show, or while a show is pending, nothing is done.
        /// </summary>
        private void HideRestoredPane()
        {
            if (!_registered || !_suppressRestore || _wantShown || _event == null)
                return;

            try
            {
                _event.Raise();
            }
            catch (Exception ex)
            {
                PixyPetHost.Log.Warn("[pet] " + _title + " hide-restored: " + ex.Message);
            }
        }

        /// Must run on the UI thread, which this is called from.
        internal static void ShutdownAll()
        {
            // Unhooking first stops late idle or visibility callbacks from raising events for
            // panes being released.
            if (_application != null)
            {
                PixyIdling.Unsubscribe(_application, OnStartupIdle);
                _application.DockableFrameVisibilityChanged -= OnVisibilityChanged;
                _application = null;
            }

            Chat.Release();
            Game.Release();
        }

        /// Clears what each dock is showing and resets its state.
        private void Release()
        {
            // With _registered false, Show, Hide and Host treat the pane as absent, and restore
            // suppression is back on.
            _event?.Dispose();
            _event = null;
            _registered = false;
            _wantShown = false;
            _suppressRestore = true;
            _container.Content = null;
        }

        private void Register(UIControlledApplication application)
        {
            if (_registered)
                return;

            try
            {
                // The same container is given to Revit once; later views are swapped into it. On
                // failure the pane stays unregistered and Host returns null.
                application.RegisterDockablePane(_id, _title, new Provider(_container));
                _event = ExternalEvent.Create(new Handler(this));
                _registered = true;
            }
            catch (Exception ex)
            {
                PixyPetHost.Log.Warn("[pet] could not register the " + _title + " pane: " + ex.Message);
            }
        }

        internal PetCompanion.Wpf.IPaneHost Host => _registered ? this : null;

        /// <summary>
        /// Returns true when Revit accepted or queued the request; for any other result the content
        /// is cleared, false is returned and restore suppression is left unchanged.
        /// </summary>
        public bool Show(FrameworkElement view)
        {
            if (!_registered || _event == null || view == null)
                return false;

            // Only a different view replaces the content, so the current element is not detached
            // and reattached.
            if (!ReferenceEquals(_container.Content, view))
                _container.Content = view;

            _wantShown = true;
            ExternalEventRequest request = _event.Raise();
            bool accepted = request == ExternalEventRequest.Accepted
                         || request == ExternalEventRequest.Pending;

            if (accepted)
            {
                // The user asked for this now, so from here Revit's own Show/Hide calls are obeyed.
                _suppressRestore = false;
                return accepted;
            }

            // Revit did not take the request, so the pane does not hold the view.
            _wantShown = false;
            _container.Content = null;
            return accepted;
        }

        /// <summary>
        /// Queues the same repaint twice, once at ContextIdle and once from a 300 ms one-shot
        /// timer; each pass does nothing if a Hide has cleared _wantShown in between.
        /// </summary>
        private void RepaintAfterShow()
        {
            void Repaint()
            {
                try
                {
                    if (!_wantShown)
                        return;

                    if (!(_container.Content is FrameworkElement view))
                        return;

                    // Re-assigning the same element is a no-op, so clear it first.
                    _container.Content = null;
                    _container.Content = view;

                    _container.InvalidateMeasure();
                    _container.InvalidateVisual();
                    _container.UpdateLayout();

                    // RedrawWindow runs only when the container sits in an HwndSource with a live
                    // handle; otherwise only the WPF invalidation and layout are done.
                    if (PresentationSource.FromVisual(_container) is HwndSource hs
                        && hs.Handle != IntPtr.Zero)
                        RedrawWindow(hs.Handle, IntPtr.Zero, IntPtr.Zero,
                                     RdwInvalidate | RdwFrame | RdwAllChildren | RdwUpdateNow);
                }
                catch (Exception ex)
                {
                    PixyPetHost.Log.Warn("[pet] " + _title + " repaint-after-show: " + ex.Message);
                }
            }

            _container.Dispatcher.BeginInvoke(
                DispatcherPriority.ContextIdle,
                (Action)Repaint);

            var timer = new DispatcherTimer(DispatcherPriority.Background, _container.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(300),
            };
            timer.Tick += (_, _) =>
            {
                // Stopping on the first tick makes the timer fire once.
                timer.Stop();
                Repaint();
            };
            timer.Start();
        }

        /// <summary>
        /// Raises even if the pane is not shown; Execute checks IsShown before hiding.
        /// </summary>
        public void Hide()
        {
            if (!_registered || _event == null)
                return;

            _wantShown = false;
            _event.Raise();
        }

        private sealed class Provider : IDockablePaneProvider
        {
            private readonly FrameworkElement _container;

            internal Provider(FrameworkElement container) => _container = container;

            /// <summary>
            /// The pane opens as a tab behind the Project Browser.
            /// </summary>
            public void SetupDockablePane(DockablePaneProviderData data)
            {
                data.FrameworkElement = _container;
                data.InitialState = new DockablePaneState
                {
                    DockPosition = DockPosition.Tabbed,
                    TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.ProjectBrowser,
                };
                // Never shown by itself at startup.
                data.VisibleByDefault = false;
            }
        }

        private sealed class Handler : IExternalEventHandler
        {
            private readonly PetPane _pane;

            internal Handler(PetPane pane) => _pane = pane;

            /// <summary>
            /// Runs in Revit's API context, where the pane can be fetched and shown or hidden;
            /// errors are logged and not rethrown.
            /// </summary>
            public void Execute(UIApplication app)
            {
                try
                {
                    DockablePane pane = app.GetDockablePane(_pane._id);

                    if (_pane._wantShown)
                    {
                        // The focus callback and repaint follow Show, so they act on a pane that
                        // is already visible.
                        pane.Show();

                        if (_pane._container.Content is FrameworkElement view)
                            _pane._shown(view);

                        _pane.RepaintAfterShow();
                    }
                    else if (pane.IsShown())
                    {
                        pane.Hide();
                    }
                }
                catch (Exception ex)
                {
                    PixyPetHost.Log.Warn("[pet] " + _pane._title + ": " + ex.Message);
                }
            }

            /// <summary>
            /// The title keeps the two panes' event names apart.
            /// </summary>
            public string GetName() => "Pixy Pet " + _pane._title;
        }
    }
}
