/*
 * Nested helper classes for LicenseManagerWindow. Each one holds fields that the window fills in,
 * and its instance methods serve as event handlers or as deferred UI-update steps. Most
 * account-related handlers first check window.Current(request or owner) and do nothing once that
 * returns false, so results from an older AccountRefresh never overwrite the window. The dialog
 * states record an outcome flag or choice and close the dialog; the field is left on the state
 * object for its holder to read. The license contexts and result classes rebuild
 * _accountLicensesHost, the upgrade card and the Add/Remove buttons, and route errors to
 * ModernMessageBox.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalvaLia.Core;
using Tortabex.Localization;

namespace Tortabex
{
    public partial class LicenseManagerWindow : Window
    {
        /// <summary>
        /// Holds the outcome of a confirmation dialog. confirmed starts false, and only the confirm
        /// button or Enter sets it to true before closing. Closing the dialog any other way leaves
        /// it false.
        /// </summary>
        private sealed class ConfirmDialogState
        {
            public bool confirmed;
            public System.Windows.Window dialog;

            public ConfirmDialogState()
            {
            }

            /// <summary>
            /// The flag is set before Close, so it is already true by the time the dialog has
            /// closed.
            /// </summary>
            internal void OnConfirmClick(object a, System.Windows.RoutedEventArgs __)
            {
                confirmed = true;
                dialog.Close();
            }

            /// <summary>
            /// Only Enter is handled here, and every other key passes through unchanged. Escape is
            /// not mapped in this class, unlike TextInputDialogState.
            /// </summary>
            internal void OnDialogKeyDown(object a, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == Key.Enter)
                {
                    confirmed = true;
                    dialog.Close();
                }
            }
        }

        /// <summary>
        /// Ties a license load to the AccountRefresh that started it, so the failure view can be
        /// dropped once that refresh is no longer current.
        /// </summary>
        private sealed class AccountLicensesLoadContext
        {
            public LicenseManagerWindow window;
            public AccountRefresh request;

            public AccountLicensesLoadContext()
            {
            }

            internal void ShowLoadFailed()
            {
                // When Current returns false, this request is no longer the one the window
                // accepts, and the host is left as it is.
                if (!window.Current(request)) return;
                // Clearing before adding leaves the host showing exactly one message, whatever it
                // showed before.
                window._accountLicensesHost.Children.Clear();
                window._accountLicensesHost.Children.Add(EmptyStateText(Tortabex.Localization.Strings.LicenseLoadFailedNeedInternet));
            }
        }

        /// <summary>
        /// Holds the result of a license fetch. ShowLoading and ShowLicenses write into the window
        /// through context.window, and each of them repeats the staleness check against
        /// context.request.
        /// </summary>
        private sealed class AccountLicensesApplyContext
        {
            public bool signedIn;
            public List<TortabexCloudAuth.AccountLicense> licenses;
            public Settings settings;
            public AccountLicensesLoadContext context;

            public AccountLicensesApplyContext()
            {
            }

            internal void ShowLoading()
            {
                if (!context.window.Current(context.request)) return;
                // The card's visibility follows signedIn. The signed-out branch below then resets
                // the related state.
                context.window._accountLicensesCard.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
                // When signed out, the cached _accountLicenses becomes null and the host is
                // emptied. The get-started and plans card visibility is then recomputed after that
                // field change, and the return skips the loading text.
                if (!signedIn)
                {
                    context.window._accountLicenses = null;
                    context.window._accountLicensesHost.Children.Clear();
                    context.window.UpdateGetStartedCardVisibility();
                    context.window.UpdatePlansCardVisibility();
                    return;
                }

                context.window._accountLicensesHost.Children.Clear();
                context.window._accountLicensesHost.Children.Add(EmptyStateText(Tortabex.Localization.Strings.AccountLicensesLoading));
            }

            /// <summary>
            /// Order matters here. The list is stored on the window first, so the plan and
            /// get-started rebuilds and the visibility updates see the new value. Only after that
            /// is the host rebuilt.
            /// </summary>
            internal void ShowLicenses()
            {
                if (!context.window.Current(context.request)) return;
                context.window._accountLicenses = licenses;
                context.window.RebuildPlanCards();
                context.window.RebuildGetStartedCards();
                context.window.UpdateGetStartedCardVisibility();
                context.window.UpdatePlansCardVisibility();

                context.window._accountLicensesHost.Children.Clear();
                // A null list and an empty list mean different things. Null means the list is
                // unavailable, and the request's Licenses.Issue text is shown, or a generic
                // message if that is null. An empty list shows the message for an account with no
                // licenses, built with the saved cloud email.
                if (licenses == null)
                {
                    context.window._accountLicensesHost.Children.Add(EmptyStateText(context.request.Licenses.Issue ?? Tortabex.Localization.Strings.AccountLicensesUnavailable));
                    return;
                }
                if (licenses.Count == 0)
                {
                    context.window._accountLicensesHost.Children.Add(EmptyStateText(Tortabex.Localization.Strings.AccountLicensesEmpty(settings.CloudEmail)));
                    return;
                }
                // With exactly one license, a single summary line is built as prefix + tool +
                // suffix, and a blank tool name is shown as AnyPlugin. The "active" wording needs
                // both the account flag and LicenseService.IsActiveLicenseKey; otherwise the
                // "checking" wording is used.
                if (licenses.Count == 1)
                {
                    TortabexCloudAuth.AccountLicense only = licenses[0];
                    string onlyTool = string.IsNullOrWhiteSpace(only.Tool) ? Tortabex.Localization.Strings.AnyPlugin : only.Tool;
                    bool onlyActive = IsAccountLicenseActive(only) && LicenseService.IsActiveLicenseKey(only.LicenseKey);
                    string onlyPrefix = Tortabex.Localization.Strings.AccountLicenseTrialPrefix;
                    context.window._accountLicensesHost.Children.Add(EmptyStateText(
                        onlyActive
                            ? (onlyPrefix + onlyTool + Tortabex.Localization.Strings.AccountLicenseTrialActiveFmt)
                            : (onlyPrefix + onlyTool + Tortabex.Localization.Strings.AccountLicenseTrialCheckingFmt)));
                }
                else
                {
                    // Two or more licenses get a count summary instead, so 3 licenses give
                    // AccountLicenseCountFmt(3).
                    context.window._accountLicensesHost.Children.Add(EmptyStateText(Tortabex.Localization.Strings.AccountLicenseCountFmt(licenses.Count)));
                }

                // OrderByDescending on a bool puts active (true) licenses first. LINQ ordering is
                // stable, so each group keeps the list's original order. A row is added for every
                // license after the summary line, including in the one-license case.
                foreach (var lic in licenses.OrderByDescending(IsAccountLicenseActive))
                    context.window._accountLicensesHost.Children.Add(context.window.BuildAccountLicenseRow(lic));
            }
        }

        /// <summary>
        /// Per-row handlers for one account license. owner is the AccountRefresh that built the
        /// row; it serves both as the staleness token and as the source of the email used for
        /// activation.
        /// </summary>
        private sealed class AccountLicenseRowActions
        {
            public LicenseManagerWindow window;
            public AccountRefresh owner;
            public TortabexCloudAuth.AccountLicense lic;
            public string maskedKey;

            public AccountLicenseRowActions()
            {
            }

            // async void on purpose: WPF marshals each continuation back onto the UI thread.
            internal async void OnReinstateClick(object s, RoutedEventArgs e)
            {
                // A stale row does nothing, and a sender that is not a Button also returns before
                // any state changes.
                if (!window.Current(owner)) return;
                var btn = s as Button;
                if (btn == null) return;
                btn.IsEnabled = false;
                // The cast expects string content. The original text is kept so the finally block
                // can restore it.
                string original = (string)btn.Content;
                btn.Content = Tortabex.Localization.Strings.CheckingTortabex;
                try
                {
                    bool ok = await LicenseService.ActivateAsync(lic.LicenseKey, owner.Email);
                    // Checked again after the await. If the window has moved on, the handler
                    // returns with no message, and the finally block still restores the button.
                    if (!window.Current(owner)) return;
                    // A successful activation call is not enough on its own; the key must also
                    // report as active locally before this counts as success.
                    ok = ok && LicenseService.IsActiveLicenseKey(lic.LicenseKey);
                    if (ok)
                    {
                        // The refresh is awaited inside the try, so an exception from it reaches
                        // the catch below.
                        await window.RefreshAllAsync();
                    }
                    else
                    {
                        // The service's LastErrorMessage is preferred, and the generic
                        // reinstate-failed text is used only when that message is null or empty.
                        ModernMessageBox.Show(
                            !string.IsNullOrEmpty(LicenseService.LastErrorMessage)
                                ? LicenseService.LastErrorMessage
                                : Tortabex.Localization.Strings.ToastReinstateFailed,
                            Tortabex.Localization.Strings.DeviceActivationsTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show(Tortabex.Localization.Strings.UnexpectedError + ex.Message, Tortabex.Localization.Strings.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Runs on every exit, including the early return after the await, so the
                    // button never stays disabled or showing the checking text.
                    btn.IsEnabled = true;
                    btn.Content = original;
                }
            }

            /// <summary>
            /// Removes a license from the account after a Yes/No prompt, then refreshes the window.
            /// </summary>
            internal async void OnRemoveClick(object s, RoutedEventArgs e)
            {
                if (!window.Current(owner)) return;
                var btn = s as Button;
                if (btn == null) return;
                // The prompt shows the masked key. Any answer other than Yes returns before the
                // button is disabled.
                if (ModernMessageBox.Show(Tortabex.Localization.Strings.RemoveLicensePrompt(maskedKey),
                        Tortabex.Localization.Strings.RemoveLicenseTitle, MessageBoxButton.YesNo, MessageBoxImage.Question)
                        != MessageBoxResult.Yes) return;
                // The modal prompt can stay open for a long time, so the request is checked again
                // before anything changes.
                if (!window.Current(owner)) return;
                btn.IsEnabled = false;
                try
                {
                    // Settings are loaded fresh at click time rather than taken from a field, so
                    // the release call uses the values currently saved.
                    var rec = Settings.Load();
                    var (ok, error) = await TortabexCloudAuth.ReleaseLicenseAsync(rec, lic.LicenseKey);
                    if (!window.Current(owner)) return;
                    // On failure, the error returned by the release call is shown as a warning and
                    // no refresh happens. The finally block still re-enables the button.
                    if (!ok)
                    {
                        ModernMessageBox.Show(error, Tortabex.Localization.Strings.RemoveLicenseTitle,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    await window.RefreshAllAsync();
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show(Tortabex.Localization.Strings.UnexpectedError + ex.Message, Tortabex.Localization.Strings.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally { btn.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Holds the outcome of a text-input dialog. save becomes true only through Save or Enter;
        /// Cancel, Escape and closing the window leave it false. input must be set before Loaded
        /// fires.
        /// </summary>
        private sealed class TextInputDialogState
        {
            public bool save;
            public System.Windows.Window dialog;
            public TextBox input;

            public TextInputDialogState()
            {
            }

            internal void OnSaveClick(object a, System.Windows.RoutedEventArgs __)
            {
                save = true;
                dialog.Close();
            }

            internal void OnCancelClick(object a, System.Windows.RoutedEventArgs __)
            {
                dialog.Close();
            }

            /// <summary>
            /// These are two separate checks, and a key matches at most one of them. Enter saves
            /// and closes, and Escape only closes.
            /// </summary>
            internal void OnDialogKeyDown(object a, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == Key.Enter)
                {
                    save = true;
                    dialog.Close();
                }
                if (e.Key == Key.Escape) dialog.Close();
            }

            /// <summary>
            /// Focusing and selecting all on load means the user's first keystroke replaces any
            /// prefilled text.
            /// </summary>
            internal void OnDialogLoaded(object a, System.Windows.RoutedEventArgs __)
            {
                input.Focus();
                input.SelectAll();
            }
        }

        /// <summary>
        /// Holds the outcome of a Use/Cancel dialog. use becomes true only through the Use button,
        /// and there is no keyboard handling.
        /// </summary>
        private sealed class UseDialogState
        {
            public bool use;
            public System.Windows.Window dialog;

            public UseDialogState()
            {
            }

            internal void OnUseClick(object a, System.Windows.RoutedEventArgs __)
            {
                use = true;
                dialog.Close();
            }

            internal void OnCancelClick(object a, System.Windows.RoutedEventArgs __)
            {
                dialog.Close();
            }
        }

        /// <summary>
        /// Shared state for a license picker. chosen stays null unless one of the choice handlers
        /// sets it, so Cancel or closing the window yields null.
        /// </summary>
        private sealed class LicensePickerState
        {
            public TortabexCloudAuth.AccountLicense chosen;
            public System.Windows.Window dialog;

            public LicensePickerState()
            {
            }

            internal void OnCancelClick(object a, System.Windows.RoutedEventArgs __)
            {
                dialog.Close();
            }
        }

        /// <summary>
        /// One of these exists per option in the picker. capture is that option's license, and
        /// picker is the shared state it writes into.
        /// </summary>
        private sealed class LicensePickerChoice
        {
            public TortabexCloudAuth.AccountLicense capture;
            public LicensePickerState picker;

            public LicensePickerChoice()
            {
            }

            internal void OnChooseClick(object a, System.Windows.RoutedEventArgs __)
            {
                picker.chosen = capture;
                // The null-conditional call means that if dialog was never set, the choice is
                // still recorded and nothing is closed.
                picker.dialog?.Close();
            }
        }

        /// <summary>
        /// Switches the header from its signed-out look to a signed-in account view, using the
        /// account's email and HasPassword flag.
        /// </summary>
        private sealed class SignedInAccountDisplay
        {
            public LicenseManagerWindow window;
            public AccountRefresh request;
            public TortabexCloudAuth.LicenseAccount account;

            public SignedInAccountDisplay()
            {
            }

            internal void Apply()
            {
                if (!window.Current(request)) return;
                // This only applies while the sign-in button is visible. The last step of this
                // method collapses that button, so a second Apply returns here without changing
                // anything.
                if (window._tortabexSignInButton.Visibility != Visibility.Visible) return;
                window._tortabexVerifyEmailAddress = account.Email;

                // Substring(0, 1) needs a non-empty Email. An email starting with "m" gives the
                // avatar letter "M".
                window._tortabexAvatarText.Text = account.Email.Substring(0, 1).ToUpperInvariant();
                window._tortabexAccountStatusText.Text = account.Email;
                window.SetHeaderTitle(account.Email);
                window._tortabexStatusPill.Visibility = Visibility.Visible;
                // The pixel metric is reset to the unknown text and the balance bar is hidden with
                // zero width in both branches. Only the pill, headline, subline and button text
                // differ between them.
                window._tortabexPixelPercent.Text = Tortabex.Localization.Strings.MetricUnknown;
                window._tortabexBalanceTrack.Visibility = Visibility.Collapsed;
                window._tortabexBalanceFill.Width = 0;
                // HasPassword chooses between the verified/ready texts and the
                // unverified/needs-setup texts. The button reads "resend verification" in the
                // first case and "finish setup" in the second.
                if (account.HasPassword)
                {
                    window.SetStatusPill(Tortabex.Localization.Strings.TortabexAccountVerified, AiMuted, BrushFrom(CoPrimary));
                    window._tortabexPixelHeadline.Text = Tortabex.Localization.Strings.TortabexAccountReadyHeadline;
                    window._tortabexPixelHeadline.Foreground = AiNavy;
                    window._tortabexPixelSubline.Text = Tortabex.Localization.Strings.TortabexAccountReadySubline;
                    window._tortabexVerifyEmailButton.Content = Tortabex.Localization.Strings.TortabexResendVerification;
                }
                else
                {
                    window.SetStatusPill(Tortabex.Localization.Strings.TortabexAccountUnverified, BrushFrom(ThemeWarning), BrushFrom(ThemeWarningFill));
                    window._tortabexPixelHeadline.Text = Tortabex.Localization.Strings.TortabexAccountNeedsSetupHeadline;
                    window._tortabexPixelHeadline.Foreground = AiNavy;
                    window._tortabexPixelSubline.Text = Tortabex.Localization.Strings.TortabexAccountNeedsSetupSubline;
                    window._tortabexVerifyEmailButton.Content = Tortabex.Localization.Strings.TortabexFinishSetup;
                }
                window._tortabexVerifyEmailButton.Visibility = Visibility.Visible;
                window._tortabexSignInButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Click handler for an upgrade panel that passes its stored panel name to
        /// ShowUpgradeForPanel.
        /// </summary>
        private sealed class UpgradePanelClick
        {
            public LicenseManagerWindow window;
            public string panelName;

            public UpgradePanelClick()
            {
            }

            internal void OnPanelClick(object a, System.Windows.Input.MouseButtonEventArgs __)
            {
                window.ShowUpgradeForPanel(panelName);
            }
        }

        /// <summary>
        /// Applies the result of an add-license attempt to the window's Add button, the key text
        /// box and the message boxes.
        /// </summary>
        private sealed class AddLicenseResult
        {
            public bool success;
            public LicenseManagerWindow window;

            public AddLicenseResult()
            {
            }

            internal void Apply()
            {
                // The button is re-enabled and relabelled first, so this happens on both the
                // success path and the failure path.
                window._addLicenseButton.IsEnabled = true;
                window._addLicenseButton.Content = Tortabex.Localization.Strings.Add;
                if (success)
                {
                    string message = string.IsNullOrWhiteSpace(LicenseService.LastActivationSuccessMessage)
                        ? Tortabex.Localization.Strings.LicenseActivated
                        : LicenseService.LastActivationSuccessMessage;
                    // A success with a non-empty LastErrorMessage shows the success text and the
                    // warning joined by a separator. A plain success shows no message box, because
                    // message is only used here.
                    if (!string.IsNullOrEmpty(LicenseService.LastErrorMessage))
                    {
                        ModernMessageBox.Show(message + Tortabex.Localization.Strings.ActivationWarningSeparator + LicenseService.LastErrorMessage,
                            Tortabex.Localization.Strings.LicenseActivatedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    // Called without await, so Apply goes on to reset the text box while the
                    // refresh is still running.
                    window.RefreshAllAsync();
                    // The key box goes back to placeholder text in gray, the same look it has
                    // before anything is typed.
                    window._licenseKeyTextBox.Text = Tortabex.Localization.Strings.LicenseKeyPlaceholder;
                    window._licenseKeyTextBox.Foreground = Brushes.Gray;
                    return;
                }
                ModernMessageBox.Show(!string.IsNullOrEmpty(LicenseService.LastErrorMessage)
                        ? LicenseService.LastErrorMessage
                        : Tortabex.Localization.Strings.LicenseActivationFailed,
                    Tortabex.Localization.Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies an unexpected exception from adding a license: restores the Add button and shows
        /// the exception message after the generic prefix.
        /// </summary>
        private sealed class AddLicenseFailure
        {
            public Exception ex;
            public LicenseManagerWindow window;

            public AddLicenseFailure()
            {
            }

            internal void Apply()
            {
                window._addLicenseButton.IsEnabled = true;
                window._addLicenseButton.Content = Tortabex.Localization.Strings.Add;
                ModernMessageBox.Show(Tortabex.Localization.Strings.UnexpectedError + ex.Message, Tortabex.Localization.Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies an exception from removing a license: restores the Remove button's state and
        /// label and shows the error.
        /// </summary>
        private sealed class RemoveLicenseFailure
        {
            public Exception ex;
            public LicenseManagerWindow window;

            public RemoveLicenseFailure()
            {
            }

            internal void Apply()
            {
                window._removeLicenseButton.IsEnabled = true;
                window._removeLicenseButton.Content = Tortabex.Localization.Strings.Remove;
                ModernMessageBox.Show(Tortabex.Localization.Strings.RemoveError + ex.Message, Tortabex.Localization.Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies the result of an update check to the notification text. It is skipped once the
        /// window has been marked closed.
        /// </summary>
        private sealed class UpdateCheckResult
        {
            public bool updateAvailable;
            public LicenseManagerWindow window;

            public UpdateCheckResult()
            {
            }

            internal void Apply()
            {
                if (window._closed) return;
                if (updateAvailable)
                {
                    window._updateNotificationTextBlock.Text = Tortabex.Localization.Strings.UpdateNotificationText;
                    window._updateNotificationTextBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    window._updateNotificationTextBlock.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Routes the mouse wheel to the outer page ScrollViewer when the element under the pointer
        /// can't use it.
        /// </summary>
        private sealed class PageWheelScroll
        {
            public ScrollViewer page;

            public PageWheelScroll()
            {
            }

            internal void OnMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
            {
                // The handler ignores events already handled, zero deltas, and a page with nothing
                // to scroll.
                if (e.Handled || e.Delta == 0) return;
                if (page.ScrollableHeight <= 0) return;

                var origin = e.OriginalSource as System.Windows.DependencyObject;
                ScrollViewer viewer = null;
                // With no DependencyObject origin, the ownership check is skipped and the page
                // scrolls. If WheelBelongsToPage returns false, the event is left alone.
                if (origin != null && !WheelBelongsToPage(origin, page, out viewer)) return;
                // If the inner viewer can still move in the wheel's direction, the event is left
                // for that viewer to handle.
                if (viewer != null && CanScrollFurther(viewer, e.Delta)) return;

                // The wheel distance is subtracted, so a positive delta (wheel turned away from
                // the user) lowers the offset and scrolls up. Marking the event handled stops it
                // from being processed again.
                page.ScrollToVerticalOffset(page.VerticalOffset - WheelDistance(page, e.Delta));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Fills the upgrade card from an upgrade offer, or turns the card into a "buy a license"
        /// prompt or hides it.
        /// </summary>
        private sealed class UpgradeOfferDisplay
        {
            public LicenseManagerWindow window;
            public AccountRefresh request;
            public LicenseService.UpgradeOffer offer;

            public UpgradeOfferDisplay()
            {
            }

            internal void Apply()
            {
                if (!window.Current(request)) return;
                // With no card, nothing changes, and _upgradeOffer is also left as it was.
                if (window._upgradeCard == null) return;
                // Only an offer with at least one quote counts. A null or empty offer falls
                // through to the branch below.
                if (offer != null && offer.Quotes.Count > 0)
                {
                    window._upgradeOffer = offer;
                    // This picks the quote whose Target equals App.AllTools, ignoring case, or
                    // else the first quote. For quotes [X, AllTools] it picks the second; with no
                    // AllTools quote it picks X.
                    LicenseService.UpgradeQuote oneTool = offer.Quotes.FirstOrDefault(q =>
                        string.Equals(q.Target, App.AllTools, StringComparison.OrdinalIgnoreCase))
                        ?? offer.Quotes[0];
                    // This can be null. The extra single-tool sentence is appended only when a
                    // quote targets App.ToolAnyAutoCad.
                    LicenseService.UpgradeQuote oneExact = offer.Quotes.FirstOrDefault(q =>
                        string.Equals(q.Target, App.ToolAnyAutoCad, StringComparison.OrdinalIgnoreCase));

                    window._upgradeHeadline.Text = Tortabex.Localization.Strings.UpgradeToAllForHeadlineFmt(oneTool.Pay);
                    string upgradeDetail = Tortabex.Localization.Strings.UpgradeToAllForCreditAppliedFmt(
                        offer.Credit, oneTool.ListPrice);
                    if (oneExact != null)
                        upgradeDetail += Tortabex.Localization.Strings.UpgradeOrOneToolFmt(oneExact.Pay);
                    window._upgradeSubline.Text = upgradeDetail;
                    window._upgradeButton.Content = Tortabex.Localization.Strings.ChoosePlan;
                    window._upgradeCard.Visibility = Visibility.Visible;
                    return;
                }

                // With no usable offer, the stored offer is cleared. The card then shows the buy
                // prompt only when HasUsableClassicLicense is false; otherwise the card is hidden.
                window._upgradeOffer = null;
                if (!window.HasUsableClassicLicense())
                {
                    window._upgradeHeadline.Text = Tortabex.Localization.Strings.NoLicenseYetHeadline;
                    window._upgradeSubline.Text = Tortabex.Localization.Strings.NoLicenseYetSubline;
                    window._upgradeButton.Content = Tortabex.Localization.Strings.BuyLicense;
                    window._upgradeCard.Visibility = Visibility.Visible;
                }
                else
                {
                    window._upgradeCard.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Opens a stored URL when clicked and reports any failure in a message box instead of
        /// letting it propagate.
        /// </summary>
        private sealed class OpenLinkClick
        {
            public string url;

            public OpenLinkClick()
            {
            }

            internal void OnClick(object s, RoutedEventArgs e)
            {
                // UseShellExecute = true opens the URL in the user's default browser.
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show(Tortabex.Localization.Strings.CouldNotOpenLink + ex.Message, Tortabex.Localization.Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// State for a custom toggle built from a track and a knob. Each click flips state, then
        /// updates the visuals, then notifies.
        /// </summary>
        private sealed class ToggleSwitchState
        {
            public bool state;
            public Border knob;
            public Border track;
            public System.Windows.Media.Brush offBg;
            public System.Action<bool> onChanged;

            public ToggleSwitchState()
            {
            }

            internal void OnClick(object a, System.Windows.Input.MouseButtonEventArgs __)
            {
                // When on, the knob sits right and the track is AiNavy; when off, the knob sits
                // left and the track uses offBg. The callback gets the new value after the visuals
                // change, and a null callback is skipped.
                state = !state;
                knob.HorizontalAlignment = state ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
                track.Background = state ? AiNavy : offBg;
                onChanged?.Invoke(state);
            }
        }
    }
}
