/*
 * Holds the process-wide license state for the tools and decides whether a named tool may run.
 * Server validation results are sorted into definitive refusals, app-update misses and other
 * failures. Definitive refusals are cached per license key with an expiry, and activated cached
 * licenses are revoked or restored under _cacheLock. A valid result can carry a signed receipt,
 * which is copied onto matching cached licenses; TryAcceptOfflineReceipt later checks that receipt
 * against its signature, a device-bound token and a trusted clock, and ToolInReceipt maps a tool
 * name onto the receipt's tool set. CheckLicense is the entry point: it answers from a fresh
 * cached verdict where it can, and otherwise runs CheckLicenseAsync in the background or blocks on
 * it, depending on the calling thread.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Tortabex;

namespace A
{
    public static partial class A
    {
        /// <summary>
        /// Public tool names; the Geometry Bender name is internal only.
        /// </summary>
        public const string PatternGeneratorToolName = "Pattern Generator";
        public const string FinGeneratorToolName = "Fin Generator";
        public const string KineticGeneratorToolName = "Kinetic Generator";
        internal const string GeometryBenderToolName = "Geometry Bender";

        /// <summary>
        /// Incremented by RevokeCachedLicense, under _cacheLock, each time it deactivates at least
        /// one license; nothing here decrements it.
        /// </summary>
        private static int _licenseGeneration;

        /// <summary>
        /// Backing fields for IsBlocked and IsHardBlocked, which only this class can set.
        /// </summary>
        private static bool _isBlocked;
        private static bool _isHardBlocked;
        internal const string LicenseAccountSignInMessage = "First, sign in to Tortabex using the email address associated with this license code. In User Account, select Sign in, then try Add License again.";
        internal const string ReceiptConfirmationNeededMessage = "Tortabex needs to confirm your licence with the licence server once after this update.\n\nConnect to the internet and open the tool again. After that, Tortabex works offline as before.";
        private const string AssemblyVersionFallback = "3.0.0";
        /// <summary>
        /// Created lazily by GetSecureApiClient and then reused for the rest of the process.
        /// </summary>
        private static SecureApiClient _secureApiClient;
        private static string _cachedDeviceFingerprint;

#pragma warning disable CS0169, CS0414
        private static bool _startupPromotionalFlowRan;

        private const string LegacyPromoSalt = "tortabex-promo-v1|";
        private static string _buildHash;
#pragma warning restore CS0169, CS0414

        private static System.Threading.Timer _heartbeatTimer;
        private static Tortabex.LicenseManagerWindow _licenseWindow;

        internal const string ModifyBundleName = "Modify Tools";
        internal const string GenerateBundleName = "Generate Tools";

        internal const string TrialReservationCapability = "trial-reservation-1";
        /// <summary>
        /// Relative paths of the trial reservation endpoints for reserve, commit, release, renew
        /// and status.
        /// </summary>
        private const string ReservePath = "/api/trial/reservations";
        private const string CommitPath = "/api/trial/reservations/commit";
        private const string ReleasePath = "/api/trial/reservations/release";
        private const string RenewPath = "/api/trial/reservations/renew";
        private const string StatusPath = "/api/trial/reservations/status";
        private static System.Threading.Timer _trialRenewTimer;

        /// <summary>Drops the cached license verdicts and any in-flight checks.</summary>
        public static void ClearLicenseCacheState()
        {
            // With both caches empty, the next CheckLicense call for any tool misses the cache and
            // validates again.
            _licenseStatusCache.Clear();
            _inFlightChecks.Clear();
        }

        /// <summary>
        /// Backed by icm; RevokeCachedLicense sets it to the server's message when it deactivates a
        /// license.
        /// </summary>
        public static string LastErrorMessage { get { return icm; } private set { icm = value; } }
        public static bool IsBlocked { get { return _isBlocked; } private set { _isBlocked = value; } }
        public static bool IsHardBlocked { get { return _isHardBlocked; } private set { _isHardBlocked = value; } }

        // Definitive server refusals: retain the original server message so later
        // click paths do not fall back to a blank generic failure.
        private static bool IsDefinitiveRefusalReason(string reason)
        {
            // A null or empty reason is never treated as a definitive refusal.
            if (string.IsNullOrEmpty(reason)) return false;
            // The reason is upper-cased with the invariant culture and then matched against five
            // reason codes from bva.epy.
            string r = reason.ToUpperInvariant();
            return r == bva.epy.sd() || r == bva.epy.sE() || r == bva.epy.se() ||
                   r == bva.epy.sF() || r == bva.epy.sf();
        }

        private static void CacheDefinitiveRefusal(string licenseKey, string reason, string message)
        {
            // Blank keys and non-definitive reasons are ignored. A second refusal for the same key
            // overwrites the first and restarts its lifetime, and a null message is stored as an
            // empty string.
            if (string.IsNullOrWhiteSpace(licenseKey) || !IsDefinitiveRefusalReason(reason)) return;
            // The tuple holds the reason, the message and an absolute UTC expiry of now plus
            // DefinitiveRefusalTtl.
            _definitiveRefusals[licenseKey] = (reason, message ?? string.Empty, DateTime.UtcNow.Add(DefinitiveRefusalTtl));
        }

        private static bool TryGetDefinitiveRefusal(string licenseKey, out string reason, out string message)
        {
            // Both outs are nulled first, so every false return leaves them null.
            reason = null;
            message = null;
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;
            if (!_definitiveRefusals.TryGetValue(licenseKey, out var cached)) return false;
            // Expired entries are removed lazily here on read. A lookup made exactly at the expiry
            // instant already counts as expired.
            if (DateTime.UtcNow >= cached.Item3)
            {
                _definitiveRefusals.TryRemove(licenseKey, out _);
                return false;
            }
            reason = cached.Item1;
            message = cached.Item2;
            return true;
        }

        /// <summary>Test/diagnostic reset of process-local caches that can otherwise make UI state fail closed.</summary>
        public static void ResetRuntimeCachesForTests()
        {
            // Clears the refusal, lease-recovery and status caches; _inFlightChecks and
            // _verifiedReceipts are left as they are.
            _definitiveRefusals.Clear();
            _leaseRecoverySchedule.Clear();
            _licenseStatusCache.Clear();
        }

        private static void ClearDefinitiveRefusal(string licenseKey)
        {
            // Blank keys are ignored so that TryRemove is never called with them.
            if (!string.IsNullOrWhiteSpace(licenseKey))
                _definitiveRefusals.TryRemove(licenseKey, out _);
        }

        /// <summary>
        /// Translate a reason code into a user-facing message. This is UI text only.
        /// </summary>
        private static string GetValidationReasonMessage(string reason, string serverMessage, string expiresAt)
        {
            // This first test outranks every reason code. It matches if the reason equals one
            // code, or if the server message contains any of three substrings; a null message
            // gives -1 and so cannot match.
            if (string.Equals(reason, bva.epy.sG(), StringComparison.OrdinalIgnoreCase)
                || (serverMessage?.IndexOf(bva.epy.sG(), StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || (serverMessage?.IndexOf(bva.epy.sg(), StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || (serverMessage?.IndexOf(bva.epy.sH(), StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                return bva.epy.sh();
            string upper = (reason ?? string.Empty).ToUpperInvariant();
            // This is the same code that IsAppUpdateRequiredReason tests. The middle part depends
            // on expiresAt: when it is present, the text is sI, si, expiresAt, GL and sJ joined in
            // that order.
            if (upper == bva.epy.sF())
                return bva.epy.sI()
                    + (string.IsNullOrWhiteSpace(expiresAt) ? bva.epy.cD() : bva.epy.si() + expiresAt + bva.epy.GL())
                    + bva.epy.sJ();
            // A non-blank server message is kept and given a suffix; only a blank message falls
            // back to fixed text.
            if (upper == bva.epy.sd())
                return !string.IsNullOrWhiteSpace(serverMessage) ? serverMessage + bva.epy.sj() : bva.epy.sK();
            if (upper == bva.epy.sE() || upper == bva.epy.se())
                return bva.epy.sk();
            if (upper == bva.epy.sf())
                return bva.epy.sL();
            // Any unrecognised reason shows the server message, or an empty string when there is
            // none.
            return serverMessage ?? string.Empty;
        }

        private static bool IsAppUpdateRequiredReason(string reason)
        {
            // This match ignores case, unlike the upper-case equality tests used by the other
            // reason helpers.
            return string.Equals(reason, bva.epy.sF(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasActivatedPaidLicense(string licenseKey)
        {
            // Keys are compared in CanonicalLicenseToken form, ignoring case. A license counts as
            // paid when its trimmed plan type differs from one code, so a null plan type also
            // counts as paid.
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;
            string key = ApiClient.CanonicalLicenseToken(licenseKey);
            // The cached licenses are read under _cacheLock so that revocation cannot change them
            // during the scan.
            lock (_cacheLock)
            {
                foreach (Tortabex.ToolLicense license in _cachedLicenses.Values)
                {
                    if (license != null && license.IsActivated
                        && string.Equals(ApiClient.CanonicalLicenseToken(license.LicenseKey), key, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(license.PlanType?.Trim(), bva.epy.sD(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Records a paid license whose server answer requires an app update, together with the
        // update details, so the session's single update nudge can be shown.
        private static bool RecordPaidUpdateMiss(string licenseKey, Tortabex.LicenseValidationResult result)
        {
            // All three conditions must hold: the result exists, its reason requires an update,
            // and the key belongs to an activated paid license.
            if (result == null || !IsAppUpdateRequiredReason(result.Reason) || !HasActivatedPaidLicense(licenseKey))
                return false;
            // The dictionary serves as a set keyed by canonical token; the value 1 has no other
            // meaning.
            _paidUpdateKeys[ApiClient.CanonicalLicenseToken(licenseKey)] = 1;
            // LatestVersion is preferred over MinVersion. If both are blank, any version recorded
            // by an earlier miss is kept.
            if (!string.IsNullOrWhiteSpace(result.LatestVersion))
                _pendingUpdateVersion = result.LatestVersion;
            else if (!string.IsNullOrWhiteSpace(result.MinVersion))
                _pendingUpdateVersion = result.MinVersion;
            if (!string.IsNullOrWhiteSpace(result.UpdateMessage))
                _pendingUpdateMessage = result.UpdateMessage;
            // The update-required reason is also one of the definitive refusal reasons, so any
            // cached refusal for this key is removed and the key is handled as an update miss
            // instead.
            ClearDefinitiveRefusal(licenseKey);
            return true;
        }

        /// <summary>Read-only for sibling surface code: has a paid minor-upgrade miss been recorded this session?</summary>
        public static bool HasPaidUpdateMiss()
        {
            // Returns true while at least one miss is recorded and the nudge has not yet been
            // shown. After ShowPaidUpdateNudgeOnce runs, it returns false for the rest of the
            // process.
            return !_paidUpdateKeys.IsEmpty && Volatile.Read(ref _paidUpdateNudgeShown) == 0;
        }

        /// <summary>
        /// The session's ONE update nudge; later calls return true without showing it again.
        /// </summary>
        public static bool ShowPaidUpdateNudgeOnce()
        {
            // Interlocked.Exchange lets only the first caller on any thread show the window; every
            // later caller gets true at once.
            if (Interlocked.Exchange(ref _paidUpdateNudgeShown, 1) != 0) return true;
            // An exception thrown by the window is swallowed and reported as true.
            try { return PaidUpdateNudgeWindow.Show(_pendingUpdateVersion, _pendingUpdateMessage); }
            catch { return true; }
        }

        private static string QuickHash(string input)
        {
            // Null or empty input gives an empty string. Any other input gives the upper-case hex
            // SHA-256 of its UTF-8 bytes, 64 characters long; LoadStoredLease uses it to look up
            // rejected leases.
            if (string.IsNullOrEmpty(input)) return string.Empty;
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
        }

        private static bool IsLicenseEndingResult(Tortabex.LicenseValidationResult result)
        {
            // Valid results, null results and results without a reason never end a license.
            if (result == null || result.IsValid || string.IsNullOrEmpty(result.Reason))
            {
                return false;
            }

            // CLIENT_ERROR is matched case-sensitively here, whereas IsDefinitiveFailure ignores
            // case.
            if (result.Reason == "CLIENT_ERROR")
            {
                return false;
            }

            string reason = result.Reason.ToUpperInvariant();
            // Three codes count as ending a license, the update-required code among them.
            return reason == bva.epy.sd()
                || reason == bva.epy.sf()
                || reason == bva.epy.sF();
        }

        private static bool IsServerRejectionReason(string reason)
        {
            string r = (reason ?? string.Empty).ToUpperInvariant();
            // Twelve rejection codes; the two suspension codes from IsSuspendedReason are among
            // them.
            return r == bva.epy.sM() || r == bva.epy.sm()
                || r == bva.epy.sn() || r == bva.epy.sO()
                || r == bva.epy.sE() || r == bva.epy.se()
                || r == bva.epy.sN() || r == bva.epy.so()
                || r == bva.epy.sP() || r == bva.epy.sp()
                || r == bva.epy.sQ() || r == bva.epy.sq();
        }

        private static bool IsSuspendedReason(string reason)
        {
            string r = (reason ?? string.Empty).ToUpperInvariant();
            // A null reason becomes an empty string and therefore matches neither code.
            return r == bva.epy.sE() || r == bva.epy.se();
        }

        internal static bool IsDefinitiveFailure(Tortabex.LicenseValidationResult result)
        {
            // Transient results are excluded before any reason is checked, so a transient result
            // with a license-ending reason still does not count as definitive.
            if (result == null || result.IsValid || result.IsTransient || string.IsNullOrEmpty(result.Reason))
                return false;
            if (string.Equals(result.Reason, "CLIENT_ERROR", StringComparison.OrdinalIgnoreCase))
                return false;
            // The reason must be either license-ending or a server rejection.
            return IsLicenseEndingResult(result) || IsServerRejectionReason(result.Reason);
        }

        /// <summary>Random 128-bit nonce as lower-case hex.</summary>
        private static string GenerateProofNonce()
        {
            // 16 random bytes become 32 lower-case hex characters.
            var bytes = new byte[16];
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        public static bool NeedsInternetConfirmation(string toolName)
        {
            // A null name is looked up as an empty string after canonicalisation, so null does not
            // throw here.
            return _needsInternetConfirmation.ContainsKey(GetCanonicalToolName(toolName ?? string.Empty));
        }

        private static bool ApplyConfirmedReceipt(string licenseKey, Tortabex.LicenseValidationResult result)
        {
            // Only a valid result that carries both the receipt body and its signature, together
            // with a non-blank key, can update anything.
            if (result == null || !result.IsValid || string.IsNullOrEmpty(result.ReceiptBody)
                || string.IsNullOrEmpty(result.ReceiptSignature) || string.IsNullOrWhiteSpace(licenseKey))
                return false;

            string key = ApiClient.CanonicalLicenseToken(licenseKey);
            bool changed = false;
            // Every cached license with the same canonical key receives the receipt, not only the
            // first one found.
            foreach (Tortabex.ToolLicense license in _cachedLicenses.Values)
            {
                if (license == null || ApiClient.CanonicalLicenseToken(license.LicenseKey) != key) continue;
                // A license that already holds the identical receipt is skipped, so changed
                // reports real updates only.
                if (string.Equals(license.ReceiptBody, result.ReceiptBody, StringComparison.Ordinal)
                    && string.Equals(license.ReceiptSignature, result.ReceiptSignature, StringComparison.Ordinal))
                    continue;
                license.ReceiptBody = result.ReceiptBody;
                license.ReceiptSignature = result.ReceiptSignature;
                // The key is stored exactly as passed in, not in canonical form.
                license.ReceiptRequestKey = licenseKey;
                // A default expiration date or a blank plan type leaves the license's existing
                // value in place.
                if (result.ExpirationDate != default(DateTime))
                    license.ExpiryDate = result.ExpirationDate;
                if (!string.IsNullOrWhiteSpace(result.PlanType))
                    license.PlanType = result.PlanType;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Accepts a license's signed offline receipt only when its signature, device-bound
        /// token and freshness limits all hold; verified receipts are cached until they expire.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static bool TryAcceptOfflineReceipt(Tortabex.ToolLicense license, out VerifiedReceipt receipt)
        {
            // receipt stays null on every false path; the catch block resets it as well.
            receipt = null;
            try
            {
                if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey)
                    || string.IsNullOrEmpty(license.ReceiptBody) || string.IsNullOrEmpty(license.ReceiptSignature))
                    return false;

                // The device fingerprint goes into the cache key and into the lease check, so a
                // receipt verified under one fingerprint is not reused under another.
                string deviceIdHash = ActivationFingerprint();
                // The cache key is the SHA-256 hex of body, signature, canonical key and device
                // hash joined by a separator. A change to any of them misses the cache and forces
                // full verification.
                string cacheKey = ApiClient.Sha256Hex(license.ReceiptBody + bva.epy.fQ()
                    + license.ReceiptSignature + bva.epy.fQ()
                    + ApiClient.CanonicalLicenseToken(license.LicenseKey) + bva.epy.fQ() + deviceIdHash);
                // Time comes from ServerTimeVerifier rather than the local clock.
                DateTime now = global::Tortabex.Security.ServerTimeVerifier.GetTrustedUtcNow();

                // A cached receipt is returned only inside its window from NotBeforeUtc up to, but
                // not including, ExpiryUtc. Outside that window the entry is dropped and false is
                // returned without verifying again.
                if (_verifiedReceipts.TryGetValue(cacheKey, out var cached))
                {
                    if (now >= cached.NotBeforeUtc && now < cached.ExpiryUtc)
                    {
                        receipt = cached;
                        return true;
                    }
                    _verifiedReceipts.TryRemove(cacheKey, out _);
                    return false;
                }

                // The signature is checked before the body is parsed, so fields are read only from
                // a signed body.
                if (!SecureApiClient.VerifyServerSignature(license.ReceiptBody, license.ReceiptSignature))
                    return false;

                using var document = System.Text.Json.JsonDocument.Parse(license.ReceiptBody);
                var root = document.RootElement;
                // Both flags must be the JSON literal true; false, strings or a missing property
                // all reject the receipt.
                if (!root.TryGetProperty("authenticated", out var authenticated)
                    || authenticated.ValueKind != System.Text.Json.JsonValueKind.True
                    || !root.TryGetProperty(bva.epy.sR(), out var confirmed)
                    || confirmed.ValueKind != System.Text.Json.JsonValueKind.True)
                    return false;

                // The grant must be an object holding a readable expiry and a status equal to one
                // code, and the root must carry a readable serverTimeUtc.
                if (!root.TryGetProperty(bva.epy.gr(), out var grant)
                    || grant.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !grant.TryGetProperty(bva.epy.sr(), out var grantExpiry)
                    || !TryReadJsonDateTime(grantExpiry, out var grantExpiryUtc)
                    || !grant.TryGetProperty(bva.epy.sS(), out var grantStatus)
                    || grantStatus.GetString() != bva.epy.ss()
                    || !root.TryGetProperty("serverTimeUtc", out var serverTime)
                    || !TryReadJsonDateTime(serverTime, out var serverTimeUtc))
                    return false;

                // Without an existing trusted floor nothing is accepted. The receipt's server time
                // then raises the floor, and now is read again so that the checks below use the
                // raised clock.
                if (!global::Tortabex.Security.ServerTimeVerifier.HasTrustedFloor)
                    return false;
                global::Tortabex.Security.ServerTimeVerifier.RaiseTrustedFloor(serverTimeUtc);
                now = global::Tortabex.Security.ServerTimeVerifier.GetTrustedUtcNow();

                // A lease-type token is preferred. If it is missing, a second string property is
                // used, and a different kind code is passed to TryVerifyLease for it.
                bool hasLease = root.TryGetProperty(bva.epy.st(), out var token)
                    && token.ValueKind == System.Text.Json.JsonValueKind.String;
                if (!hasLease
                    && (!root.TryGetProperty(bva.epy.sU(), out token)
                        || token.ValueKind != System.Text.Json.JsonValueKind.String))
                    return false;

                // The raw license key is passed here, not its canonical form; claims supplies the
                // expiry, the not-before time and the payload used below.
                if (!ApiClient.TryVerifyLease(token.GetString(), deviceIdHash, license.LicenseKey,
                        hasLease ? bva.epy.sV() : bva.epy.su(), now, out var claims))
                    return false;

                // The grant element is passed as the root of ReceiptTools, so the tools are read
                // from the grant, not from the whole body.
                HashSet<string> tools = ReceiptTools(grant);
                if (hasLease)
                {
                    // On the lease path, the payload must list tools as an array and name a
                    // product.
                    if (!claims.Payload.TryGetProperty(bva.epy.sv(), out var leaseTools)
                        || leaseTools.ValueKind != System.Text.Json.JsonValueKind.Array
                        || !claims.Payload.TryGetProperty(bva.epy.sW(), out var leaseProduct))
                        return false;
                    string grantProduct = grant.TryGetProperty(bva.epy.sW(), out var grantProductElement)
                        ? grantProductElement.GetString() ?? string.Empty
                        : string.Empty;
                    // A missing grant product counts as an empty string, so the lease product must
                    // also be empty to match.
                    if ((leaseProduct.GetString() ?? string.Empty) != grantProduct)
                        return false;
                    // Only tools named both by the grant and by the lease remain; non-string array
                    // items are ignored.
                    tools.IntersectWith(new HashSet<string>(
                        leaseTools.EnumerateArray()
                            .Where(item => item.ValueKind == System.Text.Json.JsonValueKind.String)
                            .Select(item => item.GetString()),
                        StringComparer.Ordinal));
                }

                // An empty tool set, whether from an unknown product or an empty intersection,
                // rejects the receipt.
                if (tools.Count == 0)
                    return false;

                // Expiry is the earliest of lease expiry, grant expiry and server time plus
                // MaxOfflineWithoutConnectivity. For example, with a 14-day offline limit, a
                // receipt stamped 10 days ago and a 30-day lease, it expires in 4 days.
                DateTime expiryUtc = claims.ExpiresUtc < grantExpiryUtc ? claims.ExpiresUtc : grantExpiryUtc;
                DateTime offlineLimitUtc = serverTimeUtc.Add(MaxOfflineWithoutConnectivity);
                if (offlineLimitUtc < expiryUtc)
                    expiryUtc = offlineLimitUtc;
                // A receipt that has already expired is rejected and not cached.
                if (now >= expiryUtc)
                    return false;

                receipt = new VerifiedReceipt
                {
                    ExpiryUtc = expiryUtc,
                    ServerTimeUtc = serverTimeUtc,
                    Tools = tools,
                    NotBeforeUtc = claims.NotBeforeUtc,
                    PlanType = root.TryGetProperty(bva.epy.sw(), out var planType) ? planType.GetString() : string.Empty
                };
                // The cache is capped by clearing it completely once it holds 128 entries, so it
                // never holds more than 128.
                if (_verifiedReceipts.Count >= 128)
                    _verifiedReceipts.Clear();
                _verifiedReceipts[cacheKey] = receipt;
                return true;
            }
            catch
            {
                receipt = null;
                return false;
            }
        }

        private static bool TryParseVerifiedReceipt(string receiptBody, out System.DateTime serverTimeUtc)
        {
            // Returns true only for a body with authenticated false, status
            // reauthentication_required and a readable serverTimeUtc; no signature is checked
            // here.
            serverTimeUtc = default;
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(receiptBody);
                var root = document.RootElement;
                return root.TryGetProperty("authenticated", out var authenticated)
                       && authenticated.ValueKind == System.Text.Json.JsonValueKind.False
                       && root.TryGetProperty("status", out var status)
                       && status.GetString() == "reauthentication_required"
                       && root.TryGetProperty("serverTimeUtc", out var server)
                       && TryReadJsonDateTime(server, out serverTimeUtc);
            }
            catch { return false; }
        }

        private static HashSet<string> ReceiptTools(System.Text.Json.JsonElement root)
        {
            var tools = new HashSet<string>(StringComparer.Ordinal);
            // A missing or non-string product gives an empty set, which makes
            // TryAcceptOfflineReceipt reject the receipt.
            if (!root.TryGetProperty("product", out var product)
                || product.ValueKind != System.Text.Json.JsonValueKind.String)
                return tools;

            // Product names are lower-cased before comparison, so any tool names taken from a list
            // below are lower-case too.
            string value = product.GetString()?.ToLowerInvariant();
            if (value == bva.epy.sy())
            {
                tools.UnionWith(new[] { bva.epy.sZ(), bva.epy.sz(), bva.epy.TA(), bva.epy.Ta() });
                // Further tools are added unless includesFutureTools is the literal false; a
                // missing property counts as true.
                if (!root.TryGetProperty("includesFutureTools", out var includesFuture)
                    || includesFuture.ValueKind != System.Text.Json.JsonValueKind.False)
                    tools.UnionWith(new[] { bva.epy.Tb(), bva.epy.lh(), bva.epy.TC(), bva.epy.Tc(), bva.epy.TD() });
            }
            else if (value == bva.epy.Td())
                tools.UnionWith(new[] { bva.epy.sZ(), bva.epy.sz(), bva.epy.lh(), bva.epy.TC(), bva.epy.Tc(), bva.epy.TD() });
            else if (value == bva.epy.Tb())
                tools.UnionWith(new[] { bva.epy.Tb(), bva.epy.TA(), bva.epy.Ta() });
            else foreach (string item in (value ?? string.Empty).Split(','))
                if (!string.IsNullOrWhiteSpace(item)) tools.Add(item.Trim());

            return tools;
        }

        private static string MapToolForReceipt(string toolName)
        {
            // The order of the tests decides the mapping: lease-scoped tools first, then Pattern
            // Generator, specific names, the Modify family and the bundle names. Unmatched tools
            // give null.
            toolName = GetCanonicalToolName(toolName ?? string.Empty);
            if (IsLeaseScopedTool(toolName))
                return GetLeaseScope(toolName);
            if (IsPatternGeneratorTool(toolName))
                return bva.epy.TA();
            if (toolName == bva.epy.TE())
                return bva.epy.Ta();
            if (GetToolFamily(toolName) == ToolFamily.Modify)
                return bva.epy.Tb();
            if (toolName == bva.epy.Te())
                return bva.epy.sy();
            if (toolName == bva.epy.TF())
                return bva.epy.Td();
            if (toolName == bva.epy.Tf())
                return bva.epy.Tb();
            return null;
        }

        private static bool ToolInReceipt(Tortabex.ToolLicense license, string request = null)
        {
            // The receipt must verify first. The tool is the explicit request if one is given,
            // otherwise the license's own tool.
            if (!TryAcceptOfflineReceipt(license, out var receipt)) return false;
            string required = MapToolForReceipt(request ?? license.ToolName);
            // A bundle entry is also satisfied by two component entries together; for example, sy
            // is covered when both sZ and Tb are present.
            if (required != null)
                return receipt.Tools.Contains(required)
                    || (required == bva.epy.sy() && receipt.Tools.Contains(bva.epy.sZ()) && receipt.Tools.Contains(bva.epy.Tb()))
                    || (required == bva.epy.Td() && receipt.Tools.Contains(bva.epy.sZ()) && receipt.Tools.Contains(bva.epy.sz()));
            // A tool that has no receipt mapping is never covered by a receipt.
            return false;
        }

        private static bool TryReadJsonDateTime(System.Text.Json.JsonElement value, out System.DateTime result)
        {
            result = System.DateTime.MinValue;
            try
            {
                // Numbers are read as Unix milliseconds, so 0 gives 1970-01-01 UTC. Values out of
                // range throw, the throw is caught, and the method returns false.
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number
                    && value.TryGetInt64(out long unix))
                {
                    result = System.DateTimeOffset.FromUnixTimeMilliseconds(unix).UtcDateTime;
                    return true;
                }
                // Strings are parsed with the invariant culture; a value without a zone is taken
                // as UTC.
                if (value.ValueKind == System.Text.Json.JsonValueKind.String
                    && System.DateTime.TryParse(value.GetString(),
                           System.Globalization.CultureInfo.InvariantCulture,
                           System.Globalization.DateTimeStyles.AdjustToUniversal
                           | System.Globalization.DateTimeStyles.AssumeUniversal,
                           out var parsed))
                {
                    result = System.DateTime.SpecifyKind(parsed, System.DateTimeKind.Utc);
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static void RevokeCachedLicense(string licenseKey, Tortabex.LicenseValidationResult result)
        {
            // Deactivates every activated cached license whose canonical key matches. result must
            // not be null whenever a match exists, because its Reason and Message are read then.
            if (string.IsNullOrWhiteSpace(licenseKey)) return;
            bool changed = false;
            lock (_cacheLock)
            {
                foreach (Tortabex.ToolLicense license in _cachedLicenses.Values)
                {
                    if (license == null || !license.IsActivated
                        || !string.Equals(ApiClient.CanonicalLicenseToken(license.LicenseKey), ApiClient.CanonicalLicenseToken(licenseKey), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The receipt fields are cleared as well, so the offline receipt path can no
                    // longer accept this license.
                    license.IsActivated = false;
                    license.ReceiptBody = null;
                    license.ReceiptSignature = null;
                    license.ReceiptRequestKey = null;
                    // Expiry is changed only for one reason code, and only to an earlier date; it
                    // is never extended here.
                    if (string.Equals(result.Reason, bva.epy.sd(), StringComparison.OrdinalIgnoreCase)
                        && result.ExpirationDate != default(DateTime)
                        && result.ExpirationDate < license.ExpiryDate)
                        license.ExpiryDate = result.ExpirationDate;
                    changed = true;
                }
                // On any change the status cache is cleared, the generation is bumped and the
                // licenses are saved, with save errors swallowed, all before the lock is released.
                if (changed)
                {
                    _licenseStatusCache.Clear();
                    Interlocked.Increment(ref _licenseGeneration);
                    try { SaveLicenses(); }
                    catch { }
                }
            }
            // The error message and the ribbon refresh happen outside the lock.
            if (changed)
            {
                LastErrorMessage = result.Message;
                try { RibbonLicenseState.RequestRefresh(); }
                catch { }
            }
        }

        private static void RestoreCachedLicense(string licenseKey, Tortabex.LicenseValidationResult result)
        {
            // Reactivates only deactivated licenses with a matching key. Receipts are not restored
            // and the generation counter is left unchanged.
            if (string.IsNullOrWhiteSpace(licenseKey)) return;
            bool changed = false;
            lock (_cacheLock)
            {
                foreach (Tortabex.ToolLicense license in _cachedLicenses.Values)
                {
                    if (license == null || license.IsActivated
                        || !string.Equals(ApiClient.CanonicalLicenseToken(license.LicenseKey), ApiClient.CanonicalLicenseToken(licenseKey), StringComparison.OrdinalIgnoreCase))
                        continue;
                    license.IsActivated = true;
                    // A default expiration date keeps the stored expiry.
                    if (result.ExpirationDate != default(DateTime))
                        license.ExpiryDate = result.ExpirationDate;
                    changed = true;
                }
                if (changed)
                {
                    _licenseStatusCache.Clear();
                    try { SaveLicenses(); }
                    catch { }
                }
            }
            if (changed)
            {
                try { RibbonLicenseState.RequestRefresh(); }
                catch { }
            }
        }

        private static void DeleteStoredLease(string token, Tortabex.ToolLicense license)
        {
            try
            {
                // Each slot, the unscoped one and the tool's scoped one, is deleted only if it
                // still holds this exact token, so a newer lease stored meanwhile survives.
                if (string.Equals(LeaseStorage.LoadLeaseToken(), token, StringComparison.Ordinal))
                    LeaseStorage.DeleteLeaseToken();
                string scope = GetLeaseScope(license.ToolName);
                if (string.Equals(LeaseStorage.LoadLeaseToken(scope), token, StringComparison.Ordinal))
                    LeaseStorage.DeleteLeaseToken(scope);
            }
            catch { }
        }

        private static string LoadStoredLease(Tortabex.ToolLicense license, string deviceIdHash)
        {
            // The unscoped slot is tried before the tool's scoped slot, and the first usable token
            // wins.
            foreach (string token in new[] { LeaseStorage.LoadLeaseToken(), LeaseStorage.LoadLeaseToken(GetLeaseScope(license.ToolName)) })
            {
                // A token is skipped if it is blank, if its QuickHash digest is in
                // _rejectedLeaseDigests, or if it fails verification against the local UTC clock;
                // null means neither slot had a usable token.
                if (!string.IsNullOrWhiteSpace(token)
                    && !_rejectedLeaseDigests.ContainsKey(QuickHash(token))
                    && ApiClient.TryVerifyLease(token, deviceIdHash, license.LicenseKey, bva.epy.su(), DateTime.UtcNow, out _))
                    return token;
            }
            return null;
        }

        private static System.Threading.Tasks.Task<bool> AttemptLeaseRecoveryAsync(Tortabex.ToolLicense license)
        {
            var key = license.LicenseKey;
            // Item1 of the schedule is the earliest retry time; an earlier call gets a completed
            // false without doing any work.
            if (_leaseRecoverySchedule.TryGetValue(key, out var schedule) && DateTime.UtcNow < schedule.Item1)
                return System.Threading.Tasks.Task.FromResult(false);
            // Concurrent callers for the same key share the in-flight recovery task instead of
            // starting their own.
            var recovery = _leaseRecoveryInFlight.GetOrAdd(key, _ => AttemptLeaseRecoveryCoreAsync(license));
            // Once the task finishes the entry is removed, so the next call starts afresh; a
            // faulted or cancelled task gives false.
            return recovery.ContinueWith(t =>
            {
                _leaseRecoveryInFlight.TryRemove(key, out _);
                try { return t.IsCompletedSuccessfully && t.Result; }
                catch { return false; }
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Backed by icp and settable only within this class.
        /// </summary>
        public static string LastActivationSuccessMessage { get { return icp; } private set { icp = value; } }

        /// <summary>
        /// Construct the server URL from XOR-obscured bytes at runtime.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static string BuildServerUrl()
        {
            // Byte i is XORed with key byte i modulo the key length, so with a 4-byte key, byte 5
            // uses key byte 1.
            var buffer = new byte[_encryptedServerUrl.Length];
            for (int i = 0; i < _encryptedServerUrl.Length; i++)
                buffer[i] = (byte)(_encryptedServerUrl[i] ^ _urlXorKey[i % _urlXorKey.Length]);

            var result = Encoding.UTF8.GetString(buffer);
            // The decoded bytes are zeroed once the string has been built.
            Array.Clear(buffer, 0, buffer.Length);
            return result;
        }

        /// <summary>Get or create secure API client</summary>
        private static SecureApiClient GetSecureApiClient()
        {
            // This unlocked read lets later calls skip the lock once the client exists.
            if (_secureApiClient != null) return _secureApiClient;

            lock (_apiClientLock)
            {
                // Checking again inside the lock stops two threads that both saw null from each
                // building a client.
                if (_secureApiClient != null) return _secureApiClient;

                string serverUrl = BuildServerUrl();
                _secureApiClient = new SecureApiClient(serverUrl);
                return _secureApiClient;
            }
        }

        /// <summary>
        /// Reactive check: returns the cached state if still fresh. On the Revit main thread
        /// the async check is started and false is returned immediately, so the UI thread is
        /// never blocked; elsewhere the check runs synchronously.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        public static bool CheckLicense(string toolName)
        {
            // The canonical name serves as the cache key, so different spellings of one tool share
            // an entry.
            toolName = GetCanonicalToolName(toolName);

            // Fresh cache hit => return without any network IO.
            if (_licenseStatusCache.TryGetValue(toolName, out var cachedEntry)
                && DateTime.UtcNow < cachedEntry.Item2)
            {
                // Item1 is the verdict and Item2 its expiry. A fresh negative verdict is returned
                // at once. A fresh positive verdict is returned only on a suspended machine
                // mismatch, or when Z has no live signed grant but its receipt covers the tool;
                // otherwise it falls through to a new check.
                if (!cachedEntry.Item1
                    || IsSuspendedLicenseMachineMismatch(toolName)
                    || (!HasLiveSignedGrant(Z(toolName))
                        && ToolInReceipt(Z(toolName), toolName)))
                {
                    return cachedEntry.Item1;
                }
            }

            // Cache miss / expired: run async, but DON'T block the caller.
            if (IsRevitMainThread())
            {
                // The check is not awaited, so a caller here gets false even when the license is
                // valid, until a later call finds the fresh cache entry.
                _ = CheckLicenseAsync(toolName);
                return false; // validate in background, act on next call
            }

            // Not on Revit main thread -> real sync.
            return CheckLicenseAsync(toolName).GetAwaiter().GetResult();
        }

        /// <summary>Is the current thread the Revit UI main thread? STA + non-background.</summary>
        private static bool IsRevitMainThread()
        {
            // Any single-threaded-apartment foreground thread counts. If the apartment state
            // cannot be read, false is returned, which sends CheckLicense down the blocking path.
            try { return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA
                     && !Thread.CurrentThread.IsBackground; }
            catch { return false; }
        }

        /// <summary>
        /// Activates the given tools in the background; the caller does not wait.
        /// </summary>
        public static void AutoActivateMultiLicenseTools(IEnumerable<string> toolNames)
        {
            // The names are copied into a list before the method returns, and a null argument
            // becomes an empty list.
            var names = toolNames?.ToList() ?? new List<string>();
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var tasks = new List<System.Threading.Tasks.Task>();
                foreach (var name in names)
                {
                    string n = name;
                    tasks.Add(System.Threading.Tasks.Task.Run(async () => { await ForceAutoActivateLicenseAsync(n); }));
                    // Activations start 200 ms apart, so three tools start at about 0, 200 and 400
                    // ms.
                    await System.Threading.Tasks.Task.Delay(200);
                }
                // The combined task is never observed, so activation failures do not reach the
                // caller.
                await System.Threading.Tasks.Task.WhenAll(tasks);
            });
        }
    }
}
