/*
 * Handles cloud sign-in and then walks a signed-in user through choosing which of their account
 * licenses becomes active on this device. SignInToCloud can clear stored cloud credentials, shows
 * a modal sign-in window, runs RefreshAllAsync, and calls GuideAccountLicenseActivationAsync only
 * after a successful sign-in. The guide filters _accountLicenses and then does one of three
 * things: passes them to SwitchLicenseAsync, shows an information box, or builds a small dialog
 * that offers to activate the best candidate. The request taken from _currentRefresh is checked
 * again with Current after each dialog or await, so work for a superseded refresh stops early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DalvaLia.Core;
using DalvaLia.UI;

namespace Tortabex
{
    public partial class LicenseManagerWindow : Window
    {
        private async Task GuideAccountLicenseActivationAsync()
        {
            try
            {
                // The request is captured once so later Current checks compare against this
                // refresh, not whatever _currentRefresh becomes while dialogs are open.
                var request = _currentRefresh;
                if (Current(request) && DalvaLia.Core.PixyCloudAuth.IsSignedIn(request.Settings))
                {
                    // A null _accountLicenses counts as empty. The main license is dropped, so
                    // only licenses that could be switched to remain.
                    var activeLicenses = (_accountLicenses ?? new List<DalvaLia.Core.PixyCloudAuth.AccountLicense>())
                        .Where(IsAccountLicenseActive)
                        .Where(l => !LicenseActivation.IsMainLicense(l.LicenseKey))
                        .ToList();
                    if (activeLicenses.Count > 0)
                    {
                        // Sort order puts non-trial licenses first, then the most devices. For
                        // example, trial A (5 devices), paid B (2) and paid C (10) become C, B, A.
                        var paid = activeLicenses
                            .Where(IsUsableOnThisDevice)
                            .OrderByDescending(l => !l.IsTrial)
                            .ThenByDescending(l => l.MaxDevices)
                            .ToList();
                        // Despite its name, this holds the active licenses that
                        // IsUsableOnThisDevice rejects, whether or not they are trials.
                        var trial = activeLicenses
                            .Where(l => !IsUsableOnThisDevice(l))
                            .ToList();
                        // This counts the full list, including the main license. So a main license
                        // plus one other active license gives 2 and takes the SwitchLicenseAsync
                        // path, even though activeLicenses holds only one entry.
                        bool hasMultiple = (_accountLicenses ?? new List<DalvaLia.Core.PixyCloudAuth.AccountLicense>())
                            .Count(IsAccountLicenseActive) > 1;
                        if (hasMultiple)
                        {
                            await SwitchLicenseAsync(
                                (_accountLicenses ?? new List<DalvaLia.Core.PixyCloudAuth.AccountLicense>())
                                    .Where(IsAccountLicenseActive)
                                    .OrderByDescending(l => !l.IsTrial)
                                    .ThenByDescending(l => l.MaxDevices)
                                    .ToList());
                        }
                        else if (paid.Count == 0)
                        {
                            // First cannot throw here: activeLicenses is non-empty and paid is
                            // empty, so every entry landed in trial.
                            var trialLic = trial
                                .OrderByDescending(l => !l.IsTrial)
                                .ThenByDescending(l => l.MaxDevices)
                                .First();
                            // One unusable license gets a detailed summary. Several get a list
                            // showing each name and its used and maximum devices.
                            var trialMsg = trial.Count == 1
                                ? $"License {LicenseDisplayName(trialLic)}{bva.epy.bIW()}" +
                                  $"{LicenseSummary(trialLic)}{bva.epy.bIw()}" +
                                  $"{DeviceCountText(trialLic.MaxDevices)}{bva.epy.bIX()}"
                                : "Multiple licenses are on your jaldavio.com dashboard.\n\n" +
                                  string.Join("\n\n", trial.Select(l =>
                                      $"License {LicenseDisplayName(l)}\n" +
                                      $"Devices {l.ActiveDevices} of {l.MaxDevices} in use"));
                            ModernMessageBox.Show(trialMsg, "Trial",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            // This is the top-ranked usable license from the sort above.
                            var chosen = paid[0];
                            // Free seats are MaxDevices minus ActiveDevices. For example, 3 max
                            // with 3 active gives 0. The value goes negative if active exceeds
                            // max.
                            var slotsFree = chosen.MaxDevices - chosen.ActiveDevices;
                            var trialChosen = trial
                                .Where(l => !l.IsTrial)
                                .OrderByDescending(l => l.MaxDevices)
                                .FirstOrDefault();
                            // Selection is offered only when the best usable license is a trial
                            // and some unusable non-trial license exists. The text then names
                            // trialChosen, but the button still activates chosen.
                            bool offerSelect = chosen.IsTrial && trialChosen != null;

                            var accountText = new TextBlock
                            {
                                FontSize = 12.5,
                                Foreground = AiNavy,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 10, 0, 14)
                            };
                            if (offerSelect)
                            {
                                accountText.Inlines.Add(new Run("License "));
                                accountText.Inlines.Add(new Run(LicenseDisplayName(trialChosen))
                                { FontWeight = FontWeights.Bold });
                                accountText.Inlines.Add(new Run(" (" + DeviceCountText(trialChosen.MaxDevices) + ")"));
                                accountText.Inlines.Add(new Run(" selected") { FontWeight = FontWeights.Bold });
                                accountText.Inlines.Add(new Run(
                                    $"{bva.epy.hS()}{LicenseSummary(chosen)}{bva.epy.bIZ()}{slotsFree}" +
                                    $"{bva.epy.hZ()}{DeviceCountText(chosen.MaxDevices)}{bva.epy.bIz()}"));
                            }
                            else if (slotsFree <= 0 && chosen.ActiveOnThisDevice)
                            {
                                // This branch is reached when no seat is free but chosen is
                                // already active here, so no seat count is shown.
                                accountText.Inlines.Add(new Run("Selected " + (chosen.IsTrial ? "Trial " : "License ") + bva.epy.biB()));
                                accountText.Inlines.Add(new Run(LicenseDisplayName(chosen)) { FontWeight = FontWeights.Bold });
                                accountText.Inlines.Add(new Run(bva.epy.hS() + LicenseSummary(chosen) + bva.epy.bib()));
                            }
                            else
                            {
                                // Covers every other case; the text includes the slotsFree count,
                                // which may be zero or negative.
                                accountText.Inlines.Add(new Run("Selected " + (chosen.IsTrial ? "Trial " : "License ") + bva.epy.biB()));
                                accountText.Inlines.Add(new Run(LicenseDisplayName(chosen)) { FontWeight = FontWeights.Bold });
                                var seatsText =
                                    $"{bva.epy.hS()}{LicenseSummary(chosen)}{bva.epy.bic()}{slotsFree}" +
                                    $"{bva.epy.hZ()}{DeviceCountText(chosen.MaxDevices)}{bva.epy.biD()}";
                                accountText.Inlines.Add(new Run(seatsText + bva.epy.bid()));
                            }

                            // The button label follows offerSelect, but both labels lead to the
                            // same activation of chosen.
                            var switchButton = PixyStyles.CreateStyledButton(
                                offerSelect ? "Select this license" : "Switch account", false, 32, 12);
                            switchButton.MinWidth = 130;
                            var closeButton = new Button
                            {
                                Content = "Close",
                                Width = 90,
                                Height = 32,
                                FontSize = 12,
                                FontWeight = FontWeights.SemiBold,
                                Foreground = AiNavy,
                                Background = Brushes.White,
                                BorderBrush = AiLine,
                                Cursor = System.Windows.Input.Cursors.Hand
                            };

                            var actions = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Right
                            };
                            // Close sits left of the action button, separated by an 8-unit spacer.
                            actions.Children.Add(closeButton);
                            actions.Children.Add(Spacer(8));
                            actions.Children.Add(switchButton);

                            var panel = new StackPanel { Margin = new Thickness(18) };
                            panel.Children.Add(new TextBlock
                            {
                                Text = "Pixy License Manager",
                                FontSize = 15,
                                FontWeight = FontWeights.SemiBold,
                                Foreground = AiNavy
                            });
                            panel.Children.Add(accountText);
                            panel.Children.Add(actions);

                            // Owned by this window and centred on it; the height follows the
                            // content.
                            var dialog = new Window
                            {
                                Title = "Licenses",
                                Content = panel,
                                Width = 400,
                                SizeToContent = SizeToContent.Height,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                ResizeMode = ResizeMode.NoResize,
                                Background = new SolidColorBrush(Color.FromRgb(248, 249, 251)),
                                Owner = this,
                                ShowInTaskbar = false
                            };
                            // The use flag records which button was pressed, because both buttons
                            // set DialogResult to true and ShowDialog cannot tell them apart.
                            // Closing from the title bar leaves it false.
                            bool use = false;
                            switchButton.Click += (_, _) => { use = true; dialog.DialogResult = true; dialog.Close(); };
                            closeButton.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
                            // Blocks here until the dialog closes.
                            dialog.ShowDialog();
                            // The request is checked again because the refresh may have been
                            // superseded while the modal dialog was open.
                            if (use && Current(request))
                            {
                                // Activation uses the email from the captured request, not from
                                // freshly loaded settings.
                                bool ok = await LicenseActivation.ActivateLicenseAsync(chosen.LicenseKey, request.Email);
                                if (Current(request))
                                {
                                    // A full refresh runs only when activation succeeded and the
                                    // key now counts as the main license. Every other outcome
                                    // shows LastErrorMessage, or a fixed text when that is null or
                                    // empty.
                                    if (ok && LicenseActivation.IsMainLicense(chosen.LicenseKey))
                                        await RefreshAllAsync();
                                    else
                                        ModernMessageBox.Show(!string.IsNullOrEmpty(LicenseActivation.LastErrorMessage)
                                            ? LicenseActivation.LastErrorMessage
                                            : "Could not switch the main license.",
                                            "Notice", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        private async Task RefreshMainLicenseActivationAsync(AccountRefresh request)
        {
            try
            {
                DalvaLia.Core.PixyCloudAuth.LicenseAccount account = null;
                // Each known email is tried in order until one returns an account with a non-blank
                // Email.
                var emails = LicenseActivation.GetKnownEmails();
                foreach (var email in emails)
                {
                    // Stops at once if this refresh has been superseded between lookups.
                    if (!Current(request))
                        return;
                    account = await DalvaLia.Core.PixyCloudAuth.GetLicenseAccountAsync(email);
                    if (account != null && !string.IsNullOrWhiteSpace(account.Email))
                        break;
                    // Any null or blank result is reset, so account stays null unless a lookup
                    // fully succeeds.
                    account = null;
                }
                // With no account found, the device pane is not refreshed.
                if (account == null)
                    return;

                // The device pane update is marshalled onto the window's dispatcher thread.
                await Dispatcher.InvokeAsync(() => DevicePaneRefresh());
            }
            catch (Exception) { }
        }

        private async Task SignInToCloud(bool switchAccount)
        {
            try
            {
                // Settings are loaded fresh each time rather than taken from a field.
                var settings = DalvaLia.Core.Settings.Load();
                // _generation is incremented before the sign-in window opens.
                _generation++;
                // Switching accounts blanks the cloud email, publish token, token issue time and
                // support ticket fields. This happens on the loaded copy that is handed to the
                // sign-in window.
                if (switchAccount)
                {
                    settings.CloudEmail = string.Empty;
                    settings.PublishToken = string.Empty;
                    settings.CloudTokenIssuedAt = null;
                    settings.SupportTicketToken = string.Empty;
                    settings.SupportTicketEmail = string.Empty;
                }
                var login = new DalvaLia.UI.CloudSignInWindow(settings, null, false);
                // The owner is set through the native handle. A failure is ignored, and the window
                // still opens without an owner.
                try
                {
                    new System.Windows.Interop.WindowInteropHelper(login).Owner =
                        new System.Windows.Interop.WindowInteropHelper(this).Handle;
                }
                catch (Exception) { }
                var result = login.ShowDialog();
                // The refresh runs whatever the dialog result, so a cancelled sign-in still
                // updates the view.
                await RefreshAllAsync();
                // Settings are read again with Load instead of reusing the local copy. Guidance
                // runs only when the user is signed in and the dialog returned true.
                if (DalvaLia.Core.PixyCloudAuth.IsSignedIn(DalvaLia.Core.Settings.Load()) && result == true)
                    await GuideAccountLicenseActivationAsync();
            }
            catch (Exception ex)
            {
                // Unlike the other methods, which swallow exceptions, sign-in failures are shown
                // to the user as a warning with the exception message.
                ModernMessageBox.Show(ex.Message, bva.epy.WO(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
