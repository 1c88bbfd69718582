/*
 * Event handlers and helper state classes for the license manager window, each holding in public
 * fields the window and controls it works on. The set covers a trial-button click, a sign-up
 * dialog, plan and tier pickers that render prices and open checkout, language and theme combo
 * boxes, and the account-state panels. Most handlers that touch window state first check
 * window.Current with the refresh request they hold and return quietly when it is false. Every
 * async step re-checks that guard before writing to the UI, so a request that is no longer current
 * stops without changing the window. User-facing text comes from bva.epy calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DalvaLia.Core;

namespace Tortabex
{
    public partial class LicenseManagerWindow : Window
    {
        private sealed partial class cnm
        {
            /// <summary>
            /// Async void click handler. If trialGate is false or openBtn is null, it calls iws()
            /// and stops. Otherwise it disables the button, shows a busy label and awaits A.A.K().
            /// A true result shows an information box and a false result awaits
            /// iwr.StartInAppTrialAsync().
            /// </summary>
            internal async void OpenButton_Click(object? sender, RoutedEventArgs e)
            {
                if (!trialGate)
                {
                    iws();
                    return;
                }
                Button? button = openBtn;
                if (button == null)
                {
                    iws();
                    return;
                }
                // The cast requires Content to be a string or null; any other content type throws
                // InvalidCastException before the button is disabled.
                string priorContent = (string)button.Content;
                button.IsEnabled = false;
                button.Content = bva.epy.bdu();
                bool trialUsed;
                try
                {
                    trialUsed = await A.A.K();
                }
                finally
                {
                    // This runs in finally, so the button is re-enabled and its label restored
                    // even when A.A.K() throws; the exception then still leaves the handler.
                    button.IsEnabled = true;
                    button.Content = priorContent;
                }
                if (trialUsed)
                {
                    ModernMessageBox.Show(bva.epy.bUM(), bva.epy.bUm(), MessageBoxButton.OK, MessageBoxImage.Information, null, null);
                }
                else
                {
                    await iwr.StartInAppTrialAsync();
                }
            }
        }

        /// <summary>
        /// State behind the sign-up dialog. Cancel closes it, Loaded focuses the name box, and
        /// Start validates input, calls A.A.B, saves the returned key through A.A.c and reports the
        /// outcome.
        /// </summary>
        private sealed class SignUpDialogState
        {
            public Window dialog;

            public TextBlock errorText;

            public TextBox nameBox;

            public TextBox emailBox;

            public LicenseManagerWindow window;

            public LicenseManagerWindow.AccountRefresh owner;

            public Button startButton;

            public Button cancelButton;

            internal void Cancel_Click(object? _, RoutedEventArgs __)
            {
                dialog.Close();
            }

            /// <summary>
            /// Checks run in this order: non-empty name, then email shape; only after both pass are
            /// the buttons locked and the requests made. A validation failure leaves the dialog
            /// open with the error text visible.
            /// </summary>
            internal async void Start_Click(object? _, RoutedEventArgs __)
            {
                errorText.Visibility = Visibility.Collapsed;
                // Both inputs are trimmed first, so "  Ann " is checked and sent as "Ann", and a
                // name of only spaces counts as empty.
                string name = nameBox.Text.Trim();
                string email = emailBox.Text.Trim();
                if (name.Length == 0)
                {
                    errorText.Text = bva.epy.bUN();
                    errorText.Visibility = Visibility.Visible;
                    return;
                }
                if (!MailAddress.TryCreate(email, out MailAddress? mailAddress) || email.Length > 254 || !string.Equals(email, mailAddress.Address, StringComparison.OrdinalIgnoreCase))
                {
                    errorText.Text = bva.epy.bUn();
                    errorText.Visibility = Visibility.Visible;
                    return;
                }
                // Both buttons stay disabled while the requests run. The finally block restores
                // them and the label on every exit path, including the early returns below.
                startButton.IsEnabled = false;
                cancelButton.IsEnabled = false;
                string priorLabel = (string)startButton.Content;
                startButton.Content = bva.epy.bUO();
                try
                {
                    // The guard runs before the network call and again after each await. If owner
                    // is no longer current, or the dialog was closed while waiting, the method
                    // returns without touching the UI further.
                    if (!window.Current(owner))
                    {
                        return;
                    }
                    A.A.cjb result = await A.A.B(name, email);
                    if (!dialog.IsVisible || !window.Current(owner))
                    {
                        return;
                    }
                    // On failure, the server error is shown when present, else the bgt() fallback,
                    // and the dialog stays open so the user can retry.
                    if (!result.Success)
                    {
                        errorText.Text = result.Error ?? bva.epy.bgt();
                        errorText.Visibility = Visibility.Visible;
                        return;
                    }
                    bool keySaved = await A.A.c(result.LicenseKey!, email);
                    if (!dialog.IsVisible || !window.Current(owner))
                    {
                        return;
                    }
                    // The key counts as saved only if A.A.c reported true and
                    // A.A.IsActiveLicenseKey also accepts the same key.
                    keySaved = (keySaved && A.A.IsActiveLicenseKey(result.LicenseKey!));
                    // The dialog closes before any message box, whether or not the key was saved.
                    dialog.Close();
                    if (keySaved)
                    {
                        string expiryLine;
                        DateTime? expiryDate = result.ExpiryDate;
                        // With no expiry date the line is the cD() text. Otherwise the date is
                        // converted to local time, formatted with the bho() pattern, and placed
                        // between bUo() and aD().
                        if (!expiryDate.HasValue)
                        {
                            expiryLine = bva.epy.cD();
                        }
                        else
                        {
                            DateTime value = expiryDate.GetValueOrDefault();
                            expiryLine = (bva.epy.bUo() + value.ToLocalTime().ToString(bva.epy.bho()) + bva.epy.aD());
                        }
                        string expiry = expiryLine;
                        ModernMessageBox.Show(bva.epy.bUP() + expiry + bva.epy.bUp(), bva.epy.bUQ(), MessageBoxButton.OK, MessageBoxImage.Information, null, null);
                        // The window-wide refresh runs only on the saved-key path, after the
                        // success box is dismissed.
                        await window.RefreshAllAsync();
                        return;
                    }
                    ModernMessageBox.Show(bva.epy.bUq(), bva.epy.bUR(), MessageBoxButton.OK, MessageBoxImage.Warning, null, null);
                }
                catch (Exception ex)
                {
                    // Any exception from the calls above is shown with its message. The dialog may
                    // already be closed at that point, depending on where the exception was
                    // thrown.
                    ModernMessageBox.Show(bva.epy.UA() + ex.Message, bva.epy.Jo(), MessageBoxButton.OK, MessageBoxImage.Error, null, null);
                }
                finally
                {
                    startButton.IsEnabled = true;
                    cancelButton.IsEnabled = true;
                    startButton.Content = priorLabel;
                }
            }

            internal void Dialog_Loaded(object? _, RoutedEventArgs __)
            {
                nameBox.Focus();
            }
        }

        /// <summary>
        /// Tier selector for a plan card. selected indexes both tiers and tierButtons,
        /// UpdatePreview redraws the price, detail and button colours, and Checkout_Click opens
        /// checkout for the selected tier's DefaultSlug.
        /// </summary>
        private sealed class PlanTierPicker
        {
            /// <summary>
            /// Item3, Item4 and Item5 used below are Price, Credits and Description. selected must
            /// be a valid index here or UpdatePreview throws.
            /// </summary>
            public (string Label, string DefaultSlug, decimal Price, int Credits, string Description)[] tiers;

            public int selected;

            public LicenseManagerWindow window;

            public TextBlock price;

            public TextBlock detail;

            public bool withAi;

            public List<Button> tierButtons;

            /// <summary>
            /// Rebuilds the price as three runs: the price formatted with the iI() pattern after
            /// kv(), then two muted runs at 12 and 9.5 points. The detail line is bhH() plus the
            /// description without AI. With AI it is the credit count formatted with HD(), then
            /// bhh(), then the description.
            /// </summary>
            internal void UpdatePreview()
            {
                (string, string, decimal, int, string) valueTuple = tiers[selected];
                // Clearing first keeps repeated calls from stacking runs onto the previous price.
                price.Inlines.Clear();
                InlineCollection inlines = price.Inlines;
                DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(1, 1);
                handler.AppendLiteral(bva.epy.kv());
                handler.AppendFormatted(valueTuple.Item3, bva.epy.iI());
                inlines.Add(new Run(handler.ToStringAndClear()));
                InlineCollection inlines2 = price.Inlines;
                Run run = new Run(bva.epy.kW())
                {
                    FontSize = 12.0,
                    FontWeight = FontWeights.Normal,
                    Foreground = LicenseManagerWindow.AiMuted
                };
                inlines2.Add(run);
                InlineCollection inlines3 = price.Inlines;
                run = new Run(bva.epy.WX())
                {
                    FontSize = 9.5,
                    FontWeight = FontWeights.Normal,
                    Foreground = LicenseManagerWindow.AiMuted
                };
                inlines3.Add(run);
                TextBlock textBlock = detail;
                string text;
                if (!withAi)
                {
                    text = bva.epy.bhH() + valueTuple.Item5;
                }
                else
                {
                    DefaultInterpolatedStringHandler handler2 = new DefaultInterpolatedStringHandler(39, 2);
                    handler2.AppendFormatted(valueTuple.Item4, bva.epy.HD());
                    handler2.AppendLiteral(bva.epy.bhh());
                    handler2.AppendFormatted(valueTuple.Item5);
                    text = handler2.ToStringAndClear();
                }
                textBlock.Text = text;
                // Index i of tierButtons is paired with index i of tiers. Only the button at
                // selected gets the navy background and white text; all others are drawn white
                // with navy text.
                for (int i = 0; i < tierButtons.Count; i++)
                {
                    bool flag = i == selected;
                    tierButtons[i].Background = (flag ? LicenseManagerWindow.AiNavy : Brushes.White);
                    tierButtons[i].Foreground = (flag ? Brushes.White : LicenseManagerWindow.AiNavy);
                }
            }

            /// <summary>
            /// Opens checkout only when offers are ready and the window's current refresh passes
            /// window.Current; otherwise the click does nothing. Errors from OpenCheckout are shown
            /// in a box rather than thrown.
            /// </summary>
            internal void Checkout_Click(object? _, RoutedEventArgs __)
            {
                try
                {
                    if (window.OffersReady && window.Current(window._currentRefresh))
                    {
                        Settings settings = window._currentRefresh.Settings;
                        PixyCloudAuth.OpenCheckout(tiers[selected].DefaultSlug, settings.CloudEmail);
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show(bva.epy.xI() + ex.Message, bva.epy.MX(), MessageBoxButton.OK, MessageBoxImage.Error, null, null);
                }
            }
        }

        /// <summary>
        /// One instance per tier button, holding that button's index. A click makes it the picker's
        /// selection and redraws the preview.
        /// </summary>
        private sealed class TierButtonHandler
        {
            public int idx;

            public LicenseManagerWindow.PlanTierPicker picker;

            internal void Tier_Click(object? _, RoutedEventArgs __)
            {
                picker.selected = idx;
                picker.UpdatePreview();
            }
        }

        /// <summary>
        /// Price state for a single plan card, with an optional toolkit add-on toggled through
        /// SetToolkit.
        /// </summary>
        private sealed class PlanCardState
        {
            public PixyCloudAuth.PlanInfo plan;

            public bool toolkitOn;

            public TextBlock price;

            public LicenseManagerWindow window;

            /// <summary>
            /// The shown amount is the monthly price plus the add-on when toolkitOn is set. For
            /// example, 10 with a 5 add-on shows 15 when on and 10 when off. The runs are laid out
            /// like the tier preview, after clearing the old ones.
            /// </summary>
            internal void UpdatePrice()
            {
                decimal amount = plan.MonthlyPriceUsd + (toolkitOn ? plan.ToolkitAddUsd : 0m);
                price.Inlines.Clear();
                InlineCollection inlines = price.Inlines;
                DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(1, 1);
                handler.AppendLiteral(bva.epy.kv());
                handler.AppendFormatted(amount, bva.epy.iI());
                inlines.Add(new Run(handler.ToStringAndClear()));
                InlineCollection inlines2 = price.Inlines;
                Run run = new Run(bva.epy.kW())
                {
                    FontSize = 12.0,
                    FontWeight = FontWeights.Normal,
                    Foreground = LicenseManagerWindow.AiMuted
                };
                inlines2.Add(run);
                InlineCollection inlines3 = price.Inlines;
                run = new Run(bva.epy.WX())
                {
                    FontSize = 9.5,
                    FontWeight = FontWeights.Normal,
                    Foreground = LicenseManagerWindow.AiMuted
                };
                inlines3.Add(run);
            }

            /// <summary>
            /// Stores the toggle and redraws at once, so the label always matches toolkitOn.
            /// </summary>
            internal void SetToolkit(bool on)
            {
                toolkitOn = on;
                UpdatePrice();
            }

            internal void Checkout_Click(object? _, RoutedEventArgs __)
            {
                try
                {
                    if (window.OffersReady && window.Current(window._currentRefresh))
                    {
                        Settings settings = window._currentRefresh.Settings;
                        // The toolkit slug is used only when the plan offers the option and the
                        // toggle is on. With toolkitOn true but HasToolkitOption false, checkout
                        // still uses plan.Slug.
                        string slug = ((plan.HasToolkitOption & toolkitOn) ? plan.ToolkitSlug : plan.Slug);
                        PixyCloudAuth.OpenCheckout(slug, settings.CloudEmail);
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show(bva.epy.xI() + ex.Message, bva.epy.MX(), MessageBoxButton.OK, MessageBoxImage.Error, null, null);
                }
            }
        }

        /// <summary>
        /// Keeps a language combo box in step with PixyLocalizer both ways. The syncing flag stops
        /// the programmatic selection made by Sync from being sent back through SetLanguage.
        /// </summary>
        private sealed class LanguagePickerState
        {
            public bool syncing;

            public ComboBox picker;

            /// <summary>
            /// The same delegate instance is added on Loaded and removed on Unloaded; a different
            /// instance would not unsubscribe.
            /// </summary>
            public Action sync;

            internal void Sync()
            {
                syncing = true;
                try
                {
                    // Each item is cast to ComboBoxItem, so any other item type throws. The first
                    // item whose string Tag matches the requested language, ignoring case, is
                    // selected; with no match the selection is left unchanged.
                    foreach (ComboBoxItem comboBoxItem in picker.Items)
                    {
                        if (string.Equals(comboBoxItem.Tag as string, PixyLocalizer.RequestedLanguage, StringComparison.OrdinalIgnoreCase))
                        {
                            picker.SelectedItem = comboBoxItem;
                            break;
                        }
                    }
                }
                finally
                {
                    // Resetting in finally keeps a throw during selection from leaving the picker
                    // ignoring later user choices.
                    syncing = false;
                }
            }

            internal void Picker_Loaded(object? _, RoutedEventArgs __)
            {
                // Subscribes, then syncs once, so the picker shows the current language as soon as
                // it loads.
                PixyLocalizer.LanguageChanged += sync;
                sync();
            }

            internal void Picker_Unloaded(object? _, RoutedEventArgs __)
            {
                // Unsubscribing from the type-level event on unload stops language changes from
                // reaching this picker after it leaves the tree.
                PixyLocalizer.LanguageChanged -= sync;
            }

            internal void Picker_SelectionChanged(object? _, SelectionChangedEventArgs __)
            {
                // Only user-driven changes reach SetLanguage, and only when the selected item is a
                // ComboBoxItem with a string Tag.
                if (!syncing)
                {
                    ComboBoxItem? comboBoxItem = picker.SelectedItem as ComboBoxItem;
                    if (comboBoxItem != null)
                    {
                        string? tag = comboBoxItem.Tag as string;
                        if (tag != null)
                        {
                            PixyLocalizer.SetLanguage(tag);
                        }
                    }
                }
            }
        }

        private sealed class ThemePickerState
        {
            public ComboBox picker;

            public LicenseManagerWindow window;

            internal void Picker_SelectionChanged(object? _, SelectionChangedEventArgs __)
            {
                // Selections whose Tag is not a PixyTheme.ThemeMode are ignored.
                if (picker.SelectedItem is not ComboBoxItem comboBoxItem || comboBoxItem.Tag is not PixyTheme.ThemeMode mode)
                {
                    return;
                }
                // The mode is applied first. Saving settings, refreshing license info and
                // reapplying the brand theme each sit in their own empty catch, so a failure in
                // one step does not skip the later ones.
                PixyTheme.SetMode(mode);
                try
                {
                    Settings settings = Settings.Load();
                    // The mode is saved under its enum name.
                    settings.UiTheme = mode.ToString();
                    settings.Save();
                }
                catch
                {
                }
                try
                {
                    window.RefreshLicenseInfo();
                }
                catch
                {
                }
                try
                {
                    window.ApplyBrandTheme();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Pairs the window with the refresh request it serves, so later writes can check that the
        /// request is still current.
        /// </summary>
        private sealed class AccountRefreshScope
        {
            public LicenseManagerWindow window;

            public LicenseManagerWindow.AccountRefresh request;

            /// <summary>
            /// Shows the offline state: WB() status text, no header title, the bhI() headline in
            /// the accent colour, and a hidden balance track. It does nothing for a request that is
            /// no longer current.
            /// </summary>
            internal void ShowOffline()
            {
                if (!window.Current(request))
                {
                    return;
                }
                window._tortabexAccountStatusText.Text = bva.epy.WB();
                window.SetHeaderTitle(null);
                window._tortabexPixelHeadline.Text = bva.epy.bhI();
                window._tortabexPixelHeadline.Foreground = LicenseManagerWindow.AiAccent;
                window._tortabexBalanceTrack.Visibility = Visibility.Collapsed;
            }
        }

        private sealed partial class cnw
        {
            public bool signedIn;

            public Settings settings;

            public PixyCloudAuth.CloudProfile? profile;

            public PixyCloudAuth.PixelBalance? balance;

            public PixyCloudAuth.DeviceList? devices;

            public List<PixyCloudAuth.LicenseDevice> licenseDevices;

            public LicenseManagerWindow.AccountRefreshScope scope;

            /// <summary>
            /// Writes the account panel for the signed-in flag, after the same current-request
            /// guard. Signed out, it resets every account field, empties both device lists with
            /// bhj() text, clears the plan state, then rebuilds plan cards and updates their
            /// visibility. Signed in, it shows the email but hides the detail controls and shows
            /// bhk() placeholders in both device lists.
            /// </summary>
            internal void ApplySignedInState()
            {
                if (!scope.window.Current(scope.request))
                {
                    return;
                }
                // Sign-in is visible exactly when signed out; sign-out and switch are visible
                // exactly when signed in.
                scope.window._tortabexSignInButton.Visibility = ((!signedIn) ? Visibility.Visible : Visibility.Collapsed);
                scope.window._tortabexSignOutButton.Visibility = (signedIn ? Visibility.Visible : Visibility.Collapsed);
                scope.window._tortabexSwitchButton.Visibility = (signedIn ? Visibility.Visible : Visibility.Collapsed);
                if (!signedIn)
                {
                    scope.window._tortabexAvatarText.Text = bva.epy.hX();
                    scope.window._tortabexAccountStatusText.Text = bva.epy.WA();
                    scope.window.SetHeaderTitle(null);
                    scope.window._tortabexAccountEmailText.Visibility = Visibility.Collapsed;
                    scope.window._tortabexEditNameButton.Visibility = Visibility.Collapsed;
                    scope.window._tortabexVerifyEmailButton.Visibility = Visibility.Collapsed;
                    scope.window._tortabexVerifyEmailAddress = null;
                    scope.window._tortabexBuyPackButton.Visibility = Visibility.Collapsed;
                    scope.window._tortabexManageSubButton.Visibility = Visibility.Collapsed;
                    scope.window._tortabexStatusPill.Visibility = Visibility.Collapsed;
                    scope.window._tortabexPixelHeadline.Text = bva.epy.bhi();
                    scope.window._tortabexPixelHeadline.Foreground = LicenseManagerWindow.AiNavy;
                    scope.window._tortabexPixelPercent.Text = bva.epy.cD();
                    scope.window._tortabexPixelSubline.Text = bva.epy.bhJ();
                    scope.window._tortabexBalanceTrack.Visibility = Visibility.Collapsed;
                    scope.window._tortabexBalanceFill.Width = 0.0;
                    scope.window._pixyDeviceList.Children.Clear();
                    scope.window._pixyDeviceList.Children.Add(LicenseManagerWindow.EmptyStateText(bva.epy.bhj()));
                    scope.window._licenseDeviceList.Children.Clear();
                    scope.window._licenseDeviceList.Children.Add(LicenseManagerWindow.EmptyStateText(bva.epy.bhj()));
                    // The plan slug and subscription flags are cleared before RebuildPlanCards and
                    // UpdatePlansCardVisibility are called.
                    scope.window._pixyCurrentPlanSlug = null;
                    scope.window._pixyHasActiveSubscription = false;
                    scope.window._pixyHasToolkitIncluded = false;
                    scope.window.RebuildPlanCards();
                    scope.window.UpdatePlansCardVisibility();
                    return;
                }
                // A null CloudEmail falls back to the cD() text. The avatar is the upper-cased
                // first character, so an email starting with "m" shows "M". An empty email shows
                // the hX() text, the same as the signed-out avatar.
                string email = settings.CloudEmail ?? bva.epy.cD();
                scope.window._tortabexAvatarText.Text = ((email.Length > 0) ? email.Substring(0, 1).ToUpperInvariant() : bva.epy.hX());
                scope.window._tortabexAccountStatusText.Text = email;
                scope.window.SetHeaderTitle(email);
                scope.window._tortabexAccountEmailText.Visibility = Visibility.Collapsed;
                scope.window._tortabexEditNameButton.Visibility = Visibility.Collapsed;
                scope.window._tortabexVerifyEmailButton.Visibility = Visibility.Collapsed;
                scope.window._tortabexVerifyEmailAddress = null;
                scope.window._tortabexBuyPackButton.Visibility = Visibility.Collapsed;
                scope.window._tortabexManageSubButton.Visibility = Visibility.Collapsed;
                scope.window._tortabexStatusPill.Visibility = Visibility.Collapsed;
                // The email detail is cleared as well as hidden, and the balance fill is set to
                // zero width alongside the hidden track.
                scope.window._tortabexAccountEmailText.Text = string.Empty;
                scope.window._tortabexPixelHeadline.Text = bva.epy.bhK();
                scope.window._tortabexPixelHeadline.Foreground = LicenseManagerWindow.AiNavy;
                scope.window._tortabexPixelPercent.Text = bva.epy.cD();
                scope.window._tortabexPixelSubline.Text = bva.epy.cD();
                scope.window._tortabexBalanceTrack.Visibility = Visibility.Collapsed;
                scope.window._tortabexBalanceFill.Width = 0.0;
                scope.window._pixyDeviceList.Children.Clear();
                scope.window._pixyDeviceList.Children.Add(LicenseManagerWindow.EmptyStateText(bva.epy.bhk()));
                scope.window._licenseDeviceList.Children.Clear();
                scope.window._licenseDeviceList.Children.Add(LicenseManagerWindow.EmptyStateText(bva.epy.bhk()));
            }
        }
    }
}
