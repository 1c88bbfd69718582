/*
 * Builds a small rounded badge for a tool window's title bar that shows how many trial characters
 * remain, or that none do. Each badge keeps its own Refresh closure, which reads the shared trial
 * UI state. The badge subscribes to the token-change event while loaded and unsubscribes when
 * unloaded, and the title-bar chrome can switch it to a compact format. Unknown tools get a badge
 * that stays collapsed.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Pixy.Licensing;

namespace Tortabex
{
    /// <summary>
    /// Tool-window countdown of the remaining trial characters, updated the instant the shared
    /// store changes.
    /// </summary>
    public static class PixyTrialBadge
    {
        public static void AttachToTitleBar(Window window, string toolName,
                                            string action = "Generate")
        {
            PixyWindowChrome.AddTitleAccessory(window, Create(toolName, action));
        }

        public static FrameworkElement Create(string toolName, string action = "Generate")
        {
            var text = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 2, 9, 2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = text,
                Visibility = Visibility.Collapsed
            };
            // The badge stays collapsed until Refresh decides the counter should show.
            AutomationProperties.SetName(badge,
                PixyLocalizer.T(PixyStrings.TrialRemainingCharacters));
            // Unrecognised tool names stay hidden.
            if (PixyTrialState.KindFor(toolName) == PixyTrialState.ToolKind.Unknown)
                return badge;

            // Captured by both Refresh and the compact callback, so the chosen format persists
            // across later token updates.
            bool compact = false;
            // Refresh touches WPF elements, so the handler queues it on the badge's dispatcher
            // instead of running it on the raising thread.
            Action changed = () =>
                badge.Dispatcher.BeginInvoke((Action)Refresh);

            void Refresh()
            {
                if (!PixyTrialUiState.ShouldShowCounter)
                {
                    badge.Visibility = Visibility.Collapsed;
                    return;
                }

                int total = PixyTrialUiState.TokensTotal;
                // Clamped at zero so over-use never shows a negative count: total 500 and used 620
                // give 0, which selects the exhausted text.
                int left = Math.Max(0, total - PixyTrialUiState.TokensUsed);
                // Exhausted means no balance left or a spent premium trial pool.
                bool exhausted = PixyTrialUiState.IsPremiumTrialTokenPoolExhausted || left <= 0;

                // The compact and full formats both receive left then total, while the tooltip
                // format receives action, total, left.
                text.Text = exhausted
                    ? PixyLocalizer.T(PixyStrings.TrialNoCharactersRemaining)
                    : compact
                        ? string.Format(PixyLocalizer.T(PixyStrings.TrialCountCompact), left, total)
                        : string.Format(PixyLocalizer.T(PixyStrings.TrialCountFull), left, total);
                badge.ToolTip = exhausted
                    ? PixyLocalizer.T(PixyStrings.TrialTokenPoolExhaustedTooltip)
                    : string.Format(PixyLocalizer.T(PixyStrings.TrialTooltipFormat),
                        PixyLocalizer.T(action), total, left);
                text.Foreground = exhausted
                    ? PixyStyles.AccentRedBrush
                    : PixyStyles.TextPrimaryBrush;
                badge.Background = exhausted
                    ? PixyStyles.ActiveCardBackgroundBrush
                    : new SolidColorBrush(Color.FromRgb(237, 242, 250));
                badge.BorderBrush = exhausted
                    ? PixyStyles.AccentRedBrush
                    : PixyStyles.CardBorderBrush;
                badge.Visibility = Visibility.Visible;
            }

            // The subscription lasts only while the badge is in the visual tree, and the Refresh
            // on load catches changes missed while it was unloaded.
            badge.Loaded += (_, __) =>
            {
                PixyTrialUiState.TrialTokensChanged += changed;
                Refresh();
            };
            badge.Unloaded += (_, __) => PixyTrialUiState.TrialTokensChanged -= changed;
            // Repeated requests for the current mode are ignored, so Refresh runs only when the
            // format actually changes.
            PixyWindowChrome.SetCompactAction(badge, c =>
            {
                if (compact == c)
                    return;
                compact = c;
                Refresh();
            });

            // The initial paint runs before load, so the badge already has the right text and
            // visibility when placed.
            Refresh();
            return badge;
        }
    }
}
