/*
 * Runs the license actions of the license manager window: a factory reset limited to
 * admin-enrolled devices, a modal picker for switching between the account's licenses, a license
 * transfer confirmed with an emailed code, and a subscribe form that checks a display name and an
 * email. The switch, transfer and subscribe paths hold an AccountRefresh token and test it with
 * Current before acting and after each await or modal wait, returning quietly once the check
 * fails. Dialogs are built in code as owned modal windows whose buttons set DialogResult and close
 * them, with choices passed back through captured locals. After a successful switch or transfer
 * the window reloads through RefreshAllAsync, while the reset restores its button and calls
 * RefreshLicenseInfo on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows.Input;
using DalvaLia.Core;
using PetCompanion.Wpf;
namespace Tortabex
{
    public partial class LicenseManagerWindow : Window
    {
        /// <summary>Resets this device's trial and license state. Available on admin-enrolled devices only.</summary>
        private async void ResetLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // As an async void handler this has no caller to catch for it, so the outer catch
            // handles failures raised before the reset call starts (loading, the admin check, the
            // confirmation box) and reports them as a failure to open the reset; failures of the
            // reset call itself go to the inner catch instead.
            try
            {
                PixyCloudAuth.EnsureLoaded();
                // Non-admin devices get an information box and nothing is changed.
                if (!DalvaLia.Core.PixyCloudAuth.IsAdmin())
                {
                    ModernMessageBox.Show("This control is only available on admin-enrolled devices.", "Pixy License", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Only OK continues; Cancel or closing the box returns before any state or control
                // is touched.
                if (ModernMessageBox.Show("Reset this device's trial and license to factory?\n\nThis signs the admin device out (the Admin option disappears until you enroll again) and unbinds this device's licenses in the Gumroad vault. You can then activate with your backed-up recovery phrase.", "Reset License for Outage", MessageBoxButton.OKCancel, MessageBoxImage.Question, "Reset") != MessageBoxResult.OK)
                {
                    return;
                }
                // The button is disabled and relabelled while the reset runs so it cannot start a
                // second reset; the success and failure paths both re-enable it and restore the
                // "Reset for Outage" label.
                this._removeLicenseButton.IsEnabled = false;
                this._removeLicenseButton.Content = "Resetting...";
                try
                {
                    // ConfigureAwait(false) lets the continuation run off the UI thread, which is
                    // why every control update and message box after this point goes through
                    // Dispatcher.InvokeAsync.
                    await PixyCloudAuth.ResetForOutageAsync().ConfigureAwait(false);
                    await this.Dispatcher.InvokeAsync(delegate ()
                    {
                        this._removeLicenseButton.IsEnabled = true;
                        this._removeLicenseButton.Content = "Reset for Outage";
                        RefreshLicenseInfo();
                        // After the refresh, the key box gets a gray prompt that steers the user
                        // toward entering the recovery phrase.
                        this._licenseKeyTextBox.Text = "Enter your recovery phrase";
                        this._licenseKeyTextBox.Foreground = Brushes.Gray;
                        ModernMessageBox.Show("Factory reset complete. This device stays linked in Gumroad: recover with your backed-up phrase or sign in with Gumroad.", "Pixy", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
                catch (Exception ex)
                {
                    // The exception is copied into a local that the dispatcher delegate captures
                    // to build its message.
                    Exception ex2 = ex;
                    await this.Dispatcher.InvokeAsync(delegate ()
                    {
                        this._removeLicenseButton.IsEnabled = true;
                        this._removeLicenseButton.Content = "Reset for Outage";
                        ModernMessageBox.Show("Reset failed: " + ex2.Message, "Pixy", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            }
            catch (Exception ex3)
            {
                ModernMessageBox.Show("Could not open the reset: " + ex3.Message, "Pixy", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>Lists the licenses attached to the account and lets the user pick one to bind.</summary>
        private async Task SwitchLicenseAsync(List<DalvaLia.Core.PixyCloudAuth.AccountLicense> licenses)
        {
            // The refresh token in effect when the picker opens is captured and checked now, after
            // the modal dialog and after activation, so nothing is activated or shown once Current
            // fails for it.
            LicenseManagerWindow.AccountRefresh accountRefresh = this._currentRefresh;
            // A null or empty list returns without showing a dialog.
            if (!Current(accountRefresh) || licenses == null || licenses.Count == 0)
            {
                return;
            }
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0.0, 4.0, 0.0, 12.0)
            };
            // chosen and dialog are shared with the click handlers built in the loop; dialog is
            // assigned only after every row exists, which is why the switch handler tests it for
            // null.
            DalvaLia.Core.PixyCloudAuth.AccountLicense chosen = null;
            Window dialog = null;
            foreach (DalvaLia.Core.PixyCloudAuth.AccountLicense license2 in licenses)
            {
                // isCurrent means the key is the one active on this device; hasRoom means a seat
                // is free or this device already holds one. Example: 2 of 3 devices in use gives
                // room, while 3 of 3 with none on this device gives no room, so the row gets the
                // disabled "At limit" button.
                bool isCurrent = LicenseService.IsActiveLicenseKey(license2.LicenseKey);
                bool hasRoom = license2.ActiveDevices < license2.MaxDevices || license2.ActiveOnThisDevice;
                bool canBind = !isCurrent & hasRoom;
                Grid grid = new Grid
                {
                    Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto
                });
                StackPanel stackPanel2 = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    VerticalAlignment = VerticalAlignment.Center
                };
                stackPanel2.Children.Add(new TextBlock
                {
                    Text = string.Concat(LicenseManagerWindow.LicenseDisplayName(license2), " - ", LicenseManagerWindow.LicenseSummary(license2)),
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = LicenseManagerWindow.AiNavy
                });
                TextBlock textBlock = new TextBlock
                {
                    FontSize = 10.5,
                    Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
                };
                if (license2.IsTrial)
                {
                    // Trial rows get a bold purple tag in front of the device status, followed by
                    // a muted separator.
                    textBlock.Inlines.Add(new Run("Trial  - 7 day window") { Foreground = LicenseManagerWindow.BrushFrom("#7C3AED"), FontWeight = FontWeights.Bold });
                    textBlock.Inlines.Add(new Run("  |  ") { Foreground = LicenseManagerWindow.AiMuted });
                }
                // Status text is chosen in order: activated here in green;
                // "ActiveDevices/MaxDevices devices in use" in muted text when there is room, such
                // as "2/3 devices in use"; otherwise only the seat total, such as "3 device(s) on
                // account", in the accent colour.
                textBlock.Inlines.Add(new Run(isCurrent ? "This device  -  activated here" : (hasRoom ? $"{license2.ActiveDevices}/{license2.MaxDevices} devices in use" : $"{license2.MaxDevices} device(s) on account")) { Foreground = (isCurrent ? LicenseManagerWindow.AiGreen : (hasRoom ? LicenseManagerWindow.AiMuted : LicenseManagerWindow.AiAccent)) });
                stackPanel2.Children.Add(textBlock);
                Grid.SetColumn(stackPanel2, 0);
                grid.Children.Add(stackPanel2);
                // The right column of each row holds exactly one button: a disabled green
                // Activated pill, an enabled switch button, or a disabled At limit button.
                if (isCurrent)
                {
                    Button element = new Button
                    {
                        Content = "Activated",
                        Width = 110.0,
                        Height = 28.0,
                        FontSize = 11.0,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        IsEnabled = false,
                        Padding = new Thickness(12.0, 0.0, 12.0, 0.0)
                    };
                    element.Template = LicenseManagerWindow.SolidPillTemplate(LicenseManagerWindow.AiGreen);
                    Grid.SetColumn(element, 1);
                    grid.Children.Add(element);
                }
                else if (canBind)
                {
                    Button switchButton = LicenseManagerWindow.GhostButton("Switch to this license", 28.0, 11.0);
                    switchButton.MinWidth = 110.0;
                    // The handler captures this iteration's license2, since C# foreach variables
                    // are fresh on each pass, stores it in chosen and closes the dialog with a
                    // true result.
                    switchButton.Click += delegate
                    {
                        chosen = license2;
                        if (dialog != null)
                        {
                            dialog.DialogResult = true;
                        }
                        dialog?.Close();
                    };
                    Grid.SetColumn(switchButton, 1);
                    grid.Children.Add(switchButton);
                }
                else
                {
                    Button element2 = LicenseManagerWindow.GhostButton("At limit", 28.0, 11.0);
                    element2.MinWidth = 110.0;
                    element2.IsEnabled = false;
                    Grid.SetColumn(element2, 1);
                    grid.Children.Add(element2);
                }
                Border element3 = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = LicenseManagerWindow.AiLine,
                    BorderThickness = new Thickness(1.0),
                    CornerRadius = new CornerRadius(10.0),
                    Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
                    Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
                    Child = grid
                };
                stackPanel.Children.Add(element3);
            }
            Button cancelButton = new Button
            {
                Content = "Cancel",
                Width = 90.0,
                Height = 32.0,
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiNavy,
                Background = Brushes.White,
                BorderBrush = LicenseManagerWindow.AiLine,
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = Cursors.Hand
            };
            StackPanel content = new StackPanel
            {
                Margin = new Thickness(18.0)
            };
            content.Children.Add(new TextBlock
            {
                Text = "Switch Pixy license",
                FontSize = 15.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiNavy
            });
            content.Children.Add(new TextBlock
            {
                Text = "Choose which license this device should activate. LicenseKeys are work email aliases when the right email is selected during checkout.",
                FontSize = 12.0,
                Foreground = LicenseManagerWindow.AiMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 6.0, 0.0, 12.0)
            });
            // The license list scrolls once it grows past 360 units, so long accounts do not
            // stretch the dialog.
            ScrollViewer scrollViewer = new ScrollViewer
            {
                Content = stackPanel,
                MaxHeight = 360.0,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            content.Children.Add(scrollViewer);
            content.Children.Add(cancelButton);
            // Owned modal window centred on this one and kept off the taskbar; the width is fixed
            // and the height follows the content.
            dialog = new Window
            {
                Title = "Switch license",
                Content = content,
                Width = 460.0,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(248, 249, 251)),
                Owner = this,
                ShowInTaskbar = false
            };
            // Cancel closes with a false result and leaves chosen null.
            cancelButton.Click += delegate (object _, RoutedEventArgs __)
            {
                dialog.DialogResult = false;
                dialog.Close();
            };
            // ShowDialog blocks until a switch button, Cancel or the title-bar close ends the
            // dialog; the last two leave chosen null.
            dialog.ShowDialog();
            // No selection, or a token that failed Current while the dialog was open, ends here
            // without activating anything.
            if (chosen == null || !Current(accountRefresh))
            {
                return;
            }
            // The key is activated with the email held by the token; resuming on the captured
            // context keeps the following message box and refresh on the UI thread.
            bool flag = await LicenseService.ActivateAsync(chosen.LicenseKey, accountRefresh.Email).ConfigureAwait(continueOnCapturedContext: true);
            if (!Current(accountRefresh))
            {
                return;
            }
            // Success needs both a true result and the chosen key now reported as active;
            // otherwise the service's last error is shown, or a generic retry message when that
            // error is null or empty.
            if (flag && LicenseService.IsActiveLicenseKey(chosen.LicenseKey))
            {
                await RefreshAllAsync();
            }
            else
            {
                ModernMessageBox.Show(string.IsNullOrEmpty(LicenseService.LastErrorMessage) ? "Couldn't switch to that license. Try again." : LicenseService.LastErrorMessage, "Pixy License", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>Requests an admin transfer of the license and confirms it with the code sent by email.</summary>
        private async Task LicenseAdminTransferAsync(LicenseManagerWindow.AccountRefresh owner, string licenseKey)
        {
            // The caller supplies the token; it is checked here, after the transfer request, after
            // the code prompt and after confirmation.
            if (!this.Current(owner))
            {
                return;
            }
            // Settings are loaded once and the same instance is passed to both the transfer
            // request and its confirmation.
            Settings settings = DalvaLia.Core.Settings.Load();
            (bool result, string item) = await DalvaLia.Core.PixyCloudAuth.TransferLicenseAsync(settings, licenseKey);
            if (!this.Current(owner))
            {
                return;
            }
            // The request returns a success flag and a message; on failure only the message is
            // shown, as a warning, and no code is asked for.
            if (!result)
            {
                ModernMessageBox.Show(item, "Pixy", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // PromptForCode waits for the user's answer; a null, empty or whitespace answer
            // cancels without confirming.
            string code = this.PromptForCode("Verify transfer", "Enter the six-digit code from your email to recover access to this license.");
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }
            if (!this.Current(owner))
            {
                return;
            }
            (bool item2, string item3) = await DalvaLia.Core.PixyCloudAuth.ConfirmLicenseAdminTransferAsync(settings, licenseKey, code.Trim());
            // The entered code is trimmed before confirmation, and the token is checked again once
            // the confirmation returns.
            if (!this.Current(owner))
            {
                return;
            }
            // The returned message is shown either way, as information on success or as a warning
            // on failure, and only success triggers RefreshAllAsync.
            ModernMessageBox.Show(item3, "Pixy", MessageBoxButton.OK, (item2 ? MessageBoxImage.Information : MessageBoxImage.Warning));
            if (item2)
            {
                await RefreshAllAsync();
            }
        }
        /// <summary>Shows the subscribe dialog that asks for a display name and the license email.</summary>
        private async Task ShowSubscribeDialogAsync()
        {
            // Nothing is shown unless the current token passes Current and OffersReady is true.
            LicenseManagerWindow.AccountRefresh owner = this._currentRefresh;
            if (!Current(owner) || !this.OffersReady)
            {
                return;
            }
            // Settings come from the token; the email box is prefilled with CloudEmail, or left
            // empty when settings or that email is null.
            DalvaLia.Core.Settings settings = owner.Settings;
            TextBox nameBox = new TextBox
            {
                FontSize = 13.0,
                Padding = new Thickness(8.0, 6.0, 8.0, 6.0),
                Margin = new Thickness(0.0, 4.0, 0.0, 10.0)
            };
            PixyStyles.StyleTextBoxRounded(nameBox, 32.0);
            TextBox emailBox = new TextBox
            {
                FontSize = 13.0,
                Padding = new Thickness(8.0, 6.0, 8.0, 6.0),
                Margin = new Thickness(0.0, 4.0, 0.0, 10.0),
                Text = settings?.CloudEmail ?? string.Empty
            };
            PixyStyles.StyleTextBoxRounded(emailBox, 32.0);
            // One hidden error line is shared by both checks and becomes visible with the message
            // for whichever check failed.
            TextBlock errorText = new TextBlock
            {
                FontSize = 11.5,
                Foreground = LicenseManagerWindow.AiAccent,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };
            Button startButton = PixyStyles.CreateStyledButton("Continue to checkout", false, 32.0, 12.0);
            startButton.MinWidth = 130.0;
            Button cancelButton = new Button
            {
                Content = "Cancel",
                Width = 90.0,
                Height = 32.0,
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiNavy,
                Background = Brushes.White,
                BorderBrush = LicenseManagerWindow.AiLine,
                Cursor = Cursors.Hand
            };
            StackPanel buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttonRow.Children.Add(cancelButton);
            buttonRow.Children.Add(LicenseManagerWindow.Spacer(8.0));
            buttonRow.Children.Add(startButton);
            StackPanel content = new StackPanel
            {
                Margin = new Thickness(18.0)
            };
            content.Children.Add(new TextBlock
            {
                Text = "Subscribe to Pixy",
                FontSize = 15.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiNavy
            });
            content.Children.Add(new TextBlock
            {
                Text = "Enter the email and details for your license. Your license email will be sent there by Gumroad.",
                FontSize = 11.5,
                Foreground = LicenseManagerWindow.AiMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 4.0, 0.0, 12.0)
            });
            content.Children.Add(new TextBlock
            {
                Text = "Display name (alphanumeric, required)",
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiNavy
            });
            content.Children.Add(nameBox);
            content.Children.Add(new TextBlock
            {
                Text = "License email",
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiNavy
            });
            content.Children.Add(emailBox);
            content.Children.Add(errorText);
            content.Children.Add(buttonRow);
            Window dialog = new Window
            {
                Title = "Subscribe to Pixy",
                Content = content,
                Width = 400.0,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(248, 249, 251)),
                Owner = this,
                ShowInTaskbar = false
            };
            // Cancel closes the dialog with a false result.
            cancelButton.Click += delegate
            {
                dialog.DialogResult = false;
                dialog.Close();
            };
            // A failed check only shows the error and leaves DialogResult unset, so the dialog
            // stays open; the dialog closes with true only after both checks pass.
            startButton.Click += delegate
            {
                // The name check uses IsNullOrEmpty, so a name made only of spaces passes.
                if (string.IsNullOrEmpty(nameBox.Text))
                {
                    errorText.Text = "Enter the display name you'll use for your license.";
                    errorText.Visibility = Visibility.Visible;
                }
                else
                {
                    // The email is trimmed and lower-cased; a null Text gives null, which the next
                    // check rejects.
                    string text14 = emailBox.Text?.Trim().ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(text14) || text14.IndexOf('@') < 1 || text14.LastIndexOf('.') <= text14.IndexOf('@') + 1)
                    {
                        errorText.Text = "Enter a valid email address.";
                        errorText.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dialog.DialogResult = true;
                        dialog.Close();
                    }
                }
            };
            // Focus is set on Loaded because the box cannot take keyboard focus before it is part
            // of the shown window; SelectAll selects any existing text so typing replaces it.
            nameBox.Loaded += delegate
            {
                nameBox.Focus();
                nameBox.SelectAll();
            };
            // Blocks until a button or the title-bar close ends the dialog.
            dialog.ShowDialog();
        }
    }
}
