/*
 * Builds a themed drop-down menu that opens below an anchor element. The constructor creates the
 * popup, a shadowed card and a scrolling stack of entries. Header, Separator and Item append
 * entries to that stack in the order they are called, and Open shows the popup with a fade.
 * Clicking an item closes the popup before running its action, and clicking outside also closes
 * it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Tortabex.Relations
{
    /// <summary>
    /// Pixy 轻型下拉菜单（Popup，跟随 PixyTheme）。
    /// </summary>
    internal sealed class PixyMenu
    {
        private readonly Popup _popup;
        private readonly Border _card;
        private readonly StackPanel _items = new();

        public PixyMenu(FrameworkElement anchor)
        {
            var scroll = new ScrollViewer
            {
                Content = _items,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 520
            };
            // If the themed scroll style throws, the exception is dropped and the scroll viewer
            // keeps its default look, so the menu still builds.
            try { PixyStyles.ApplyPixyScrollStyle(scroll); } catch { }
            _card = new Border
            {
                Background = PixyTheme.Card,
                CornerRadius = new CornerRadius(10),
                BorderBrush = PixyTheme.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5),
                MinWidth = 250,
                MaxWidth = 320,
                Margin = new Thickness(10, 4, 10, 14), // 留出阴影空间，否则 Popup 会把阴影裁掉
                Child = scroll,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 16,
                    ShadowDepth = 3,
                    Direction = 270,
                    Opacity = 0.18
                }
            };
            PixyTheme.SetPreserveColors(_card, true);
            // The -10 horizontal offset cancels the card's 10-unit left margin, so the visible
            // card edge lines up with the anchor's left edge. AllowsTransparency lets the margin
            // area and the rounded corners show through instead of being painted over. With
            // StaysOpen false, a click outside closes the menu.
            _popup = new Popup
            {
                PlacementTarget = anchor,
                Placement = PlacementMode.Bottom,
                HorizontalOffset = -10,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = _card
            };
        }

        /// <summary>小节标题（灰色）。</summary>
        public void Header(string text)
        {
            _items.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = PixyTheme.Muted,
                Margin = new Thickness(10, 8, 10, 3)
            });
        }

        /// <summary>细分隔线。</summary>
        public void Separator()
        {
            _items.Children.Add(new Border
            {
                Height = 1,
                Background = PixyTheme.Line,
                Margin = new Thickness(6, 4, 6, 4)
            });
        }

        /// <summary>
        /// 菜单项：左侧图标位（矢量图标或单字），右侧文字，
        /// 悬停高亮，点击关闭菜单并执行。
        /// </summary>
        public void Item(string text, Action click, string? tooltip = null, string? icon = null, string? glyph = null, bool accent = false)
        {
            var grid = new DockPanel { LastChildFill = true };
            // When both icon and glyph are given, the vector icon wins and the glyph is ignored.
            if (icon != null || glyph != null)
            {
                FrameworkElement ico = icon != null
                    ? PixyIcons.Icon(icon, PixyTheme.Text, 14)
                    : new TextBlock { Text = glyph, FontSize = 12, Foreground = PixyTheme.Text, HorizontalAlignment = HorizontalAlignment.Center };
                // The fixed 18-unit box keeps text aligned across items that have icons. Items
                // with neither icon nor glyph start their text at the left padding instead.
                var iconBox = new Border { Width = 18, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center, Child = ico };
                DockPanel.SetDock(iconBox, Dock.Left);
                grid.Children.Add(iconBox);
            }
            // As the DockPanel's last child, the label fills the remaining width, and it is cut
            // with an ellipsis once the card reaches its 320-unit maximum.
            grid.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = PixyTheme.Text,
                FontWeight = accent ? FontWeights.SemiBold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            var border = new Border
            {
                Child = grid,
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(7),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 1, 0, 1)
            };
            if (!string.IsNullOrEmpty(tooltip))
            {
                border.ToolTip = new TextBlock { Text = tooltip, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 };
            }
            // The highlight brush is read once, when the item is built, and later hovers reuse
            // that brush.
            var hover = PixyTheme.Highlight;
            border.MouseEnter += (_, _) => border.Background = hover;
            border.MouseLeave += (_, _) => border.Background = Brushes.Transparent;
            border.MouseLeftButtonUp += (_, e) =>
            {
                // The event is marked handled so it goes no further, and the popup closes before
                // the action runs. An exception from the action is shown in a message box instead
                // of escaping the handler.
                e.Handled = true;
                _popup.IsOpen = false;
                try { click?.Invoke(); }
                catch (Exception ex) { ModernMessageBox.Show(ex.Message, "Pixy 工具", MessageBoxButton.OK, MessageBoxImage.None); }
            };
            _items.Children.Add(border);
        }

        /// <summary>在锚点下方打开，带淡入动效。</summary>
        public void Open()
        {
            _popup.IsOpen = true;
            // If the fade animation throws, the popup stays open without the effect.
            try { PixyMotion.FadeIn(_card, -6); } catch { }
        }
    }
}
