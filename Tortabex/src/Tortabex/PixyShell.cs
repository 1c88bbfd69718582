using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Tortabex.Pet.ToolSettings;

namespace Tortabex
{
    // The shared tool-page layout: a Revit-style icon strip on top, the tool's own pages
    // swapping beneath it.
    internal sealed class PixyIconTabs
    {
        private readonly List<Tab> _tabs = new List<Tab>();
        private readonly Grid _strip = new Grid();
        private readonly Grid _host = new Grid();
        private Border _stripFrame;
        private DispatcherTimer _timer;
        public int Selected { get; private set; } = -1;

        private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        // A light lift for the selected tab, enough to read against the frame wash.
        private static DropShadowEffect TabShadow() => new DropShadowEffect
        {
            Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.14,
        };

        public event Action<int> SelectionChanged;

        // The bordered frame the strip sits in. Hosting tools put it in their own layout
        // (above their content, not the scrolling region) so the tabs are always reachable.
        internal static readonly SolidColorBrush TabHover = Frozen(Color.FromRgb(0xDD, 0xE5, 0xF2));
        public FrameworkElement Strip => _stripFrame ?? (_stripFrame = new Border
        {
            Child = _strip,
            Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEF, 0xF4)),
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xDF, 0xE3, 0xEA)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            Margin = new Thickness(0, 0, 0, 8),
        });
        public FrameworkElement Host => _host;

        // Adds a tab with its icon, label and page; the first tab added is selected.
        public void Add(string label, string icon, FrameworkElement page, Func<bool> isOn = null, string tooltip = null)
        {
            var glyph = new Path
            {
                Data = Geometry.Parse(icon), StrokeThickness = 1.7,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            };
            var canvas = new Canvas { Width = 24, Height = 24 };
            PixyTheme.SetThemeColors(canvas, true);
            canvas.Children.Add(glyph);
            var text = new TextBlock
            {
                Text = label, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0),
            };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new Viewbox { Width = 16, Height = 16, Child = canvas });
            stack.Children.Add(text);
            // Green "settings in effect" dot at the corner.
            var dot = new Ellipse
            {
                Width = 6, Height = 6, Fill = new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x5A)),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 7, 0), Visibility = Visibility.Hidden, IsHitTestVisible = false,
            };
            var body = new Grid();
            body.Children.Add(stack);
            body.Children.Add(dot);

            var button = new Border
            {
                Height = 38, CornerRadius = new CornerRadius(7), Margin = new Thickness(1, 0, 1, 0),
                Child = body, Background = Brushes.Transparent, Cursor = Cursors.Hand,
                ToolTip = tooltip ?? label,
            };
            // Captured as a value per tab, so each handler keeps selecting its own tab. Indices
            // stay valid only because tabs are never removed, just hidden.
            int index = _tabs.Count;
            button.MouseLeftButtonUp += (s, e) => Select(index);
            button.MouseEnter += (s, e) => { if (Selected != index) button.Background = TabHover; };
            // Repaint rather than clear, so a glide-in hover can't leave a stale fill.
            button.MouseLeave += (s, e) => { if (index < _tabs.Count) Paint(index, Selected == index); };
            _strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(button, index);
            _strip.Children.Add(button);

            page.Visibility = Visibility.Collapsed;
            page.VerticalAlignment = VerticalAlignment.Top;
            ToolBinder.StillApplies(page);
            // Keyboard focus landing inside a hidden page brings its tab forward.
            page.AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, e) => { if (Selected != index) Select(index); }), true);
            _host.Children.Add(page);
            _tabs.Add(new Tab { Button = button, Page = page, IsOn = isOn, Dot = dot, Glyph = glyph, Label = text });

            // Only the first Add gets here, so the Loaded hook that turns on animation is attached
            // once.
            if (Selected < 0)
            {
                Select(0);
                // Glides between tabs switch on once the strip has loaded, unless
                // reduced motion is requested.
                _strip.Loaded += (s, e) =>
                {
                    // Only turns animation on and never off. An exception here is swallowed so
                    // that a failed animation setup cannot break loading.
                    try { if (!_animated && !PixyMotion.Reduced) Animated = true; } catch { }
                };
            }
            else Paint(index, false);
            // A single timer serves all tabs. Its Loaded and Unloaded hooks are attached only
            // once, on the first Add.
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _timer.Tick += (s, e) => RefreshDots();
                // The dots only mean something while the tool is on screen: poll once on
                // becoming visible and then every half second, and stop again on unload.
                _host.Loaded += (s, e) => { RefreshDots(); _timer.Start(); };
                _host.Unloaded += (s, e) => _timer.Stop();
            }
        }

        public void Select(int index)
        {
            // An out-of-range index is ignored, which leaves the current selection as it was.
            if (index < 0 || index >= _tabs.Count) return;
            int previous = Selected;
            // Captured before the pages swap: the host's height AS-IS. Measuring the new
            // page alone (0) or the host inside the grid's Auto row (its layout height,
            // which already has the new page in it) makes the glide undershoot.
            double hostBefore = _host.ActualHeight;
            Selected = index;
            for (int i = 0; i < _tabs.Count; i++)
            {
                _tabs[i].Page.Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
                Paint(i, i == index);
            }
            // Direction from travel order.
            if (Animated && previous >= 0 && previous != index)
            {
                try
                {
                    var page = _tabs[index].Page;
                    PixyMotion.SlideIn(page, index > previous ? 18 : -18);
                    // The host glides to the new page's height instead of jumping.
                    if (hostBefore > 0 && _host.ActualWidth > 0)
                    {
                        // The new page was only just made visible and has no layout yet, so it is
                        // measured here at the host's width with unbounded height to find the
                        // height the glide should end at. The margins are added because
                        // DesiredSize leaves them out.
                        page.Measure(new Size(_host.ActualWidth, double.PositiveInfinity));
                        PixyMotion.GlideHeight(_host, hostBefore, page.DesiredSize.Height + page.Margin.Top + page.Margin.Bottom);
                    }
                }
                catch { }
            }
            // The first selection always snaps. After that, the pill glides only when animation is
            // on.
            MovePill(previous >= 0 && Animated);
            SelectionChanged?.Invoke(index);
        }

        // When animated, a shared pill sits under the tabs and glides to the selected one.
        private bool _animated;

        public bool Animated
        {
            get => _animated;
            set
            {
                _animated = value;
                try
                {
                    if (value && _pill == null)
                    {
                        _pill = new Border
                        {
                            Height = 36, CornerRadius = new CornerRadius(7),
                            Background = Brushes.White, IsHitTestVisible = false,
                            Effect = TabShadow(),
                        };
                        // The pill is a twin of the selected tab: same white, same radius and
                        // the same lifted shadow. Its colours are kept out of the theme sweep
                        // and follow the theme's card colour instead.
                        PixyTheme.SetPreserveColors(_pill, true);
                        PixyTheme.Follow(_pill, () => _pill.Background = PixyTheme.Card);
                        _pillLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = false };
                        _pillLayer.Children.Add(_pill);
                        // Set to the columns that exist now. MovePill widens the span again
                        // whenever tabs are added later.
                        Grid.SetColumnSpan(_pillLayer, Math.Max(1, _strip.ColumnDefinitions.Count));
                        // The layer goes behind the tab borders, which stay transparent while
                        // animated, so the pill reads as their background. The hit-test flag keeps
                        // clicks going to the tabs.
                        Panel.SetZIndex(_pillLayer, -1);
                        // Inserted first in the child list as well as given a lower z-index, so
                        // the pill is never drawn over a tab's glyph.
                        _strip.Children.Insert(0, _pillLayer);
                        _strip.SizeChanged += (s, e) => MovePill(false);
                        _strip.Loaded += (s, e) => MovePill(false);
                    }
                    // Repaint so the selected tab drops its own fill while the pill carries it.
                    for (int i = 0; i < _tabs.Count; i++) Paint(i, i == Selected);
                    MovePill(false);
                }
                catch { _animated = false; }
            }
        }

        private Border _pill;
        private Canvas _pillLayer;

        private void MovePill(bool animate)
        {
            if (_pill == null || Selected < 0 || Selected >= _tabs.Count) return;
            try
            {
                var tab = _tabs[Selected].Button;
                // Before the layout has given the tab a size there is nothing to seat to, and
                // gliding to TranslatePoint(0,0) is how the pill used to fly in from the corner.
                if (!tab.IsLoaded || tab.ActualWidth <= 0) return;
                // The layer always spans all columns, including tabs added since it was made.
                Grid.SetColumnSpan(_pillLayer, Math.Max(1, _strip.ColumnDefinitions.Count));
                // Taken relative to the pill layer, which spans every column, so the tab's X
                // offset becomes the pill's Canvas.Left directly.
                var p = tab.TranslatePoint(new Point(0, 0), _pillLayer);
                double left = p.X;
                double width = tab.ActualWidth;
                _pill.Height = tab.ActualHeight;
                if (animate) PixyMotion.GlideTo(_pill, left, width);
                else
                {
                    // A snap has to remove any leftover glide or it fights the seat.
                    _pill.BeginAnimation(Canvas.LeftProperty, null);
                    _pill.BeginAnimation(FrameworkElement.WidthProperty, null);
                    Canvas.SetLeft(_pill, left);
                    _pill.Width = width;
                }
            }
            catch { }
        }

        // Show or hide one tab and reflow the strip to the visible ones, rather than leaving a blank gap.
        public void SetVisible(int index, bool visible)
        {
            if (index < 0 || index >= _tabs.Count) return;
            _tabs[index].Button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // A collapsed button alone would still keep its star share of the width. Setting the
            // column to zero lets the visible tabs split the row.
            _strip.ColumnDefinitions[index].Width = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            if (!visible && Selected == index)
            {
                int next = _tabs.FindIndex(t => t.Button.Visibility == Visibility.Visible);
                // If no tab is visible, the hidden tab stays selected and its page stays shown.
                if (next >= 0) Select(next);
            }
            // The columns reflow after this returns, so seat the pill on the next pass rather than against the old widths.
            if (_pill != null) _strip.Dispatcher.BeginInvoke((Action)(() => MovePill(false)), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Bring the tab owning `element` forward, walking up from the element to its page.
        public void Reveal(DependencyObject element)
        {
            // Falls back to the logical parent when there is no visual parent, for example content
            // that is not in the visual tree. The walk stops at the first page it finds.
            for (DependencyObject d = element; d != null; d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
            {
                int i = _tabs.FindIndex(t => ReferenceEquals(t.Page, d));
                if (i >= 0) { Select(i); return; }
            }
        }

        private void Paint(int i, bool active)
        {
            var tab = _tabs[i];
            var tabColour = active ? PixyStyles.PrimaryBlueBrush : PixyStyles.TextSecondaryBrush;
            // When animated, the pill draws the selected tab's white and shadow, so the tab stays
            // transparent; otherwise the tab draws them itself. Every change to _animated must
            // therefore be followed by a repaint of all tabs.
            tab.Button.Background = active && !_animated ? Brushes.White : Brushes.Transparent;
            tab.Button.Effect = active && !_animated ? TabShadow() : null;
            tab.Glyph.Stroke = tabColour;
            tab.Label.Foreground = tabColour;
            tab.Label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        // Which tabs carry non-default settings. Tools poll this; the dot just shows.
        public void RefreshDots()
        {
            foreach (var tab in _tabs)
            {
                bool on = false;
                // A throwing IsOn check counts as off, so one faulty tool cannot stop the other
                // dots from updating.
                try { on = tab.IsOn?.Invoke() ?? false; } catch { }
                // Hidden, not Collapsed, so the dot still takes its place in the layout.
                tab.Dot.Visibility = on ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private sealed class Tab
        {
            public Border Button; public FrameworkElement Page; public Func<bool> IsOn;
            public Ellipse Dot; public Path Glyph; public TextBlock Label;
        }
    }

    // Builds a tool's header row: the main button or picker on the left, an optional
    // AI command box on the right, and a status line below.
    internal static class PixyToolHeader
    {
        public static Grid Create(FrameworkElement left, out Border slot,
            Thickness? margin = null, string aiToolId = null, string subtitle = null)
        {
            var grid = new Grid { Margin = margin ?? new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Gets its own width only once the slot carries a command box (below), so every tool without one is pixel-identical.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Pick(button, status) hands back a wrapper; its button is what goes on the banner.
            var chosenLeft = left;
            TextBlock status = null;
            // Only a wrapper built by Pick has this tag and exactly two children: the button and
            // the status. Clearing the wrapper frees both children so they can be given new
            // parents here.
            if (left is StackPanel pick && Equals(pick.Tag, "pixy-picker") && pick.Children.Count == 2)
            {
                chosenLeft = (FrameworkElement)pick.Children[0];
                // If the second child is not a TextBlock, status stays null and nothing is added
                // below.
                status = pick.Children[1] as TextBlock;
                pick.Children.Clear();
            }

            chosenLeft.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(chosenLeft);

            // The status or selection-action line, full width below the row so a long
            // "Selection settings saved" or warning never fights the buttons for space.
            var below = new StackPanel();
            Grid.SetRow(below, 1);
            Grid.SetColumnSpan(below, 3);
            if (status != null) below.Children.Add(status);
            // A subtitle is a muted caption under the row, above the status line.
            if (!string.IsNullOrEmpty(subtitle))
                below.Children.Insert(0, new TextBlock { Text = PixyLocalizer.T(subtitle), FontSize = 11, Foreground = PixyStyles.TextMutedBrush, Margin = new Thickness(0, 4, 0, 0) });
            grid.Children.Add(below);

            slot = new Border { Tag = "pixy-header-extra", VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right };
            if (!string.IsNullOrEmpty(aiToolId))
            {
                grid.ColumnDefinitions[1].Width = new GridLength(8);
                // The minimum left width is 34 when the left element is a ButtonBase and 80 for
                // anything else.
                var box = new SysaVikCommandBox(aiToolId) { MinLeft = chosenLeft is System.Windows.Controls.Primitives.ButtonBase ? 34 : 80 };
                slot.Child = box;
            }
            Grid.SetColumn(slot, 2);
            grid.Children.Add(slot);

            // Below 110 px the header button swaps its caption for a bare icon, keeping the
            // caption as its tooltip, and restores it once there is room again.
            if (chosenLeft is ContentControl headerButton)
            {
                object full = headerButton.Content;
                Thickness padding = headerButton.Padding;
                // Created once and reused. The reference check below relies on it to tell the
                // compact state apart from the full one.
                var compact = PixyIcons.Icon(PixyIcons.Pick, Brushes.White, 16);
                headerButton.SizeChanged += (s, e) =>
                {
                    bool tight = e.NewSize.Width < 110;
                    if (tight && !ReferenceEquals(headerButton.Content, compact))
                    {
                        // Leaves any existing tooltip alone. A caption that is not a string gives
                        // a null tooltip.
                        if (headerButton.ToolTip == null) headerButton.ToolTip = full as string;
                        // Captured again at every switch to compact, so padding changed while the
                        // button was wide is the padding that gets restored.
                        padding = headerButton.Padding;
                        headerButton.Padding = new Thickness(0);
                        headerButton.HorizontalContentAlignment = HorizontalAlignment.Center;
                        headerButton.Content = compact;
                    }
                    else if (!tight && ReferenceEquals(headerButton.Content, compact))
                    {
                        headerButton.Content = full;
                        headerButton.Padding = padding;
                    }
                };
            }
            return grid;
        }

        // The header's left element takes a picker and its status line in one item.
        public static StackPanel Pick(FrameworkElement button, TextBlock status)
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0);
            var wrap = new StackPanel { Tag = "pixy-picker" };
            wrap.Children.Add(button);
            if (status != null)
            {
                status.HorizontalAlignment = HorizontalAlignment.Left;
                status.TextAlignment = TextAlignment.Left;
                status.TextWrapping = TextWrapping.Wrap;
                // One point short of the page body.
                status.FontSize = 11;
                status.Foreground = PixyStyles.TextSecondaryBrush;
                status.Margin = new Thickness(2, 4, 0, 0);
                wrap.Children.Add(status);
            }
            return wrap;
        }

        // Shifts the row's existing columns right and puts the element first, followed by a gap column.
        public static void PrependToRow(Grid row, FrameworkElement element, double gap = 6)
        {
            foreach (UIElement child in row.Children)
                Grid.SetColumn(child, Grid.GetColumn(child) + 2);
            row.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = new GridLength(gap) });
            row.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(element, 0);
            row.Children.Add(element);
        }
    }
}
