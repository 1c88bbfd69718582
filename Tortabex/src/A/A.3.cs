/*
 * Manages per-tool licenses for the add-in: an in-memory cache of ToolLicense records and
 * last-validation times, filled once from an encrypted local store and written back through
 * SaveLicenses under a write lock. The activation paths c and TryActivateCachedLicense run
 * integrity, clock and protected-storage checks, look up the cached license, and hand it to
 * ValidateAndApplyLicense. That method waits a bounded time for ValidateLicenseOnlineAsync and
 * passes the final decision to icq. Online validation tries a primary claim, then a website claim,
 * then a classic claim endpoint, and drops the cached license when the server's reason no longer
 * allows use. Removal helpers clear the cache, validation times and status cache, update the
 * store, and ask the ribbon to refresh.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.UI;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Tortabex;
using System.Text;
using System.Windows.Controls;
using System.Linq;

namespace A
{
    public static partial class A
    {
        /// <summary>
        /// Maps a bundle name to the tool names it unlocks. Most bundles add one name, and two
        /// alias pairs add a lead tool plus a panel list. The last alias pair always adds four
        /// names and adds the extended set only when includeExtendedBundles is true. A null, empty
        /// or unknown name gives an empty list, and duplicates are removed before returning.
        /// </summary>
        private static List<string> GetBundleToolNames(string bundleName, bool includeExtendedBundles)
        {
            List<string> res = new List<string>();
            if (string.IsNullOrEmpty(bundleName)) return res;

            // The name is lower-cased and trimmed, and the comparisons below are ordinal ==. A
            // branch therefore matches only when the bva.epy value is itself lower-case with no
            // surrounding spaces; " Foo " and "foo" both normalize to "foo".
            string norm = bundleName.ToLowerInvariant().Trim();
            if (norm == bva.epy.sZ())
            {
                res.Add(bva.epy.nC());
            }
            else if (norm == bva.epy.Ta())
            {
                res.Add(bva.epy.TE());
            }
            else if (norm == bva.epy.sz())
            {
                res.Add(bva.epy.tB());
            }
            else if (norm == bva.epy.TA())
            {
                res.Add(bva.epy.TW());
            }
            else if (norm == bva.epy.lh())
            {
                res.Add(bva.epy.Tw());
            }
            else if (norm == bva.epy.TC())
            {
                res.Add(bva.epy.TX());
            }
            else if (norm == bva.epy.Tc())
            {
                res.Add(bva.epy.Tx());
            }
            else if (norm == bva.epy.TD())
            {
                res.Add(bva.epy.TY());
            }
            else if (norm == bva.epy.tk())
            {
                res.Add(bva.epy.tN());
            }
            else if (norm == bva.epy.tL())
            {
                res.Add(bva.epy.NP());
            }
            else if (norm == bva.epy.tl() || norm == bva.epy.Td())
            {
                res.Add(bva.epy.TF());
                // The panel names are appended after the lead tool in list order, so callers see
                // the lead tool first.
                foreach (var name in GeneratePanelToolNames) res.Add(name);
            }
            else if (norm == bva.epy.Tb() || norm == bva.epy.tM())
            {
                res.Add(bva.epy.Tf());
                foreach (var name in ModifyPanelToolNames) res.Add(name);
            }
            else if (norm == bva.epy.sy() || norm == bva.epy.tm())
            {
                // These four names are added whatever the flag says; the block below only extends
                // the list.
                res.Add(bva.epy.nC());
                res.Add(bva.epy.TE());
                res.Add(bva.epy.tB());
                res.Add(bva.epy.TW());

                // With includeExtendedBundles false the result stops at four names; with true it
                // grows by the extended tools and every ModifyPanelToolNames entry.
                if (includeExtendedBundles)
                {
                    res.Add(bva.epy.Tw());
                    res.Add(bva.epy.TX());
                    res.Add(bva.epy.Tx());
                    res.Add(bva.epy.TY());
                    res.Add(bva.epy.Tf());
                    res.Add(bva.epy.TF());
                    foreach (var name in ModifyPanelToolNames) res.Add(name);
                }
            }
            // The set is case-insensitive, and RemoveAll drops each item whose Add returns false.
            // The first spelling therefore wins: ["X", "x", "Y"] becomes ["X", "Y"].
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            res.RemoveAll(x => !seen.Add(x));
            return res;
        }

        /// <summary>For Linear plans shows the account token total; otherwise the bundle tier.</summary>
        private static string GetLicenseSummary(string licensedTools, string planType)
        {
            // The comparison ignores case, and a null planType is not equal, so null or any other
            // plan falls through to the bundle tier.
            if (string.Equals(planType, "Linear", StringComparison.OrdinalIgnoreCase))
                return $"Tokens: {PixyTrialUiState.TokensTotal}{bva.epy.tO()}";
            return GetBundleTier(licensedTools);
        }

        private static string GetBundleTier(string licensedTools)
        {
            // An em dash is the placeholder for "no tier", used here and on every path that finds
            // no match.
            if (string.IsNullOrWhiteSpace(licensedTools)) return "—";

            // Splits on commas, trims each entry and drops blank ones, so "  a , ,b" becomes ["a",
            // "b"].
            var parts = licensedTools.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(p => p.Trim())
                           .Where(p => !string.IsNullOrWhiteSpace(p))
                           .ToArray();

            if (parts.Length == 0) return "—";

            // The super bundle wins wherever it appears in the list and however many other entries
            // there are.
            if (parts.Any(p => string.Equals(p, "PIXYSUPERBUNDLE", StringComparison.OrdinalIgnoreCase)))
                return "Super";

            // Only a single-entry list can map to a named tier. Two or more entries without the
            // super bundle, such as "x,y", return the dash.
            if (parts.Length == 1)
            {
                var n = parts[0].ToLowerInvariant();
                if (n == bva.epy.tl()) return bva.epy.tp();
                if (n == bva.epy.sZ()) return bva.epy.tQ();
                if (n == bva.epy.Ta()) return bva.epy.tq();
                if (n == bva.epy.TA()) return bva.epy.tR();
                if (n == bva.epy.sz()) return bva.epy.tr();
                if (n == bva.epy.lh()) return bva.epy.tS();
                if (n == bva.epy.TC()) return bva.epy.ts();
                if (n == bva.epy.Tc()) return bva.epy.tT();
                if (n == bva.epy.TD()) return bva.epy.tt();
            }

            return "—";
        }

        /// <summary>
        /// Runs the same ordered gates as TryActivateCachedLicense, and the first failing gate
        /// returns false. There is no await in the body, so the work runs synchronously and the
        /// returned task is already complete. Any exception anywhere is turned into false.
        /// </summary>
        public static async Task<bool> c(string licenseKey, string accountEmailOverride = null)
        {
            try
            {
                // The integrity check comes first and sets no message, so a caller sees whatever
                // LastErrorMessage held before.
                if (!global::Tortabex.Security.IntegrityGuard.IsTrusted())
                    return false;

                // A failed time check is reported with a fixed message about the offline grace
                // session before any license is looked at.
                if (!global::Tortabex.Security.ServerTimeVerifier.ValidateSystemTime())
                {
                    LastErrorMessage = "Network unavailable and no grace session on this machine. Connect once while signed in.";
                    return false;
                }

                // A rapid-validation hit returns false silently, leaving LastErrorMessage
                // unchanged.
                if (global::Tortabex.Security.ServerTimeVerifier.IsRapidValidationDetected())
                {
                    return false; 
                }

                // When protected storage is unavailable, the flag is raised so other code can see
                // that local saves are blocked, and nothing is validated.
                if (!global::A.c.B())
                {
                    LastErrorMessage = "Windows protected storage (DPAPI) is unavailable — license is unchanged, but you cannot save local activation. A purchased key onscreen is not enough.";
                    _licenseFileSaveBlocked = true;
                    return false;
                }

                // The canonical name serves both as the lookup key for Z and as the cache key
                // passed on to validation.
                var normalizedKey = GetCanonicalToolName(licenseKey);

                var license = Z(normalizedKey);
                if (license != null)
                {
                    // The license goes online only when a accepts it; otherwise control falls
                    // through to the shared pattern-generator check.
                    if (a(normalizedKey, license))
                    {
                        return ValidateAndApplyLicense(normalizedKey, license);
                    }
                }

                // Pattern-generator tools can also be activated through the license stored under
                // the shared name bva.epy.TW(), which is validated and applied under that shared
                // name.
                if (IsPatternGeneratorTool(normalizedKey))
                {
                    var sharedLicense = Z(bva.epy.TW());
                    if (sharedLicense != null)
                    {
                        if (a(bva.epy.TW(), sharedLicense))
                        {
                            return ValidateAndApplyLicense(bva.epy.TW(), sharedLicense);
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Synchronous twin of c with the same gates in the same order and the same messages. A
        /// change to the checks in one method should be mirrored in the other.
        /// </summary>
        private static bool TryActivateCachedLicense(string licenseKey)
        {
            try
            {
                if (!global::Tortabex.Security.IntegrityGuard.IsTrusted())
                    return false;

                if (!global::Tortabex.Security.ServerTimeVerifier.ValidateSystemTime())
                {
                    LastErrorMessage = "Network unavailable and no grace session on this machine. Connect once while signed in.";
                    return false;
                }

                if (global::Tortabex.Security.ServerTimeVerifier.IsRapidValidationDetected())
                    return false;

                if (!global::A.c.B())
                {
                    LastErrorMessage = "Windows protected storage (DPAPI) is unavailable — license is unchanged, but you cannot save local activation. A purchased key onscreen is not enough.";
                    _licenseFileSaveBlocked = true;
                    return false;
                }

                var normalizedKey = GetCanonicalToolName(licenseKey);
                var license = Z(normalizedKey);
                if (license != null && a(normalizedKey, license))
                    return ValidateAndApplyLicense(normalizedKey, license);

                if (IsPatternGeneratorTool(normalizedKey))
                {
                    var sharedLicense = Z(bva.epy.TW());
                    if (sharedLicense != null && a(bva.epy.TW(), sharedLicense))
                        return ValidateAndApplyLicense(bva.epy.TW(), sharedLicense);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// b is the cache key and w the license. The online result decides only two cases: a
        /// device-type rejection removes the license and returns false, and a success clears the
        /// block flags and stamps the validation time. In every other case the answer comes from
        /// icq(w, b): other rejections, a timeout past five seconds, and any exception.
        /// </summary>
        private static bool ValidateAndApplyLicense(string b, ToolLicense w)
        {
            try
            {
                // The calling thread blocks for up to five seconds. If the task is still running
                // after that, its result is ignored and the method goes on to icq.
                var validationTask = ValidateLicenseOnlineAsync(w, null);
                if (validationTask.Wait(TimeSpan.FromSeconds(5)))
                {
                    var validationResult = validationTask.Result;
                    if (!validationResult.IsValid)
                    {
                        // A null Reason becomes an empty string, and the code is upper-cased so
                        // the literal comparisons below ignore the server's casing.
                        var code = validationResult.Reason?.ToUpperInvariant() ?? "";
                        var isSensitiveDeviceRejection =
                            code == "DEVICE_MISMATCH" || code == "DEVICE_LIMIT_REACHED" ||
                            D(code) ||
                            code == bva.epy.sN() ||
                            code == bva.epy.sP();
                        if (isSensitiveDeviceRejection)
                        {
                            // The block flags change only when f accepts the original, not
                            // upper-cased, reason, and IsHardBlocked then takes G's answer. The
                            // license is removed either way.
                            if (f(validationResult.Reason))
                            {
                                IsBlocked = true;
                                IsHardBlocked = G(validationResult.Reason);
                            }

                            // The server's message is shown when present; otherwise a fixed text
                            // about revocation or the device limit is used.
                            LastErrorMessage = !string.IsNullOrEmpty(validationResult.Message)
                                ? validationResult.Message
                                : "License is no longer valid for this Revit machine (revoked or device limit).";
                            // The removal runs under _cacheLock with clearStore true, so the store
                            // is not rewritten with the remaining entries here.
                            lock (_cacheLock)
                            {
                                RemoveToolLicense(b, true);
                            }
                            // This path returns without calling icq, so a device rejection can
                            // never be overridden by the local check.
                            return false;
                        }
                    }
                    else
                    {
                        IsBlocked = false;
                        IsHardBlocked = false;

                        lock (_cacheLock)
                        {
                            // Records the success time in UTC under the cache key b, replacing any
                            // earlier time.
                            _lastValidationTime.AddOrUpdate(b, DateTime.UtcNow, (k, v) => DateTime.UtcNow);
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached after a success, a non-device rejection, a timeout or a swallowed exception,
            // so icq makes the final call in all of these cases.
            return icq(w, b);
        }

        private static void ScheduleToolHeartbeat(string toolName)
        {
        }

        /// <summary>
        /// Activates a license through the WPF activation job. Six standalone bundle names are
        /// rejected up front with an explanatory message. Otherwise the job runs on an STA thread
        /// and, on success, the store is reloaded from disk. Failures of the job or of the
        /// dispatcher return false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static async Task<bool> D(string toolName, string licenseKey)
        {
            // The bundle names are compared case-insensitively, so "pixytextbundle" is rejected
            // just like the canonical spelling.
            if (new[]
                {
                    BundleAloneHasNoUnlockSystemTools.PixyTextBundle,
                    BundleAloneHasNoUnlockSystemTools.PixyGenerateBundle,
                    BundleAloneHasNoUnlockSystemTools.Pixy3DBundle,
                    BundleAloneHasNoUnlockSystemTools.PixyMbBundle,
                    BundleAloneHasNoUnlockSystemTools.PixyModelBundle,
                    BundleAloneHasNoUnlockSystemTools.PixyPetsBundle,
                }
                .Contains(toolName, StringComparer.OrdinalIgnoreCase))
            {
                LastErrorMessage =
                    "This bundle is not enough for Load now or Create System. Use the Pixy Super Bundle or a licensed system tool (for example Buildingmaker Create or Pixy Create System Powerpack). Other bundles still unlock their own tools after that.";
                return false;
            }

            try
            {
                bool success;
                var job = new PixyWpfLicenseActivationJob(toolName, licenseKey, null);
                // With no license manager dialog open, the job runs on a plain STA task; otherwise
                // it is attached modally to that dialog.
                var wind = Tortabex.PixyEntry.PixyLicenseManagerDialogParent;
                try
                {
                    if (wind == null)
                        success = await PixyWpfHost.RunOnStaTaskAsync(() => job.Execute());
                    else
                        success = await Tortabex.ModuleDialogLauncher.AttachDialogModalAsync(
                            wind,
                            () => PixyWpfHost.RunOnStaTaskAsync(() => job.Execute()),
                            ownOnlyWhenNoChildModalForms: false);
                }
                catch (System.Exception invokeEx)
                {
                    // Dispatcher or window errors are logged to the diagnostics log and treated as
                    // a failed activation, not rethrown.
                    success = false;
                    PixyLicenseDiagnosticsLog.WriteLine(
                        "AddToolLicenseAsyncModal dispatcher: " + invokeEx.GetBaseException().Message);
                }

                if (!success)
                {
                    // LastErrorMessage is not set on this path.
                    return false;
                }

                // Resetting the flag makes EnsureLicensesLoaded reread the encrypted store instead
                // of taking its early return.
                _licensesLoaded = false;
                EnsureLicensesLoaded();
                // Both outcomes below return true. The only difference is that LastErrorMessage is
                // cleared when NeedsRevalidation reports true.
                bool hasValidLicense = NeedsRevalidation(toolName);

                if (hasValidLicense)
                {
                    LastErrorMessage = string.Empty;
                    return true;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions outside the dispatcher block give a user message and a full entry in
                // the diagnostics log.
                LastErrorMessage = "Error adding license: " + ex.GetBaseException().Message;
                PixyLicenseDiagnosticsLog.TryAppend("AddToolLicenseAsyncModal: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Turns a successful validation result into a stored ToolLicense. A null or invalid result
        /// returns false without touching the cache. PurchaseDate is local now, and LicenseType
        /// falls back to a bva.epy default. Any exception, including a failed save at the end,
        /// returns false, even though the cache may already hold the new entries.
        /// </summary>
        private static bool StoreValidatedLicense(string toolName, string licenseKey, LicenseValidationResult validationResult)
        {
            try
            {
                if (validationResult == null || !validationResult.IsValid)
                    return false;

                var license = new ToolLicense
                {
                    ToolName = toolName,
                    LicenseKey = licenseKey,
                    PurchaseDate = DateTime.Now,
                    ExpiryDate = validationResult.ExpirationDate,
                    IsActivated = true,
                    CustomerId = ExtractCustomerId(licenseKey),
                    LicenseType = validationResult.LicenseType ?? bva.epy.tv(),
                    max_devices = validationResult.max_devices,
                    IsLifetime = validationResult.IsLifetime,
                    AllBundleIncludesExtendedTools = validationResult.AllBundleIncludesExtendedTools,
                    PlanType = validationResult.PlanType ?? string.Empty
                };
                // Overwrites any existing entry for this tool, so re-activation replaces the old
                // key and dates.
                _cachedLicenses.AddOrUpdate(toolName, license, (key, existing) => license);

                if (IsPatternGeneratorTool(toolName))
                {
                    // Pattern-generator tools share one key across these nine names. Each name
                    // other than toolName receives its own copy of the record, so all of them
                    // resolve to the same key and expiry.
                    var sharedToolNames = new[]
                    {
                        bva.epy.TW(), bva.epy.tW(), bva.epy.tw(), bva.epy.tX(), bva.epy.tx(),
                        bva.epy.tY(), bva.epy.ty(), bva.epy.tZ(), bva.epy.tz()
                    };
                    foreach (var sharedToolName in sharedToolNames)
                    {
                        if (sharedToolName != toolName)
                        {
                            var sharedLicense = new ToolLicense
                            {
                                ToolName = sharedToolName,
                                LicenseKey = licenseKey,
                                PurchaseDate = license.PurchaseDate,
                                ExpiryDate = license.ExpiryDate,
                                IsActivated = license.IsActivated,
                                CustomerId = license.CustomerId,
                                LicenseType = license.LicenseType,
                                max_devices = license.max_devices,
                                IsLifetime = license.IsLifetime,
                                PlanType = license.PlanType
                            };
                            _cachedLicenses.AddOrUpdate(sharedToolName, sharedLicense, (key, existing) => sharedLicense);
                        }
                    }
                }

                // This stamp uses local DateTime.Now and is keyed by the tool name only, not by
                // the shared names.
                _lastValidationTime.AddOrUpdate(toolName, DateTime.Now, (key, existing) => DateTime.Now);
                lock (_cacheLock)
                {
                    // The receipt is applied under _cacheLock, the same lock
                    // ValidateAndApplyLicense uses when it removes or stamps entries.
                    ApplyConfirmedReceipt(licenseKey, validationResult);
                }
                // Any save exception is caught below and turns the result into false.
                SaveLicenses();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Blocking wrapper over the async D. Task.Run starts D on a pool thread so its
        /// continuations do not need the caller's context. The caller still waits until the
        /// activation job finishes.
        /// </summary>
        [Obsolete("Use AddToolLicenseAsync instead to avoid deadlock")]
        public static bool d(string toolName, string licenseKey)
        {
            try
            {
                return Task.Run(() => D(toolName, licenseKey)).GetAwaiter().GetResult();
            }
            catch (System.Exception ex)
            {
                LastErrorMessage = "Error adding license: " + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>Wipes the local license store and the in-memory licenses.</summary>
        public static Task R()
        {
            // Holding _localStoreWrite makes a concurrent SaveLicenses wait until the caches are
            // cleared, so that save then writes the emptied dictionaries.
            lock (_localStoreWrite)
            {
                global::A.c.a();
                _cachedLicenses.Clear();
                _lastValidationTime.Clear();
                icq();
                a();
                LastErrorMessage = string.Empty;
                // The save-blocked flag is reset, so a later save is attempted again.
                _licenseFileSaveBlocked = false;
            }
            // The trial UI state is cleared outside the store lock. The method does no
            // asynchronous work and returns an already completed task.
            PixyTrialUiState.Clear();
            return Task.CompletedTask;
        }

        [Obsolete("Use RemoveToolLicenseAsync instead to avoid deadlock")]
        public static bool R(string toolName)
        {
            try
            {
                return Task.Run(() => ClearCachedLicenseAsync(toolName)).GetAwaiter().GetResult();
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts a timer only once per process; later calls return while the timer field is set.
        /// The first tick comes after three minutes and the rest every ten minutes.
        /// </summary>
        internal static void StartHeartbeat()
        {
            if (_heartbeatTimer != null)
            {
                return;
            }

            // Each tick only queues the sign-in refresh, so the timer callback returns at once and
            // the validation runs on the thread pool.
            _heartbeatTimer = new System.Threading.Timer(_ => RefreshSignInStateInBackground(), null,
                TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(10));
        }

        private static void RefreshSignInStateInBackground()
        {
            Task.Run(async () =>
            {
                await PixyLoginController.ValidateSignInStateAsync();
            });
        }

        /// <summary>
        /// Shows the license manager as a single modeless window. When a window is already open and
        /// can be brought back, it is reused.
        /// </summary>
        public static void B(UIDocument uiDocument = null)
        {
            if (ModelessToolHost.TryResurface(_licenseWindow))
            {
                return;
            }

            LicenseManagerWindow managerWindow = new LicenseManagerWindow(uiDocument);
            // The window is prepared with the Revit application when a document was passed, before
            // Show is called.
            PixyWpfHost.PrepareModalWindow(managerWindow, uiDocument?.Application);
            _licenseWindow = managerWindow;
            // Clearing the field on close lets the next call create a fresh window instead of
            // trying to resurface a closed one.
            managerWindow.Closed += (sender, e) => _licenseWindow = null;
            managerWindow.Show();
        }

        /// <summary>
        /// Loads the license store once, using double-checked locking on _licensesLoaded. A
        /// CryptographicException on the main path retries the legacy roaming path. A second one
        /// records a message and starts empty. Any other exception also leaves empty caches. Every
        /// path ends with the flag set, so a failed load is not retried until something resets it.
        /// </summary>
        private static void EnsureLicensesLoaded()
        {
            // Fast path without the lock once loading has finished.
            if (_licensesLoaded)
            {
                return;
            }

            lock (_loadLock)
            {
                // Second check inside the lock: another thread may have finished loading while
                // this one waited.
                if (_licensesLoaded)
                {
                    return;
                }

                try
                {
                    string storePath = global::A.c.EncryptedLicenseFilePath;
                    LicenseStorageData storageData;
                    bool loadedFromFallback = false;
                    try
                    {
                        storageData = global::A.c.A<LicenseStorageData>(storePath);
                    }
                    catch (CryptographicException)
                    {
                        try
                        {
                            // The legacy path is read only after the main file fails to decrypt.
                            // Success is flagged so the data is rewritten to the main path below.
                            storageData = global::A.c.A<LicenseStorageData>(global::A.c.LegacyRoamingLicensePath);
                            loadedFromFallback = true;
                        }
                        catch (CryptographicException)
                        {
                            // Both decrypt attempts failed: the error text comes from bva.epy and
                            // the caches start empty.
                            LastErrorMessage = bva.epy.Ua();
                            _cachedLicenses = new ConcurrentDictionary<string, ToolLicense>(StringComparer.OrdinalIgnoreCase);
                            _lastValidationTime = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                            _licensesLoaded = true;
                            return;
                        }
                    }

                    if (storageData != null)
                    {
                        // The loaded dictionaries replace the cache as a whole; a missing section
                        // in the file becomes an empty dictionary.
                        _cachedLicenses = storageData.Licenses ?? new ConcurrentDictionary<string, ToolLicense>(StringComparer.OrdinalIgnoreCase);
                        _lastValidationTime = storageData.LastValidationTimes ?? new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

                        foreach (var license in _cachedLicenses.Values)
                        {
                            // Gives every activated license without a validation time a seed. A
                            // purchase 120 days ago is seeded at now minus 89 days, while a
                            // purchase 10 days ago keeps its PurchaseDate.
                            if (license != null && license.IsActivated && !_lastValidationTime.ContainsKey(license.ToolName))
                            {
                                _lastValidationTime[license.ToolName] = license.PurchaseDate < DateTime.Now.AddDays(-90)
                                    ? DateTime.Now.AddDays(-89)
                                    : license.PurchaseDate;
                            }
                        }

                        // Any non-empty validation map triggers a save, so seeded times are
                        // persisted on the first load.
                        if (_lastValidationTime.Count > 0)
                        {
                            SaveLicenses();
                        }

                        if (loadedFromFallback)
                        {
                            try
                            {
                                // Writes legacy-path data to the main encrypted path. A failure is
                                // ignored because the data is already in memory.
                                SaveLicenses();
                            }
                            catch
                            {
                            }
                        }

                        // A further save runs when W returns true; its failures are ignored as
                        // well.
                        if (W())
                        {
                            try
                            {
                                SaveLicenses();
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        _cachedLicenses = new ConcurrentDictionary<string, ToolLicense>(StringComparer.OrdinalIgnoreCase);
                        _lastValidationTime = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                    }

                    // The flag is set only after the caches are assigned and saved, so threads on
                    // the fast path see a finished load.
                    _licensesLoaded = true;
                }
                catch (Exception)
                {
                    _cachedLicenses = new ConcurrentDictionary<string, ToolLicense>(StringComparer.OrdinalIgnoreCase);
                    _lastValidationTime = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                    _licensesLoaded = true;
                }
            }
        }

        /// <summary>
        /// All writes go through _localStoreWrite, the same lock R holds while clearing, so saves
        /// never interleave with a wipe.
        /// </summary>
        private static void SaveLicenses()
        {
            lock (_localStoreWrite)
            {
                SaveLicensesCore();
            }
        }

        /// <summary>
        /// Writes the current cache and validation-time dictionaries to the encrypted path. Success
        /// clears the save-blocked flag. A LicenseFileSaveException sets that flag from
        /// IsCriticalSecurityFailure, and every exception is rethrown, so callers decide whether to
        /// swallow it.
        /// </summary>
        private static void SaveLicensesCore()
        {
            try
            {
                string storePath = global::A.c.EncryptedLicenseFilePath;
                var storageData = new LicenseStorageData
                {
                    Licenses = _cachedLicenses,
                    LastValidationTimes = _lastValidationTime
                };
                global::A.c.A<LicenseStorageData>(storageData, storePath);
                _licenseFileSaveBlocked = false;
            }
            catch (LicenseFileSaveException saveEx)
            {
                _licenseFileSaveBlocked = saveEx.IsCriticalSecurityFailure;
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Removes every cache entry whose key, after NormalizeKey, equals the normalized v; for
        /// example v "ab-12" matches a key "Ab 12". A blank v does nothing. All exceptions are
        /// swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void RemoveLicensesByKey(string v, bool bd = true)
        {
            if (string.IsNullOrWhiteSpace(v))
            {
                return;
            }

            try
            {
                // The license generation counter is bumped before anything is removed.
                Interlocked.Increment(ref _licenseGeneration);
                var wanted = NormalizeKey(v);
                // The matching keys are collected into a list first, and removal happens in a
                // second pass.
                var keys = _cachedLicenses.Where(p => NormalizeKey(p.Key) == wanted).Select(p => p.Key).ToList();
                foreach (var k in keys)
                {
                    _cachedLicenses.TryRemove(k, out _);
                    _lastValidationTime.TryRemove(k, out _);
                }
                // The whole status cache is cleared, not only the removed keys, so every status is
                // recomputed.
                _licenseStatusCache.Clear();
                // When nothing is left and bd is true, global::A.c.a() is called instead of a
                // save. With bd false an empty cache is saved instead.
                if (!_cachedLicenses.Values.Any() && bd)
                {
                    try
                    {
                        global::A.c.a();
                    }
                    catch (LicenseFileSaveException)
                    {
                        _licenseFileSaveBlocked = true;
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    try
                    {
                        SaveLicenses();
                    }
                    catch
                    {
                    }
                }
                // Marks the store as unloaded, so the next EnsureLicensesLoaded rereads it from
                // disk.
                _licensesLoaded = false;
                try
                {
                    Tortabex.RibbonLicenseState.RequestRefresh();
                }
                catch
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Throttles background checks per normalized key. A key that normalizes to empty is always
        /// allowed and never recorded. Otherwise a start within BackgroundCheckCooldown of the
        /// previous start returns false. The time is recorded when a check begins, not when it
        /// ends.
        /// </summary>
        private static bool TryBeginBackgroundCheck(string licenseKey)
        {
            var normalizedKey = NormalizeKey(licenseKey);
            if (normalizedKey.Length == 0)
            {
                return true;
            }

            var now = DateTime.UtcNow;
            lock (_backgroundCheckLock)
            {
                if (_backgroundCheckStarted.TryGetValue(normalizedKey, out var lastStarted) &&
                    now - lastStarted < BackgroundCheckCooldown)
                {
                    return false;
                }

                _backgroundCheckStarted[normalizedKey] = now;
                return true;
            }
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased, so "abc-12 x" becomes "ABC12X". Null or
        /// whitespace gives an empty string.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var keyBuilder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (!char.IsLetterOrDigit(ch)) continue;
                keyBuilder.Append(char.ToUpperInvariant(ch));
            }
            return keyBuilder.ToString();
        }

        /// <summary>
        /// Removes one tool, or the group z maps it to, from the cache, the validation times and
        /// the status cache. Two families expand into fixed name lists; any other name removes just
        /// itself.
        /// </summary>
        private static void RemoveToolLicense(string toolName, bool clearStore = true)
        {
            try
            {
                var toolFamily = z(toolName);
                var affected = new List<string>();

                if (toolFamily == bva.epy.sZ())
                {
                    affected.Add(bva.epy.nC());
                    // This family also removes every legacy pattern-generator name, so old
                    // per-tool copies do not outlive the removal.
                    foreach (var patternTool in LegacyPatternGeneratorToolNames)
                        affected.Add(patternTool);
                }
                else if (toolFamily == bva.epy.Ta())
                {
                    affected.Add(bva.epy.TE());
                }
                else
                {
                    affected.Add(toolName);
                }

                foreach (var name in affected)
                {
                    if (_cachedLicenses.ContainsKey(name)) _cachedLicenses.TryRemove(name, out _);
                    if (_lastValidationTime.ContainsKey(name)) _lastValidationTime.TryRemove(name, out _);
                    _licenseStatusCache.TryRemove(name, out _);
                }

                // With clearStore true, global::A.c.a() is called instead of SaveLicenses, so the
                // remaining in-memory entries are not written back here.
                if (clearStore)
                {
                    try { global::A.c.a(); }
                    catch (LicenseFileSaveException) { _licenseFileSaveBlocked = true; }
                    catch (Exception) { }
                }
                else { SaveLicenses(); }

                try
                {
                    Tortabex.RibbonLicenseState.RequestRefresh();
                }
                catch
                {
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only when the integrity check passes and the license is non-null, activated
        /// and has a key. AuthorizationDeadline must also not report it expired against the trusted
        /// UTC time, and ExpiryDate must be strictly after that time. A license that expired
        /// yesterday fails, and so does one whose only expiry is DateTime.MinValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static bool IsLicenseLocallyValid(ToolLicense license)
        {
            if (!global::Tortabex.Security.IntegrityGuard.IsTrusted()) return false;

            bool hasLicense = license != null;
            bool isActivatedLicense = license != null && license.IsActivated;
            bool licenseIsActivated = license?.IsActivated ?? false;
            var utcNow = global::Tortabex.Security.ServerTimeVerifier.GetTrustedUtcNow();
            bool expiryValid = license != null && !AuthorizationDeadline.IsExpired(license.ExpiryDate, utcNow);
            // ExpiryDate is converted to UTC before comparing. An unspecified-kind date is treated
            // as local time by ToUniversalTime.
            bool expiryFutureUtc = license != null &&
                                   license.ExpiryDate.ToUniversalTime() > utcNow.ToUniversalTime();
            bool hasLicenseKey = !string.IsNullOrEmpty(license?.LicenseKey);
            bool activationConsistent = isActivatedLicense == licenseIsActivated;
            bool expiryConsistencyCheck = expiryValid == expiryFutureUtc;

            bool basicValidation = hasLicense &&
                                 isActivatedLicense &&
                                 licenseIsActivated &&
                                 expiryValid &&
                                 expiryFutureUtc &&
                                 hasLicenseKey &&
                                 activationConsistent &&
                                 expiryConsistencyCheck;

            // The second pass also requires ExpiryDate above DateTime.MinValue and a key that is
            // not whitespace-only.
            if (basicValidation && license != null)
            {

                bool doubleCheckPassed = license.IsActivated &&
                                       license.ExpiryDate > DateTime.MinValue &&
                                       !string.IsNullOrWhiteSpace(license.LicenseKey);

                basicValidation = basicValidation && doubleCheckPassed;
            }

            return basicValidation;
        }

        /// <summary>
        /// Accepts keys of four or five hyphen-separated parts. "ABCD-EFGH-IJKL-MNOP" passes, while
        /// "AB-CDEF-GHIJ-KLMN" and the three-part "ABCD-EFGH-IJKL" fail.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static bool IsValidLicenseKeyFormat(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey)) return false;

            var parts = licenseKey.Split('-');
            if (parts.Length != 4 && parts.Length != 5) return false;

            foreach (var part in parts)
            {
                // The inner exception can only pass a whitespace-only part of four or more
                // characters equal to the first part. In practice every part needs at least four
                // characters.
                if (string.IsNullOrWhiteSpace(part) || part.Length < 4)
                {
                    if (!(parts[0] == part && part.Length >= 4))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A five-part key whose first part matches bva.epy.ow() case-insensitively yields its
        /// second part; any other key yields the first part, so "AAAA-BBBB-CCCC-DDDD" gives "AAAA".
        /// A null key throws on Split.
        /// </summary>
        private static string ExtractCustomerId(string licenseKey)
        {
            var parts = licenseKey.Split('-');
            if (parts.Length == 5 && parts[0].Equals(bva.epy.ow(), StringComparison.OrdinalIgnoreCase))
            {
                return parts[1];
            }
            return parts[0];
        }

        private static bool IsLifetimeLicense(ToolLicense license)
        {
            if (license == null) return false;
            // A null license is never lifetime; otherwise the flag and plan type decide through
            // AuthorizationDeadline.
            return AuthorizationDeadline.IsLifetime(license.IsLifetime, license.PlanType);
        }

        /// <summary>
        /// Returns true when there is no license or it is not activated, and also when the time
        /// since the last successful validation exceeds the license's interval. For example, with a
        /// 7-day interval and a validation 8 days ago the result is true. A missing validation time
        /// is seeded instead, and false is returned.
        /// </summary>
        private static bool NeedsRevalidation(string toolName)
        {
            toolName = GetCanonicalToolName(toolName);
            var license = ResolveValidationLicense(toolName);

            if (license == null || !license.IsActivated)
                return true;

            var gracePeriod = GetRevalidationIntervalForLicense(license);
            // The last success is looked up by license key, while the seed below is stored under
            // the tool name.
            var lastValidation = GetLastSuccessfulValidationTimeForLicense(license.LicenseKey);

            if (lastValidation == DateTime.MinValue)
            {

                lock (_cacheLock)
                {
                    if (!_lastValidationTime.ContainsKey(license.ToolName))
                    {
                        // The seed is the purchase date, or one hour inside the interval when the
                        // purchase is older. With a 7-day interval and a purchase 30 days ago, the
                        // seed is now minus 7 days plus 1 hour, so revalidation is due in about an
                        // hour.
                        var seed = license.PurchaseDate < DateTime.UtcNow.Subtract(gracePeriod)
                            ? DateTime.UtcNow.Subtract(gracePeriod).AddHours(1)
                            : ToUtcKind(license.PurchaseDate);
                        _lastValidationTime.AddOrUpdate(license.ToolName, seed, (key, current) => seed);
                        SaveLicenses();
                    }
                }
                // Also returns false when a time already exists under the tool name but none was
                // found for the key; no seed is written then.
                return false;
            }

            return (DateTime.UtcNow - lastValidation) > gracePeriod;
        }

        private static bool IsWithinOfflineGracePeriod(string toolName)
        {
            // Same rule as IsWithinGracePeriod, using the fixed offline grace period.
            return IsWithinGracePeriod(toolName, OfflineGracePeriod);
        }

        /// <summary>
        /// False for a missing or inactive license. A license never validated counts from its
        /// PurchaseDate. The comparison is strict: with a 14-day period, 13 days gives true and
        /// exactly 14 days gives false.
        /// </summary>
        private static bool IsWithinGracePeriod(string toolName, TimeSpan gracePeriod)
        {
            toolName = GetCanonicalToolName(toolName);
            var license = ResolveValidationLicense(toolName);
            if (license == null || !license.IsActivated)
                return false;

            var lastValidation = GetLastSuccessfulValidationTimeForLicense(license.LicenseKey);
            if (lastValidation == DateTime.MinValue)
                lastValidation = ToUtcKind(license.PurchaseDate);

            return (DateTime.UtcNow - lastValidation) < gracePeriod;
        }

        /// <summary>
        /// Returns a result on every path and never throws; failures carry a Reason code and set
        /// LastErrorMessage. A success echoes the cached LicenseType and ExpiryDate, not values
        /// from the server.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static async Task<LicenseValidationResult> ValidateLicenseOnlineAsync(ToolLicense license, string accountEmailOverride = null)
        {
            try
            {
                // A missing or inactive license fails without any network call.
                if (license == null || !license.IsActivated)
                {
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        Reason = "LICENSE_NOT_FOUND",
                        Message = "License not found."
                    };
                }

                try
                {
                    // A key with the "PXL:" prefix is claimed as a dashboard activation, and any
                    // other key as a plugin activation.
                    var claimReasonLegacy = license.LicenseKey?.StartsWith("PXL:", StringComparison.Ordinal) == true
                        ? "Dashboard activation"
                        : "Plugin activation";
                    var prim = new PixyCanonicalPrimaryWebActivationClaim(license, accountEmailOverride, claimReasonLegacy);
                    var hasPrimaryConfig = await prim.TryClaimPrimaryAsync().ConfigureAwait(false);
                    // Without primary configuration, the flow goes straight to the website claim
                    // below.
                    if (hasPrimaryConfig)
                    {
                        if (prim.PrimaryApiReachable)
                        {
                            if (prim.PrimaryClaimSucceeded)
                                return new LicenseValidationResult
                                {
                                    IsValid = true,
                                    LicenseType = license.LicenseType,
                                    ExpirationDate = license.ExpiryDate,
                                    Message = "License is valid"
                                };
                            // A 404 from the primary endpoint is logged only, and the website
                            // claim is tried next.
                            if (prim.PrimaryIsHttp404PreCanonicalPath)
                            {
                                PixyLicenseDiagnosticsLog.TryAppend(
                                    "POST /api/license/claim 404; trying /api/claim/website for " + license.ToolName + ".");
                            }
                            else
                            {
                                LastErrorMessage = prim.PrimaryUserMessage;
                                var reasonFromPrimary = prim.PrimaryReason;
                                // A reason that no longer allows use removes the license and ends
                                // validation. A reason that still allows use is logged, and the
                                // website claim is tried.
                                if (!IsLicenseStillAllowingUse(reasonFromPrimary, prim.PrimaryRawBody))
                                {
                                    RemoveToolLicense(license.ToolName, true);
                                    return new LicenseValidationResult
                                    {
                                        IsValid = false,
                                        Reason = reasonFromPrimary,
                                        Message = prim.PrimaryUserMessage ?? "License is invalid"
                                    };
                                }

                                PixyLicenseDiagnosticsLog.TryAppend(
                                    "Primary claim strict-mode rejected for " + license.ToolName + " (reason=" + (reasonFromPrimary ?? "n/a") +
                                    "); trying claim/website fallback for ecosystem consistency.");
                            }
                        }
                        else
                        {
                            // An unreachable primary API is logged and the flow continues to the
                            // website claim.
                            PixyLicenseDiagnosticsLog.TryAppend(
                                "Primary claim API unreachable for " + license.ToolName + "; trying claim/website fallback.");
                        }
                    }

                    // Each request gets a client with a five-second timeout. A timeout surfaces as
                    // TaskCanceledException and ends in the unknown_error branch, not
                    // network_error.
                    using var client = PixyCanonicalLicenseDeviceHeaders.CreateHttpClient(TimeSpan.FromSeconds(5));
                    // The override email wins when it is non-blank; otherwise z() supplies it.
                    var email = !string.IsNullOrWhiteSpace(accountEmailOverride) ? accountEmailOverride! : z();
                    // Tools for which HasCrossToolSystemUnlock is true are claimed under the fixed
                    // text-bundle name instead of their own name.
                    var claimBundleName = HasCrossToolSystemUnlock(license.ToolName)
                        ? BundleAloneHasNoUnlockSystemTools.PixyTextBundle
                        : license.ToolName;
                    var requestData = new
                    {
                        key = license.LicenseKey,
                        email = email,
                        toolName = claimBundleName
                    };

                    var json = JsonSerializer.Serialize(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var request = new HttpRequestMessage(HttpMethod.Post, "https://licensing.example/api/claim/website");
                    request.Content = content;
                    // Device headers are added to the request before it is sent.
                    PixyCanonicalLicenseDeviceHeaders.TryApply(request);

                    var response = await client.SendAsync(request);

                    // Any 2xx status counts as valid, whatever the response body holds.
                    if (response.IsSuccessStatusCode)
                    {
                        return new LicenseValidationResult
                        {
                            IsValid = true,
                            LicenseType = license.LicenseType,
                            ExpirationDate = license.ExpiryDate,
                            Message = "License is valid"
                        };
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    try
                    {
                        // The error body is read as JSON. A body that is not JSON ends in the
                        // network_failed result below, and the cached license is kept.
                        var errorResponse = JsonSerializer.Deserialize<LicenseErrorResponse>(errorContent);
                        var reason = errorResponse?.Reason;
                        var message = errorResponse?.Message ?? "License validation failed";

                        LastErrorMessage = message;

                        // A reason that still allows use gets one more try on the classic claim
                        // endpoint, if the resolver agrees. If the resolver declines, control
                        // reaches the removal after this block.
                        if (IsLicenseStillAllowingUse(reason, errorContent))
                        {
                            PixyLicenseDiagnosticsLog.TryAppend(
                                "Legacy claim/website blocked for " + license.ToolName + " (reason=" + (reason ?? "n/a")
                                + "); trying standard claim endpoint for ecosystem consistency.");

                            if (await PixyLicenseApiUrlResolver.TryUseClaimViaPrimaryClaimEndpointAsync())
                            {
                                using var classicClient = PixyCanonicalLicenseDeviceHeaders.CreateHttpClient(TimeSpan.FromSeconds(5));
                                var requestDataClassic = new
                                {
                                    key = license.LicenseKey,
                                    email = email,
                                    toolName = license.ToolName
                                };

                                // The classic claim sends the real tool name, not the bundle name
                                // used for the website claim.
                                var classicHttpResponse = await classicClient.PostAsJsonAsync(PixyLicenseApiPaths.ClaimPath, requestDataClassic);
                                var classicHttpContent = await classicHttpResponse.Content.ReadAsStringAsync();

                                if (classicHttpResponse.IsSuccessStatusCode)
                                {
                                    return new LicenseValidationResult
                                    {
                                        IsValid = true,
                                        LicenseType = license.LicenseType,
                                        ExpirationDate = license.ExpiryDate,
                                        Message = "License is valid"
                                    };
                                }

                                try
                                {
                                    var classicErrorResponse = JsonSerializer.Deserialize<LicenseErrorResponse>(classicHttpContent);
                                    var classicReason = classicErrorResponse?.Reason;
                                    var classicMessage = classicErrorResponse?.Message ?? "License validation failed";

                                    LastErrorMessage = classicMessage;

                                    // The same rule as above: a reason that disallows use removes
                                    // the license, while any other reason keeps it but still
                                    // returns invalid.
                                    if (!IsLicenseStillAllowingUse(classicReason, classicHttpContent))
                                    {
                                        RemoveToolLicense(license.ToolName, true);
                                        return new LicenseValidationResult
                                        {
                                            IsValid = false,
                                            Reason = classicReason,
                                            Message = classicMessage
                                        };
                                    }

                                    PixyLicenseDiagnosticsLog.TryAppend(
                                        "Fallback claim for " + license.ToolName + " still rejected (strict rejection codes apply).");
                                    return new LicenseValidationResult
                                    {
                                        IsValid = false,
                                        Reason = classicReason,
                                        Message = classicMessage
                                    };
                                }
                                catch (JsonException)
                                {
                                    // A classic error body that is not JSON keeps the license and
                                    // returns network_fallback_failed with the status code and
                                    // body.
                                    PixyLicenseDiagnosticsLog.TryAppend(
                                        "Classic claim for " + license.ToolName + " returned non-structured error " + (int)classicHttpResponse.StatusCode + ": " + classicHttpContent);
                                    LastErrorMessage = "Fallback claim failed with HTTP " + (int)classicHttpResponse.StatusCode + ": " + classicHttpContent;
                                    return new LicenseValidationResult
                                    {
                                        IsValid = false,
                                        Reason = "network_fallback_failed",
                                        Message = LastErrorMessage
                                    };
                                }
                            }
                        }

                        // Reached when the website claim was rejected with a reason that disallows
                        // use, or when the classic retry was not available. Either way the license
                        // is removed.
                        RemoveToolLicense(license.ToolName, true);

                        return new LicenseValidationResult
                        {
                            IsValid = false,
                            Reason = reason,
                            Message = message
                        };
                    }
                    catch (JsonException)
                    {
                        PixyLicenseDiagnosticsLog.TryAppend(
                            "License claim non-success: tool=" + license.ToolName + " status=" + (int)response.StatusCode +
                            " body=" + errorContent);

                        LastErrorMessage = "License validation failed with HTTP " + (int)response.StatusCode + ": " + errorContent;
                        return new LicenseValidationResult
                        {
                            IsValid = false,
                            Reason = "network_failed",
                            Message = LastErrorMessage
                        };
                    }
                }
                catch (HttpRequestException hrex)
                {
                    // Connection-level failures keep the cached license and return network_error.
                    LastErrorMessage = "Network error: " + hrex.Message;
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        Reason = "network_error",
                        Message = LastErrorMessage
                    };
                }
                catch (Exception ex)
                {
                    // Any other exception in the claim flow, a timeout included, returns
                    // unknown_error without removing the license.
                    LastErrorMessage = "Unexpected error: " + ex.Message;
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        Reason = "unknown_error",
                        Message = LastErrorMessage
                    };
                }
            }
            catch (Exception ex)
            {
                // Last-resort catch, reached only if one of the inner handlers throws.
                LastErrorMessage = "Critical error in license validation: " + ex.Message;
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Reason = "critical_error",
                    Message = LastErrorMessage
                };
            }
        }
    }
}
