/*
 * Works out which cached tool license applies to a tool name and answers licensing questions from
 * the shared _cachedLicenses map. EnsureLicensesLoaded fills that map, and most public queries
 * call it first; most readers lock _loadLock or _cacheLock while they scan. Tool names go through
 * GetCanonicalToolName and are looked up with Z. ResolveValidationLicense then falls back to
 * pattern-generator, lite and bundle licenses. Plan-type helpers and expiry checks against the
 * trusted clock feed revalidation intervals, offline grace, startup promotional prompts and
 * upgrade-key ordering. An invalid validation result that asks for self-uninstall leads, once per
 * process, to a hidden cleanup script being written and started, and version helpers drive the
 * pending-update notices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Tortabex;
namespace A
{
    public static partial class A
    {
        /// <summary>
        /// Looks up the direct lite license first, then each legacy pattern-generator name in array
        /// order, and returns the first activated entry. It reads _cachedLicenses without taking a
        /// lock.
        /// </summary>
        private static ToolLicense? GetActiveLitePlusOrLiteLicense()
        {
            if (_cachedLicenses.TryGetValue(bva.epy.nC(), out var direct) && direct != null && direct.IsActivated)
            {
                return direct;
            }
            // The first activated legacy entry wins, so when several are active the order of
            // LegacyPatternGeneratorToolNames decides which license is returned.
            string[] legacyPatternNames = LegacyPatternGeneratorToolNames;
            foreach (string name in legacyPatternNames)
            {
                if (_cachedLicenses.TryGetValue(name, out var legacyLicense) && legacyLicense != null && legacyLicense.IsActivated)
                {
                    return legacyLicense;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts three plan codes after uppercasing, and null or empty is never a match. Unlike
        /// IsPatternGeneratorCurrentPaidPlan, it does not accept the so() code but does accept sM()
        /// and sO().
        /// </summary>
        private static bool IsPatternGeneratorFullyPaidOwnedUpServer(string? planType)
        {
            if (string.IsNullOrEmpty(planType))
            {
                return false;
            }
            // Only the input is uppercased, and the codes are compared with ordinal ==, so a match
            // needs a code equal to the uppercased input.
            planType = planType!.ToUpperInvariant();
            if (!(planType == bva.epy.sm() || planType == bva.epy.sM() || planType == bva.epy.sO()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts exactly two plan codes, sm() and so(), after uppercasing; null or empty returns
        /// false.
        /// </summary>
        private static bool IsPatternGeneratorCurrentPaidPlan(string? planType)
        {
            if (string.IsNullOrEmpty(planType))
            {
                return false;
            }
            planType = planType!.ToUpperInvariant();
            return planType == bva.epy.sm() || planType == bva.epy.so();
        }

        /// <summary>
        /// The widest of the three plan checks, accepting five codes. Null becomes an empty string
        /// instead of returning early. MaybeTriggerSelfUninstall also calls it with a validation
        /// Reason, not only with plan types.
        /// </summary>
        private static bool IsPatternGeneratorPaidOwnerForOwnUpgradeOffer(string? planType)
        {
            string value = (planType ?? string.Empty).ToUpperInvariant();
            if (!(value == bva.epy.sm() || value == bva.epy.so() || value == bva.epy.sM() || value == bva.epy.sO() || value == bva.epy.sf()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Schedules the self-uninstall when an invalid result asks for it with a matching reason.
        /// Never throws into the caller.
        /// </summary>
        private static void MaybeTriggerSelfUninstall(LicenseValidationResult? result)
        {
            try
            {
                // The first gate needs a result that exists, is not valid and sets SelfUninstall;
                // any other result leaves the once-per-process flag untouched.
                if (result == null || result.IsValid || !result.SelfUninstall)
                {
                    return;
                }
                // The reason text is uppercased before matching, so a reason equal to an accepted
                // code in any letter case still passes.
                if (!IsPatternGeneratorPaidOwnerForOwnUpgradeOffer(result.Reason))
                {
                    return;
                }
                // The raw token is passed on. ScheduleSelfUninstall validates it, and if the token
                // fails the pattern the script is still written, only without the server call-back
                // block.
                ScheduleSelfUninstall(result.Reason, result.UninstallToken);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the token only if it matches the expected pattern, so arbitrary content
        /// can't be written into the cleanup script; otherwise null.
        /// </summary>
        private static string? ValidateUninstallToken(string? token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            // A null or empty token never reaches the regex because of the check above, so the
            // pattern only ever sees non-empty text.
            if (!Regex.IsMatch(token!, bva.epy.TG()))
            {
                return null;
            }
            return token;
        }

        /// <summary>"MAJOR.MINOR.BUILD" of the running assembly (for the cleanup script's telemetry only).</summary>
        private static string GetInstalledVersionForTelemetry()
        {
            try
            {
                // AssemblyName.Version can be null, which is why the fallback string exists.
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return ((v == null) ? bva.epy.cD() : (v.Major + bva.epy.aD() + v.Minor + bva.epy.aD() + v.Build));
            }
            catch
            {
                return bva.epy.cD();
            }
        }

        /// <summary>
        /// Fire-and-forget report of a cleanup stage. Best-effort only - swallows all exceptions.
        /// </summary>
        private static void FireAndForgetIntentCallback(string? token, string stage)
        {
            // With no token there is nothing to report against, so no request is made at all.
            if (token == null)
            {
                return;
            }
            // Task.Run moves the HTTP call off the caller's thread. The task is never awaited, so
            // the caller never sees its result or its failure.
            Task.Run(async () =>
            {
                try
                {
                    using HttpClient http = new HttpClient
                    {
                        Timeout = TimeSpan.FromSeconds(5.0)
                    };
                    using StringContent content = new StringContent(JsonSerializer.Serialize(new
                    {
                        token = token,
                        stage = stage
                    }), Encoding.UTF8, bva.epy.nn());
                    // Awaits the response only so the request can complete. The status code is not
                    // checked, and any exception, including the five-second timeout, ends in the
                    // empty catch.
                    await http.PostAsync(BuildServerUrl() + bva.epy.TF(), content);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Writes a per-process cleanup script next to the local application data and starts it hidden.
        /// The script removes the install folder this assembly runs from. Runs at most once per process.
        /// </summary>
        private static void ScheduleSelfUninstall(string? reason, string? uninstallToken = null)
        {
            // The token is validated before the once-only flag is set, so a bad token still uses
            // up the single scheduling slot and the script runs without the call-back block.
            uninstallToken = ValidateUninstallToken(uninstallToken);
            // Interlocked.Exchange sets the flag to 1 atomically and returns the old value. Only
            // the first caller in the process sees 0 and goes on, and later or concurrent calls
            // return at once.
            if (Interlocked.Exchange(ref _selfUninstallScheduled, 1) != 0)
            {
                return;
            }
            try
            {
                // The folder of the executing assembly is the one the script targets. An empty
                // Location, as for an assembly loaded from bytes, yields an empty path and the
                // method stops.
                string installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
                {
                    // Returning here leaves the flag at 1, so no later call in this process tries
                    // again; only an exception below resets it.
                    return;
                }
                // Removing the trailing backslash makes GetFileName return the last folder name.
                // For example, C:\X\Y\ becomes C:\X\Y, with leaf Y and ancestor C:\X.
                string normalized = Path.GetFullPath(installPath).TrimEnd('\\');
                string leafExpected = Path.GetFileName(normalized);
                string ancestorPath = Path.GetDirectoryName(normalized) ?? string.Empty;
                // The normalized path must contain one marker string anywhere, and its last folder
                // must equal a fixed name, both compared ignoring case. If either test fails, no
                // script is written.
                if (normalized.IndexOf(bva.epy.Tg(), StringComparison.OrdinalIgnoreCase) < 0 || !string.Equals(leafExpected, bva.epy.HR(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // The lock file path is in the parent folder, beside the install folder rather
                // than inside it, and is written into the script.
                string lockPath = Path.Combine(ancestorPath, bva.epy.TH());
                // The current process id is inserted twice into one script line.
                int revitPid = Process.GetCurrentProcess().Id;
                // The script folder under local application data has the same fixed name the
                // install folder's leaf must match above.
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), bva.epy.HR());
                try
                {
                    // A failure to create the folder is ignored here. If the folder is then
                    // missing, WriteAllText throws and the outer catch resets the flag.
                    Directory.CreateDirectory(logDir);
                }
                catch
                {
                }
                // Despite the variable name, this is the path of the script file itself. Its name
                // joins a prefix, a UTC timestamp in a fixed format and a suffix, so separate runs
                // get separate files.
                string logPath = Path.Combine(logDir, bva.epy.Th() + DateTime.UtcNow.ToString(bva.epy.TI()) + bva.epy.Ti());
                // Lines are appended in a fixed order: header lines, the process-id line, the
                // install-path and lock-path lines, an optional call-back block, and a closing
                // line.
                StringBuilder script = new StringBuilder();
                script.AppendLine(bva.epy.TJ());
                script.AppendLine(bva.epy.Tj());
                script.AppendLine(bva.epy.TK());
                script.AppendLine(bva.epy.Tk() + revitPid + bva.epy.TL() + revitPid + bva.epy.Tl());
                script.AppendLine(bva.epy.TM());
                script.AppendLine(bva.epy.Tm() + normalized + bva.epy.dc());
                script.AppendLine(bva.epy.TN() + lockPath + bva.epy.dc());
                // Only a token that matched the pattern is embedded; a null token leaves out the
                // whole call-back block.
                if (uninstallToken != null)
                {
                    string uninstallUrl = BuildServerUrl() + bva.epy.Tn();
                    // The payload joins the validated token with the three-part installed version.
                    // The line two below uses this payload twice and the URL twice.
                    string ph = bva.epy.TO() + uninstallToken + bva.epy.To() + GetInstalledVersionForTelemetry();
                    script.AppendLine(bva.epy.TP() + normalized + bva.epy.Tp());
                    script.AppendLine(bva.epy.TQ());
                    script.AppendLine(bva.epy.Tq() + ph + bva.epy.TR() + uninstallUrl + bva.epy.Tr() + ph + bva.epy.TS() + uninstallUrl + bva.epy.Ts());
                }
                script.AppendLine(bva.epy.TT());
                // WriteAllText replaces any existing file at that path.
                File.WriteAllText(logPath, script.ToString());
                // The interpreter is started directly, with no shell and no window, in the script
                // folder, and the script path is passed inside the argument string.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = bva.epy.Tt(),
                    Arguments = bva.epy.TU() + logPath + bva.epy.dc(),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = logDir
                };
                // Process.Start does not wait, so the script runs on its own while this process
                // continues.
                Process.Start(psi);
                // Reports the scheduled stage only when a validated token exists;
                // FireAndForgetIntentCallback returns at once for null.
                FireAndForgetIntentCallback(uninstallToken, bva.epy.Tu());
            }
            catch
            {
                // An exception after the flag was set puts it back to 0, so a later call may try
                // again. The early returns above do not do this.
                Interlocked.Exchange(ref _selfUninstallScheduled, 0);
            }
        }

        /// <summary>
        /// True when the trimmed plan type equals either of two codes, ignoring case. These are the
        /// two codes that get 24 and 72 hours in GetRevalidationIntervalForLicense.
        /// </summary>
        private static bool HasShortRevalidationPlan(ToolLicense? license)
        {
            if (license == null)
            {
                return false;
            }
            string planType = license.PlanType?.Trim() ?? string.Empty;
            return string.Equals(planType, bva.epy.TV(), StringComparison.OrdinalIgnoreCase) || string.Equals(planType, bva.epy.Tv(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPurchaseExpired(ToolLicense? license)
        {
            // A missing license counts as expired, so callers treat null the same as a lapsed
            // purchase.
            if (license == null)
            {
                return true;
            }
            // Uses the time from ServerTimeVerifier rather than the local clock for the
            // comparison.
            DateTime utcNow = global::Tortabex.Security.ServerTimeVerifier.GetTrustedUtcNow();
            try
            {
                return AuthorizationDeadline.IsExpired(license.ExpiryDate, utcNow);
            }
            catch
            {
                // If AuthorizationDeadline throws, a plain comparison is used instead, where an
                // expiry exactly equal to now counts as expired.
                return license.ExpiryDate <= utcNow;
            }
        }

        /// <summary>
        /// Converts any DateTime to UTC. Utc is returned as is, Local is converted, and Unspecified
        /// is treated as local time first. For example, an Unspecified 12:00 on a UTC+2 machine
        /// becomes 10:00 UTC.
        /// </summary>
        private static DateTime ToUtcKind(DateTime value)
        {
            try
            {
                if (value.Kind == DateTimeKind.Utc)
                {
                    return value;
                }
                if (value.Kind == DateTimeKind.Local)
                {
                    return value.ToUniversalTime();
                }
                return DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
            }
            catch
            {
                // A conversion error gives the current UTC time instead of propagating.
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Chooses how long a license may go between server checks. One plan code gets 24 hours and
        /// two others get 72 hours. Fully paid licenses get 7 days, and everything else, including
        /// null, gets 72 hours.
        /// </summary>
        private static TimeSpan GetRevalidationIntervalForLicense(ToolLicense? license)
        {
            if (license == null)
            {
                return TimeSpan.FromHours(72.0);
            }
            string planType = license.PlanType?.Trim() ?? string.Empty;
            if (string.Equals(planType, bva.epy.TV(), StringComparison.OrdinalIgnoreCase))
            {
                return TimeSpan.FromHours(24.0);
            }
            // This branch comes before IsFullyPaidLicense, so the sD() plan code, which this class
            // treats as trial, keeps 72 hours whatever IsFullyPaidLicense would say.
            if (string.Equals(planType, bva.epy.Tv(), StringComparison.OrdinalIgnoreCase) || string.Equals(planType, bva.epy.sD(), StringComparison.OrdinalIgnoreCase))
            {
                return TimeSpan.FromHours(72.0);
            }
            if (IsFullyPaidLicense(license))
            {
                return TimeSpan.FromDays(7.0);
            }
            return TimeSpan.FromHours(72.0);
        }

        /// <summary>
        /// Tries candidates in a fixed order and returns the first activated one. The order is the
        /// tool's own license, then the pattern-generator license for pattern tools, then the lite
        /// license when the tool allows it, then the bundle license.
        /// </summary>
        private static ToolLicense? ResolveValidationLicense(string toolName)
        {
            toolName = GetCanonicalToolName(toolName);
            ToolLicense? license = Z(toolName);
            if (license != null && license.IsActivated)
            {
                return license;
            }
            if (IsPatternGeneratorTool(toolName))
            {
                license = Z(bva.epy.TW());
                if (license != null && license.IsActivated)
                {
                    return license;
                }
            }
            if (CanUseLitePlusOrLiteLicense(toolName))
            {
                license = GetActiveLitePlusOrLiteLicense();
                if (license != null && license.IsActivated)
                {
                    return license;
                }
            }
            license = Z(bva.epy.Te());
            if (license != null && license.IsActivated)
            {
                return license;
            }
            // If nothing is activated, the tool's own entry is returned as is, possibly null or
            // inactive, so callers still have to check IsActivated.
            return Z(toolName);
        }

        /// <summary>
        /// One key can be cached under several tool names, so this finds the newest validation time
        /// across all entries sharing the key. The result is UTC, or MinValue for a blank key or no
        /// match.
        /// </summary>
        private static DateTime GetLastSuccessfulValidationTimeForLicense(string? licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return DateTime.MinValue;
            }
            DateTime latest = DateTime.MinValue;
            // _lastValidationTime and _cachedLicenses are read together under _cacheLock so that
            // the tool-name-to-key pairing stays consistent during the scan.
            lock (_cacheLock)
            {
                foreach (KeyValuePair<string, DateTime> kv in _lastValidationTime)
                {
                    ToolLicense cached;
                    if (_cachedLicenses.TryGetValue(kv.Key, out cached) && cached != null && string.Equals(cached.LicenseKey, licenseKey, StringComparison.Ordinal))
                    {
                        // Stored times can have any Kind, so each is converted before comparing.
                        // On a UTC+2 machine, 09:00 Utc and 08:00 Unspecified become 09:00 and
                        // 06:00, and 09:00 wins.
                        DateTime utc = ToUtcKind(kv.Value);
                        if (utc > latest)
                        {
                            latest = utc;
                        }
                    }
                }
            }
            return latest;
        }

        /// <summary>
        /// True only when an activated license has gone longer than MaxOfflineWithoutConnectivity
        /// without a successful check, by either of two measures. Known not-licensed names and
        /// missing or inactive licenses give false.
        /// </summary>
        public static bool IsOfflineValidationBeyondConnectivityGrace(string toolName)
        {
            string canonicalToolName = GetCanonicalToolName(toolName);
            // A name that matches a known not-licensed reason skips the whole check and never
            // counts as past the grace period.
            if (IsKnownNotLicensedReason(canonicalToolName))
            {
                return false;
            }
            EnsureLicensesLoaded();
            ToolLicense? license = ResolveValidationLicense(canonicalToolName);
            if (license == null || !license.IsActivated)
            {
                return false;
            }
            DateTime lastValidation = GetLastSuccessfulValidationTimeForLicense(license.LicenseKey);
            // With no recorded validation, the purchase date is the starting point, so a license
            // never validated since purchase ages from that date.
            if (lastValidation == DateTime.MinValue)
            {
                lastValidation = ToUtcKind(license.PurchaseDate);
            }
            // The local UTC clock is used here, while the cached-result check below uses the trusted clock.
            if (DateTime.UtcNow - lastValidation > MaxOfflineWithoutConnectivity)
            {
                return true;
            }
            // The second measure uses a cached fresh result whose server time is set and measures
            // its age with the trusted clock. It can return true when that server time is older
            // than the grace span, even if the local-clock test above passed.
            return TryGetCachedFreshResultForLicense(license, out var cachedResult) && cachedResult!.ServerTimeUtc != DateTime.MinValue && global::Tortabex.Security.ServerTimeVerifier.GetTrustedUtcNow() - cachedResult.ServerTimeUtc > MaxOfflineWithoutConnectivity;
        }

        /// <summary>
        /// Only four tool names can be excluded; any other name returns false before any license
        /// lookup.
        /// </summary>
        private static bool IsToolExcludedFromBundle(string toolName)
        {
            string canonicalToolName = GetCanonicalToolName(toolName);
            if (!string.Equals(canonicalToolName, bva.epy.Tw(), StringComparison.OrdinalIgnoreCase) && !string.Equals(canonicalToolName, bva.epy.TX(), StringComparison.OrdinalIgnoreCase) && !string.Equals(canonicalToolName, bva.epy.Tx(), StringComparison.OrdinalIgnoreCase) && !string.Equals(canonicalToolName, bva.epy.TY(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            ToolLicense? license = Z(toolName);
            if (license == null || !license.IsActivated || string.IsNullOrEmpty(license.LicenseKey))
            {
                return false;
            }
            // A nullable flag compared with == false, so only an explicit false excludes; null or
            // true goes on to the bundle check.
            if (license.AllBundleIncludesExtendedTools == false)
            {
                return true;
            }
            ToolLicense? bundleLicense = Z(bva.epy.Te());
            // The bundle entry counts only when it carries the same key as the tool's license and
            // has its own flag explicitly false.
            if (bundleLicense != null && string.Equals(bundleLicense.LicenseKey, license.LicenseKey, StringComparison.Ordinal) && bundleLicense.AllBundleIncludesExtendedTools == false)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when every security check passes and the license is activated, valid
        /// for the tool and not expired by the trusted clock. It returns false on any failure, and
        /// each failed security check records LastErrorMessage.
        /// </summary>
        private static bool ShouldSkipLicenseSave(string toolName, ToolLicense license)
        {
            if (!global::Tortabex.Security.IntegrityGuard.IsTrusted())
            {
                LastErrorMessage = bva.epy.Ty();
                return false;
            }
            if (!global::Tortabex.Security.ServerTimeVerifier.ValidateSystemTime())
            {
                LastErrorMessage = bva.epy.TZ();
                return false;
            }
            if (global::Tortabex.Security.ServerTimeVerifier.IsRapidValidationDetected())
            {
                LastErrorMessage = bva.epy.Tz();
                return false;
            }
            // Only this failure also sets _licenseFileSaveBlocked, so the block is remembered
            // beyond this call.
            if (!global::A.c.B())
            {
                LastErrorMessage = bva.epy.tA();
                _licenseFileSaveBlocked = true;
                return false;
            }
            if (!license.IsActivated || !IsLicenseValid(license, toolName))
            {
                return false;
            }
            DateTime now = global::Tortabex.Security.ServerTimeVerifier.GetTrustedUtcNow();
            // Uses <, so an expiry exactly equal to now still passes here, while the fallback in
            // IsPurchaseExpired uses <=.
            if (license.ExpiryDate < now)
            {
                return false;
            }
            return true;
        }

        private static bool IsToolCheckBypassed(string toolName)
        {
            return false;
        }

        public static bool UpdateChecksEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>Uppercases and removes hyphens and whitespace.</summary>
        private static string NormalizeEmailForMatching(string email)
        {
            // Null, empty or all-whitespace input gives an empty string. For example, " a-b c "
            // becomes "ABC".
            if (string.IsNullOrWhiteSpace(email))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(email.Length);
            string text = email;
            foreach (char ch in text)
            {
                if (ch != '-' && ch != ' ' && !char.IsWhiteSpace(ch))
                {
                    sb.Append(char.ToUpperInvariant(ch));
                }
            }
            return sb.ToString();
        }

        private static bool IsLicensedEmailHashInWhitelist(string licensedEmail)
        {
            // Callers in this class pass a license key here, so the normalization applies to that
            // key. Empty input never matches.
            string normalized = NormalizeEmailForMatching(licensedEmail);
            if (normalized.Length == 0)
            {
                return false;
            }
            using SHA256 sha = SHA256.Create();
            // A fixed prefix is placed before the normalized text, so the stored hashes only match
            // digests built with the same prefix.
            string serverPepperAndLoweredEmail = bva.epy.ta() + normalized;
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(serverPepperAndLoweredEmail));
            // BitConverter.ToString gives uppercase hex pairs joined by a separator. Removing the
            // separator and lowercasing gives plain hex, so bytes 0xAB 0x01 become "ab01".
            string hex = BitConverter.ToString(hash).Replace(bva.epy.Bt(), string.Empty).ToLowerInvariant();
            return LegacyPromoWhitelistHashes.Contains(hex);
        }

        public static void RefreshLicensesForStartupPrompts()
        {
            // Load failures are swallowed, so startup prompts go on with whatever is already
            // cached.
            try
            {
                EnsureLicensesLoaded();
            }
            catch
            {
            }
        }

        public static void RunStartupPromotionalFlowsIfNeeded()
        {
            // Runs once per process. The flag is set before the work, so even an exception inside
            // prevents a second run.
            if (_startupPromotionalFlowRan)
            {
                return;
            }
            _startupPromotionalFlowRan = true;
            try
            {
                RefreshLicensesForStartupPrompts();
                // Anyone who already holds a new-tools license is never offered it.
                if (HasActiveNewToolsLicense())
                {
                    return;
                }
                // The offer needs eligibility and a registry that does not suppress it.
                // Eligibility means an active lifetime license, no new-tools license and a
                // whitelisted key.
                if (IsEligibleForNewToolsOffer() && !PixyStartupPromoRegistry.IsNewToolsOfferSuppressed())
                {
                    // The flow's return value is ignored here.
                    PixyStartupPromotionalWindows.ShowNewToolsUpgradeFlow(GetFirstStoredLicenseKey());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the new-tools upgrade flow when one of the eligible tools is used.
        /// </summary>
        /// <returns>True if the upgrade flow was shown, false otherwise</returns>
        public static bool TryShowNewUserCustomToolStarterPopup(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
            {
                // Blank names return false before the cache is touched.
                return false;
            }
            string canonicalToolName = GetCanonicalToolName(toolName);
            // Three names use case-sensitive == and one is compared ignoring case.
            // GetCanonicalToolName returns these exact canonical strings, so the difference only
            // affects names it passes through unchanged.
            bool isToolCommand = canonicalToolName == bva.epy.TX() || canonicalToolName == bva.epy.Tx() || canonicalToolName == bva.epy.TY() || string.Equals(canonicalToolName, bva.epy.Tw(), StringComparison.OrdinalIgnoreCase);
            if (!isToolCommand)
            {
                return false;
            }
            try
            {
                RefreshLicensesForStartupPrompts();
                if (PixyStartupPromoRegistry.IsNewToolsOfferSuppressed())
                {
                    return false;
                }
                // Requires an active lifetime license but, unlike IsEligibleForNewToolsOffer, does
                // not check whether a new-tools license is already held.
                if (!HasActiveLifetimeLicense())
                {
                    return false;
                }
                string licenseKey = GetFirstStoredLicenseKey();
                // The first stored key must hash into the whitelist, and an empty key fails before
                // any hashing.
                if (string.IsNullOrWhiteSpace(licenseKey) || !IsLicensedEmailHashInWhitelist(licenseKey))
                {
                    return false;
                }
                return PixyStartupPromotionalWindows.ShowNewToolsUpgradeFlow(licenseKey);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Does not call EnsureLicensesLoaded, so it reflects only what is already cached. Every
        /// entry counts, whatever its tool.
        /// </summary>
        public static bool HasActiveLicenses()
        {
            lock (_loadLock)
            {
                foreach (ToolLicense license in _cachedLicenses.Values)
                {
                    if (license != null && license.IsActivated && !IsPurchaseExpired(license))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Same as HasActiveLicenses but excludes Trial; used for trial banner logic.</summary>
        public static bool HasActiveStandardLicenses()
        {
            EnsureLicensesLoaded();
            lock (_loadLock)
            {
                foreach (ToolLicense license in _cachedLicenses.Values)
                {
                    // Entries whose plan type equals the trial code, ignoring case, are skipped; a
                    // null plan type is not trial and counts.
                    if (license != null && license.IsActivated && !IsPurchaseExpired(license) && !string.Equals(license.PlanType, bva.epy.sD(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// <see langword="true"/> if the machine has a trial license row, or the
        /// trial UI state still has an in-memory trial key.
        /// </summary>
        public static bool HasActiveTrialLicenseIgnoreAttemptCounter()
        {
            EnsureLicensesLoaded();
            // The in-memory trial key counts even when no cache row exists yet.
            if (!string.IsNullOrEmpty(PixyTrialUiState.TrialLicenseKey))
            {
                return true;
            }
            lock (_loadLock)
            {
                foreach (ToolLicense license in _cachedLicenses.Values)
                {
                    // Neither activation nor expiry is checked, so an inactive or expired trial
                    // row still gives true.
                    if (license != null && string.Equals(license.PlanType, bva.epy.sD(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Distinct, non-empty activated license keys for new-tool upgrade.
        /// Order: non-expired non-trial first, then trial, then expired.
        /// </summary>
        public static List<string> GetActiveLicenseKeysForUpgradeTokenPriority()
        {
            // Example: entries A active, B trial, C expired, and " a" repeating A give [A, B, C],
            // because the repeat is dropped.
            EnsureLicensesLoaded();
            List<string> normalActive = new List<string>();
            List<string> trialActive = new List<string>();
            List<string> expired = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_loadLock)
            {
                foreach (ToolLicense license in _cachedLicenses.Values)
                {
                    if (license != null && license.IsActivated && !string.IsNullOrWhiteSpace(license.LicenseKey))
                    {
                        string key = license.LicenseKey.Trim();
                        // Duplicates are found on the trimmed key ignoring case, but the untrimmed
                        // key is what goes into the list, so the first occurrence's original text
                        // is kept.
                        if (seen.Add(key))
                        {
                            bool isTrial = string.Equals(license.PlanType, bva.epy.sD(), StringComparison.OrdinalIgnoreCase);
                            // Expiry is checked before the trial code, so an expired trial lands
                            // in the expired group.
                            if (IsPurchaseExpired(license))
                            {
                                expired.Add(license.LicenseKey);
                            }
                            else if (isTrial)
                            {
                                trialActive.Add(license.LicenseKey);
                            }
                            else
                            {
                                normalActive.Add(license.LicenseKey);
                            }
                        }
                    }
                }
            }
            normalActive.AddRange(trialActive);
            normalActive.AddRange(expired);
            return normalActive;
        }

        /// <summary>First line from <see cref="GetActiveLicenseKeysForUpgradeTokenPriority"/>, or <see langword="null"/>.</summary>
        public static string? GetPreferredUpgradeLicenseToken()
        {
            // The call reloads licenses and builds the ordered list; an empty list gives null,
            // otherwise the highest-priority key is returned.
            List<string> ordered = GetActiveLicenseKeysForUpgradeTokenPriority();
            if (ordered.Count <= 0)
            {
                return null;
            }
            return ordered[0];
        }

        /// <summary>
        /// Returns the first cached activated, non-expired, non-trial license with a key, or null.
        /// </summary>
        private static ToolLicense? GetFirstNonExpiredActivatedLicenseOrNull()
        {
            EnsureLicensesLoaded();
            lock (_loadLock)
            {
                foreach (ToolLicense license in _cachedLicenses.Values)
                {
                    // When several licenses qualify, the result depends on the dictionary's
                    // enumeration order.
                    if (license != null && license.IsActivated && !string.IsNullOrWhiteSpace(license.LicenseKey) && !IsPurchaseExpired(license) && !string.Equals(license.PlanType, bva.epy.sD(), StringComparison.OrdinalIgnoreCase))
                    {
                        return license;
                    }
                }
            }
            return null;
        }

        public static Task<UpgradeOffer?> GetUpgradePathForUiAsync()
        {
            return GetDetailedUpgradePathForUiAsync(null);
        }

        public static bool IsActiveLicenseKey(string licenseKey)
        {
            // Does not call EnsureLicensesLoaded. Both sides are trimmed and compared ignoring
            // case, and expired licenses do not count.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return false;
            }
            lock (_loadLock)
            {
                foreach (ToolLicense license in _cachedLicenses.Values)
                {
                    if (license != null && license.IsActivated && string.Equals(license.LicenseKey?.Trim(), licenseKey.Trim(), StringComparison.OrdinalIgnoreCase) && !IsPurchaseExpired(license))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool HasLicenseForTool(string toolName)
        {
            // Unlike ResolveValidationLicense, only the tool's own license and, for bundle-covered
            // tools, the bundle license count, and expiry is not checked.
            EnsureLicensesLoaded();
            toolName = GetCanonicalToolName(toolName);
            ToolLicense? license = Z(toolName);
            if (license != null && license.IsActivated)
            {
                return true;
            }
            if (IsBundleCoveredTool(toolName))
            {
                ToolLicense? bundleLicense = GetBundleLicenseForTool(toolName);
                return bundleLicense != null && bundleLicense.IsActivated;
            }
            return false;
        }

        private static bool HasActiveNonExpiredLicense(string toolName)
        {
            // Needs activation and no expiry by the trusted clock; there is no loading and no
            // fallback to other licenses.
            toolName = GetCanonicalToolName(toolName);
            ToolLicense? license = Z(toolName);
            return license != null && license.IsActivated && !IsPurchaseExpired(license);
        }

        private static bool HasActiveLifetimeLicense()
        {
            // Checks four specific tool entries in order and returns true at the first one that is
            // activated, not expired and a lifetime license.
            foreach (string toolName in new string[] { bva.epy.nC(), bva.epy.TE(), bva.epy.TW(), bva.epy.tB() })
            {
                ToolLicense? license = Z(toolName);
                if (license != null && license.IsActivated && !IsPurchaseExpired(license) && IsLifetimeLicense(license))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasActiveNewToolsLicense()
        {
            // The bundle license is checked first, then the three individual new tools; any one
            // active, unexpired license is enough.
            if (HasActiveNonExpiredLicense(bva.epy.Te()))
            {
                return true;
            }
            return HasActiveNonExpiredLicense(bva.epy.TX()) || HasActiveNonExpiredLicense(bva.epy.Tx()) || HasActiveNonExpiredLicense(bva.epy.TY());
        }

        private static bool HasNoActiveLicenses()
        {
            return !HasActiveLicenses();
        }

        private static bool IsEligibleForNewToolsOffer()
        {
            // Applies the same license checks as HasActiveNewToolsLicense, inverted, plus a
            // lifetime prerequisite and the whitelist check on the first stored key.
            if (!HasActiveLifetimeLicense())
            {
                return false;
            }
            if (HasActiveNonExpiredLicense(bva.epy.Te()))
            {
                return false;
            }
            if (HasActiveNonExpiredLicense(bva.epy.TX()))
            {
                return false;
            }
            if (HasActiveNonExpiredLicense(bva.epy.Tx()))
            {
                return false;
            }
            if (HasActiveNonExpiredLicense(bva.epy.TY()))
            {
                return false;
            }
            string licenseKey = GetFirstStoredLicenseKey();
            return !string.IsNullOrWhiteSpace(licenseKey) && IsLicensedEmailHashInWhitelist(licenseKey);
        }

        private static string GetFirstStoredLicenseKey()
        {
            // The bundle entry is checked before the other four. The first non-blank key is
            // returned trimmed, and activation is not required.
            foreach (string toolName in new string[] { bva.epy.Te(), bva.epy.nC(), bva.epy.TE(), bva.epy.TW(), bva.epy.tB() })
            {
                ToolLicense? license = Z(toolName);
                if (license != null && !string.IsNullOrWhiteSpace(license.LicenseKey))
                {
                    return license.LicenseKey.Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Cuts build metadata after '+', then a pre-release tag after '-', then repeatedly removes
        /// two characters while the fixed suffix ends the string. For example, " 1.2.0-beta+meta "
        /// becomes "1.2.0" before the suffix loop.
        /// </summary>
        private static string NormalizeVersionString(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return version;
            }
            version = version.Trim();
            // '+' is cut before '-', so a hyphen inside the metadata part goes with it.
            int plusIndex = version.IndexOf('+', StringComparison.Ordinal);
            if (plusIndex >= 0)
            {
                version = version.Substring(0, plusIndex).TrimEnd();
            }
            int dashIndex = version.IndexOf('-', StringComparison.Ordinal);
            if (dashIndex >= 0)
            {
                version = version.Substring(0, dashIndex).TrimEnd();
            }
            while (version.EndsWith(bva.epy.tb(), StringComparison.Ordinal))
            {
                version = version.Substring(0, version.Length - 2);
            }
            return version.Trim();
        }

        /// <summary>
        /// Sorts empty before non-empty. Otherwise it compares as System.Version, where "1.10" is
        /// greater than "1.9". If either side fails to parse, it compares ordinally, where "1.10"
        /// is less than "1.9".
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            if (string.IsNullOrEmpty(left) && string.IsNullOrEmpty(right))
            {
                return 0;
            }
            if (string.IsNullOrEmpty(left))
            {
                return -1;
            }
            if (string.IsNullOrEmpty(right))
            {
                return 1;
            }
            try
            {
                Version leftVersion = new Version(left);
                Version rightVersion = new Version(right);
                // Version treats missing parts as lower, so "1.2" compares less than "1.2.0".
                return leftVersion.CompareTo(rightVersion);
            }
            catch (Exception)
            {
                return string.Compare(left, right, StringComparison.Ordinal);
            }
        }

        public static bool ShowPendingUpdateNotification(UIDocument uidoc)
        {
            // Shows nothing unless a pending version was recorded. It returns true once the modal
            // window closes, and false if nothing was pending or showing failed.
            if (string.IsNullOrEmpty(_pendingUpdateVersion))
            {
                return false;
            }
            try
            {
                // A null message or current version falls back to default text before the versions
                // are joined.
                string message = (_pendingUpdateMessage ?? bva.epy.tC()) + bva.epy.tc() + (_currentVersion ?? bva.epy.tD()) + bva.epy.td() + _pendingUpdateVersion;
                string buttonText = bva.epy.tE();
                new UpdateNotificationWindow(_pendingUpdateVersion, message, buttonText).ShowDialog();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void ShowPendingUpdateTaskDialog()
        {
            if (string.IsNullOrEmpty(_pendingUpdateVersion))
            {
                return;
            }
            try
            {
                // Builds the same text as ShowPendingUpdateNotification plus a trailing part and
                // shows it in a task dialog; failures are ignored.
                string message = (_pendingUpdateMessage ?? bva.epy.tC()) + bva.epy.tc() + (_currentVersion ?? bva.epy.tD()) + bva.epy.td() + _pendingUpdateVersion + bva.epy.te();
                TaskDialog.Show(bva.epy.tF(), message);
            }
            catch
            {
            }
        }

        public static bool HasPendingUpdate()
        {
            return !string.IsNullOrEmpty(_pendingUpdateVersion);
        }

        public static bool ShouldShowPendingUpdateAtStartup()
        {
            // Both a pending version and the startup-prompt flag are needed.
            return HasPendingUpdate() && _pendingUpdateStartupPrompt;
        }

        public static string GetCurrentVersion()
        {
            return _currentVersion;
        }

        internal static string GetDisplayVersion()
        {
            try
            {
                Assembly assembly = typeof(A).Assembly;
                // Prefers the informational version with any "+metadata" cut off, so
                // "2.1.0+abc123" gives "2.1.0". A '+' at index 0 leaves the string whole.
                string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(informationalVersion))
                {
                    int plusIndex = informationalVersion.IndexOf('+');
                    return plusIndex > 0 ? informationalVersion.Substring(0, plusIndex) : informationalVersion;
                }
                // Without an informational version, the three-part assembly version is used, and
                // the fallback text covers a missing version or a reflection failure.
                return assembly.GetName().Version?.ToString(3) ?? bva.epy.tf();
            }
            catch
            {
                return bva.epy.tf();
            }
        }

        /// <summary>
        /// SHA-256 of the executing assembly file (hex lowercase), cached.
        /// Returns the empty string on any I/O failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetBuildHash()
        {
            // The cached value is returned after the first call, including an empty result, so a
            // failed hash is never retried.
            if (_buildHash != null)
            {
                return _buildHash;
            }
            try
            {
                string location = typeof(A).Assembly.Location;
                if (string.IsNullOrEmpty(location) || !File.Exists(location))
                {
                    return _buildHash = string.Empty;
                }
                using SHA256 sha = SHA256.Create();
                using FileStream stream = File.OpenRead(location);
                // Convert.ToHexString gives uppercase, hence the lowercase step.
                _buildHash = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            }
            catch
            {
                _buildHash = string.Empty;
            }
            return _buildHash;
        }

        public static string GetPendingUpdateVersion()
        {
            return _pendingUpdateVersion;
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static Task<bool> CheckLicenseAsync(string toolName)
        {
            // Passes a default token, so this check cannot be canceled.
            return af(toolName, default(CancellationToken));
        }

        /// <summary>
        /// Maps tool name variants onto their canonical tool identifiers.
        /// </summary>
        public static string GetCanonicalToolName(string toolName)
        {
            // Rules run in order and the first match wins, mostly as case-insensitive substring
            // tests; a name matching none comes back unchanged. The first and last rules both need
            // tG(), so a name with Pj(), tG() and tK() maps to the first result.
            if (string.IsNullOrEmpty(toolName))
            {
                return string.Empty;
            }
            if (toolName.IndexOf(bva.epy.Pj(), StringComparison.OrdinalIgnoreCase) >= 0 && toolName.IndexOf(bva.epy.tG(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return bva.epy.nC();
            }
            if (toolName.IndexOf(bva.epy.tg(), StringComparison.OrdinalIgnoreCase) >= 0 || toolName.Equals(bva.epy.tH(), StringComparison.OrdinalIgnoreCase))
            {
                return bva.epy.TE();
            }
            if (toolName.IndexOf(bva.epy.th(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return bva.epy.tB();
            }
            if (toolName.IndexOf(bva.epy.tI(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return bva.epy.TW();
            }
            if (toolName.IndexOf(bva.epy.oZ(), StringComparison.OrdinalIgnoreCase) >= 0 && toolName.IndexOf(bva.epy.ti(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return bva.epy.Tw();
            }
            if (toolName.IndexOf(bva.epy.tJ(), StringComparison.OrdinalIgnoreCase) >= 0 && toolName.IndexOf(bva.epy.tj(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return bva.epy.TX();
            }
            if (toolName.IndexOf(bva.epy.tK(), StringComparison.OrdinalIgnoreCase) >= 0 && toolName.IndexOf(bva.epy.tG(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return bva.epy.Tx();
            }
            return toolName;
        }
    }
}
