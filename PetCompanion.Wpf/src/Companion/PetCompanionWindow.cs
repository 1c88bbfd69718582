using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using PetCompanion.Core.Motion;
using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// The custom pet window: a borderless, transparent host for the character
/// and its state bubble.
///
/// The window is sized to its content so the work area behind the
/// transparent pixels stays usable, and screen clamping uses CharacterRect,
/// the bounds of the character area.
/// </summary>
public sealed class PetCompanionWindow : Window
{
    private const int WM_SHOWWINDOW = 0x0018;

    private readonly PetSession _session;
    private readonly IntPtr _ownerHandle;
    private readonly CompanionView _view;
    private readonly DragGesture _drag;
    private HwndSource? _source;
    private ScreenPoint _dragCharacterPosition;
    private IntPtr _focusBeforeMenu;
    private bool _placed;
    private readonly ShakeDetector _shake = new ShakeDetector();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// Verbose input diagnostics. Off by default; PET_TRACE_INPUT=1 turns it
    /// on for one run.
    /// </summary>
    private static readonly bool TraceInput =
        System.Environment.GetEnvironmentVariable("PET_TRACE_INPUT") == "1";

    public PetCompanionWindow(PetSession session, IntPtr ownerHandle = default)
    {
        _session = session;
        _ownerHandle = ownerHandle;

        Title = session.CompanionName;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        // The window tracks its content, so the work area behind the
        // transparent pixels stays usable.
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = false;
        Focusable = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Off-screen until the first render gives us a size to place.
        Left = -32000;
        Top = -32000;
        if (ownerHandle != IntPtr.Zero)
        {
            // Ownership is set on the native window through the helper. No Owner Window object
            // exists here.
            new WindowInteropHelper(this) { Owner = ownerHandle };
        }

        ViewModel = new CompanionViewModel(session, Dispatcher);
        ViewModel.PropertyChanged += OnViewModelChanged;
        _view = new CompanionView { DataContext = ViewModel };
        _view.ApplyBranding(session.Config.Branding);
        Content = _view;
        _view.TapeClicked += () =>
        {
            try { TapeClicked?.Invoke(); }
            catch (System.Exception ex) { _session.Log.Error("Unmute failed", ex); }
        };
        _view.TypingRequested += BeginTyping;
        _view.TypingEnded += EndTyping;
        _view.QuestionAsked += (text) =>
        {
            try { QuestionAsked?.Invoke(text); }
            catch (System.Exception ex) { _session.Log.Error("Bubble question failed", ex); }
        };
        // The larger system drag distance plus 2. Example: 4 and 4 give 6, so small jitter on a
        // click never starts a drag.
        var dragThreshold = System.Math.Max(
            SystemParameters.MinimumHorizontalDragDistance,
            SystemParameters.MinimumVerticalDragDistance) + 2;
        _drag = new DragGesture(dragThreshold);

        var character = _view.CharacterArea;
        character.MouseLeftButtonDown += OnCharacterMouseDown;
        character.MouseMove += OnCharacterMouseMove;
        character.MouseLeftButtonUp += OnCharacterMouseUp;
        character.LostMouseCapture += OnCharacterLostCapture;

        ViewModel.GlideMoved += OnGlideMoved;
        ViewModel.GlideCompleted += OnGlideCompleted;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;

        if (session.Config.Companion.ContextMenu)
        {
            // The menu belongs to the character, not to the window it rides
            // on: right-clicking the bubble should do nothing.
            character.ContextMenu = BuildMenu();
            character.ContextMenuOpening += OnContextMenuOpening;
        }

        SourceInitialized += OnSourceInitialized;
        ContentRendered += OnFirstRender;
    }

    public CompanionViewModel ViewModel { get; }

    /// <summary>
    /// Top-level items in the order they appear.
    /// </summary>
    private static readonly (PetMenuAction Action, string Key)[] MenuLayout = new[]
    {
        (PetMenuAction.TakeBreak,      "menu_take_break"),
        (PetMenuAction.Mute,           "menu_mute"),
        (PetMenuAction.ExplainOnHover, "menu_hover"),
        (PetMenuAction.WalkHome,       "menu_walk_home"),
        (PetMenuAction.Settings,       "menu_settings"),
        (PetMenuAction.Exit,           "menu_exit"),
    };

    /// <summary>Where a new group of related entries starts.</summary>
    private static readonly PetMenuAction[] MenuGroupStarts =
        { PetMenuAction.Mute, PetMenuAction.Settings };

    public event System.Action<PetMenuAction>? MenuActionRequested;
    public event System.Action? CharacterClicked;
    public event System.Action? DragStarted;
    /// <param name="shaken">Whether the drag waggled back and forth.</param>
    public event System.Action<bool>? DragEnded;

    /// <summary>
    /// Raised while the pointer rests over the character, with the hit point
    /// as a 0..1 fraction of the sprite image, for the platform side to look
    /// up in the art.
    /// </summary>
    public event System.Action<double, double>? CharacterHovered;

    internal IReadOnlyList<MenuItem> MenuItems =>
        _view.CharacterArea.ContextMenu?.Items.OfType<MenuItem>().ToList() ?? new List<MenuItem>();

    public CompanionView View => _view;
    public IntPtr Handle => _source?.Handle ?? IntPtr.Zero;
    public PetSession Session => _session;
    public ScreenPoint? InitialPosition { get; set; }
    public event System.Action<ScreenPoint>? PositionCommitted;

    /// <summary>
    /// The bounds of the character area in screen coordinates.
    /// </summary>
    public ScreenRect CharacterRect
    {
        get
        {
            var e = _view.CharacterArea;
            // Before the element is connected there is no screen mapping. The zero rect returned
            // then is what the Width > 0 checks elsewhere test for.
            if (PresentationSource.FromVisual(e) is null) return default;
            // PointToScreen returns device pixels, so mixed-DPI monitors are
            // taken care of.
            var tl = e.PointToScreen(new System.Windows.Point(0, 0));
            var br = e.PointToScreen(new System.Windows.Point(e.ActualWidth, e.ActualHeight));
            return new ScreenRect(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
        }
    }

    /// <summary>WPF works in DIPs; the rest of the app works in device pixels.</summary>
    public double DeviceScale =>
        PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;

    /// <summary>
    /// Moves the character so its rect starts at the given screen point. The
    /// window follows by the fixed content offset.
    /// </summary>
    public void MoveCharacter(ScreenPoint target, bool animate)
    {
        // Before the first render the size is unknown, so the target is stored and applied by
        // OnFirstRender.
        if (!_placed)
        {
            // The window has not been placed at all yet.
            InitialPosition = target;
            return;
        }

        var current = CharacterRect;
        var areas = NativeMethods.GetWorkAreas();
        var clipped = ScreenClamp.Clamp(current.MoveTo(target), areas).TopLeft;

        if (!animate)
        {
            // A direct move must stop any running glide, or the next glide step would pull the
            // character back.
            ViewModel.CancelGlide();
            PlaceCharacterAt(clipped);
            CommitPosition();
            return;
        }

        // GlideSpeed is scaled to device pixels because glide positions are in device pixels.
        // Example: 400 at scale 1.5 gives 600 px/s, and the duration is bounded to 250 to 2500 ms.
        var speed = _session.GlideSpeed * DeviceScale; // px/s in device pixels
        ViewModel.StartGlide(Glide.Create(
            from: current.TopLeft,
            to: clipped,
            speedPerSecond: speed,
            minDuration: System.TimeSpan.FromMilliseconds(250),
            maxDuration: System.TimeSpan.FromMilliseconds(2500)));
    }

    /// <summary>Where the character would rest inside its owner window.</summary>
    /// <remarks>
    /// The target is the owner window's visible bounds. Falls back to the
    /// first work area when the owner handle is missing or gone.
    /// </remarks>
    public ScreenPoint HomePosition()
    {
        var areas = NativeMethods.GetWorkAreas();
        var own = CharacterRect;
        // areas[0] requires at least one work area from GetWorkAreas.
        var owner = NativeMethods.GetVisibleOwnerRect(_ownerHandle) ?? areas[0];
        // One inset from the owner window on every edge.
        var margin = _session.Config.Companion.HomeMargin * DeviceScale;
        return ScreenClamp.Home(
            new ScreenSize(own.Width, own.Height),
            owner,
            margin,
            areas).TopLeft;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        var character = _view.CharacterArea;
        character.MouseLeftButtonDown -= OnCharacterMouseDown;
        character.MouseMove -= OnCharacterMouseMove;
        character.MouseLeftButtonUp -= OnCharacterMouseUp;
        character.LostMouseCapture -= OnCharacterLostCapture;
        ViewModel.GlideMoved -= OnGlideMoved;
        ViewModel.GlideCompleted -= OnGlideCompleted;
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        if (character.ContextMenu is { } menu)
        {
            // An open popup keeps the window alive after Close(), and a closed
            // window that still raises property changes can crash on exit.
            menu.IsOpen = false;
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                item.Click -= OnMenuItemClick;
            }
            menu.Opened -= OnMenuOpened;
            menu.Closed -= OnMenuClosed;
            character.ContextMenuOpening -= OnContextMenuOpening;
            character.ContextMenu = null;
        }
        // Dropping subscribers lets handlers from the host go with the closed window.
        MenuActionRequested = null;
        _source?.RemoveHook(WndProc);
        _source = null;
        ViewModel.Dispose();
        // This runs after Dispose, so any change raised during Dispose still reaches a live
        // handler.
        ViewModel.PropertyChanged -= OnViewModelChanged;
        _view.DataContext = null;
        PositionCommitted = null;
        _session.Log.Info("Companion window closed");
        base.OnClosed(e);
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
        };

        // The menu carries its own copy of the house look: styles are not
        // inherited through visual-tree placement, so it must reference the
        // theme itself rather than borrowing the pet's. A missing resource
        // degrades to defaults; it never blocks the menu.
        Style? itemStyle = null;
        Style? separatorStyle = null;
        try
        {
            var dictionary = new ResourceDictionary
            {
                Source = new System.Uri("/PetCompanion.Wpf;component/Dialogs/DialogStyles.xaml",
                    System.UriKind.Relative),
            };
            menu.Resources.MergedDictionaries.Add(dictionary);
            menu.Style = dictionary["PixyMenu"] as Style;
            itemStyle = dictionary["PixyMenuItem"] as Style;
            separatorStyle = dictionary["PixyMenuSeparator"] as Style;
        }
        catch (System.Exception ex)
        {
            _session.Log.Warn("Pet: menu styles unavailable: " + ex.Message);
        }

        menu.Opened += OnMenuOpened;
        menu.Closed += OnMenuClosed;
        foreach (var (action, key) in MenuLayout)
        {
            // The separator goes before the first item of a group, never after it.
            if (MenuGroupStarts.Contains(action))
            {
                menu.Items.Add(new Separator { Style = separatorStyle });
            }

            var item = new MenuItem
            {
                Style = itemStyle,
                Header = _session.Messages.Get(key) ?? action.ToString(),
                Tag = action,
                IsCheckable = action is PetMenuAction.ExplainOnHover or PetMenuAction.Mute,
                IsChecked =
                    (action == PetMenuAction.ExplainOnHover && _session.Preferences.ExplainOnHover)
                    || (action == PetMenuAction.Mute && _session.Preferences.AudioMuted),
            };
            item.Click += OnMenuItemClick;
            menu.Items.Add(item);
        }
        return menu;
    }

    private void OnMenuOpened(object sender, RoutedEventArgs e)
    {
        // The focus holder is recorded at open, while it is still the window the user was in.
        _focusBeforeMenu = NativeMethods.GetFocus();
        foreach (var item in MenuItems)
        {
            if (item.Tag is PetMenuAction.ExplainOnHover)
            {
                item.IsChecked = _session.Preferences.ExplainOnHover;
            }
            else if (item.Tag is PetMenuAction.Mute)
            {
                item.IsChecked = _session.Preferences.AudioMuted;
            }
        }
    }

    /// <summary>
    /// Restoring focus stops Explorer deciding that the pet is now in front.
    /// The pet never owns the screen, so it never takes focus on its own.
    /// </summary>
    /// <remarks>
    /// Restoring focus synchronously from the ContextMenu.Closed handler lands
    /// before WPF has finished its own focus restoration. Deferring to
    /// DispatcherPriority.Input runs the restore after WPF has settled.
    /// </remarks>
    private void OnMenuClosed(object sender, RoutedEventArgs e)
    {
        var previous = _focusBeforeMenu;
        // Cleared so a later close cannot restore a stale handle.
        _focusBeforeMenu = IntPtr.Zero;
        // The local copy keeps the value for the deferred call after the field is reset.
        Dispatcher.BeginInvoke(() => NativeMethods.RestoreFocus(previous), DispatcherPriority.Input);
    }

    /// <summary>
    /// A menu must not pop up mid-drag, or the grab is lost and the pet jumps.
    /// </summary>
    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A right press while the left is held would otherwise open the menu and break the
        // capture.
        if (_drag.IsPressed)
        {
            e.Handled = true;
        }
    }

    private void OnMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not PetMenuAction action) return;
        _session.Log.Info($"Menu: {action}");
        try
        {
            MenuActionRequested?.Invoke(action);
        }
        catch (System.Exception ex)
        {
            _session.Log.Error($"Menu action {action} failed", ex);
        }
    }

    /// <summary>
    /// Set only while the user is typing. WS_EX_NOACTIVATE then comes off so
    /// the field can get the caret, and goes back on when typing ends.
    /// </summary>
    public bool IsTyping => _typing;
    /// <summary>
    /// The field costs the pet its NOACTIVATE style, so the guarantee that
    /// the pet never activates only holds while nobody is typing.
    /// </summary>
    private bool _typing;

    private void BeginTyping()
    {
        // Repeated requests are ignored, and nothing happens before the native window exists.
        if (_typing || _source is null) return;
        _typing = true;
        NativeMethods.RemoveExStyle(_source.Handle, NativeMethods.WS_EX_NOACTIVATE);
        // Activation works only because NOACTIVATE was just removed.
        Activate();
        _session.Log.Info("Pet: typing in the bubble");
    }

    private void EndTyping(bool returnFocus)
    {
        // Without this check, a second end would add the style twice and could move focus
        // unexpectedly.
        if (!_typing || _source is null) return;
        _typing = false;
        NativeMethods.AddExStyle(_source.Handle, NativeMethods.WS_EX_NOACTIVATE);
        if (returnFocus)
        {
            // Hand focus back to whatever owns the bubble.
            NativeMethods.GiveFocusTo(NativeMethods.GetOwner(_source.Handle));
        }
    }

    public event System.Action<string>? QuestionAsked;
    public event System.Action? TapeClicked;

    // ----- Native window setup --------------------------------------------

    private void OnSourceInitialized(object? sender, System.EventArgs e)
    {
        // Runs once. The hook and styles must not be added twice.
        SourceInitialized -= OnSourceInitialized;
        // This runs after the HWND exists, so the source is an HwndSource here.
        _source = (HwndSource)PresentationSource.FromVisual(this)!;

        // No activation and no taskbar presence.
        NativeMethods.AddExStyle(_source.Handle,
            NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
        // The hook is removed in OnClosed.
        _source.AddHook(WndProc);
    }

    /// <summary>
    /// The first render is when both the size and the content exist, so this
    /// is the one place the initial position can be applied. Before it, the
    /// window is parked off-screen: showing it at a wrong place for a frame
    /// would be visible.
    /// </summary>
    private void OnFirstRender(object? sender, System.EventArgs e)
    {
        // Unsubscribed first, so only the first render places the window.
        ContentRendered -= OnFirstRender;
        try
        {
            // _placed is set before anything that can throw, so MoveCharacter acts on the window
            // from now on even if this placement falls back to 100,100.
            _placed = true;
            var target = InitialPosition ?? HomePosition();
            var rect = CharacterRect;
            // A stored or home position is clamped onto a work area before use.
            rect = ScreenClamp.Clamp(rect.MoveTo(target), NativeMethods.GetWorkAreas());
            var clipped = rect.TopLeft;
            PlaceCharacterAt(clipped);
        }
        catch (System.Exception ex)
        {
            _session.Log.Error("Initial placement failed; using default position", ex);
            Left = 100;
            Top = 100;
        }
        _session.Log.Info("Companion shown");
        ViewModel.OnShown();
    }

    /// <summary>
    /// Reports when the window is shown or hidden, and keeps clicks from
    /// activating the pet.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_SHOWWINDOW)
        {
            // wParam is nonzero when the window is being shown.
            ViewModel.SetHostActive(wParam != IntPtr.Zero);
        }
        else if (msg == NativeMethods.WM_MOUSEACTIVATE && !_typing)
        {
            // A click must not activate the pet. While typing, the field
            // needs the activation, so the message is left to the default.
            handled = true;
            return new IntPtr(NativeMethods.MA_NOACTIVATE);
        }
        return IntPtr.Zero;
    }

    // ----- Character press / click / drag / long-press -------------------

    private void OnCharacterMouseDown(object sender, MouseButtonEventArgs e)
    {
        Trace($"down cursor={NativeMethods.GetCursorPosition()} wpf={PointToScreen(e.GetPosition(this))} pet={CharacterRect.TopLeft}");
        // PointerDown reads CharacterRect before capture is taken. Capture makes later moves and
        // the release arrive here even off the character.
        PointerDown(ScreenPosition(e));
        // Capture can be lost without a button-up, which OnCharacterLostCapture handles.
        _view.CharacterArea.CaptureMouse();
        e.Handled = true;
    }

    private void OnCharacterMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag.IsPressed) Trace($"move button={e.LeftButton} cursor={NativeMethods.GetCursorPosition()}");
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            // The pointer can come to rest without ever producing a click, so
            // a resting pointer has to say where it is. 0..1 fractions of the
            // sprite image, which is what the platform side maps to art coords.
            if (!_drag.IsPressed && CharacterHovered is { } hovered)
            {
                var character = _view.CharacterArea;
                if (character != null && character.ActualWidth > 0 && character.ActualHeight > 0)
                {
                    var point = e.GetPosition(character);
                    // Example: x=30 on a 120-wide character gives 0.25. The size check keeps a
                    // collapsed layout from dividing by zero.
                    hovered(point.X / character.ActualWidth, point.Y / character.ActualHeight);
                }
            }
            return;
        }
        if (PointerMove(ScreenPosition(e)))
            e.Handled = true;
    }

    private void OnCharacterMouseUp(object sender, MouseButtonEventArgs e)
    {
        var up = ScreenPosition(e);
        Trace($"up cursor={up} pressed={_drag.IsPressed}");
        PointerUp(up);
        _view.CharacterArea.ReleaseMouseCapture();
        e.Handled = true;
    }


    /// <summary>Hit-tested press on the character: arms a potential drag.</summary>
    /// <param name="screen">Device pixels.</param>
    internal void PointerDown(ScreenPoint screen)
    {
        _drag.Press(screen);
        _dragCharacterPosition = CharacterRect.TopLeft;
    }

    /// <summary>Pointer movement while the character is held.</summary>
    internal bool PointerMove(ScreenPoint screen)
    {
        if (!_drag.IsPressed) return false;
        // One IsDragging read, before move: checking it again after crossing
        // the threshold would re-announce the drag on every movement.
        var wasDragging = _drag.IsDragging;
        var offset = _drag.Move(screen);
        if (offset is not ScreenPoint delta) return false;

        if (!wasDragging)
        {
            ViewModel.CancelGlide();
            // Shake tracking restarts per drag, so WasShaken in PointerUp describes this drag
            // alone.
            _shake.Begin();
            DragStarted?.Invoke();
        }

        // The waggle is read from the cursor's own path, before the tilt can
        // feed back into how it moves.
        _shake.Feed(delta.X, delta.Y, _clock.Elapsed);

        ViewModel.IsTilting = true;
        // Lean into the motion.
        ViewModel.TiltAngle = delta.X / DeviceScale * 0.9;

        // _dragCharacterPosition adds up every delta from the press point and is not clamped
        // itself. Only the placed rect is clamped. Resetting it from CharacterRect would lose the
        // part of the drag that was eaten by an edge.
        _dragCharacterPosition = _dragCharacterPosition + delta;
        var areas = NativeMethods.GetWorkAreas();
        var rect = ScreenClamp.Clamp(CharacterRect.MoveTo(_dragCharacterPosition), areas);
        PlaceCharacterAt(rect.TopLeft);
        return true;
    }

    /// <summary>Pointer release: decides between click, drag, and gesture cancel.</summary>
    internal GestureResult PointerUp(ScreenPoint screen)
    {
        var result = _drag.Release(screen);
        // Tilt ends on every release, click or drag alike.
        ViewModel.IsTilting = false;
        if (result == GestureResult.Click)
        {
            _session.Log.Info("Pet clicked");
            // A subscriber replaces the default click reaction.
            if (CharacterClicked is { } clicked) clicked();
            else ViewModel.ReactToClick();
        }
        else if (result == GestureResult.DragEnded)
        {
            // Commit comes before DragEnded, so subscribers see the final bubble side and
            // committed position.
            CommitPosition();
            var rect = CharacterRect;
            var final = rect.TopLeft;
            _session.Log.Info($"Pet dragged to ({final.X:0},{final.Y:0}){(_shake.WasShaken ? ", shaken" : "")}");
            DragEnded?.Invoke(_shake.WasShaken);
        }
        return result;
    }

    private void Trace(string message)
    {
        if (TraceInput) _session.Log.Info("input " + message);
    }

    /// <summary>
    /// Capture can be lost without a MouseLeftButtonUp ever arriving, so this
    /// is what ends such a press. Without it the press would leak into the
    /// next click.
    /// </summary>
    private void OnCharacterLostCapture(object sender, MouseEventArgs e)
    {
        ViewModel.IsTilting = false;
        Trace($"lost capture pressed={_drag.IsPressed} dragging={_drag.IsDragging}");
        // Read this before Cancel, because Cancel clears the drag state. DragEnded fires only for
        // a real drag, never for a plain press, and always reports it as not shaken.
        var wasDragging = _drag.IsDragging;
        if (wasDragging) CommitPosition();
        _drag.Cancel();
        if (wasDragging) DragEnded?.Invoke(false);
    }

    // ----- Glide stepping --------------------------------------------------

    private void OnGlideMoved(ScreenPoint p) => PlaceCharacterAt(p);

    private void OnGlideCompleted() => CommitPosition();

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A message that becomes visible may need the bubble on the other side.
        if (e.PropertyName == nameof(ViewModel.IsMessageVisible) && ViewModel.IsMessageVisible)
            UpdateBubbleSide();
    }

    private ScreenPoint ScreenPosition(MouseEventArgs e)
    {
        // The cursor position reports the press point even when it lands
        // outside the window.
        var cursor = NativeMethods.GetCursorPosition();
        // Fall back to WPF's position when the cursor cannot be read.
        if (cursor is { } p) return p;
        var pos = PointToScreen(e.GetPosition(this));
        return new ScreenPoint(pos.X, pos.Y);
    }

    /// <summary>
    /// Places the window so its character lands at the given screen point,
    /// keeping the current offset between the window and the character.
    /// </summary>
    private void PlaceCharacterAt(ScreenPoint characterTopLeft)
    {
        var handle = Handle;
        // Does nothing until the native window exists.
        if (handle == IntPtr.Zero) return;
        if (NativeMethods.GetWindowRect(handle) is not { } w) return;

        var rect = CharacterRect;
        // The window-to-character offset is measured fresh on every call, so a resized bubble or a
        // flipped side is picked up. Example: window at (100,200) and character at (140,260) give
        // dx=40, dy=60. A target of (500,500) then puts the window at (460,440).
        var dx = rect.X - w.X;
        var dy = rect.Y - w.Y;
        // MoveWindow takes whole device pixels, so positions are rounded.
        NativeMethods.MoveWindow(handle,
            (int)System.Math.Round(characterTopLeft.X - dx),
            (int)System.Math.Round(characterTopLeft.Y - dy));
    }

    /// <summary>
    /// Updates the bubble side and reports where the character now sits.
    /// </summary>
    private void CommitPosition()
    {
        UpdateBubbleSide();
        var rect = CharacterRect;
        var character = rect.TopLeft;
        PositionCommitted?.Invoke(character);
    }

    /// <summary>
    /// Window content changed size, which moves whatever the character is
    /// attached to. Keeps it where the user left it.
    /// </summary>
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CompanionViewModel.BubbleMaxHeight)) return;
        // Captured before the dispatcher runs, while the old layout still holds. After layout,
        // CharacterRect already reflects the shifted position.
        var before = CharacterRect;
        Dispatcher.BeginInvoke(() =>
        {
            UpdateBubbleSide();
            // A zero width means the window had no presentation source yet. While pressed or
            // gliding, the drag or the glide owns the position and must not be overridden.
            if (before.Width > 0 && Handle != IntPtr.Zero && !_drag.IsPressed && !ViewModel.IsGliding)
            {
                PlaceCharacterAt(before.TopLeft);
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The bubble goes where it fits: a near edge flips the bubble across
    /// instead of pushing the whole window.
    /// </summary>
    private void UpdateBubbleSide()
    {
        var rect = CharacterRect;
        if (rect.Width <= 0) return;

        var area = ScreenClamp.ChooseArea(rect, NativeMethods.GetWorkAreas());

        // Horizontal: prefer the right, switch only when it does not fit and
        // the left is genuinely better.
        var bubbleWidth = ViewModel.BubbleWidth * DeviceScale;
        var right = area.Right - rect.Right;
        var left = rect.X - area.X;
        // Example: with bubbleWidth=240, right=100 and left=400 the bubble goes left. With
        // right=100 and left=80 it stays right, even though it overflows.
        ViewModel.BubbleOnLeft = right < bubbleWidth && left > right;

        // Vertical: keyed on the bubble's maximum height rather than its
        // current one, so the bubble's position is not a function of its own
        // contents, re-decided on every state change.

        var bubbleHeight = ViewModel.BubbleMaxHeight * DeviceScale;
        var above = rect.Y - area.Y;
        var below = area.Bottom - rect.Bottom;
        var wasAbove = ViewModel.BubbleAbove;
        // Above wins when the bubble fits there, or when above is at least as roomy as below.
        // Example: above=300, below=500 and bubbleHeight=200 give above. With above=150, below=500
        // it goes below.
        ViewModel.BubbleAbove = above >= bubbleHeight || above >= below;
        // A flip is followed by a re-park only when the side actually changed. Otherwise every
        // commit would queue a move.
        if (ViewModel.BubbleAbove == wasAbove) return;

        // The window's relationship to the character changed, which moves the
        // character: park it back where it stands.
        var keep = rect.TopLeft;
        // Loaded priority runs after layout has applied the new side. keep is captured now, before
        // the layout shifts the character.
        Dispatcher.BeginInvoke(() =>
        {
            if (Handle != IntPtr.Zero) PlaceCharacterAt(keep);
        }, DispatcherPriority.Loaded);
    }
}
