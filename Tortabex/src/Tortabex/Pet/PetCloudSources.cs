/*
 * Adapts the cloud settings and account service behind DalvaLia.Core into the chat bridge's
 * account and pixel-balance sources. Each ReadAsync loads settings, turns away
 * environment-supplied tokens and signed-out states, and then calls the service. Afterwards it
 * loads settings a second time and compares the token and email, so a result fetched for one
 * account is dropped if the sign-in changed while it was in flight. Service values are then
 * normalized into enums, bounded counts and UTC times. Any failure other than the caller's own
 * cancellation becomes a failed or null result instead of an exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet
{
    /// <summary>Exact-account source adapter for the application-provided chat bridge.</summary>
    internal sealed class PetAccountSource : IAccountContextSource
    {
        /// <summary>
        /// Produces one of three results: a failed context with a specific AccountFailure for each
        /// unmet precondition, a Connected context with at most 20 summaries on success, or
        /// Unavailable when anything throws. Only cancellation of the caller's token escapes as an
        /// exception.
        /// </summary>
        public async Task<AccountContext> ReadAsync(CancellationToken cancel)
        {
            try
            {
                // Checked before any settings load so that an already-cancelled call does no work;
                // the resulting OperationCanceledException is rethrown by the filtered catch
                // below.
                cancel.ThrowIfCancellationRequested();
                DalvaLia.Core.Settings cloudSettings = DalvaLia.Core.Settings.Load();
                if (cloudSettings == null)
                    return AccountContext.Failed(AccountFailure.SettingsUnavailable);
                // A token supplied by the environment is not treated as the user's own account, so
                // the lookup stops here with its own failure reason.
                if (cloudSettings.PublishTokenIsFromEnvironment)
                    return AccountContext.Failed(AccountFailure.EnvironmentTokenIgnored);
                // A signed-out user is reported as a NotConnected state with an empty license list
                // rather than through AccountContext.Failed.
                if (!DalvaLia.Core.PixyCloudAuth.IsSignedIn(cloudSettings))
                    return new AccountContext(
                        AccountLookupState.NotConnected,
                        DateTimeOffset.UtcNow,
                        Array.Empty<AccountLicenseSummary>(),
                        AccountFailure.NotConnected);

                // Token and email are captured before the awaited call so that the settings reload
                // after it can tell whether the account changed in the meantime.
                string token = cloudSettings.EffectivePublishToken;
                string email = cloudSettings.CloudEmail;
                // The license call itself receives no cancellation token. WaitAsync only stops
                // this method from waiting when cancel fires; the underlying task is not cancelled
                // by it.
                var licenses = await DalvaLia.Core.PixyCloudAuth.ListAccountLicensesAsync(
                    cloudSettings,
                    deviceFingerprint: DalvaLia.Core.PixyCloudAuth.DeviceFingerprint())
                    .WaitAsync(cancel)
                    .ConfigureAwait(false);

                // Settings are loaded again after the await. If the user signed out, switched to
                // an environment token, or changed token or email while the request ran, the
                // licenses may belong to another account and are discarded as AccountChanged.
                DalvaLia.Core.Settings current = DalvaLia.Core.Settings.Load();
                if (current == null ||
                    current.PublishTokenIsFromEnvironment ||
                    !DalvaLia.Core.PixyCloudAuth.IsSignedIn(current) ||
                    current.EffectivePublishToken != token ||
                    current.CloudEmail != email)
                    return AccountContext.Failed(AccountFailure.AccountChanged);
                // The null list is tested only after the account check, so an account change takes
                // priority over MalformedResponse.
                if (licenses == null) return AccountContext.Failed(AccountFailure.MalformedResponse);

                // Only the first 20 licenses are kept. Expiry dates go through ToUniversalTime,
                // which treats an Unspecified kind as local time, and become offset-zero
                // DateTimeOffset values; a missing expiry stays null.
                AccountLicenseSummary[] summaries = licenses
                    .Take(20)
                    .Select(l => new AccountLicenseSummary(
                        Suite(l.Tool),
                        State(l.Status),
                        Term(l.PlanBilling),
                        l.ExpiryDate.HasValue
                            ? new DateTimeOffset(DateTime.SpecifyKind(l.ExpiryDate.Value.ToUniversalTime(), DateTimeKind.Utc))
                            : (DateTimeOffset?)null,
                        l.ActiveOnThisDevice,
                        Count(l.MaxDevices),
                        Count(l.ActiveDevices)))
                    .ToArray();
                // The timestamp records when the lookup finished, after the network call returned.
                return new AccountContext(
                    AccountLookupState.Connected,
                    DateTimeOffset.UtcNow,
                    summaries);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Rethrown only when the caller's own token was cancelled. A cancellation from any
                // other source fails the filter and is reported as Unavailable by the catch below.
                throw;
            }
            catch
            {
                return AccountContext.Unavailable;
            }
        }

        /// <summary>
        /// Keeps device counts within 0 to 100000; for example -1 and 200000 both become null,
        /// while 5 stays 5.
        /// </summary>
        private static int? Count(int n) => n >= 0 && n <= 100000 ? n : (int?)null;
        /// <summary>
        /// Matching ignores case through ToLowerInvariant, so "RevitPro" maps to RevitPro. Null
        /// becomes the empty string and, like any unlisted name, maps to Unknown.
        /// </summary>
        private static LicenseSuite Suite(string s) => (s ?? "").ToLowerInvariant() switch
        {
            "convertpro" => LicenseSuite.ConvertPro,
            "revitpro" => LicenseSuite.RevitPro,
            "itops" => LicenseSuite.ItOps,
            "facility" => LicenseSuite.Facility,
            "civil" => LicenseSuite.Civil,
            "convert" => LicenseSuite.Convert,
            "revit" => LicenseSuite.Revit,
            "cloudbim" => LicenseSuite.CloudBim,
            "enterprise" => LicenseSuite.Enterprise,
            _ => LicenseSuite.Unknown
        };
        /// <summary>
        /// Uses the same normalization as Suite: lowercased, null treated as empty, and anything
        /// unlisted becomes Unknown.
        /// </summary>
        private static ReportedLicenseState State(string s) => (s ?? "").ToLowerInvariant() switch
        {
            "active" => ReportedLicenseState.Active,
            "deactivated" => ReportedLicenseState.Deactivated,
            "revoked" => ReportedLicenseState.Revoked,
            "expired" => ReportedLicenseState.Expired,
            "cancelled" => ReportedLicenseState.Cancelled,
            "inactive" => ReportedLicenseState.Inactive,
            _ => ReportedLicenseState.Unknown
        };
        private static LicenseTerm Term(string s) => (s ?? "").ToLowerInvariant() switch
        {
            "annual" => LicenseTerm.Annual,
            "perpetual" => LicenseTerm.Perpetual,
            "monthly" => LicenseTerm.Monthly,
            "lifetime" => LicenseTerm.Lifetime,
            _ => LicenseTerm.Unknown
        };
    }

    /// <summary>
    /// Pixel-balance counterpart of the account source that reports every failure, including unmet
    /// preconditions and an account change, by returning null rather than a failure reason.
    /// </summary>
    internal sealed class PetPixelSource : IPixelBalanceSource
    {
        public async Task<PixelBalanceSummary> ReadAsync(CancellationToken cancel)
        {
            try
            {
                DalvaLia.Core.Settings cloudSettings = DalvaLia.Core.Settings.Load();
                if (cloudSettings == null ||
                    cloudSettings.PublishTokenIsFromEnvironment ||
                    !DalvaLia.Core.PixyCloudAuth.IsSignedIn(cloudSettings))
                    return null;
                string token = cloudSettings.EffectivePublishToken;
                string email = cloudSettings.CloudEmail;

                DalvaLia.Core.PixyCloudAuth.PixelBalance balance =
                    await DalvaLia.Core.PixyCloudAuth.GetPixelsAsync(cloudSettings, cancel)
                        .ConfigureAwait(false);
                // Settings are reloaded after the await. A null balance, missing settings, or a
                // changed token or email discards the result, because the balance may belong to a
                // different account.
                DalvaLia.Core.Settings current = DalvaLia.Core.Settings.Load();
                if (balance == null || current == null ||
                    current.EffectivePublishToken != token ||
                    current.CloudEmail != email) return null;

                // Negative amounts from the service are clamped to zero, so an Allowance of -3
                // becomes 0; Balance is clamped the same way in the constructor call below.
                int legacyAllowance = Math.Max(0, balance.Allowance);
                int monthlyAllowance = Math.Max(0, balance.MonthlyAllowance);
                int topup = Math.Max(0, balance.Topup);
                // A blank or whitespace-only plan name becomes null; any other plan name is
                // trimmed.
                string plan = string.IsNullOrWhiteSpace(balance.Plan)
                    ? null
                    : balance.Plan.Trim();
                bool lapsed = balance.Lapsed;
                // Converted to an offset-zero UTC value the same way as license expiry dates.
                DateTimeOffset? renews = balance.RenewsAt.HasValue
                    ? new DateTimeOffset(DateTime.SpecifyKind(balance.RenewsAt.Value.ToUniversalTime(), DateTimeKind.Utc))
                    : (DateTimeOffset?)null;

                return new PixelBalanceSummary(
                    Math.Max(0, balance.Balance), legacyAllowance, monthlyAllowance, topup,
                    plan, lapsed, renews, DateTimeOffset.UtcNow);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Any other exception yields null, which is the same result as an unmet
                // precondition.
                return null;
            }
        }
    }
}
