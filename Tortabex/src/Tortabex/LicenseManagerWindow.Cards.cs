/*
 * Builds the WPF pieces of the license manager window: plan cards with a subscribe button and an
 * optional AI add-on toggle, a devices card holding two scrollable list panels, a language and
 * theme card, per-device rows with transfer or remove buttons, a modal code prompt and small
 * formatting helpers. The device list panels are kept in fields, so rows can be added to them
 * after the card exists. Each device row captures the value of _currentRefresh when it is built
 * and ignores clicks once that value has been replaced, so rows from an older refresh cannot start
 * actions. The language picker listens to the static LanguageChanged event only while it is
 * loaded.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalvaLia.Core;

namespace Tortabex
{
    public partial class LicenseManagerWindow : Window
    {
        /// <summary>
        /// Returns the bare card for ordinary plans, or a Grid that wraps the card and a corner
        /// badge when the plan includes tools.
        /// </summary>
        private FrameworkElement BuildPlanCard(PixyCloudAuth.PlanInfo plan, bool aiOnly = false)
        {
            // Only the current slug is normalized; plan.Slug is compared as given, ignoring case,
            // so "Pro" and "pro" both match a current plan that normalizes to "pro".
            var isCurrent = string.Equals(
                PixyCloudAuth.NormalizePlanSlug(_pixyCurrentPlanSlug),
                plan.Slug,
                StringComparison.OrdinalIgnoreCase);

            var titleText = new TextBlock
            {
                Text = plan.Name,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = AiNavy
            };

            TextBlock priceText = new TextBlock
            {
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = AiNavy,
                Margin = new Thickness(0, 3, 0, 0)
            };

            var pixelsText = new TextBlock
            {
                Text = plan.Pixels + " pixels / year",
                FontSize = 12,
                Foreground = AiMuted,
                Margin = new Thickness(0, 1, 0, 0)
            };

            // Shared by the toggle callback and the subscribe handler, so checkout receives the
            // toggle state at click time; it stays false for plans that show no toggle
            // (ToolsIncluded, or aiOnly).
            bool toolkitOn = false;

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(titleText);
            stack.Children.Add(priceText);
            stack.Children.Add(pixelsText);

            if (plan.ToolsIncluded) // Tools plan: toolkit always included, so no AI option
            {
                // ToolsIncluded is checked first, so a plan that has both ToolsIncluded and
                // HasToolkitOption shows only the included line and never the toggle.
                stack.Children.Add(new Border { Height = 1, Background = AiLine, Margin = new Thickness(0, 12, 0, 0) });
                stack.Children.Add(new TextBlock
                {
                    Text = "+ toolkit included, " + plan.ToolSeats + " of your Revit seats",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = AiGreen,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 10, 0, 0)
                });
            }
            else if (plan.HasToolkitOption && !aiOnly) // Docs / AI plan + toolkit: optional add-on toggle (off = AI only)
            {
                // aiOnly suppresses the toggle even when the plan offers it, which leaves
                // toolkitOn false for checkout.
                stack.Children.Add(new Border { Height = 1, Background = AiLine, Margin = new Thickness(0, 12, 0, 0) });
                Grid opt = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                opt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                opt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel optText = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
                optText.Children.Add(new TextBlock { Text = "Add the AI assistant", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = AiNavy });
                // The seat label is pluralized by count: ToolSeats 1 gives "+ 1 AI seat · $…" and
                // 3 gives "+ 3 AI seats · $…". The "0" format drops decimals, so an add-on price
                // of 49.6 shows as "$50".
                TextBlock optSub = new TextBlock { Text = "+ " + plan.ToolSeats + " AI seat" + (plan.ToolSeats == 1 ? "" : "s") + " · $" + plan.ToolkitAddUsd.ToString("0"), FontSize = 10.5, Foreground = AiMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
                optText.Children.Add(optSub);
                Grid.SetColumn(optText, 0);
                opt.Children.Add(optText);
                // The toggle starts off, matching the initial false of toolkitOn; each flip writes
                // the new value into it.
                Border sw = BuildToggle(false, v => { toolkitOn = v; });
                sw.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(sw, 1);
                opt.Children.Add(sw);
                stack.Children.Add(opt);
            }

            var subscribe = PixyStyles.CreateStyledButton(
                isCurrent ? "Your plan" : "Subscribe",
                false, 32, 12);
            subscribe.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            subscribe.Margin = new Thickness(0, 14, 0, 0);
            // The current plan's button is labelled "Your plan" and disabled rather than hidden,
            // so every card keeps the same footer.
            subscribe.IsEnabled = !isCurrent;

            subscribe.Click += (s, e) =>
            {
                // Repeats the isCurrent check inside the handler, so a click can never open
                // checkout for the plan already held, even if IsEnabled is changed later.
                if (isCurrent) return;
                // Always a new purchase rather than a renewal; the plan slug and the add-on choice
                // are the only inputs checkout gets from this card.
                OpenUpgradeCheckout(isRenewal: false, plan.Slug, toolkitOn);
            };

            var body = new DockPanel { LastChildFill = true };
            // Order matters: with LastChildFill, whichever child is added last fills the remaining
            // space, so the button is added first and docked to the bottom, and the stack added
            // after it takes the rest.
            DockPanel.SetDock(subscribe, Dock.Bottom); // keep the button as a footer
            body.Children.Add(subscribe);
            body.Children.Add(stack);

            // Fixed width of 184 keeps cards aligned in a wrapping row; the current plan is marked
            // with a tinted background and a thicker navy border.
            var card = new Border
            {
                Width = 184,
                Background = isCurrent ? BrushFrom("#F2F6FB") : Brushes.White,
                BorderBrush = isCurrent ? AiNavy : AiLine,
                BorderThickness = new Thickness(isCurrent ? 1.5 : 1),
                CornerRadius = new System.Windows.CornerRadius(14),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 12, 12),
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = body
            };

            // Plans without included tools need no badge, so the card keeps its own 12 px right
            // and bottom margin.
            if (!plan.ToolsIncluded)
            {
                return card;
            }

            // The margin moves from the card to the wrapper grid below, so the badge is positioned
            // against the card's real edge while the spacing between cards stays the same.
            card.Margin = new Thickness(0);

            // Highlight ribbon hovering the card's top-right corner.
            var badge = new Border
            {
                Background = BrushFrom("#E6F4EC"),
                CornerRadius = new System.Windows.CornerRadius(7),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 12, 12, 0),
                Child = new TextBlock
                {
                    Text = "⚡ TOOLS INCLUDED",
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = AiGreen
                }
            };

            // Both children share the single grid cell; the badge is added second, so it draws on
            // top of the card, pinned to the top right by its alignment.
            var wrap = new Grid { Margin = new Thickness(0, 0, 12, 12) };
            wrap.Children.Add(card);
            wrap.Children.Add(badge);
            return wrap;
        }

        /// <summary>
        /// Each call replaces both list panel fields with new empty panels, so rows added to panels
        /// from an earlier call no longer appear in the window.
        /// </summary>
        private Border BuildDevicesCard()
        {
            var heading = Eyebrow("Devices on your account", 0);
            var help = new TextBlock
            {
                Text = "Sign in on a device to add it. When the limit is reached, remove one below.",
                FontWeight = FontWeights.SemiBold,
                FontSize = 11.5,
                Foreground = AiMuted,
                Margin = new Thickness(0, 0, 0, 6)
            };
            _pixyDeviceList = new StackPanel { Orientation = Orientation.Vertical };
            // MaxHeight 140 caps the list, and the vertical scrollbar appears only once the rows
            // overflow it; horizontal scrolling is disabled, so rows are laid out to the card's
            // width.
            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 140,
                Content = _pixyDeviceList
            };
            PixyStyles.ApplyPixyScrollStyle(scroller);

            var licenseHelp = new TextBlock
            {
                Text = "Licenses available to this account, by tool.",
                FontWeight = FontWeights.SemiBold,
                FontSize = 11.5,
                Foreground = AiMuted,
                Margin = new Thickness(0, 14, 0, 6)
            };
            _licenseDeviceList = new StackPanel { Orientation = Orientation.Vertical };
            // The same size limits as the account device list, so both lists take at most 140 px
            // each.
            var licenseScroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 140,
                Content = _licenseDeviceList
            };
            PixyStyles.ApplyPixyScrollStyle(licenseScroller);

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(heading);
            stack.Children.Add(help);
            stack.Children.Add(scroller);
            stack.Children.Add(licenseHelp);
            stack.Children.Add(licenseScroller);
            return Card(stack, new Thickness(0));
        }

        private static FrameworkElement Spacer(double width) =>
            new Border { Width = width };

        private Border BuildLanguageCard()
        {
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(Eyebrow("Language & theme", 0));

            // Two equal star columns split the width, with a fixed 18 px gutter between them; the
            // language picker goes in column 0 and the theme picker in column 2.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var langColumn = BuildLanguageColumn();
            Grid.SetColumn(langColumn, 0);
            row.Children.Add(langColumn);

            var themeColumn = BuildThemeColumn();
            Grid.SetColumn(themeColumn, 2);
            row.Children.Add(themeColumn);

            stack.Children.Add(row);
            return Card(stack, null);
        }

        /// <summary>
        /// Each item's Tag holds the language code that is passed to SetRequestedLanguage; labels
        /// are for display only.
        /// </summary>
        private FrameworkElement BuildLanguageColumn()
        {
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(SubLabel("Language"));

            var picker = new ComboBox { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            PixyStyles.StyleComboBoxModern(picker, 32);
            AutomationProperties.SetName(picker, "Language");
            foreach (var (code, label) in PixyLocalizer.Languages)
            {
                var item = new ComboBoxItem { Content = label, Tag = code };
                picker.Items.Add(item);
                // Case-insensitive, so a requested code of "EN" still selects an item tagged "en".
                if (string.Equals(code, PixyLocalizer.RequestedLanguage, StringComparison.OrdinalIgnoreCase))
                    picker.SelectedItem = item;
            }
            // If the requested language matches no item, the first entry is shown, and nothing is
            // written back to the localizer at this point.
            if (picker.SelectedItem == null) picker.SelectedIndex = 0;

            // Keep the dropdown in sync with the active language.
            bool syncing = false;
            // Sets syncing around the selection change, so the SelectionChanged handler skips it
            // and does not call SetRequestedLanguage back in response to the localizer's own
            // event. If no item matches, the current selection is left as it is.
            void Sync()
            {
                syncing = true;
                foreach (var obj in picker.Items)
                {
                    // A missing or non-string Tag is compared as an empty string instead of null.
                    if (obj is ComboBoxItem it && string.Equals(it.Tag as string ?? "", PixyLocalizer.RequestedLanguage, StringComparison.OrdinalIgnoreCase))
                    {
                        picker.SelectedItem = it;
                        break;
                    }
                }
                syncing = false;
            }
            // Subscribing on Loaded and unsubscribing on Unloaded keeps the static event from
            // holding the picker after it leaves the visual tree; a later reload subscribes again.
            picker.Loaded += (_, __) => PixyLocalizer.LanguageChanged += Sync;
            picker.Unloaded += (_, __) => PixyLocalizer.LanguageChanged -= Sync;

            // Attached after the initial selection, so building the picker does not fire
            // SetRequestedLanguage; only later user changes do.
            picker.SelectionChanged += (_, __) =>
            {
                if (syncing) return;
                if (picker.SelectedItem is ComboBoxItem item)
                    PixyLocalizer.SetRequestedLanguage(item.Tag as string);
            };

            stack.Children.Add(picker);
            stack.Children.Add(new TextBlock
            {
                Text = "Applies to every Pixy window.",
                FontSize = 10.5,
                Foreground = AiMuted,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            return stack;
        }

        /// <summary>
        /// Lists three fixed modes. Unlike the language picker, it does not listen for outside
        /// theme changes, so it shows the mode that was active when it was built.
        /// </summary>
        private FrameworkElement BuildThemeColumn()
        {
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(SubLabel("Theme"));

            var picker = new ComboBox { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            PixyStyles.StyleComboBoxModern(picker, 32);
            AutomationProperties.SetName(picker, "Theme");
            foreach (var (mode, label) in new[]
            {
                (PixyTheme.ThemeMode.System, "Follow Revit"),
                (PixyTheme.ThemeMode.Dark,   "Dark"),
                (PixyTheme.ThemeMode.Light,  "Light")
            })
            {
                var item = new ComboBoxItem { Content = label, Tag = mode };
                picker.Items.Add(item);
                // Preselects the item whose mode equals the current PixyTheme.Mode; otherwise the
                // fallback below selects "Follow Revit".
                if (mode == PixyTheme.Mode) picker.SelectedItem = item;
            }
            if (picker.SelectedItem == null) picker.SelectedIndex = 0;

            // As with the language picker, the handler is attached after the initial selection, so
            // opening the card does not call SetMode.
            picker.SelectionChanged += (_, __) =>
            {
                // The Tag holds a boxed ThemeMode; the pattern check unboxes it and ignores any
                // item without one.
                if (picker.SelectedItem is ComboBoxItem item && item.Tag is PixyTheme.ThemeMode mode)
                    PixyTheme.SetMode(mode);
            };

            stack.Children.Add(picker);
            stack.Children.Add(new TextBlock
            {
                Text = "Applies to Pixy and Revit instantly.",
                FontSize = 10.5,
                Foreground = AiMuted,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            return stack;
        }

        private static TextBlock SubLabel(string text) => new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            FontSize = 11.5,
            Foreground = AiMuted,
            Margin = new Thickness(0, 0, 0, 6)
        };

        /// <summary>
        /// Recomputes the fill width on every resize from the fraction stored in the track's Tag,
        /// for example a 300 px track with 0.25 gives a 75 px fill. If the sender is not a Border
        /// or the Tag is not a double, the fill is left unchanged.
        /// </summary>
        private void OnBalanceTrackSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is Border track &&
                track.Tag is double fillFraction)
            {
                _tortabexBalanceFill.Width = track.ActualWidth * fillFraction;
            }
        }

        private static TextBlock EmptyStateText(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = AiMuted
            };
        }

        private FrameworkElement BuildDeviceRow(PixyCloudAuth.CloudDevice device)
        {
            // Captures the refresh that built this row; the click handler compares it with
            // _currentRefresh to detect that the row belongs to an older refresh.
            var owner = _currentRefresh;
            // A missing LastSeen shows as an em dash; otherwise it is converted to local time and
            // shown as, for example, "2024-03-05 14:07".
            var lastSeenTs = device.LastSeen.HasValue
                ? device.LastSeen.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : "—";

            // The suffixes add up, so the current device that is also primary reads "Name (this
            // device) (primary)".
            string deviceText = device.Name;
            if (device.IsThisDevice) deviceText += " (this device)";
            if (device.IsPrimary) deviceText += " (primary)";

            var body = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var detailsText = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            detailsText.Children.Add(new TextBlock { Text = deviceText, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = AiNavy });
            detailsText.Children.Add(new TextBlock { Text = "Last sign-in: " + lastSeenTs, FontSize = 10.5, Foreground = AiMuted });
            Grid.SetColumn(detailsText, 0);
            body.Children.Add(detailsText);

            // Primary devices get no button. The label depends on whether the row is this device,
            // but both labels call the same transfer method.
            if (!device.IsPrimary)
            {
                var deviceTransferButton = GhostButton(
                    device.IsThisDevice ? "Transfer to another device..." : "Remove this device",
                    28, 11);
                deviceTransferButton.MinWidth = 104;
                deviceTransferButton.VerticalAlignment = VerticalAlignment.Center;
                // The device Id is stored in Tag and read back in the handler; if the Tag does not
                // hold an int, the click does nothing.
                deviceTransferButton.Tag = device.Id;
                deviceTransferButton.Click += async (s, e) =>
                {
                    // Ignores clicks from rows of an older refresh, so an action cannot run
                    // against a device list that has since been reloaded.
                    if (deviceTransferButton.Tag is not int targetDeviceId || ReferenceEquals(_currentRefresh, owner) is false)
                    {
                        return;
                    }
                    // Disabled while the transfer runs to block repeat clicks; it is re-enabled
                    // only if the same refresh is still current, otherwise it stays disabled.
                    deviceTransferButton.IsEnabled = false;
                    await PerformDeviceTransferAsync(targetDeviceId, owner);
                    if (ReferenceEquals(_currentRefresh, owner))
                    {
                        deviceTransferButton.IsEnabled = true;
                    }
                };
                Grid.SetColumn(deviceTransferButton, 1);
                body.Children.Add(deviceTransferButton);
            }

            return new Border
            {
                BorderBrush = AiLine,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 8),
                Margin = new Thickness(0, 0, 0, 0),
                Child = body
            };
        }

        /// <summary>
        /// Same layout and stale-refresh guard as BuildDeviceRow, but the button depends on
        /// CanRelease instead of primary status, and the action targets the row's license key
        /// instead of a device Id.
        /// </summary>
        private FrameworkElement BuildLicenseDeviceRow(PixyCloudAuth.LicenseDevice device)
        {
            var owner = _currentRefresh;
            var lastSeenTs = device.LastSeen.HasValue
                ? device.LastSeen.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : "—";
            // Blank or whitespace tool names show as "Unknown tool", so the separator never trails
            // an empty name.
            var tool = string.IsNullOrWhiteSpace(device.Tool) ? "Unknown tool" : device.Tool;

            string deviceText = device.Name + " · " + tool;
            if (device.IsThisDevice) deviceText += " (this device)";
            // The admin label depends on the key's device limit: MaxDevices 5 gives "(key admin)",
            // while MaxDevices 1 gives "(primary)".
            if (device.IsAdmin) deviceText += device.MaxDevices > 1 ? " (key admin)" : " (primary)";

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var detailsText = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            detailsText.Children.Add(new TextBlock { Text = deviceText, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = AiNavy });
            detailsText.Children.Add(new TextBlock { Text = "Last sign-in: " + lastSeenTs, FontSize = 10.5, Foreground = AiMuted });
            Grid.SetColumn(detailsText, 0);
            body.Children.Add(detailsText);

            if (device.CanRelease)
            {
                var transferButton = GhostButton(
                    device.IsThisDevice ? "Transfer to another device..." : "Remove this device",
                    28, 11);
                transferButton.MinWidth = 104;
                transferButton.VerticalAlignment = VerticalAlignment.Center;
                transferButton.Click += async (s, e) =>
                {
                    if (ReferenceEquals(_currentRefresh, owner) is false)
                    {
                        return;
                    }
                    transferButton.IsEnabled = false;
                    // The license key comes from the captured device object rather than from Tag.
                    await LicenseAdminTransferAsync(owner, device.LicenseKey);
                    if (ReferenceEquals(_currentRefresh, owner))
                    {
                        transferButton.IsEnabled = true;
                    }
                };
                Grid.SetColumn(transferButton, 1);
                body.Children.Add(transferButton);
            }

            return new Border
            {
                BorderBrush = AiLine,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Child = body
            };
        }

        /// <summary>
        /// Shows a modal dialog and returns the typed text when the user confirms with the button
        /// or Enter, or null when the window is closed any other way. MaxLength limits typing to
        /// six characters but not their content, so an empty string can be returned.
        /// </summary>
        private string PromptForCode(string title, string message)
        {
            var box = new TextBox
            {
                FontSize = 16,
                MaxLength = 6,
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(8, 6, 8, 6),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = message, FontSize = 12, Foreground = AiMuted, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(box);

            var confirmButton = GhostButton("Confirm", 32, 12);
            confirmButton.Margin = new Thickness(0, 14, 0, 0);

            var dialog = new Window
            {
                Title = title,
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White
            };

            // Captured by both confirm paths; closing the dialog with the title bar leaves it
            // false, which makes the method return null.
            var confirmed = false;

            confirmButton.Click += (_, __) => { confirmed = true; dialog.Close(); };

            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    confirmed = true;
                    dialog.Close();
                }
            };

            panel.Children.Add(confirmButton);
            dialog.Content = panel;
            box.Focus();
            // Blocks until the dialog closes, so confirmed and box.Text are final when they are
            // read on the next line.
            dialog.ShowDialog();
            return confirmed ? box.Text : null;
        }

        /// <summary>True when a cloud expiry date means "expired". Anything more than 50
        /// years out is the lifetime sentinel, never an expiry.</summary>
        private static bool IsAccountLicenseExpired(PixyCloudAuth.AccountLicense lic)
        {
            // A license with no expiry date is never treated as expired.
            if (!lic.ExpiryDate.HasValue) return false;
            // An expiry exactly at the current UTC time still counts as valid; only dates strictly
            // in the past go on to the year check.
            if (lic.ExpiryDate.Value >= DateTime.UtcNow) return false;
            return lic.ExpiryDate.Value.Year <= DateTime.UtcNow.Year + 50;
        }

        /// <summary>
        /// Null or empty keys show as an em dash. Keys longer than 8 characters keep the first and
        /// last four, so "ABCDEFGHIJ" becomes "ABCD…GHIJ". Keys of 1 to 8 characters show only "…",
        /// so short keys reveal no characters.
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "—";
            return key.Length > 8 ? key.Substring(0, 4) + "…" + key.Substring(key.Length - 4) : "…";
        }
    }
}
