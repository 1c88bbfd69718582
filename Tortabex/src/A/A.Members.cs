// Members of the licence client (class A) that its own files and the add-in call but that no file
// holds, written from their callers on A's own licence cache, receipts, leases and trial journal.
// Nothing is decoded: the hidden strings below (aah ... aav) are each their own name as an opaque
// token. Every check refuses whatever A does not hold as licensed; no key, date or setting lets a
// tool past them (fail closed).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Tortabex;

namespace A
{
    public static partial class A
    {
        // ---- hidden strings of the fabrication sheets (opaque tokens) -------------------------
        public static string aah() => nameof(aah);
        public static string aai() => nameof(aai);
        public static string aaj() => nameof(aaj);
        public static string aak() => nameof(aak);
        public static string aal() => nameof(aal);
        public static string aam() => nameof(aam);
        public static string aan() => nameof(aan);
        public static string aao() => nameof(aao);
        public static string aap() => nameof(aap);
        public static string aaq() => nameof(aaq);
        public static string aar() => nameof(aar);
        public static string aas() => nameof(aas);
        public static string aat() => nameof(aat);
        public static string aau() => nameof(aau);
        public static string aav() => nameof(aav);

        /// <summary>Promo e-mail hashes: hidden, not had here, so none matches.</summary>
        private static readonly HashSet<string> LegacyPromoWhitelistHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ---- the add-in's calls ---------------------------------------------------------------

        /// <summary>The licence manager window B opened, while it is open.</summary>
        internal static Window LicenseWindow => _licenseWindow;

        /// <summary>True while output must carry the trial mark: a trial is on, or no paid licence is held.</summary>
        public static bool IsTrial() => PixyTrialUiState.IsTrialActive || !HasActiveStandardLicenses();

        /// <summary>The fabrication sheets' trial mark (see IsTrial).</summary>
        public static bool aa() => IsTrial();

        /// <summary>
        /// The trial-run scope around one run of a tool (admitted and counted by w). When the scope
        /// ends, the key's journalled runs are settled with the server in the background.
        /// </summary>
        public static IDisposable aH(string toolName) => new TrialRunScope(GetCanonicalToolName(toolName ?? string.Empty));

        private sealed class TrialRunScope : IDisposable
        {
            private readonly string _tool;
            private int _disposed;

            public TrialRunScope(string tool) => _tool = tool;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0 || !u(_tool)) return;
                string key = GetTrialLicenseKey(_tool);
                if (string.IsNullOrWhiteSpace(key)) return;
                _ = Task.Run(async () =>
                {
                    try { await SettleTrialRunsAsync(key, _tool).ConfigureAwait(false); }
                    catch { }
                });
            }
        }

        /// <summary>Whether this machine has already used its trial (the server's machine status).</summary>
        public static Task<bool> K() => CheckMachineStatusAsync();

        /// <summary>A saved key counts only when an activated cached licence holds it.</summary>
        public static bool M(string licenseKey) => IsActiveLicenseKey(licenseKey);

        public static bool n() => HasPendingUpdate();

        public static Task F() => CheckForUpdatesSilentAsync();

        /// <summary>The local key check: the key's format.</summary>
        public static bool IsValidLicenseKey(string licenseKey) => IsValidLicenseKeyFormat(licenseKey);

        /// <summary>Activates an account's licence on this machine again.</summary>
        public static Task<bool> ReinstateLicenseAsync(string licenseKey, string accountEmail) => ActivateAsync(licenseKey, accountEmail);

        // ---- licence sources ----------------------------------------------------------------

        private static bool IsFullyPaidLicense(ToolLicense license)
            => license != null && license.IsActivated && !IsPurchaseExpired(license)
               && (IsLifetimeLicense(license) || IsPatternGeneratorCurrentPaidPlan(license.PlanType));

        /// <summary>The pattern generator's legacy names use its Lite / Lite Plus licence.</summary>
        internal static bool CanUseLitePlusOrLiteLicense(string toolName)
            => LegacyPatternGeneratorToolNames.Contains(toolName ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        /// <summary>A live refusal is cached for the tool.</summary>
        private static bool IsKnownNotLicensedReason(string toolName)
            => _licenseStatusCache.TryGetValue(toolName ?? string.Empty, out var entry) && !entry.valid && DateTime.UtcNow < entry.expiry;

        /// <summary>The licence's last server-confirmed answer: its accepted signed receipt.</summary>
        private static bool TryGetCachedFreshResultForLicense(ToolLicense license, out VerifiedReceipt result)
        {
            result = null;
            return license != null && TryAcceptOfflineReceipt(license, out result);
        }

        private static bool IsLicenseValid(ToolLicense license, string toolName)
            => IsLicenseLocallyValid(license) && ToolInReceipt(license, toolName);

        internal static Task<UpgradeOffer> GetDetailedUpgradePathForUiAsync(ISet<string> ownedKeys) => CheckUpgradeOfferAsync(ownedKeys);

        private static bool IsBundleCoveredTool(string toolName)
            => GetToolFamily(toolName) != ToolFamily.None && !IsToolExcludedFromBundle(toolName);

        private static ToolLicense GetBundleLicenseForTool(string toolName) => GetPanelBundleLicense(toolName);

        internal static bool aE(string toolName) => IsBundleCoveredTool(toolName);
        internal static ToolLicense aF(string toolName) => GetBundleLicenseForTool(toolName);
        internal static bool ab(string toolName) => IsModifyPanelTool(toolName);
        internal static ToolLicense ae(string toolName) => GetModifyPanelLicense(toolName);
        internal static ToolLicense ad(string toolName) => GetSuiteMemberLicense(toolName);
        internal static bool aC(string toolName) => IsSuiteExtraModifyTool(toolName);
        internal static ToolLicense ac(string toolName) => GetSuiteExtraLicense(toolName);

        /// <summary>The tool's licence is due for revalidation.</summary>
        internal static bool j(string toolName) => NeedsRevalidation(toolName);

        /// <summary>A background check of the key may start now (outside its cooldown).</summary>
        internal static bool r(string licenseKey) => TryBeginBackgroundCheck(licenseKey);

        /// <summary>Shared grants were written into the cache and need saving.</summary>
        private static bool W() => ApplySharedLicenseGrants();

        private static string E(string toolName) => GetCanonicalToolName(toolName);

        /// <summary>The account e-mail the stored licences were bought with, or empty.</summary>
        internal static string z()
            => _cachedLicenses.Values.Select(l => l?.CustomerEmail).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e)) ?? string.Empty;

        /// <summary>The tool's licence family, which is also its lease scope.</summary>
        internal static string z(string toolName) => MapToolForReceipt(toolName);

        private static bool IsLeaseScopedTool(string toolName)
            => SuiteExtraAnchorTools.Contains(toolName ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        private static string GetLeaseScope(string toolName) => GetCanonicalToolName(toolName ?? string.Empty);

        private static bool HasCrossToolSystemUnlock(string toolName)
            => SuiteExtraAnchorTools.Contains(toolName ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        /// <summary>A cached licence of the tool whose key has a recorded suspension refusal.</summary>
        private static bool IsSuspendedLicenseMachineMismatch(string toolName)
        {
            ToolLicense license = Z(toolName);
            return license != null && TryGetDefinitiveRefusal(license.LicenseKey, out string reason, out _) && IsSuspendedReason(reason);
        }

        /// <summary>The licence holds a server-signed lease for this device that is still in date.</summary>
        private static bool HasLiveSignedGrant(ToolLicense license) => license != null && icq(license, out cja _);

        /// <summary>This device's signed lease for the licence; none verifies without the server's key.</summary>
        internal static bool icq(ToolLicense license, out cja lease)
        {
            lease = null;
            try
            {
                string device = ActivationFingerprint();
                string token = LoadStoredLease(license, device);
                if (token == null || !ApiClient.TryVerifyLease(token, device, license.LicenseKey, bva.epy.su(), DateTime.UtcNow, out var signed) || signed == null)
                    return false;
                lease = new cja { ExpiryUtc = signed.ExpiresUtc };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>After a validation: the licence is held when it is locally valid and its receipt covers the tool.</summary>
        private static bool icq(ToolLicense license, string toolName) => IsLicenseValid(license, toolName);

        /// <summary>Revokes one extended tool of the scope's key.</summary>
        private static void icq(string toolName, ref ckf scope)
        {
            if (scope.license == null) return;
            if (_cachedLicenses.TryGetValue(toolName, out ToolLicense cached) && cached != null
                && string.Equals(cached.LicenseKey, scope.license.LicenseKey, StringComparison.Ordinal))
            {
                _cachedLicenses.TryRemove(toolName, out _);
                _licenseStatusCache.TryRemove(toolName, out _);
            }
        }

        private static Task<bool> AttemptLeaseRecoveryCoreAsync(ToolLicense license) => TryRecoverLeaseAsync(license);

        private static Task ForceAutoActivateLicenseAsync(string toolName) => EnsureToolLicenseAsync(toolName);

        private static Task<bool> ActivateTrialKeyAsync(string trialKey) => ActivateAsync(trialKey);

        private static Task<cjf> UseTrialRunAsync(string trialKey, string canonicalTool) => StartTrialRunAsync(trialKey, canonicalTool);

        /// <summary>The server refused to count the run: the pool reads as spent and the user is told.</summary>
        private static void ShowTrialRunRefusal(cjf refusal)
        {
            if (!string.IsNullOrWhiteSpace(refusal?.Reason)) LastErrorMessage = refusal.Reason;
            PixyTrialUiState.MarkConsumeRefused();
            RunOnUiThread(ShowServerUnavailableMessage);
        }

        private static bool HasPendingTrialRun(string trialKey, string canonicalTool)
            => TrialRunJournal.Entries(TrialRunJournal.KeyOf(trialKey))
                .Any(e => string.Equals(e.Tool, canonicalTool, StringComparison.OrdinalIgnoreCase));

        /// <summary>A blocked install stages no trial grant.</summary>
        private static bool CanStageTrialGrant(string canonicalTool) => !IsBlocked && !IsHardBlocked && u(canonicalTool);

        private static string C(string tools, string planType) => GetLicenseSummary(tools, planType);

        /// <summary>The new-device notice needs the licence server, which is not had: it is only logged.</summary>
        private static Task NotifyNewDeviceAsync(string toolName, ToolLicense license)
        {
            PixyLicenseDiagnosticsLog.TryAppend("new device for " + toolName);
            return Task.CompletedTask;
        }

        private static string c() => BuildServerUrl();

        /// <summary>Writes shared grants into the cache, saving them when any changed.</summary>
        private static void w()
        {
            if (ApplySharedLicenseGrants()) SaveLicenses();
        }

        /// <summary>After a trial run starts, the ribbon re-reads its verdicts.</summary>
        private static void Z() => RibbonLicenseState.RequestRefresh();

        /// <summary>A definitive refusal of an activated paid licence that only asks for an app update keeps the tool in grace.</summary>
        private static bool icq(string licenseKey, LicenseValidationResult result) => RecordPaidUpdateMiss(licenseKey, result);

        /// <summary>Trial registration (name and e-mail) with the licence server.</summary>
        public static Task<cjb> B(string name, string email) => RegisterTrialAsync(name, email);

        private static bool TryParseVerifiedReceipt(JsonElement value, out DateTime serverTimeUtc) => TryReadJsonDateTime(value, out serverTimeUtc);

        /// <summary>The licence the upgrade quote is asked for: the first activated licence in date.</summary>
        private static ToolLicense J() => GetFirstNonExpiredActivatedLicenseOrNull();

        /// <summary>An upgrade quote is asked only for an activated licence in date.</summary>
        private static bool u() => J() != null;

        // ---- verdicts of the server's answers ---------------------------------------------------

        /// <summary>A server reason that clears the cached state.</summary>
        private static bool c(string reason) => IsServerRejectionReason(reason);

        /// <summary>A reason that blocks this install.</summary>
        private static bool f(string reason) => IsSuspendedReason(reason);

        /// <summary>A rejection of this device (the refusals the server gives for a device or key).</summary>
        private static bool D(string reason) => IsServerRejectionReason(reason);

        /// <summary>A block that is also a definitive refusal is a hard block.</summary>
        private static bool G(string reason) => IsSuspendedReason(reason) && IsDefinitiveRefusalReason(reason);

        /// <summary>A valid answer restores the key's cached licences.</summary>
        internal static void b(string licenseKey, LicenseValidationResult result) => RestoreCachedLicense(licenseKey, result);

        /// <summary>The update prompt for the key was already handled this session.</summary>
        private static bool b(string licenseKey)
            => !string.IsNullOrWhiteSpace(licenseKey) && _paidUpdateKeys.ContainsKey(ApiClient.CanonicalLicenseToken(licenseKey));

        /// <summary>A definitive refusal revokes the key's cached licences.</summary>
        internal static void B(string licenseKey, LicenseValidationResult result) => RevokeCachedLicense(licenseKey, result);

        /// <summary>Drops the tool's cached licence; a genuine invalidation also clears the stored copy.</summary>
        private static void B(string toolName, bool wasGenuineInvalidation) => RemoveToolLicense(toolName, wasGenuineInvalidation);

        /// <summary>A refusal that retires the key starts the self-uninstall the server asked for.</summary>
        private static void B(LicenseValidationResult result) => MaybeTriggerSelfUninstall(result);

        /// <summary>Bumps the licence generation and drops every cached verdict.</summary>
        private static void a()
        {
            Interlocked.Increment(ref _licenseGeneration);
            ClearLicenseCacheState();
        }

        /// <summary>Cached licence activation of the tool: locally valid with its receipt.</summary>
        private static bool a(string toolName, ToolLicense license) => IsLicenseValid(license, toolName);

        /// <summary>Applies the trial pool count an accepted trial call reports.</summary>
        internal static void a(cjf response)
        {
            if (response == null || response.Root.ValueKind != JsonValueKind.Object) return;
            if (response.Root.TryGetProperty("remaining_tokens", out JsonElement remaining) && remaining.TryGetInt32(out int left))
            {
                int? total = response.Root.TryGetProperty("premium_tokens_total", out JsonElement t) && t.TryGetInt32(out int n) ? n : (int?)null;
                PixyTrialUiState.ApplyRemainingTokensAfterConsume(left, total);
            }
        }

        internal static Task<cjf> a(string path, string trialKey, string canonicalTool, Dictionary<string, object> body)
            => SendChecked(path, trialKey, canonicalTool, body);

        /// <summary>The premium-debt charge call is not in the source: it answers failed.</summary>
        internal static Task<cjf> G(string trialKey, string canonicalTool) => Task.FromResult(cjf.A());

        /// <summary>Where the reservation charge is unsupported, one trial token is consumed instead.</summary>
        private static Task<cjc> y(string trialKey) => TryConsumeTrialTokenAsync(trialKey);

        /// <summary>A refused settle drops the journal entry, so it can admit no run again.</summary>
        private static bool H(string requestId, string reason)
        {
            TrialRunJournal.Remove(requestId);
            return true;
        }

        /// <summary>No refusal reason counts as a commit.</summary>
        private static bool aI(string reason) => false;

        private static bool IsLicenseStillAllowingUse(string reason, string body)
            => !IsDefinitiveRefusalReason(reason) && !IsServerRejectionReason(reason);

        // ---- state types of the checks -----------------------------------------------------------

        /// <summary>A verified lease's end.</summary>
        internal sealed class cja
        {
            public DateTime ExpiryUtc;
        }

        /// <summary>The state of one CheckToolLicenseAsync call.</summary>
        private sealed class cjo
        {
            public string toolName;
            public ToolLicense localLicense;

            /// <summary>The background revalidation of the accepted licence.</summary>
            public Task A() => RevalidateToolLicenseAsync(toolName);
        }

        /// <summary>Matches the journal entry of a reservation.</summary>
        private sealed class ckj
        {
            public string reservationId;

            public bool A(TrialRunJournal.Entry entry)
                => entry != null && !string.IsNullOrEmpty(reservationId)
                   && string.Equals(entry.ReservationId, reservationId, StringComparison.Ordinal);
        }
    }
}
