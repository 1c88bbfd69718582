/*
 * Fills this account window in one pass and lets the user release seats from it. Refresh loads the
 * settings and takes one source in a fixed order: the signed-in cloud account, then a classic V2
 * key, then a V3 key. It gathers the profile, the device lists and the pixel balance into an
 * AccountRefresh request, where each result is an OpResult that carries either a value or an
 * Issue, so each section can show its own reason. Once the request passes Current, it fills the
 * header, the balance gauge, the buttons, the plan cards and both device lists. The release
 * handlers get the request that built their rows, check Current again, and after a release call
 * RefreshAllAsync.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using DalvaLia.Core;
using static DalvaLia.Core.PixyCloudAuth;

namespace Tortabex
{
    /// <summary>
    /// Pixy's account page. Each section shows its own value or failure reason; nothing goes blank.
    /// </summary>
    public partial class LicenseManagerWindow : Window
    {
        // Loads the account and fills every section of the page.
        private AccountRefresh _accountRequest;

        private async void Refresh()
        {
            // The first refresh creates the full request and keeps it in _accountRequest. Every
            // later refresh builds a separate AccountRefresh.ForDevices() request, which is not
            // stored in the field.
            var request = _accountRequest == null ? _accountRequest = new AccountRefresh() : AccountRefresh.ForDevices();
            Settings settings = null;
            CloudProfile profile = null;
            DeviceList devices = null;
            PixelBalance balance = null;
            List<LicenseDevice> licenseDevices = null;

            try
            {
                // Settings.Load sits inside the try, so if it throws, the catch below records that
                // failure on every section.
                settings = Settings.Load();
                // request2 holds the valid V2 value, if any, from ClassicToolsLicense. hasClassic
                // is true only when that value is non-blank.
                var request2 = HelpLicenseChooser.ExtractValidV2Value(settings.ClassicToolsLicense);
                bool hasClassic = !string.IsNullOrWhiteSpace(request2);

                // A V3 key, when present, is usable by Pixy too.
                string v3Value = HelpLicenseChooser.ExtractValidV3Tagged(settings.ClassicToolsLicense);
                bool hasV3 = !string.IsNullOrWhiteSpace(v3Value);

                // The branches are exclusive and checked in order. A cloud sign-in wins even when
                // a classic or V3 key is also stored.
                if (settings.CloudConnected)
                {
                    // The logged-in account is the master.
                    if (!request.Profile.Decided)
                        request.Profile = await PixyCloudAuth.GetProfileAsync(settings);
                    // The profile is fetched only when the request's Profile result is not yet
                    // decided. Devices and license devices are fetched on every refresh.
                    profile = request.Profile.Ok ? request.Profile.Value : null;
                    request.Devices = await PixyCloudAuth.GetDevicesAsync(settings);
                    devices = request.Devices.Ok ? request.Devices.Value : null;
                    (licenseDevices, _) = await PixyCloudAuth.GetLicenseDevicesAsync(settings);
                }
                else if (hasClassic)
                {
                    // No account: fall back to the classic license key.
                    string serial = AccessManager.GetSerialNumber();

                    // The classic key is checked together with this machine's serial number. The
                    // reply is read as a JSON object.
                    var result = await DalvaLia.Life.AiSheetLifeManager.CheckLicenseStatus(request2!, serial);

                    if (result.Success && result.Response != null)
                    {
                        // A missing isAdmin or licensed field counts as false. A missing key
                        // leaves newKey null, and that null is passed on as it is.
                        string newKey = result.Response["key"]?.GetValue<string>();
                        bool isAdmin = result.Response["isAdmin"]?.GetValue<bool>() ?? false;
                        bool licensed = result.Response["licensed"]?.GetValue<bool>() ?? false;

                        // The classic device list is requested only for a licensed admin key. Any
                        // other successful reply becomes an "admin_only" failure, so the section
                        // can say why it is empty.
                        if (isAdmin && licensed)
                            request.ClassicDevices = await PixyCloudAuth.GetClassicDevicesAsync(settings, newKey);
                        else
                            request.ClassicDevices = OpResult<List<LicenseDevice>>.Failed(PixyLocalizer.T("admin_only"));
                    }
                    else
                    {
                        // If the status check fails, its own error message becomes the Issue shown
                        // in the classic licenses section.
                        request.ClassicDevices = OpResult<List<LicenseDevice>>.Failed(result.ErrorMessage);
                    }

                    // Only a successful result reaches licenseDevices. A failure leaves it null,
                    // so the device section below shows the Issue instead.
                    licenseDevices = request.ClassicDevices.Ok ? request.ClassicDevices.Value : null;
                }
                else if (hasV3)
                {
                    // V3-only key with no cloud account: check whether the holder can sign in.
                    var v3 = await PixyCloudAuth.CheckV3KeyHolderAsync(v3Value!);

                    // This early return skips the balance fetch, the Current check and every
                    // section below. Only the header and the plan gates are set, and the gates are
                    // cleared so that no paid features stay enabled.
                    if (v3.Ok && !v3.Value.isAdmin)
                    {
                        // Valid key, holder can't sign in — tell them so and where to get one.
                        _tortabexAccountStatusText.Text = PixyLocalizer.T("pixy_profile_placeholder");
                        _tortabexAccountEmailText.Text = PixyLocalizer.T("notice_license_not_linked");
                        _tortabexAccountEmailText.Visibility = Visibility.Visible;
                        SetStatusPill(PixyLocalizer.T("sheet_unbound"), AiMuted, BrushFrom(ColSheet));
                        _pixyCurrentPlanSlug = null;
                        _pixyHasActiveSubscription = false;
                        _pixyHasToolkitIncluded = false;
                        return;
                    }
                    // The profile is stored on the request only when the holder check succeeded
                    // and returned one.
                    if (v3.Ok && v3.Value.profile != null)
                        request.Profile = OpResult<CloudProfile>.Ok(v3.Value.profile);
                }

                // Pixel balance is an account value; the v3 key is sent along when present.
                request.Balance = await PixyCloudAuth.GetCloudBalanceAsync(settings, v3Value);
                // When the balance is confirmed to have no plan, LastBalance is cleared. A later
                // failed refresh then has no old number to show as the last known value.
                balance = request.Balance.Ok ? request.Balance.Value : null;
                if (balance != null)
                    request.LastBalance = balance.ConfirmedNoPlan ? null : balance.Balance;
            }
            catch (Exception ex)
            {
                // Whatever went wrong, the rule is the same: say what failed rather than blanking the page.
                var reason = DalvaLia.Life.AiSheetLifeManager.DescribeServerUnreachable(ex);
                // Every section gets the same reason, so no section is left showing an older
                // result next to a failed one.
                request.Profile = OpResult<CloudProfile>.FromException(reason);
                request.Devices = OpResult<DeviceList>.FromException(reason);
                request.Balance = OpResult<PixelBalance>.FromException(reason);
                request.ClassicDevices = OpResult<List<LicenseDevice>>.FromException(reason);
                // The exception may have come from Settings.Load itself. If that happens, this
                // second load fails as well and settings stays null.
                try
                {
                    // This retry runs only when the first load did not finish. If settings was
                    // already loaded, the ??= skips it.
                    settings ??= Settings.Load();
                }
                catch (Exception)
                {
                }
                // devices takes whatever Value the failed Devices result carries. licenseDevices
                // is reset, so the classic section shows the exception's reason.
                devices = request.Devices.Value;
                licenseDevices = null;
            }

            // If this request is no longer current, nothing on the page is touched.
            if (!Current(request))
                return;

            // ---- Header: the account name is the headline; a full-size pill shows what's going on.
            if (profile != null && !string.IsNullOrWhiteSpace(profile.DisplayName))
            {
                _tortabexAccountStatusText.Text = profile.DisplayName;
                SetHeaderTitle(profile.DisplayName);
                // The avatar shows the display name's first character in upper case. The check
                // above guarantees the name is not blank.
                _tortabexAvatarText.Text = profile.DisplayName.Substring(0, 1).ToUpperInvariant();
                // For the email line, the profile's email comes first, then the stored cloud
                // email, then an empty string.
                string emailLine = profile.Email ?? settings.CloudEmail ?? "";
                // The email line is hidden when it would only repeat the name (compared ignoring
                // case) or when it is empty.
                bool nameIsEmail = string.Equals(profile.DisplayName, emailLine, StringComparison.OrdinalIgnoreCase);
                _tortabexAccountEmailText.Text = emailLine;
                _tortabexAccountEmailText.Visibility = nameIsEmail || emailLine.Length == 0
                    ? Visibility.Collapsed : Visibility.Visible;
            }
            if (profile != null)
            {
                // The name is remembered so a later failed refresh can still show it where the
                // failure allows.
                request.LastProfile = profile.DisplayName;
            }
            else
            {
                // Nothing to name the account, so the fact line stands alone and carries the
                // reason: "offline" versus "check your sign-in" wants different advice.
                _tortabexAccountEmailText.Text = request.Profile.Issue;
                _tortabexAccountEmailText.Visibility = Visibility.Visible;
                // The last name is reused only when the failure says an old value may stand.
                // Otherwise the previous header text stays and the Issue explains why.
                if (request.Profile.CanUseLastValue && !string.IsNullOrEmpty(request.LastProfile))
                    _tortabexAccountStatusText.Text = request.LastProfile;
            }
            // The name can be edited only when a profile was loaded in this refresh.
            _tortabexEditNameButton.Visibility = profile != null ? Visibility.Visible : Visibility.Collapsed;

            _tortabexStatusPill.Visibility = Visibility.Visible;
            // paid needs all three of these: a balance was read, it has not lapsed, and its plan
            // counts as a real AI Suite plan. toolkit additionally needs a plan that includes the
            // classic tools.
            bool paid = balance != null && !balance.Lapsed && IsRealAiSuitePlan(balance.Plan);
            bool toolkit = paid && PlanIncludesClassicTools(balance.Plan);
            // _balanceKnown later decides whether the Buy Pack button may appear at all.
            _balanceKnown = balance != null;
            // This repeats the update made in the try, so the last value also matches a balance
            // that survived an exception raised after it was read.
            if (balance != null)
                request.LastBalance = balance.ConfirmedNoPlan ? null : balance.Balance;

            // ---- Hero: the answer to "how many pixels have I got left?", big and unhidden.
            if (balance?.ConfirmedNoPlan ?? false)
            {
                // With no plan confirmed there is no gauge to draw, so the percent text and the
                // subline are blanked and the track is hidden.
                SetStatusPill(PixyLocalizer.T("atlas_pill_no_plan"), AiMuted, BrushFrom(ColMuted));
                _tortabexPixelHeadline.Text = PixyLocalizer.T("atlas_pixelbalance_noplan_head");
                _tortabexPixelPercent.Text = "";
                _tortabexPixelSubline.Text = "";
                _tortabexBalanceTrack.Visibility = Visibility.Collapsed;
            }
            else if (balance != null)
            {
                // The low threshold is a tenth of the allowance, but never less than 50. For an
                // allowance of 1000 the threshold is 100, so a balance of 80 is low. For an
                // allowance of 200 the threshold is 50.
                bool low = balance.Allowance > 0 && balance.Balance <= Math.Max(50, balance.Allowance / 10);
                // used is clamped at zero, so a balance above its allowance, such as one with a
                // top-up, reads as nothing used.
                int used = Math.Max(0, balance.Allowance - balance.Balance);
                // frac is the used share, clamped to 0..1, and it is 0 when there is no allowance.
                // For example, an allowance of 1000 with 250 left gives used 750 and frac 0.75.
                double frac = balance.Allowance > 0 ? Math.Max(0, Math.Min(1, (double)used / balance.Allowance)) : 0;

                _tortabexPixelHeadline.Text = $"{balance.Balance.ToString("N0")} / {balance.Allowance.ToString("N0")} pixels";
                _tortabexPixelHeadline.Foreground = low ? AiAccent : AiNavy;
                // Any usage shows as at least 1%. With 1 used of 1000, frac 0.001 rounds to 0 and
                // is raised to 1. No usage shows 0%.
                int usedPct = used > 0 ? Math.Max(1, (int)Math.Round(frac * 100)) : 0;
                _tortabexPixelPercent.Text = usedPct + "%";
                _tortabexPixelPercent.Foreground = low ? AiAccent : AiMuted;

                // The gauge brush is chosen from the remaining share (0.25 in the example above).
                // The fill width below uses the used share, frac.
                var gauge = BalanceGaugeBrush(balance.Allowance > 0
                    ? Math.Max(0, Math.Min(1, (double)balance.Balance / balance.Allowance)) : 0);

                if (paid)
                {
                    if (balance.DataDeleteAt != null)
                    {
                        // The countdown's start is shown as seven days before DataDeleteAt. The
                        // deletion time itself follows it, both in local time.
                        DateTime deleteTime = balance.DataDeleteAt.Value.AddDays(-7).ToLocalTime();
                        SetStatusPill(PixyLocalizer.T("atlas_pill_locked_countdown"), BrushFrom(ColBalanceDays),
                                      BrushFrom(ColBalanceTrack));
                        string delSub = $"{PixyLocalizer.T("sheet_del_start")}{deleteTime:MMM d, h:mm tt}" +
                                        $"{PixyLocalizer.T("s_1")}{PixyLocalizer.T("sheet_del_delete")}{balance.DataDeleteAt.Value.ToLocalTime():MMM d, h:mm tt}{PixyLocalizer.T("sheet_del_end")}";
                        if (balance.Topup > 0)
                            delSub += PixyLocalizer.Fmt("atlas_sub_topup", balance.Topup);
                        _tortabexPixelSubline.Text = delSub;
                    }
                    else
                    {
                        SetStatusPill(PixyLocalizer.T("atlas_pill_paid"), AiGreen, BrushFrom(ColAtlasPixel));
                        // The subline always states the monthly allowance. The refresh date is
                        // added only when a renewal date is known.
                        string newSub = balance.RenewsAt == null
                            ? PixyLocalizer.Fmt("atlas_sub_monthly", balance.MonthlyAllowance)
                            : $"{PixyLocalizer.Fmt("atlas_sub_monthly", balance.MonthlyAllowance)}{PixyLocalizer.T("atlas_sub_refreshes")}{balance.RenewsAt.Value.ToLocalTime():MMM d}";
                        if (balance.Topup > 0)
                            newSub += PixyLocalizer.Fmt("atlas_sub_topup_car", balance.Topup);
                        _tortabexPixelSubline.Text = newSub;
                    }
                }
                else
                {
                    // Still describe the key when everything else is gone — that's exactly when
                    // the user needs to know what's left of it and when the data goes.
                    bool mayDescribeKey = balance.Lapsed
                        && (balance.DataDeleteAt != null || IsRealAiSuitePlan(balance.Plan));
                    // A lapsed balance with a deletion date gets the accent pill and a warning
                    // that names the date. All other unpaid cases use the else branch.
                    if (mayDescribeKey && balance.DataDeleteAt != null)
                    {
                        SetStatusPill(PixyLocalizer.T("atlas_pill_lapsed"), AiAccent, BrushFrom(ColAccent));
                        _tortabexPixelSubline.Text = $"{PixyLocalizer.T("sheet_lapsed_warn")}" +
                            $"{balance.DataDeleteAt.Value.ToLocalTime():MMM d}{PixyLocalizer.T("s_2")}{PixyLocalizer.T("atlas_pixelbalance_resume")}";
                    }
                    else
                    {
                        // Without a deletion date, the pill says lapsed only for a lapsed real
                        // plan, and says no plan otherwise. The subline depends only on whether
                        // any pixels are left.
                        SetStatusPill(mayDescribeKey ? PixyLocalizer.T("atlas_pill_lapsed") : PixyLocalizer.T("atlas_pill_noplan"),
                                      BrushFrom(ColBalanceDays), BrushFrom(ColBalanceTrack));
                        _tortabexPixelSubline.Text = balance.Balance > 0 ? PixyLocalizer.T("atlas_lapsed_banner_sub") : PixyLocalizer.T("atlas_sub_no_key");
                    }
                }

                _tortabexBalanceTrack.Visibility = Visibility.Visible;
                _tortabexBalanceFill.Background = gauge;
                // The gauge is drawn from the track's real width, and that width isn't real when
                // this code first runs—so the fill is sized, and kept in step by SizeChanged.
                _tortabexBalanceTrack.SizeChanged -= OnBalanceTrackSizeChanged;
                // Removing the handler before adding it keeps repeated refreshes from attaching it
                // more than once. The -= has no effect when it is not attached.
                _tortabexBalanceTrack.Tag = frac;
                _tortabexBalanceTrack.SizeChanged += OnBalanceTrackSizeChanged;
                // ActualWidth can still be 0 here, which gives a zero-width fill until the track
                // reports its size.
                _tortabexBalanceFill.Width = _tortabexBalanceTrack.ActualWidth * frac;
                // Drives the plan gates.
                _pixyCurrentPlanSlug = paid ? balance.Plan : null;
                _pixyHasActiveSubscription = paid;
                _pixyHasToolkitIncluded = toolkit;
            }
            else
            {
                // The balance itself couldn't be read. Say why, and show the last known number
                // only where the failure allows it, never as if it were live.
                SetStatusPill(PixyLocalizer.T("atlas_pill_balance_unavailable"), AiMuted, BrushFrom(ColMuted));
                _tortabexPixelHeadline.Text = PixyLocalizer.T("atlas_pixelbalance_unavailable");
                _tortabexPixelHeadline.Foreground = AiNavy;
                _tortabexPixelPercent.Text = "";
                // The balance's own Issue is preferred, with a generic unavailable text as the
                // fallback.
                _tortabexPixelSubline.Text = request.Balance.Issue ?? PixyLocalizer.T("atlas_tab_unavailable");
                if (request.Balance.CanUseLastValue && request.LastBalance != null)
                    _tortabexPixelHeadline.Text = string.Format(PixyLocalizer.T("atlas_pixelbalance_lastknown"), request.LastBalance.Value);
                _tortabexBalanceTrack.Visibility = Visibility.Collapsed;
                _pixyCurrentPlanSlug = null;
                _pixyHasActiveSubscription = false;
                _pixyHasToolkitIncluded = false;
            }

            // Manage Subscription appears once there's an active subscription to manage.
            _tortabexManageSubButton.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
            // Buy Pack is the top-up surface. While a subscription is active, this becomes the
            // subscription manager because that is where plan changes, payment methods and renewal
            // are handled. Hide it until the balance is known, so an unreadable account can't
            // charge a new subscription over an active one.
            _tortabexBuyPackButton.Visibility = _balanceKnown ? Visibility.Visible : Visibility.Collapsed;
            // Its text and tooltip switch together on paid, matching the Manage Subscription
            // button above.
            _tortabexBuyPackButton.Content = paid
                ? PixyLocalizer.T("atlas_btn_manage_subscription")
                : PixyLocalizer.T("atlas_btn_buy_pack");
            _tortabexBuyPackButton.ToolTip = paid
                ? PixyLocalizer.T("atlas_btn_manage_subscription_tip")
                : PixyLocalizer.T("atlas_btn_buy_pack_tip");

            // ---- Plans.
            RebuildPlanCards();
            UpdatePlansCardVisibility();

            // ---- Devices on the account (cloud v3 seats).
            _pixyDeviceList.Children.Clear();
            // A null list means the fetch failed, so its Issue is shown. An empty list gets the
            // no-devices notice.
            if (devices == null || devices.Devices.Count == 0)
            {
                _pixyDeviceList.Children.Add(EmptyStateText(
                    devices != null ? PixyLocalizer.T("notice_no_devices") : (request.Devices.Issue ?? PixyLocalizer.T("atlas_tab_no_devices"))));
            }
            else
            {
                // The heading counts ActiveCount, using singular wording when it is exactly 1.
                _pixyDeviceList.Children.Add(new TextBlock
                {
                    Text = devices.ActiveCount == 1
                        ? PixyLocalizer.T("atlas_subtext_1dev")
                        : PixyLocalizer.Fmt("atlas_subtext_ndev", devices.ActiveCount),
                    FontSize = 11,
                    Foreground = AiMuted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                foreach (var d in devices.Devices)
                {
                    // Only devices whose status is "active", in any letter case, get a row. The
                    // others count neither here nor in the heading.
                    if (string.Equals(d.Status, "active", StringComparison.OrdinalIgnoreCase))
                        _pixyDeviceList.Children.Add(BuildDeviceRow(d));
                }
            }

            // ---- Classic licenses (admin only).
            _licenseDeviceList.Children.Clear();
            // An empty list here shows the "admin_only" text. A null one shows the ClassicDevices
            // Issue, or a fallback if that Issue is null. Either way the return skips the transfer
            // link.
            if (licenseDevices == null || licenseDevices.Count == 0)
            {
                _licenseDeviceList.Children.Add(EmptyStateText(
                    licenseDevices != null ? PixyLocalizer.T("admin_only") : (request.ClassicDevices.Issue ?? PixyLocalizer.T("atlas_tab_no_devices"))));
                return;
            }

            foreach (var ld in licenseDevices)
            {
                _licenseDeviceList.Children.Add(BuildLicenseDeviceRow(ld));
            }

            // "Move license to this machine" — offered when this machine holds a seat of a
            // multi-device license without being its admin.
            {
                // Find returns the first match only, so at most one transfer link is added.
                var thisDevice = licenseDevices.Find(d => d.IsThisDevice && !d.IsAdmin && d.MaxDevices > 1);
                if (thisDevice != null)
                {
                    var transferLink = new TextBlock
                    {
                        Text = PixyLocalizer.T("s_3"),
                        FontSize = 10.5,
                        Foreground = AiMuted,
                        TextDecorations = TextDecorations.Underline,
                        Cursor = Cursors.Hand,
                        Margin = new Thickness(0, 2, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                    };
                    // The key is copied out so the click handler keeps it. The same request is
                    // passed on for the transfer.
                    string keyForTransfer = thisDevice.LicenseKey;
                    transferLink.MouseLeftButtonDown += async (_, __) =>
                    {
                        await LicenseAdminTransferAsync(request, keyForTransfer);
                    };
                    _licenseDeviceList.Children.Add(transferLink);
                }
            }
        }

        /// <summary>
        /// The device id comes from the button's Tag, and any other Tag does nothing. owner is the
        /// request that built the row and is checked before any action.
        /// </summary>
        private async void OnReleaseDeviceClicked(object s, RoutedEventArgs e, AccountRefresh owner, CloudDevice device)
        {
            if (!Current(owner)) return;
            if (s is Button btn && btn.Tag is int deviceId)
            {
                // Current is checked again after the dialog closes, because a refresh may have
                // replaced the page while the dialog was open.
                if (ModernMessageBox.Show(device.IsThisDevice
                        ? PixyLocalizer.T("s_4")
                        : PixyLocalizer.T("s_5") + device.Name + PixyLocalizer.T("s_6"),
                    PixyLocalizer.T("notice_ok"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes
                    || !Current(owner))
                    return;

                // The button is disabled for the whole call. The finally re-enables it whether the
                // release or the refresh succeeds or throws.
                btn.IsEnabled = false;
                try
                {
                    // Cloud v3: release the seat, then refresh the account view.
                    Settings settings = Settings.Load();
                    // A failure message is shown only while the page still belongs to owner.
                    var (ok, message) = await PixyCloudAuth.ReleaseDeviceAsync(settings, deviceId);
                    if (!ok && Current(owner))
                        ModernMessageBox.Show(message, PixyLocalizer.T("notice_ok"), MessageBoxButton.OK, MessageBoxImage.Warning);

                    // The page is refreshed whether or not the release succeeded.
                    await RefreshAllAsync();
                }
                finally
                {
                    btn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// tool names the product inside the confirmation text. As in the cloud handler, a stale
        /// owner stops the handler before anything is shown.
        /// </summary>
        private async void OnReleaseLicenseDeviceClicked(object s, RoutedEventArgs e, AccountRefresh owner, LicenseDevice device, string tool)
        {
            if (!Current(owner)) return;
            if (s is Button btn)
            {
                string message = device.IsThisDevice
                    ? PixyLocalizer.Fmt("atlas_dev_remove_this_msg", tool)
                    : PixyLocalizer.Fmt("atlas_dev_release_msg", device.Name, tool);

                // Call out the release limit on a single-seat license.
                if (device.MaxDevices <= 1 && device.ReleasesUsed != null && device.ReleasesLimit != null)
                {
                    // useAfter is the release count this action would reach. For example, with 1
                    // used of a limit of 3, the text reads as release 2 of 3.
                    int useAfter = device.ReleasesUsed.Value + 1;
                    int limit = device.ReleasesLimit.Value;
                    message += PixyLocalizer.Fmt("atlas_dev_release_limit", useAfter, limit)
                               + PixyLocalizer.Fmt("atlas_dev_release_replace", limit);
                }
                // A No answer, or a page replaced while the dialog was open, ends the handler with
                // the button still enabled.
                if (ModernMessageBox.Show(message, PixyLocalizer.T("notice_ok"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes || !Current(owner))
                    return;

                btn.IsEnabled = false;
                try
                {
                    var (ok, result) = await PixyCloudAuth.ReleaseLicenseDeviceAsync(Settings.Load(), device.Id);

                    // If the page was replaced during the call, the handler stops here and leaves
                    // the button disabled.
                    if (!Current(owner))
                        return;

                    if (!ok)
                    {
                        // On failure the server's message is shown, and the button is enabled
                        // again so the user can retry.
                        ModernMessageBox.Show(result, PixyLocalizer.T("notice_ok"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        btn.IsEnabled = true;
                        return;
                    }

                    // Refresh everything: the machine may no longer be current on ANY license.
                    await RefreshAllAsync();
                }
                catch (Exception)
                {
                    // An exception only re-enables the button. No message is shown and no refresh
                    // runs. After a successful release the button stays disabled.
                    btn.IsEnabled = true;
                }
            }
        }
    }
}
