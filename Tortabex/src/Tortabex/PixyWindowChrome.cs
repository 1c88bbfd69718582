global using TortabexWindowChrome = Tortabex.PixyWindowChrome;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Tortabex.Bim;

namespace Tortabex
{
    /// <summary>
    /// Custom window chrome for the add-in's WPF windows: a compact 34px title bar with optional
    /// accessories and the window buttons above the original content, inside either a layered
    /// rounded frame with a drop shadow or an opaque WindowChrome frame that keeps the native
    /// taskbar minimise. Applied once per window, before it is shown.
    /// </summary>
    public static class PixyWindowChrome
    {
        // the layered frame leaves room around the visible border for the drop shadow
        private const double ShadowMargin = 10;
        /// <summary>
        /// Row height of the title bar in the chrome grid; the rolled-up window height of 56 is
        /// this plus the two shadow margins and the frame border.
        /// </summary>
        private const double TitleBarHeight = 34;

        // asks Windows 11 for rounded corners on the opaque frame; older builds ignore it
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Set once the title bar exists; AddTitleAccessory inserts straight into this panel from
        /// then on instead of queuing.
        /// </summary>
        private static readonly DependencyProperty AccessoryHostProperty =
            DependencyProperty.RegisterAttached("PixyAccessoryHost", typeof(Panel),
                typeof(PixyWindowChrome), new PropertyMetadata(null));

        // accessories added before chrome exists wait here, then start in the title bar
        private static readonly DependencyProperty PendingAccessoryProperty =
            DependencyProperty.RegisterAttached("PixyPendingAccessory", typeof(UIElement),
                typeof(PixyWindowChrome), new PropertyMetadata(null));

        /// <summary>
        /// Holds the callback that switches one accessory between full (false) and compact (true)
        /// form; KeepTitleBarFitting collects it from accessories and their nested panels.
        /// </summary>
        private static readonly DependencyProperty CompactActionProperty =
            DependencyProperty.RegisterAttached("PixyCompactAction", typeof(Action<bool>),
                typeof(PixyWindowChrome), new PropertyMetadata(null));

        /// <summary>
        /// The border that holds the window's original content; TakeContent and PutContent work
        /// through it after Apply.
        /// </summary>
        private static readonly DependencyProperty BodyProperty =
            DependencyProperty.RegisterAttached("PixyBody", typeof(Border),
                typeof(PixyWindowChrome), new PropertyMetadata(null));

        /// <summary>
        /// Guards Apply so a window is only wrapped once; a second wrap would nest the frame inside
        /// itself.
        /// </summary>
        private static readonly DependencyProperty AppliedProperty =
            DependencyProperty.RegisterAttached("PixyChromeApplied", typeof(bool),
                typeof(PixyWindowChrome), new PropertyMetadata(false));

        // moving a window back inside the screen raises SizeChanged again; the flag keeps the
        // check from recursing on its own move
        private static readonly DependencyProperty KeepOnScreenBusyProperty =
            DependencyProperty.RegisterAttached("PixyKeepOnScreenBusy", typeof(bool),
                typeof(PixyWindowChrome), new PropertyMetadata(false));

        /// <summary>
        /// Only set on windows created with bimOutput, so lookups return null everywhere else.
        /// </summary>
        private static readonly DependencyProperty BimToggleProperty =
            DependencyProperty.RegisterAttached("ZalnoNiaToggle", typeof(CheckBox),
                typeof(PixyWindowChrome));

        // an accessory (or any element inside it) that can switch between full and compact form
        public static void SetCompactAction(UIElement accessory, Action<bool> setCompact) =>
            accessory?.SetValue(CompactActionProperty, setCompact);

        /// <summary>
        /// Newest accessory always ends up leftmost, whether it is added before or after the title
        /// bar exists.
        /// </summary>
        public static void AddTitleAccessory(Window window, UIElement accessory)
        {
            if (window == null || accessory == null) return;
            // Once the host exists, index 0 places the new accessory left of those already there.
            if (window.GetValue(AccessoryHostProperty) is Panel host)
            {
                host.Children.Insert(0, accessory);
                return;
            }
            // later additions go to the left of earlier ones, as they do once the host exists
            if (window.GetValue(PendingAccessoryProperty) is UIElement first)
            {
                // Two pending accessories are merged into one horizontal panel with the newer on
                // the left; a third add wraps that panel again, so nesting grows with each call
                // before Apply.
                var pair = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                pair.Children.Add(accessory);
                pair.Children.Add(first);
                window.SetValue(PendingAccessoryProperty, pair);
            }
            else window.SetValue(PendingAccessoryProperty, accessory);
        }

        /// <summary>
        /// False for null and for any window that Apply skipped or that failed before the frame was
        /// attached.
        /// </summary>
        public static bool IsApplied(Window window) => window != null && (bool)window.GetValue(AppliedProperty);

        /// <summary>
        /// Lifts the content out of the chrome body so it can be shown elsewhere; a control
        /// without its own background takes the body's.
        /// </summary>
        public static UIElement TakeContent(Window window)
        {
            // Returns null on windows without chrome, so callers can treat null as "nothing to
            // take".
            if (!(window?.GetValue(BodyProperty) is Border body))
                return null;
            var content = body.Child;
            body.Child = null;
            // Keeps the lifted content from appearing transparent once it is shown outside the
            // body that painted its background.
            if (content is Control control && control.Background == null)
                control.Background = body.Background;
            return content;
        }

        /// <summary>Puts content back into the chrome body.</summary>
        public static void PutContent(Window window, UIElement content)
        {
            if (window?.GetValue(BodyProperty) is Border body)
                body.Child = content;
        }

        /// <summary>
        /// Makes string tooltips of the window wrap at 300px, on top of whatever ToolTip style the
        /// window already resolves. Skipped when the window defines its own ToolTip style.
        /// </summary>
        public static void WrapToolTips(Window window)
        {
            if (window == null) return;
            // Only a style keyed directly in the window's own resources counts; one inherited from
            // the application is extended below instead.
            if (window.Resources.Contains(typeof(ToolTip))) return;
            try
            {
                // The template is built in code so it needs no resource dictionary.
                var textFactory = new FrameworkElementFactory(typeof(TextBlock));
                // binds to the tooltip's content string
                textFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
                textFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                textFactory.SetValue(FrameworkElement.MaxWidthProperty, 300.0);
                // The template is keyed by string, but the selector below is what actually applies
                // it.
                var template = new DataTemplate(typeof(string))
                {
                    VisualTree = textFactory,
                };
                // Sealed so the same template can be shared by every tooltip of the window.
                template.Seal();
                // Basing the new style on the currently resolved one keeps the look and only adds
                // wrapping.
                var style = new Style(typeof(ToolTip),
                    window.TryFindResource(typeof(ToolTip)) as Style);
                style.Setters.Add(new Setter(ToolTip.ContentTemplateSelectorProperty,
                    new TextOnlyTemplate(template)));
                style.Seal();
                // Written under the ToolTip type key so it becomes the implicit style for tooltips
                // in the window.
                window.Resources[typeof(ToolTip)] = style;
            }
            catch
            {
                // keep WPF's default tooltips
            }
        }

        /// <summary>Uses the wrapping template for string tooltips; other content keeps WPF's
        /// default presenter.</summary>
        private sealed class TextOnlyTemplate : DataTemplateSelector
        {
            /// <summary>
            /// One shared template returned for every string item.
            /// </summary>
            private readonly DataTemplate _text;
            public TextOnlyTemplate(DataTemplate text) => _text = text;

            /// <summary>
            /// Non-string content such as panels or images gets null, which leaves it to the
            /// presenter's normal lookup.
            /// </summary>
            public override DataTemplate SelectTemplate(object item, DependencyObject container)
                => item is string ? _text : null; // null: defer to the presenter's own default
        }

        /// <summary>
        /// Must run before the window is first shown: WindowStyle and AllowsTransparency cannot
        /// change on a visible window, so visible or already-wrapped windows are returned
        /// untouched.
        /// </summary>
        public static void Apply(Window window, string title = null, bool allowMaximize = false, bool realMinimise = true, bool bimOutput = false, bool dropShadow = true, bool layered = true)
        {
            if (window == null)
                return;
            // AllowsTransparency throws once the window's handle exists, which is why visible
            // windows are skipped.
            if (window.IsVisible)
                return;
            if ((bool)window.GetValue(AppliedProperty))
                return;
            // Tooltips wrap even if the rest of the chrome is skipped for lack of content.
            WrapToolTips(window);
            try
            {
                var content = window.Content;
                if (content == null)
                    return;

                // A blank or whitespace title falls back to the window's own Title.
                string caption = string.IsNullOrWhiteSpace(title) ? window.Title : title;
                // Captured before the layered branch replaces the window background with
                // transparent.
                var background = window.Background ?? PixyStyles.BackgroundBrush;

                // Removes the native caption; this chrome draws its own title bar.
                window.WindowStyle = WindowStyle.None;
                if (layered)
                {
                    // shadow frame: transparent surroundings so the drawn shadow stays inside the window
                    window.AllowsTransparency = true;
                    window.Background = System.Windows.Media.Brushes.Transparent;
                }
                else
                {
                    // opaque frame: WindowChrome keeps the native taskbar behaviour
                    window.AllowsTransparency = false;
                    window.Background = background;
                    // Installs WindowChrome so the borderless opaque window keeps resize edges and
                    // the native minimise animation.
                    ApplyOpaqueFrame(window);
                }

                // Minimise needs a taskbar entry to restore from, and a NoResize window gets no
                // minimise from the system at all.
                if (realMinimise)
                {
                    window.ShowInTaskbar = true;
                    if (window.ResizeMode == ResizeMode.NoResize)
                        window.ResizeMode = ResizeMode.CanMinimize;
                }

                // the shadow margin on both sides must not eat into the content width
                if (layered && !double.IsNaN(window.Width))
                    window.Width += ShadowMargin * 2;

                // detach the content, wrap it, reattach within a fresh frame
                window.Content = null;
                // May replace the content with a page host; when it returns null the original
                // content is used.
                content = PixyPageHost.WrapIfRequested(window, content as UIElement, caption) ?? content;
                // Row 0 is the fixed-height title bar, row 1 takes all remaining height for the
                // body.
                var container = new Grid();
                container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TitleBarHeight) });
                container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                // Also produces the body border, which gets the content below.
                var titleBar = BuildTitleBar(window, caption, allowMaximize, realMinimise, bimOutput, out var body);
                // Square corners here match the square opaque frame; the rounded ones are only for
                // the layered frame.
                if (!layered)
                {
                    // Frame settings: 12px rounded corners and a 1px border only when layered.
                    titleBar.CornerRadius = new CornerRadius(0);
                    body.CornerRadius = new CornerRadius(0);
                }
                Grid.SetRow(titleBar, 0);
                container.Children.Add(titleBar);

                // Content that is not a UIElement is dropped here, since Border.Child only takes
                // elements.
                body.Child = content as UIElement;
                // The body paints the original window background under the content.
                body.Background = background;
                Grid.SetRow(body, 1);
                container.Children.Add(body);

                // Example: a 400px wide layered window becomes 420px, and the 10px margin on each
                // side leaves the visible frame at 400px.
                var frame = new Border
                {
                    Background = background,
                    CornerRadius = new CornerRadius(layered ? 12 : 0),
                    BorderBrush = PixyStyles.CardBorderBrush,
                    BorderThickness = new Thickness(layered ? 1 : 0),
                    // inner margin: the visible window edge is (window size - margin)
                    Margin = new Thickness(layered ? ShadowMargin : 0),
                    Effect = (layered && dropShadow) ? new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = System.Windows.Media.Colors.Black,
                        Direction = 270,
                        ShadowDepth = 2,
                        BlurRadius = 22,
                        Opacity = 0.22
                    } : null,
                    Child = container
                };
                // From here TakeContent and PutContent find the body, and IsApplied reports true.
                window.Content = frame;
                // Marked applied only after the frame is in place, so a failure above leaves the
                // flag false.
                window.SetValue(AppliedProperty, true);
                window.SetValue(BodyProperty, body);
                // Checked on load and on every resize, so growth from SizeToContent cannot push
                // the window off the bottom of the screen.
                window.Loaded += (_, __) => KeepOnScreen(window);
                window.SizeChanged += (_, __) => KeepOnScreen(window);
                // Scroll styling is optional; a failure there must not undo the chrome.
                try { PixyStyles.ApplyPixyScrollStyle(window); } catch { }

                // Bubbling phase lets inner controls see Escape first, and keys they already
                // handled are left alone.
                window.KeyDown += (_, e) =>
                {
                    // Escape closes the window unless an inner page is away from its home page
                    if (e.Key == Key.Escape && !e.Handled && (PixyPageHost.Of(window)?.AtHome ?? true))
                        window.Close();
                };
            }
            catch
            {
                // fall back to a plain window rather than breaking the caller
                try
                {
                    // Reverts only the window style; content may already be detached at the point
                    // of failure.
                    window.AllowsTransparency = false;
                    window.WindowStyle = WindowStyle.SingleBorderWindow;
                }
                catch { }
            }
        }

        /// <summary>
        /// Opaque frame for windows that keep the native taskbar minimise: no caption area or
        /// caption buttons of its own, 6px resize edges where the window may resize, and rounded
        /// corners requested from DWM on Windows 11.
        /// </summary>
        private static void ApplyOpaqueFrame(Window window)
        {
            // Resize edges only where the ResizeMode allows resizing; otherwise the edges would
            // let the user resize a fixed window.
            var resizable = window.ResizeMode == ResizeMode.CanResize ||
                            window.ResizeMode == ResizeMode.CanResizeWithGrip;
            // CaptionHeight 0 because the custom title bar drags the window itself through
            // DragMove.
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = resizable ? new Thickness(6) : new Thickness(0),
                // a thin bottom glass edge keeps DWM treating the window as framed
                GlassFrameThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            // The window handle only exists from SourceInitialized onwards, so the DWM call waits
            // for it.
            window.SourceInitialized += (_, __) =>
            {
                try
                {
                    // The call's result is ignored; a failure just leaves square corners.
                    var handle = new WindowInteropHelper(window).Handle;
                    int round = 2; // DWMWCP_ROUND
                    DwmSetWindowAttribute(handle, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref round, 4);
                }
                catch { }
            };
            // Maximised WindowChrome windows extend past the screen by the frame width; the 7px
            // margin keeps the title bar and edges visible.
            window.StateChanged += (_, __) =>
            {
                if (window.Content is Border border)
                    border.Margin = window.WindowState == WindowState.Maximized
                        ? new Thickness(7) // a maximised window overhangs the screen edges
                        : new Thickness(0);
            };
        }

        /// <summary>
        /// Pulls a normal window back inside the work area vertically when it hangs below the
        /// bottom or above the top. Windows lying entirely to one side are left alone.
        /// </summary>
        private static void KeepOnScreen(Window window)
        {
            // The busy flag is set only after the early returns, so those exits never leave it
            // set; finally clears it either way.
            try
            {
                // Reentrant calls from the window's own move are dropped.
                if (window == null || (bool)window.GetValue(KeepOnScreenBusyProperty))
                    return;
                // only normal windows are moved
                if (window.WindowState != WindowState.Normal)
                    return;
                window.SetValue(KeepOnScreenBusyProperty, true);
                // Uses the primary screen's work area only.
                var area = SystemParameters.WorkArea;
                // A window fully beside the primary screen is assumed to be on another monitor.
                if (window.Left + window.ActualWidth < area.Left || window.Left > area.Right)
                    return; // off to one side: leave it alone

                // a window whose content scrolls may be capped to the work area height
                double maximum = area.Height - 8;
                // Only scrolling windows are capped, since their content can shrink; fixed content
                // would be cut off. Example: a 1040px work area gives a 1032px cap.
                if (window.MaxHeight > maximum && HasScrollingBody(window))
                    window.MaxHeight = maximum;

                // lift a window hanging below the screen, then make sure its top is visible
                if (window.Top + window.ActualHeight > area.Bottom)
                    window.Top = Math.Max(area.Top, area.Bottom - window.ActualHeight);
                // Run after the lift so a window taller than the work area keeps its top, not its
                // bottom, visible.
                if (window.Top < area.Top)
                    window.Top = area.Top;
            }
            catch
            {
                // non-critical; the window simply stays where it is
            }
            finally
            {
                // Always cleared, including on the early returns after the flag was set.
                try { window?.SetValue(KeepOnScreenBusyProperty, false); } catch { }
            }
        }

        /// <summary>Whether the window has a sizeable vertically scrolling region.</summary>
        private static bool HasScrollingBody(Window window)
        {
            // At least 1 so the 35% threshold stays positive for a window not yet laid out.
            double cap = Math.Max(1, window.ActualHeight);
            // An explicit stack walks the visual tree without recursion depth limits.
            var stack = new Stack<DependencyObject>();
            stack.Push(window);
            while (stack.Count > 0)
            {
                var item = stack.Pop();
                // Viewers that cannot scroll vertically, or that cover at most 35% of the window
                // height, do not count; for a 600px window the viewer must exceed 210px.
                if (item is ScrollViewer viewer &&
                    viewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled &&
                    viewer.ActualHeight > cap * 0.35)
                    return true;
                // VisualTreeHelper throws for nodes that are not visuals, so those are treated as
                // leaves.
                int n = item is Visual || item is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(item) : 0;
                for (int i = 0; i < n; i++)
                    stack.Push(VisualTreeHelper.GetChild(item, i));
            }
            return false;
        }

        /// <summary>
        /// Shrinks explicit sizes to the work area less the margin, but never below MinHeight or
        /// MinWidth; NaN (auto) sizes are left to layout.
        /// </summary>
        public static void FitToWorkArea(Window window, double margin = 16)
        {
            if (window == null) return;
            var area = SystemParameters.WorkArea;
            if (!double.IsNaN(window.Height) && window.Height > area.Height - margin)
                window.Height = Math.Max(window.MinHeight, area.Height - margin);
            if (!double.IsNaN(window.Width) && window.Width > area.Width - margin)
                window.Width = Math.Max(window.MinWidth, area.Width - margin);
            // measures actual size (unlike the sizes above); runs after the first layout pass
            window.Loaded += (_, __) =>
            {
                // The work area is read again because the window may load some time after this
                // call.
                var wa = SystemParameters.WorkArea;
                // A window fully beside the primary screen is left on its own monitor.
                if (window.Left + window.ActualWidth < wa.Left || window.Left > wa.Right)
                    return; // off to one side: leave it alone
                // Unlike KeepOnScreen there is no clamp here; the following check puts the top
                // back if the window is taller than the work area.
                if (window.Top + window.ActualHeight > wa.Bottom)
                    window.Top = wa.Bottom - window.ActualHeight;
                if (window.Top < wa.Top)
                    window.Top = wa.Top;
            };
        }

        /// <summary>
        /// 34px title bar: caption, accessories and the window buttons; dragging it moves the
        /// window. Also returns the body border that will hold the content.
        /// </summary>
        private static Border BuildTitleBar(Window window, string caption, bool allowMaximize, bool realMinimise, bool bimOutput, out Border body)
        {
            // Body corners of 11px sit just inside the frame's 12px radius with its 1px border;
            // ClipToBounds keeps content inside.
            body = new Border { CornerRadius = new CornerRadius(0, 0, 11, 11), ClipToBounds = true };
            var bar = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(11, 11, 0, 0),
                BorderBrush = PixyStyles.CardBorderBrush,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };

            var grid = new Grid();
            // Caption column takes the leftover space and trims; accessories and buttons take
            // their natural widths.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = caption ?? string.Empty,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = PixyStyles.PrimaryBlueBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(titleText, 0);
            grid.Children.Add(titleText);

            var accessories = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(accessories, 1);
            grid.Children.Add(accessories);

            // small gap between the window buttons and the frame edge
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(buttons, 2);
            grid.Children.Add(buttons);

            // The BIM switch goes in first, so any pending or later accessories end up to its
            // left.
            if (bimOutput)
                accessories.Children.Add(CreateBimOutputSwitch(window));

            // From here AddTitleAccessory inserts directly instead of queuing.
            window.SetValue(AccessoryHostProperty, accessories);
            if (window.GetValue(PendingAccessoryProperty) is UIElement pending)
            {
                // Cleared so the pending element is not inserted again and is not held twice.
                window.ClearValue(PendingAccessoryProperty);
                accessories.Children.Insert(0, pending);
            }
            // Must run after the accessories are in the panel so the first fit sees them.
            KeepTitleBarFitting(grid, titleText, accessories, buttons);

            // without a taskbar entry the first button rolls the window up to its title bar
            var bodyRef = body;
            // Roll-up state lives in this closure, one per window.
            bool rolledUp = false;
            double restoreHeight = 0;
            double restoreMinHeight = 0;
            // Remembered at roll-up so SizeToContent and the manual height can be restored
            // exactly.
            var restoreSizing = window.SizeToContent;
            // The same button minimises when realMinimise is set and rolls the window up
            // otherwise.
            var roll = ChromeButton("\uE949", "Collapse");
            roll.ToolTip = realMinimise ? "Minimize" : "Collapse";
            roll.Click += (_, __) =>
            {
                if (realMinimise)
                {
                    window.WindowState = WindowState.Minimized;
                    return;
                }
                rolledUp = !rolledUp;
                if (rolledUp)
                {
                    restoreSizing = window.SizeToContent;
                    restoreHeight = window.ActualHeight;
                    restoreMinHeight = window.MinHeight;
                    // SizeToContent must be off or the fixed height below would be overridden by
                    // the content size.
                    window.SizeToContent = SizeToContent.Manual;
                    bodyRef.Visibility = Visibility.Collapsed;
                    // MinHeight is lifted, otherwise it would stop the window from shrinking to
                    // the title bar.
                    window.MinHeight = 0;
                    // 56 = 34px title bar + 2 × 10px shadow margin + 2 × 1px frame border.
                    window.Height = 56;
                    roll.ToolTip = "Unroll";
                    return;
                }
                bodyRef.Visibility = Visibility.Visible;
                // Auto-sized windows re-measure from their content, so the stored height is only
                // restored for manual sizing.
                if (restoreSizing == SizeToContent.Manual && restoreHeight > 0)
                    window.Height = restoreHeight;
                window.MinHeight = restoreMinHeight;
                window.SizeToContent = restoreSizing;
                roll.ToolTip = "Collapse";
            };
            buttons.Children.Add(roll);

            if (allowMaximize)
            {
                var maxBtn = ChromeButton("\uE73F", "Maximize");
                maxBtn.Click += (_, __) => ToggleMaximise(window, maxBtn);
                buttons.Children.Add(maxBtn);
            }

            var close = ChromeButton("\uE8BB", "Close");
            close.Click += (_, __) => window.Close();
            StyleHover(close, PixyStyles.AccentRed, System.Windows.Media.Brushes.White);
            buttons.Children.Add(close);

            bar.Child = grid;
            // Only clicks on the bar that reach its handler arrive here; those over the buttons
            // and accessories are filtered below.
            bar.MouseLeftButtonDown += (_, ev) =>
            {
                // Clicks within the window buttons must not start a drag.
                if (new Rect(buttons.RenderSize).Contains(ev.GetPosition(buttons)))
                    return;
                if (new Rect(accessories.RenderSize).Contains(ev.GetPosition(accessories)))
                    return; // accessory interaction must not start a window drag
                if (ev.ClickCount == 2)
                {
                    // double-click maximises only where the window may maximise
                    if (allowMaximize)
                        ToggleMaximise(window, null);
                    return;
                }
                // DragMove throws if the mouse button is already up, so the exception is ignored.
                try { window.DragMove(); } catch { }
            };
            return bar;
        }

        /// <summary>
        /// Switches the title bar accessories to their compact form when the caption, the
        /// accessories and the buttons no longer fit side by side.
        /// </summary>
        private static void KeepTitleBarFitting(Grid grid, TextBlock title, StackPanel accessories, StackPanel buttons)
        {
            // Flags live in the closure; checking stops reentry while sizes are flipped during
            // measurement.
            bool checking = false;
            bool compact = false;
            bool queued = false;

            // the caption counts at most 130px: it trims with an ellipsis before anything compacts
            void Fit()
            {
                queued = false;
                // Skipped before the grid has a width, so no fit runs on a zero-width layout.
                if (checking || grid.ActualWidth <= 0) return;
                checking = true;
                try
                {
                    var actions = accessories.Children.OfType<UIElement>()
                        .SelectMany(PixyWindowChrome.Compactables).ToList();
                    // Nothing to do if no accessory can compact.
                    if (actions.Count == 0) return;
                    // Always measured expanded, so the fit is decided on full widths even when
                    // currently compact.
                    foreach (var action in actions) action(false); // measure expanded
                    accessories.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    title.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    buttons.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Example: caption 200px counts as 130, plus accessories 180 and buttons 96
                    // makes 406; a 400px grid compacts.
                    bool full = Math.Min(title.DesiredSize.Width, 130) +
                        accessories.DesiredSize.Width + buttons.DesiredSize.Width > grid.ActualWidth;
                    compact = full;
                    foreach (var action in actions) action(compact);
                }
                catch { }
                finally { checking = false; }
            }
            // debounce: compacting flips widths, so measure once a layout pass settles
            void Request()
            {
                if (queued || checking) return;
                queued = true;
                // Loaded priority runs after the current layout pass, giving settled widths.
                grid.Dispatcher.BeginInvoke(new Action(Fit), DispatcherPriority.Loaded);
            }
            grid.SizeChanged += (_, ev) =>
            {
                // Sub-pixel width changes are ignored to avoid needless refits.
                if (Math.Abs(ev.NewSize.Width - ev.PreviousSize.Width) > 0.5) Request();
            };
            // While compact, accessory width changes come from compacting itself and must not
            // trigger another fit.
            accessories.SizeChanged += (_, __) => { if (!compact) Request(); };
            grid.Loaded += (_, __) => Request();
            accessories.LayoutUpdated += (_, __) =>
            {
                // LayoutUpdated fires on every relayout; only re-fit when the pattern of
                // visible children changes
                int sig = 0;
                // One hash step per child: 1 for visible, 2 for hidden or collapsed.
                foreach (UIElement c in accessories.Children)
                    sig = unchecked((sig * 31) + (c.Visibility == Visibility.Visible ? 1 : 2));
                // Tag holds the last signature; the first pass compares against 0.
                if (sig != ((accessories.Tag is int previous) ? previous : 0))
                {
                    accessories.Tag = sig;
                    Request();
                }
            };
        }

        // compact actions of an element and everything nested in it through panels
        private static IEnumerable<Action<bool>> Compactables(UIElement element)
        {
            // Recursion reaches only through panels; an action on an element inside a non-panel
            // control is not found.
            if (element == null)
                yield break;
            if (element.GetValue(CompactActionProperty) is Action<bool> action)
                yield return action;
            if (element is Panel panel)
                foreach (UIElement child in panel.Children)
                    foreach (var inner in Compactables(child))
                        yield return inner;
        }

        internal static CheckBox BimOutputToggle(Window window) =>
            window?.GetValue(BimToggleProperty) as CheckBox;

        /// <summary>
        /// No null check: a null window throws here.
        /// </summary>
        public static void SetBimOutputVisible(Window window, bool visible)
        {
            if (window.GetValue(BimToggleProperty) is CheckBox toggle)
                toggle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Title bar switch mirroring the shared BIM output state; it is disabled in family
        /// documents and follows state changes made elsewhere until the window closes.
        /// </summary>
        private static CheckBox CreateBimOutputSwitch(Window window)
        {
            // Not focusable so clicking it does not take focus from the window content.
            var toggle = new CheckBox
            {
                Content = "BIM output",
                Focusable = false,
                FontSize = 11.5,
                Foreground = PixyStyles.TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            PixyStyles.StyleToggleSwitch(toggle);
            ToolTipService.SetShowOnDisabled(toggle, true);
            // Compact shows the short label; the full label is localized each time it expands.
            SetCompactAction(toggle, compact =>
                toggle.Content = compact ? "BIM" : PixyLocalizer.T("BIM output"));

            // While Sync sets IsChecked, the Checked and Unchecked handlers must not write the
            // state back.
            bool syncing = false;
            void Sync()
            {
                syncing = true;
                try
                {
                    toggle.IsChecked = ZalnoNiaState.Enabled;
                    bool family = ZalnoNiaState.ActiveDocumentIsFamily;
                    // Disabled in family documents, but ShowOnDisabled keeps the reason visible as
                    // a tooltip.
                    toggle.IsEnabled = !family;
                    toggle.ToolTip = family
                        ? "BIM output is not available in family documents"
                        : ZalnoNiaState.Enabled ? "BIM output is on" : "BIM output is off";
                }
                finally { syncing = false; }
            }
            Sync();
            toggle.Checked += (_, __) => { if (!syncing) SetBimState(true); };
            toggle.Unchecked += (_, __) => { if (!syncing) SetBimState(false); };

            // State changes may be raised off the UI thread; the switch is only touched on its own
            // dispatcher.
            Action onChanged = () =>
            {
                if (toggle.Dispatcher.CheckAccess())
                {
                    Sync();
                    return;
                }
                toggle.Dispatcher.BeginInvoke(new Action(Sync));
            };
            ZalnoNiaState.Changed += onChanged;
            // Unsubscribing on close stops the shared state from keeping a closed window alive.
            window.Closed += (_, __) => ZalnoNiaState.Changed -= onChanged;
            window.SetValue(BimToggleProperty, toggle);
            return toggle;
        }

        private static void ToggleMaximise(Window window, Button button)
        {
            try
            {
                if (window.WindowState == WindowState.Maximized)
                {
                    window.WindowState = WindowState.Normal;
                    if (button != null)
                        button.ToolTip = "Maximize";
                }
                else
                {
                    // Switching off SizeToContent first so the maximised size is not overridden by
                    // content sizing.
                    window.SizeToContent = SizeToContent.Manual;
                    window.WindowState = WindowState.Maximized;
                    if (button != null)
                        button.ToolTip = "Restore";
                }
            }
            catch { }
        }

        /// <summary>
        /// Glyphs are Segoe MDL2 Assets code points; the font must be present for them to show.
        /// </summary>
        private static Button ChromeButton(string glyph, string tip)
        {
            var button = new Button
            {
                Content = glyph,
                Width = 30,
                Height = 26,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = PixyStyles.TextSecondaryBrush,
                Cursor = Cursors.Hand,
                FontSize = 10,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                ToolTip = tip,
                Focusable = false
            };
            // Default hover is the app background colour with the normal foreground.
            StyleHover(button, PixyStyles.Background, null);
            return button;
        }

        // flat button template: rounded highlight on hover, optionally with another foreground
        private static void StyleHover(Button button, Color hover, Brush hoverForeground = null)
        {
            var template = new ControlTemplate(typeof(Button));
            // The name lets the hover setter target this border.
            var border = new FrameworkElementFactory(typeof(Border), "border");
            // Transparent rather than null so the whole button area reacts to the mouse.
            border.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;

            // Only the border background and optionally the foreground change; the button's own
            // Background is not used by this template.
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(hover), "border"));
            if (hoverForeground != null)
                trigger.Setters.Add(new Setter(Control.ForegroundProperty, hoverForeground));
            template.Triggers.Add(trigger);
            button.Template = template;
        }

        // the shared state is changed on the main dispatcher
        internal static void SetBimState(bool on)
        {
            // With no known main dispatcher the state is set directly on the calling thread.
            var dispatcher = PixyTheme.MainDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                ZalnoNiaState.Set(on);
                return;
            }
            // Posted asynchronously, so the state is not yet changed when this returns.
            dispatcher.BeginInvoke(new Action(() => ZalnoNiaState.Set(on)));
        }
    }
}
