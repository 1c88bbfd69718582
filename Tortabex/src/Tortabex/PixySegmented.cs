/*
 * PixySegmented is a segmented toggle built on a Grid with one equal star column per label, plus a
 * Canvas layer spanning all columns behind the labels. That layer holds a single pill. Set clamps
 * the index, restyles every label and calls MovePill. MovePill finds the selected cell's position
 * relative to the layer, then either glides the pill there or snaps it. Clicking an unselected
 * cell calls Set and then raises Changed, while calling Set directly does not raise the event.
 * Grid load and resize snap the pill back onto the selected cell.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Tortabex
{
    /// <summary>A quiet segmented toggle: muted text, with one lifted pill that marks the selected segment.</summary>
    internal sealed class PixySegmented
    {
        readonly Border _frame;
        readonly Border _pill;
        // Pill lives on its own layer, so it can spring between the cells instead of being pinned
        // under each label; it's inset a couple pixels from the frame to read as a floating disc.
        readonly Canvas _layer;
        /// <summary>
        /// Cells are kept in column order, so an index into this list is also the column and the
        /// Selected value.
        /// </summary>
        readonly List<Border> _items = new List<Border>();
        public int Selected { get; private set; }
        public event Action<int> Changed;
        public FrameworkElement Element { get { return _frame; } }

        /// <param name="labels">Segment captions, in order.</param>
        /// <param name="selected">Initially selected index.</param>
        public PixySegmented(IEnumerable<string> labels, int selected = 0, double height = 28)
        {
            Grid grid = new Grid();

            _pill = new Border
            {
                CornerRadius = new CornerRadius(7),
                Background = Brushes.White,
                IsHitTestVisible = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1,
                    Direction = 270, Opacity = 0.14 }
            };
            // The layer ignores hits, so clicks on a cell reach the item Border rather than the
            // pill.
            _layer = new Canvas { IsHitTestVisible = false };
            PixyTheme.SetPreserveColors(_pill, true);
            // Follow keeps the pill's background in step with PixyTheme.Card as the theme changes.
            PixyTheme.Follow(_pill, () => _pill.Background = PixyTheme.Card);
            _layer.Children.Add(_pill);
            Panel.SetZIndex(_layer, -1);                                // sit behind the labels
            grid.Children.Add(_layer);

            foreach (string label in labels)
            {
                // This index is captured per iteration, so each handler compares against its own
                // cell.
                int idx = _items.Count;
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Border item = new Border
                {
                    Child = new TextBlock
                    {
                        Text = label, FontSize = 11.5,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    Cursor = Cursors.Hand, Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(7), Margin = new Thickness(1, 0, 1, 0)
                };
                item.MouseLeftButtonUp += (_, __) =>
                {
                    if (Selected != idx)
                    {
                        Set(idx);
                        // The delegate is copied to a local first, so a handler removed between
                        // the null check and the call cannot cause a null invoke.
                        var c = Changed; if (c != null) c(idx);
                    }
                };
                // Only unselected cells get the hover tint, but leaving always clears to
                // transparent.
                item.MouseEnter += (_, __) => { if (Selected != idx) item.Background = PixyIconTabs.TabHover; };
                item.MouseLeave += (_, __) => item.Background = Brushes.Transparent;
                Grid.SetColumn(item, idx);
                grid.Children.Add(item);
                _items.Add(item);
            }
            // Grid.SetColumnSpan rejects 0, so with no labels the layer still spans one column.
            Grid.SetColumnSpan(_layer, Math.Max(1, _items.Count));

            // The frame is the requested height plus 6, with 3 px of padding around the grid and a
            // 1 px border.
            _frame = new Border
            {
                Height = height + 6, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Padding = new Thickness(3), Child = grid,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xDF, 0xE3, 0xEA)),
                Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEF, 0xF4))
            };

            // Keep the pill on the selected cell as the toggle resizes.
            grid.SizeChanged += (_, __) => MovePill(false);
            // Set in the constructor runs before load, when MovePill returns early, so this Loaded
            // pass first places the pill.
            grid.Loaded += (_, __) => MovePill(false);
            Set(selected);
        }

        void MovePill(bool animate)
        {
            try
            {
                // With no labels, Set leaves Selected at 0 against a count of 0, so this returns.
                if (Selected < 0 || Selected >= _items.Count) return;
                Border target = _items[Selected];
                if (!target.IsLoaded || target.ActualWidth <= 0) return;   // glide from where it is, not (0,0)
                // The pill is positioned by Canvas.Left, so the cell's origin is measured in the
                // layer's coordinates.
                Point p = target.TranslatePoint(new Point(0, 0), _layer);
                _pill.Height = target.ActualHeight;
                if (animate && !PixyMotion.Reduced)
                    PixyMotion.GlideTo(_pill, p.X, target.ActualWidth);
                else
                {
                    // Clearing any running glide is needed because an active animation overrides
                    // the local Left and Width values set below.
                    _pill.BeginAnimation(Canvas.LeftProperty, null);
                    _pill.BeginAnimation(FrameworkElement.WidthProperty, null);
                    Canvas.SetLeft(_pill, p.X);
                    _pill.Width = target.ActualWidth;
                }
            }
            catch { }
        }

        public void Set(int index)
        {
            // This clamps to the valid range; with 3 labels, Set(5) selects 2 and Set(-1) selects
            // 0.
            Selected = Math.Max(0, Math.Min(_items.Count - 1, index));
            for (int i = 0; i < _items.Count; i++)
            {
                bool on = i == Selected;
                TextBlock tb = _items[i].Child as TextBlock;
                if (tb != null)
                {
                    tb.Foreground = on ? PixyStyles.PrimaryBlueBrush : PixyStyles.TextSecondaryBrush;
                    tb.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
                }
            }
            // MovePill is asked to animate, but it glides only when the cell is loaded and
            // PixyMotion.Reduced is false; otherwise it snaps or waits for Loaded.
            MovePill(true);
        }
    }
}
