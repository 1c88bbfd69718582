/*
 * Refreshes the license manager's account panels. RefreshLicenseInfoAsync clears cached account
 * state, starts a new AccountRefresh generation, loads the account panel and the license list side
 * by side, then rebuilds the plan cards and the upgrade card. Each loader does its network work
 * away from the UI and posts its loading state, result or error through Dispatcher.InvokeAsync,
 * passing along the request that produced it. The generation counter and _currentRefresh are the
 * shared state tying each result to its refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using DalvaLia.Core;
using static DalvaLia.Core.PixyCloudAuth;

namespace Tortabex
{
    public partial class LicenseManagerWindow : Window
    {
        /// <summary>
        /// Shows the loading state even when signed out, but only a signed-in account fetches
        /// licenses. An exception from the fetch or from the display call becomes this request's
        /// error view.
        /// </summary>
        private async Task RefreshAccountLicensesAsync(AccountRefresh request)
        {
            try
            {
                var settings = request.Settings;
                bool signedIn = PixyCloudAuth.IsSignedIn(settings);
                await Dispatcher.InvokeAsync(() => ShowAccountLicensesLoading(request, signedIn));
                if (!signedIn)
                {
                    return;
                }
                List<AccountLicense> licenses = await PixyCloudAuth.ListAccountLicensesAsync(settings, request.Licenses);
                await Dispatcher.InvokeAsync(() => ShowAccountLicenses(request, licenses));
            }
            catch (Exception)
            {
                await Dispatcher.InvokeAsync(() => ShowAccountLicensesError(request));
            }
        }

        private async Task RefreshLicenseInfoAsync()
        {
            if (_closed)
            {
                return;
            }
            var settings = Settings.Load();
            // The previous refresh is cancelled, and the new request is built from it. The
            // pre-incremented generation makes the new request the newest: for example, generation
            // 3 becomes 4.
            _currentRefresh?.Cancel();
            var refresh = new AccountRefresh(++_generation, settings, _currentRefresh);
            _currentRefresh = refresh;
            // Cached account facts are cleared before loading, so the plan and upgrade logic that
            // runs after the loads does not reuse earlier values.
            _refreshing = true;
            _balanceKnown = false;
            _accountLicenses = null;
            _pixyHasActiveSubscription = _pixyHasToolkitIncluded = false;
            _pixyCurrentPlanSlug = null;
            _upgradeOffer = null;
            _upgradeCard.Visibility = Visibility.Collapsed;
            _tortabexRefreshButton.IsEnabled = false;
            UpdatePlansCardVisibility();
            try
            {
                RefreshLicenseInfo();
                // Both panels load concurrently. Each catches its own failures and shows an error
                // view, so WhenAll waits for both instead of ending at the first failure.
                await Task.WhenAll(RefreshPixyAccountPanelAsync(refresh), RefreshAccountLicensesAsync(refresh));
                if (!Current(refresh))
                {
                    return;
                }
                RebuildPlanCards();
                RebuildGetStartedCards();
                UpdatePlansCardVisibility();
                AiSuiteRibbonState.RequestRefresh();
                await RefreshUpgradeCardAsync(refresh);
            }
            finally
            {
                // Only the newest refresh, with the window still open, re-enables the button. An
                // older refresh that finishes late leaves the button disabled for the refresh
                // still running.
                if (!_closed && refresh.Generation == _generation)
                {
                    _refreshing = false;
                    _tortabexRefreshButton.IsEnabled = true;
                }
            }
        }

        private async Task RefreshPixyAccountPanelAsync(AccountRefresh request)
        {
            try
            {
                var settings = request.Settings;
                bool signedIn = PixyCloudAuth.IsSignedIn(settings);
                await Dispatcher.InvokeAsync(() => ShowPixyAccountLoading(request, signedIn));
                if (!signedIn)
                {
                    await OfferLicenseEmailVerificationAsync(request);
                    return;
                }
                if (!Current(request))
                {
                    return;
                }
                // All four requests start before any is awaited, so they run in parallel. After
                // WhenAll, the separate awaits only read finished results. A failure in any one
                // request shows the error panel instead of a partial account.
                Task<CloudProfile> profileTask = PixyCloudAuth.GetAccountProfileAsync(settings, request.Profile);
                Task<PixelBalance> balanceTask = PixyCloudAuth.GetPixelsAsync(settings, request.Balance.Token, true, request.Balance);
                Task<DeviceList> devicesTask = PixyCloudAuth.ListMyDevicesAsync(settings, request.Devices);
                Task<List<LicenseDevice>> licenseDevicesTask = PixyCloudAuth.ListLicenseDevicesAsync(settings, request.ClassicDevices);
                await Task.WhenAll(profileTask, balanceTask, devicesTask, licenseDevicesTask);
                CloudProfile profile = await profileTask;
                PixelBalance balance = await balanceTask;
                DeviceList devices = await devicesTask;
                List<LicenseDevice> licenseDevices = await licenseDevicesTask;
                await Dispatcher.InvokeAsync(() => ShowPixyAccount(request, profile, balance, devices, licenseDevices));
            }
            catch (Exception)
            {
                await Dispatcher.InvokeAsync(() => ShowPixyAccountError(request));
            }
        }

        private async Task RefreshUpgradeCardAsync(AccountRefresh request)
        {
            LicenseService.UpgradeOffer offer = null;
            try
            {
                // Returning here never calls ShowUpgradeOffer, so the card stays as
                // RefreshLicenseInfoAsync left it, collapsed.
                if (!Current(request) || !OffersReady || _pixyHasToolkitIncluded)
                {
                    return;
                }
                // Signed-in users pass the keys of their active account licenses, matched
                // case-insensitively. Signed-out users pass null.
                ISet<string> ownedKeys = PixyCloudAuth.IsSignedIn(request.Settings)
                    ? new HashSet<string>(_accountLicenses.Where(IsAccountLicenseActive).Select(l => l.LicenseKey), StringComparer.OrdinalIgnoreCase)
                    : null;
                offer = await LicenseService.GetDetailedUpgradePathForUiAsync(ownedKeys);
            }
            catch (Exception)
            {
            }
            // This is also reached after the lookup throws. In that case offer is still null, and
            // ShowUpgradeOffer receives null.
            try
            {
                await Dispatcher.InvokeAsync(() => ShowUpgradeOffer(request, offer));
            }
            catch (Exception)
            {
            }
        }
    }
}
