/*
 * Activates licenses against a validation service, stores the resulting per-tool licenses and
 * starts trials through an HTTP endpoint, reporting outcomes through LastErrorMessage and
 * LastActivationSuccessMessage. ActivateAsync checks the key format, asks al for a verdict and
 * turns the returned tool list into bundle targets. Each target is activated through D or stored
 * from the validated result. ActivateBundleAsync caches one license under the requested tool and
 * copies it to related tool names in _cachedLicenses, then applies the receipt under _cacheLock
 * and saves. Trial calls go SendChecked → StartTrialAsync → PostTrialAsync, which sorts each reply
 * into a cje kind, with SendChecked retrying once after syncing server time.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Management;
using PetCompanion;
using Tortabex;

namespace A
{
    /// <summary>
    ///     Clase LicenseService para Tortabex Suite
    /// </summary>
    public static partial class A
    {
        /// <summary>
        /// Returns true when at least one target tool was activated; a partial failure still
        /// returns true but leaves the failed names in LastErrorMessage. accountEmailOverride is
        /// only passed on to al.
        /// </summary>
        public static async Task<bool> ActivateAsync(string licenseKey, string accountEmailOverride = null)
        {
            // Runs outside the try, so anything a() throws reaches the caller instead of becoming
            // LastErrorMessage.
            a();
            try
            {
                // Both messages are cleared first so text from an earlier call cannot leak into
                // this result.
                LastErrorMessage = string.Empty;
                LastActivationSuccessMessage = string.Empty;
                if (!IsValidLicenseKeyFormat(licenseKey))
                {
                    LastErrorMessage = bva.epy.bgd();
                    return false;
                }

                // ToolName stays empty because the tool set is only known after the server
                // replies; the one-year expiry is a placeholder for the request.
                var request = new ToolLicense
                {
                    ToolName = string.Empty,
                    LicenseKey = licenseKey,
                    PurchaseDate = DateTime.Now
                };
                request.ExpiryDate = DateTime.Now.AddYears(1);
                request.IsActivated = false;

                // Exceptions from al are caught by the outer handler and reported with the BeV
                // prefix.
                LicenseValidationResult result = await al(request, accountEmailOverride).ConfigureAwait(false);
                if (!result.IsValid)
                {
                    LastErrorMessage = result.Message ?? bva.epy.bgG();
                    return false;
                }

                string tools = result.Tool;
                // When the server names no tools, the tool code is derived from the key itself,
                // and activation fails only if both sources are empty.
                if (string.IsNullOrEmpty(tools))
                {
                    tools = ConvertLicenseKeyToToolCode(licenseKey);
                    if (string.IsNullOrEmpty(tools))
                    {
                        LastErrorMessage = bva.epy.bgE();
                        return false;
                    }
                }

                // Empty entries are dropped, so "X,,Y" gives two parts, each trimmed before
                // lookup.
                string[] parts = tools.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var activated = new List<string>();
                var failed = new List<string>();
                // Comparing with != false means a missing (null) flag counts as true; only an
                // explicit false leaves out the extended tools.
                bool includeExtended = result.AllBundleIncludesExtendedTools != false;

                foreach (string part in parts)
                {
                    string name = part.Trim();
                    // Only the entry matching sy() case-insensitively honours includeExtended;
                    // every other entry is expanded with true.
                    bool expand = string.Equals(name, bva.epy.sy(), StringComparison.OrdinalIgnoreCase) ? includeExtended : true;
                    List<string> targets = GetBundleToolNames(name, expand);
                    // Per part, the first target goes through D with the key and the rest are
                    // stored from the already validated result without another call; the flag
                    // resets for each part.
                    bool first = true;
                    foreach (string target in targets)
                    {
                        bool ok;
                        if (first)
                        {
                            ok = await D(target, licenseKey).ConfigureAwait(false);
                            first = false;
                        }
                        else
                        {
                            ok = StoreValidatedLicense(target, licenseKey, result);
                        }

                        if (ok)
                            activated.Add(target);
                        else
                            failed.Add(target + bva.epy.bge());
                    }
                }

                // For example, three targets with two succeeding return true, with the one failure
                // listed after the bgF() prefix.
                if (activated.Count > 0)
                {
                    LastActivationSuccessMessage = C(tools, result.PlanType);
                    if (failed.Count > 0)
                    {
                        string joined = string.Join(bva.epy.Dr(), failed);
                        LastErrorMessage = bva.epy.bgF() + joined;
                    }
                    else
                    {
                        LastErrorMessage = string.Empty;
                    }
                    // icq() runs only on this success path.
                    icq();
                    return true;
                }

                // No target succeeded. If the tool string held only commas, both lists are empty
                // and just the base message remains.
                LastErrorMessage = bva.epy.bgf();
                if (failed.Count > 0)
                {
                    LastErrorMessage = LastErrorMessage + bva.epy.hS() + string.Join(bva.epy.Gk(), failed) + bva.epy.GL();
                }
                return false;
            }
            catch (Exception ex)
            {
                LastErrorMessage = bva.epy.BeV() + ex.Message;
                return false;
            }
        }

        /// <summary>
        ///     Activa una licencia de bundle que incluye acceso a múltiples herramientas
        /// </summary>
        public static async Task<bool> ActivateBundleAsync(string toolName, string licenseKey)
        {
            try
            {
                LastErrorMessage = string.Empty;
                if (!IsValidLicenseKeyFormat(licenseKey))
                {
                    LastErrorMessage = bva.epy.bgd();
                    return false;
                }

                var request = new ToolLicense
                {
                    ToolName = toolName,
                    LicenseKey = licenseKey,
                    PurchaseDate = DateTime.Now,
                    ExpiryDate = DateTime.Now.AddYears(1),
                    IsActivated = false,
                    CustomerId = ExtractCustomerId(licenseKey)
                };

                LicenseValidationResult result;
                try
                {
                    // A separate try here gives validation errors their own prefix and reports the
                    // innermost exception's message.
                    result = await al(request, null).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LastErrorMessage = bva.epy.bgg() + ex.GetBaseException().Message;
                    return false;
                }

                if (!result.IsValid)
                {
                    LastErrorMessage = result.Message ?? bva.epy.bgG();
                    return false;
                }

                // Unlike the request, this license takes its expiry, type, device limit and plan
                // from the server result, with fallbacks when type or plan are null.
                var license = new ToolLicense
                {
                    ToolName = toolName,
                    LicenseKey = licenseKey,
                    PurchaseDate = DateTime.Now,
                    ExpiryDate = result.ExpirationDate,
                    IsActivated = true,
                    CustomerId = ExtractCustomerId(licenseKey),
                    LicenseType = result.LicenseType ?? bva.epy.tv(),
                    max_devices = result.max_devices,
                    IsLifetime = result.IsLifetime,
                    AllBundleIncludesExtendedTools = result.AllBundleIncludesExtendedTools,
                    PlanType = result.PlanType ?? string.Empty
                };
                // The requested tool's entry replaces any cached one with the same name.
                _cachedLicenses.AddOrUpdate(toolName, license, (_, _) => license);

                // For the suite name, twelve fixed tools get copies, plus four more and
                // SuiteExtraModifyTools when extended tools are included.
                if (toolName == bva.epy.Te())
                {
                    bool includeExtended = result.AllBundleIncludesExtendedTools != false;
                    var bundleTools = new List<string>
                    {
                        bva.epy.nC(), bva.epy.TE(), bva.epy.tB(), bva.epy.TW(), bva.epy.tW(), bva.epy.tw(),
                        bva.epy.tX(), bva.epy.tx(), bva.epy.tY(), bva.epy.ty(), bva.epy.tZ(), bva.epy.tz()
                    };
                    if (includeExtended)
                    {
                        bundleTools.Add(bva.epy.Tw());
                        bundleTools.Add(bva.epy.TX());
                        bundleTools.Add(bva.epy.Tx());
                        bundleTools.Add(bva.epy.TY());
                        bundleTools.AddRange(SuiteExtraModifyTools);
                    }

                    foreach (string bundleTool in bundleTools)
                    {
                        // Each copy shares the key and the validated fields of the main license.
                        // Only this branch records a validation time for the copied tools.
                        var bundleLicense = new ToolLicense
                        {
                            ToolName = bundleTool,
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
                        _cachedLicenses.AddOrUpdate(bundleTool, bundleLicense, (_, _) => bundleLicense);
                        _lastValidationTime.AddOrUpdate(bundleTool, DateTime.Now, (_, _) => DateTime.Now);
                    }
                }
                else if (IsPatternGeneratorTool(toolName))
                {
                    // Pattern-generator tools share one license across these nine names. The
                    // requested name is skipped because it already holds the full license.
                    foreach (string sharedTool in new[]
                             {
                                 bva.epy.TW(), bva.epy.tW(), bva.epy.tw(), bva.epy.tX(), bva.epy.tx(),
                                 bva.epy.tY(), bva.epy.ty(), bva.epy.tZ(), bva.epy.tz()
                             })
                    {
                        if (sharedTool != toolName)
                        {
                            var sharedLicense = new ToolLicense
                            {
                                ToolName = sharedTool,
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
                            _cachedLicenses.AddOrUpdate(sharedTool, sharedLicense, (_, _) => sharedLicense);
                        }
                    }
                }

                _lastValidationTime.AddOrUpdate(toolName, DateTime.Now, (_, _) => DateTime.Now);
                lock (_cacheLock)
                {
                    // Receipt handling runs under _cacheLock so it does not interleave with other
                    // cache users holding that lock.
                    ApplyConfirmedReceipt(licenseKey, result);
                }
                // Saving comes after every cache update so the persisted state includes all
                // copies.
                SaveLicenses();
                if (result.IsNewDevice)
                {
                    // Started without awaiting, so activation returns immediately and this method
                    // never observes the notification's outcome or errors.
                    Task.Run(() => NotifyNewDeviceAsync(toolName, license));
                }
                return true;
            }
            catch (Exception ex)
            {
                LastErrorMessage = bva.epy.bgH() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Wraps PostTrialAsync and logs one diagnostic line with path, tool and kind, adding
        /// reason and note only when present; cD() fills the gaps otherwise.
        /// </summary>
        public static async Task<cjf> StartTrialAsync(string path, string trialKey, string canonicalTool, Dictionary<string, object> extra)
        {
            cjf result = await PostTrialAsync(path, trialKey, canonicalTool, extra).ConfigureAwait(false);
            PixyLicenseDiagnosticsLog.TryAppend($"{path}{bva.epy.CY()}{canonicalTool}{bva.epy.di()}{result.Kind}{(result.Reason != null ? bva.epy.CY() + result.Reason : bva.epy.cD())}{(result.Note != null ? bva.epy.hS() + result.Note + bva.epy.GL() : bva.epy.cD())}");
            return result;
        }

        private static async Task<cjf> PostTrialAsync(string path, string trialKey, string canonicalTool, Dictionary<string, object> extra)
        {
            // Without an owned trial token the request is never sent and the result is Failed.
            string token = await GetOwnedTrialKeyAsync(trialKey).ConfigureAwait(false);
            if (token == null)
            {
                return new cjf { Kind = cje.Failed, Note = bva.epy.bgh() };
            }

            var payload = new Dictionary<string, object>
            {
                [bva.epy.bgI()] = trialKey,
                [bva.epy.bgi()] = ActivationFingerprint(),
                [bva.epy.bgJ()] = global::A.C.A(),
                [bva.epy.sY()] = canonicalTool,
                [bva.epy.bgj()] = GetDisplayVersion()
            };
            // Caller entries are applied last and overwrite base fields with the same key. A null
            // dictionary would throw here, outside any catch.
            foreach (KeyValuePair<string, object> pair in extra)
            {
                payload[pair.Key] = pair.Value;
            }

            HttpResponseMessage response;
            try
            {
                // Transport exceptions become Failed with only the exception type name as the
                // note.
                response = await D().PostAsync(path, payload, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new cjf { Kind = cje.Failed, Note = bva.epy.bgK() + ex.GetType().Name };
            }

            using (response)
            {
                int status = (int)response.StatusCode;
                // When iqz rejects the response, a 404 maps to Unsupported and any other status to
                // Failed with the code.
                if (!global::A.a.iqz(response))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return new cjf { Kind = cje.Unsupported, Note = bva.epy.bgL() };
                    }
                    return new cjf { Kind = cje.Failed, Note = $"{bva.epy.bgk()}{status}" };
                }

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JsonElement root;
                try
                {
                    using (JsonDocument document = JsonDocument.Parse(json))
                    {
                        // Cloning keeps root usable after the JsonDocument is disposed.
                        root = document.RootElement.Clone();
                    }
                }
                catch
                {
                    // An unparsable body is Failed, tagged with the HTTP status.
                    return new cjf { Kind = cje.Failed, Note = $"{bva.epy.bgl()}{status}" };
                }

                // Only a JSON true counts; a string "true" or a missing property leaves ok false.
                bool ok = root.TryGetProperty(bva.epy.mI(), out JsonElement okElement) && okElement.ValueKind == JsonValueKind.True;
                string reason = root.TryGetProperty(bva.epy.sX(), out JsonElement reasonElement) && reasonElement.ValueKind == JsonValueKind.String
                    ? reasonElement.GetString()
                    : null;

                // Ok needs both the body flag and a 2xx status.
                if (ok && response.IsSuccessStatusCode)
                {
                    return new cjf { Kind = cje.Ok, Root = root };
                }

                // Server errors, 401 and the bgM() reason are treated as Failed rather than a
                // refusal. For example, 503 gives Failed, while 403 with another reason gives
                // Refused.
                if (status >= 500 || status == 401 || reason == bva.epy.bgM())
                {
                    return new cjf { Kind = cje.Failed, Reason = reason, Note = $"{bva.epy.In()}{status}", Root = root };
                }

                // Refused always carries Root, which SendChecked relies on when reading the server
                // time.
                return new cjf { Kind = cje.Refused, Reason = reason ?? bva.epy.bgm(), Note = $"{bva.epy.In()}{status}", Root = root };
            }
        }

        /// <summary>
        /// Retries at most once, and only for a refusal with reason sx() that includes a numeric
        /// server time.
        /// </summary>
        public static async Task<cjf> SendChecked(string path, string trialKey, string tool, Dictionary<string, object> body)
        {
            cjf result = await StartTrialAsync(path, trialKey, tool, body).ConfigureAwait(false);
            // Kind is checked first, so Root is only read on Refused results, where PostTrialAsync
            // always sets it.
            if (result.Kind == cje.Refused
                && result.Reason == bva.epy.sx()
                && result.Root.TryGetProperty(bva.epy.sT(), out JsonElement serverTime)
                && serverTime.ValueKind == JsonValueKind.Number
                && serverTime.TryGetInt64(out long serverMilliseconds))
            {
                // The value is read as Unix epoch milliseconds, so 1500 means 1.5 seconds after
                // the epoch, in UTC.
                global::Tortabex.Security.ServerTimeVerifier.UpdateServerTime(DateTimeOffset.FromUnixTimeMilliseconds(serverMilliseconds).UtcDateTime);
                // The second result is returned as it is, even if refused again.
                result = await StartTrialAsync(path, trialKey, tool, body).ConfigureAwait(false);
            }
            return result;
        }
    }
}
