/*
 * Sends a license key, with device details and an account email, to a license server and turns the
 * reply into a LicenseValidationResult, updating local state on the way. A first successful,
 * accepted reply that parses as a verified receipt only moves the server clock forward and
 * triggers one repeat request with a new nonce. The final reply is classified as valid, a refusal
 * with a reason, an error body with a reason, a rate limit, or a plain HTTP failure. Each branch
 * changes its own shared state, such as the license cache, lease storage, trial UI state, the
 * refusal cache and pending-update fields. ServerValidationResponse is the JSON model both reply
 * paths deserialize into.
 */
using DalvaLia.Core;
using Tortabex;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace A
{
    /// <summary>
    /// Service for validating license keys with the remote server.
    /// </summary>
    public static partial class A
    {
        #region Private Methods

        /// <summary>
        /// Catches every exception from its body and returns an invalid result instead, so callers
        /// only need to check IsValid, Reason and IsTransient. At most two POSTs go out: the second
        /// only when the first reply succeeds, passes global::A.a.iqz and yields a server time from
        /// TryParseVerifiedReceipt. Later branches read only the last response and its body.
        /// </summary>
        private static async Task<LicenseValidationResult> al(ToolLicense license, string accountEmailOverride = null)
        {
            try
            {
                // The same client instance sends both the first and the repeated request.
                ApiClient httpClient = D();
                DeviceInfo deviceInfo = new DeviceInfo
                {
                    machine_name = Environment.MachineName,
                    user_name = Environment.UserName,
                    os_version = Environment.OSVersion.VersionString,
                    is_vm = global::A.B.b()
                };

                // Normalize tool id at boundary (applied uniformly)
                string normalizedTool = string.IsNullOrEmpty(license.ToolName) ? null : E(license.ToolName);
                // A tool name equal to either of these two values is sent as null, so for them the
                // request names no tool.
                if (normalizedTool == bva.epy.sy() || normalizedTool == bva.epy.Td())
                    normalizedTool = null;
                // A caller-supplied email wins; a null or whitespace override falls back to the
                // saved CloudEmail, and a settings load failure leaves null, which is sent as an
                // empty string.
                string email = accountEmailOverride;
                if (string.IsNullOrWhiteSpace(email))
                {
                    try
                    {
                        email = Settings.Load()?.CloudEmail;
                    }
                    catch
                    {
                        email = null;
                    }
                }

                // Each POST carries a freshly generated nonce; the fingerprint, persistent id,
                // version and build hash are gathered once and reused if the request is repeated.
                var requestData = new LicenseValidationRequest
                {
                    license_key = license.LicenseKey,
                    device_fingerprint = ActivationFingerprint(),
                    persistent_device_id = global::A.C.A(),
                    device_info = deviceInfo,
                    tool = normalizedTool,
                    account_email = email ?? string.Empty,
                    app_version = GetDisplayVersion(),
                    build_hash = GetBuildHash(),
                    request_nonce = GenerateProofNonce(),
                    capabilities = new[] { bva.epy.bHi() }
                };

                HttpResponseMessage response = await httpClient.PostAsync(bva.epy.uS(), requestData, null).ConfigureAwait(false);
                string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // The clock update happens before the repeat, so the second reply is handled after
                // ServerTimeVerifier has the newer time; if any of the three checks fails, the
                // first reply is used as is.
                if (response.IsSuccessStatusCode && global::A.a.iqz(response) && TryParseVerifiedReceipt(responseContent, out DateTime serverTime))
                {
                    global::Tortabex.Security.ServerTimeVerifier.UpdateServerTime(serverTime);
                    // Only the nonce changes on the repeat; all other request fields are resent
                    // unchanged.
                    requestData.request_nonce = GenerateProofNonce();
                    response = await httpClient.PostAsync(bva.epy.uS(), requestData, null).ConfigureAwait(false);
                    responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }

                // Success status only means 2xx here; license validity is decided by the parsed
                // body below.
                if (response.IsSuccessStatusCode)
                {
                    // A 2xx reply that fails global::A.a.iqz returns before any parsing or cache
                    // change; global::A.a.A chooses which reason and message pair is reported.
                    if (!global::A.a.iqz(response))
                    {
                        return new LicenseValidationResult
                        {
                            IsValid = false,
                            Reason = global::A.a.A(response) ? bva.epy.bHB() : bva.epy.sl(),
                            Message = global::A.a.A(response) ? bva.epy.bHj() : bva.epy.bHJ()
                        };
                    }

                    ServerValidationResponse serverResponse = null;
                    try
                    {
                        // Case-insensitive names let keys like "Is_Valid" bind, and trailing
                        // commas are accepted.
                        var parseOptions = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            AllowTrailingCommas = true,
                            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                        };

                        // A body of the JSON literal null yields a null serverResponse; the
                        // null-conditional checks below then send it to the generic failure path
                        // with an empty reason.
                        serverResponse = JsonSerializer.Deserialize<ServerValidationResponse>(responseContent, parseOptions);
                    }
                    catch (Exception parseEx)
                    {
                        // The parser's exception text is appended to a fixed prefix so the cause
                        // stays visible.
                        return new LicenseValidationResult
                        {
                            IsValid = false,
                            Message = bva.epy.bHK() + parseEx.Message
                        };
                    }

                    // A valid reply must also be accepted as a receipt; the signature is the first
                    // value of the header, or null when the header is missing, and rejection
                    // returns before any cache is updated.
                    if (serverResponse?.success == true && serverResponse.is_valid)
                    {
                        string signature = response.Headers.TryGetValues(bva.epy.bHk(), out var values) ? values.FirstOrDefault() : null;

                        // default(DateTime) means the timestamp was absent from the JSON, so the
                        // clock is left alone.
                        if (serverResponse.server_timestamp != default(DateTime))
                        {
                            global::Tortabex.Security.ServerTimeVerifier.UpdateServerTime(serverResponse.server_timestamp);
                        }

                        if (!TryAcceptOfflineReceipt(new ToolLicense
                        {
                            LicenseKey = license.LicenseKey,
                            ToolName = license.ToolName,
                            ReceiptBody = responseContent,
                            ReceiptSignature = signature
                        }, out _))
                        {
                            return new LicenseValidationResult { IsValid = false, Reason = bva.epy.bHL(), Message = bva.epy.bHl() };
                        }
                    }

                    // The reason is uppercased for comparison; with no reason the fallback value
                    // from bva.epy.cD() is used instead.
                    string failureReasonToClear = serverResponse?.reason?.ToUpperInvariant() ?? bva.epy.cD();
                    // Entered only for an explicit is_valid false with a non-empty reason that c
                    // accepts; other refusals fall through to the generic failure path.
                    if (serverResponse?.is_valid == false &&
                        !string.IsNullOrEmpty(serverResponse.reason) &&
                        c(failureReasonToClear))
                    {
                        // Cache changes for the tool and for every license sharing the key are
                        // made under _cacheLock so no other path sees a half-cleared cache.
                        lock (_cacheLock)
                        {
                            // The flag is false only for the two reason values compared here and
                            // is passed to both removal calls.
                            bool wasGenuineInvalidation =
                                failureReasonToClear != bva.epy.sQ() &&
                                failureReasonToClear != bva.epy.sq();
                            B(license.ToolName, wasGenuineInvalidation);
                            if (f(failureReasonToClear) || D(failureReasonToClear))
                            {
                                RemoveLicensesByKey(license.LicenseKey, wasGenuineInvalidation);
                            }
                        }
                        PixyTrialUiState.Clear();
                        // Because ?? binds looser than +, the prefix plus reason is used only when
                        // message is null, for example when the JSON sends "message": null; an
                        // absent message stays an empty string from the model default.
                        LicenseValidationResult result = new LicenseValidationResult
                        {
                            IsValid = false,
                            Message = serverResponse.message ?? bva.epy.bHM() + serverResponse.reason,
                            IsLifetime = false,
                            Reason = serverResponse.reason,
                            LatestVersion = serverResponse.latest_version ?? string.Empty,
                            UpdateMessage = serverResponse.update_message ?? string.Empty,
                            SelfUninstall = serverResponse.self_uninstall == true,
                            UninstallToken = serverResponse.uninstall_token
                        };
                        B(result);
                        return result;
                    }

                    // Reached only for a valid reply whose receipt was accepted at the check
                    // above.
                    if (serverResponse?.success == true && serverResponse.is_valid)
                    {
                        // Refusal and lease-recovery state for this key is dropped first; a null
                        // key is mapped to an empty string because ConcurrentDictionary rejects
                        // null keys, and every rejected lease digest is cleared, not just this
                        // license's.
                        ClearDefinitiveRefusal(license.LicenseKey);
                        _leaseRecoverySchedule.TryRemove(license.LicenseKey ?? string.Empty, out _);
                        _rejectedLeaseDigests.Clear();

                        DateTime expirationDate;
                        // A valid reply without an expiry date is reported as invalid, although
                        // the refusal and lease state above has already been cleared.
                        if (serverResponse.data != null && serverResponse.data.expiry_date != default(DateTime))
                        {
                            expirationDate = serverResponse.data.expiry_date;
                        }
                        else
                        {
                            return new LicenseValidationResult
                            {
                                IsValid = false,
                                Reason = bva.epy.bHL(),
                                Message = bva.epy.bHm()
                            };
                        }

                        // Update the in-memory cached license with the server's authoritative
                        // IsLifetime flag and plan type.
                        if (_cachedLicenses.ContainsKey(license.ToolName))
                        {
                            var cached = _cachedLicenses[license.ToolName];
                            cached.IsLifetime = serverResponse.is_lifetime;
                            cached.PlanType = serverResponse.plan_type ?? string.Empty;
                            // Server's flag is tri-state: only overwrite the cached value on
                            // definitive true/false; preserve the prior cache state on null.
                            if (serverResponse.data?.all_bundle_includes_extended != null)
                                cached.AllBundleIncludesExtendedTools = serverResponse.data.all_bundle_includes_extended;
                        }

                        // Runs only when the server's tool matches, ignoring case, the same tool
                        // value that is sent as null above.
                        if (string.Equals(serverResponse.data?.tool ?? string.Empty, bva.epy.sy(), StringComparison.OrdinalIgnoreCase))
                        {
                            // A null flag does not count as excluding; only an explicit false
                            // does.
                            bool bundleExcludesExtended = serverResponse.data != null &&
                                                          serverResponse.data.all_bundle_includes_extended == false;
                            if (bundleExcludesExtended && !string.IsNullOrEmpty(license.LicenseKey))
                            {
                                // One scope holding the license is passed by ref to icq for each
                                // of four keys.
                                ckf licenseScope = new ckf { license = license };
                                icq(bva.epy.Tw(), ref licenseScope);
                                icq(bva.epy.TX(), ref licenseScope);
                                icq(bva.epy.Tx(), ref licenseScope);
                                icq(bva.epy.TY(), ref licenseScope);
                                // The entry under this key is changed only when it carries exactly
                                // the same license key, compared ordinally.
                                if (_cachedLicenses.TryGetValue(bva.epy.Te(), out ToolLicense bundle) &&
                                    string.Equals(bundle.LicenseKey, license.LicenseKey, StringComparison.Ordinal))
                                {
                                    bundle.AllBundleIncludesExtendedTools = false;
                                }
                                SaveLicenses();
                            }
                        }

                        // A reactivated device is never new; otherwise is_new_device true decides.
                        // Failing that, the message must lack the bHN text and contain bHn or bHO
                        // text, ignoring case. Example: device_reactivated null, is_new_device
                        // null, a message containing bHn but not bHN gives true.
                        bool isNewDevice = serverResponse.device_reactivated != true &&
                                         (serverResponse.is_new_device == true ||
                                         (serverResponse.message != null &&
                                          !serverResponse.message.Contains(bva.epy.bHN(), StringComparison.OrdinalIgnoreCase) &&
                                          (serverResponse.message.Contains(bva.epy.bHn(), StringComparison.OrdinalIgnoreCase) ||
                                           serverResponse.message.Contains(bva.epy.bHO(), StringComparison.OrdinalIgnoreCase))));

                        // max_devices falls back to 1 only when the value is null, and
                        // ServerTimestamp falls back to the local UTC clock when the server sent
                        // none.
                        LicenseValidationResult result = new LicenseValidationResult
                        {
                            IsValid = true,
                            ExpirationDate = expirationDate,
                            LicenseType = bva.epy.tv(),
                            Message = serverResponse.message ?? bva.epy.UI(),
                            max_devices = serverResponse.data?.max_devices ?? 1,
                            IsNewDevice = isNewDevice,
                            Tool = serverResponse.data?.tool ?? string.Empty,
                            ProductId = serverResponse.data?.product_id ?? string.Empty,
                            LeaseToken = serverResponse.lease_token,
                            ServerTimestamp = serverResponse.server_timestamp != default(DateTime) ? serverResponse.server_timestamp : DateTime.UtcNow,
                            AllBundleIncludesExtendedTools = serverResponse.data?.all_bundle_includes_extended,
                            PlanType = serverResponse.plan_type ?? string.Empty,
                            RemainingTokens = serverResponse.remaining_tokens,
                            PremiumTokensTotal = serverResponse.premium_tokens_total
                        };

                        // The receipt body and signature are attached only when the header has a
                        // non-empty value.
                        if (response.Headers.TryGetValues(bva.epy.bHk(), out var headerValues))
                        {
                            string signature = headerValues.FirstOrDefault();
                            if (!string.IsNullOrEmpty(signature))
                            {
                                result.ReceiptBody = responseContent;
                                result.ReceiptSignature = signature;
                                // Any failure while applying the receipt is swallowed, so the
                                // result stays valid; licenses are saved only when
                                // ApplyConfirmedReceipt reports a change.
                                try
                                {
                                    lock (_cacheLock)
                                    {
                                        if (ApplyConfirmedReceipt(license.LicenseKey, result))
                                        {
                                            SaveLicenses();
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }

                        // Runs after the receipt fields are set, so the trial state sees the
                        // complete result.
                        PixyTrialUiState.SyncFromValidationResult(result, license.LicenseKey);

                        // Persist the lease token both under the shared key and under the tool's own key.
                        if (!string.IsNullOrWhiteSpace(result.LeaseToken))
                        {
                            LeaseStorage.SaveLeaseToken(result.LeaseToken);
                            LeaseStorage.SaveLeaseToken(result.LeaseToken, z(license.ToolName));
                        }

                        return result;
                    }

                    // Covers every 2xx reply not handled above: success false, an is_valid false
                    // that c did not accept, or a null parse result.
                    PixyTrialUiState.Clear();
                    string reasonForFailure = serverResponse?.reason ?? string.Empty;
                    string reasonMessageForFailure = GetValidationReasonMessage(reasonForFailure, serverResponse?.message, null);
                    // Only definitive refusal reasons are cached with their user message and also
                    // stored as LastErrorMessage.
                    if (IsDefinitiveRefusalReason(reasonForFailure))
                    {
                        CacheDefinitiveRefusal(license.LicenseKey, reasonForFailure, reasonMessageForFailure);
                        LastErrorMessage = reasonMessageForFailure;
                    }

                    // The mapped reason message wins; then the server message; then a fixed
                    // fallback text.
                    LicenseValidationResult fallbackResult = new LicenseValidationResult
                    {
                        IsValid = false,
                        Message = !string.IsNullOrEmpty(reasonMessageForFailure)
                            ? reasonMessageForFailure
                            : serverResponse?.message ?? bva.epy.Ui(),
                        IsLifetime = serverResponse?.is_lifetime ?? false,
                        Reason = reasonForFailure,
                        LatestVersion = serverResponse?.latest_version ?? string.Empty,
                        UpdateMessage = serverResponse?.update_message ?? string.Empty,
                        RequestId = serverResponse?.request_id ?? string.Empty,
                        IsTransient = false,   // not transient — 200 response with is_valid=false is a final server answer, not a network problem.
                        SelfUninstall = serverResponse?.self_uninstall == true,
                        UninstallToken = serverResponse?.uninstall_token
                    };
                    B(fallbackResult);
                    return fallbackResult;
                }

                // If reading the body fails, it stays empty and the body checks below are skipped.
                string httpErrorContent = string.Empty;
                try { httpErrorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
                
                // Many WAF/proxy paths may return JSON with reason/update_message. Proceed to error handling below.
                ServerValidationResponse errorResp = null;
                // The error body is parsed only when, after leading whitespace, it starts with
                // this prefix; parsing uses default options, so property names must match exactly
                // and a parse error leaves errorResp null.
                if (!string.IsNullOrWhiteSpace(httpErrorContent) && httpErrorContent.TrimStart().StartsWith(bva.epy.BVa()))
                {
                    try { errorResp = JsonSerializer.Deserialize<ServerValidationResponse>(httpErrorContent); } catch { errorResp = null; }
                }

                // A reason carried by an unsigned error response is not trusted and is reported as transient.
                if (errorResp != null && !string.IsNullOrWhiteSpace(errorResp.reason) && !global::A.a.iqz(response))
                {
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        Reason = global::A.a.A(response) ? bva.epy.bHB() : bva.epy.sl(),
                        Message = global::A.a.A(response) ? bva.epy.bHP() : bva.epy.bHo(),
                        IsTransient = true
                    };
                }

                if (errorResp != null && !string.IsNullOrWhiteSpace(errorResp.reason))
                {
                    // Unlike the 2xx path, the reason is stored uppercased in the returned result.
                    string errorReason = errorResp.reason.ToUpperInvariant();
                    bool updateRequired = errorResp.update_required == true || errorReason == bva.epy.sF();
                    string userMessage = GetValidationReasonMessage(errorReason, errorResp.message, errorResp.min_version);
                    // When an update is required and b returns true for the key, the refusal is
                    // not cached and no dialog is shown.
                    bool updateAlreadyHandled = updateRequired && b(license.LicenseKey);
                    if (IsDefinitiveRefusalReason(errorReason) && !updateAlreadyHandled)
                    {
                        CacheDefinitiveRefusal(license.LicenseKey, errorReason, userMessage);
                        LastErrorMessage = userMessage;
                    }

                    if (updateRequired)
                    {
                        // latest_version is preferred over min_version, and the server's update
                        // message over the mapped user message, whenever the preferred value is
                        // not blank.
                        _pendingUpdateVersion = string.IsNullOrWhiteSpace(errorResp.latest_version) ? errorResp.min_version : errorResp.latest_version;
                        _pendingUpdateMessage = string.IsNullOrWhiteSpace(errorResp.update_message) ? userMessage : errorResp.update_message;
                        // The dialog appears at most once per process: Interlocked.Exchange moves
                        // the flag from 0 to 1 for the first caller only, and the flag stays 1
                        // even if the dialog throws.
                        if (!updateAlreadyHandled &&
                            string.Equals(Tortabex.ApiClient.CheckKind.Value, bva.epy.bgS(), StringComparison.Ordinal) &&
                            Interlocked.Exchange(ref _updateRequiredDialogShown, 1) == 0)
                        {
                            try
                            {
                                ShowPendingUpdateTaskDialog();
                            }
                            catch
                            {
                            }
                        }
                    }

                    // IsTransient is true for any 5xx status or for the bgM reason; for example a
                    // 503 with any reason is transient, while a 403 is transient only with that
                    // reason.
                    LicenseValidationResult errorResult = new LicenseValidationResult
                    {
                        IsValid = false,
                        Message = userMessage,
                        Reason = errorReason,
                        LatestVersion = errorResp.latest_version ?? string.Empty,
                        UpdateMessage = errorResp.update_message ?? string.Empty,
                        MinVersion = errorResp.min_version ?? string.Empty,
                        UpdateRequired = updateRequired,
                        RequestId = errorResp.request_id ?? string.Empty,
                        IsTransient = (int)response.StatusCode >= 500 || errorReason == bva.epy.bgM(),
                        SelfUninstall = errorResp.self_uninstall == true,
                        UninstallToken = errorResp.uninstall_token
                    };
                    B(errorResult);
                    return errorResult;
                }

                int httpStatusGuard = (int)response.StatusCode;
                // A 429 is only reached when the body gave no usable reason, and it is reported as
                // transient under a fixed reason.
                if (httpStatusGuard == 429)
                {
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        Reason = bva.epy.bHp(),
                        Message = bva.epy.bHQ(),
                        IsTransient = true
                    };
                }

                // The status appears as the HttpStatusCode name, for example BadRequest for 400,
                // followed by the raw body when there is one.
                string errorMessage = bva.epy.bHq() + response.StatusCode + (string.IsNullOrWhiteSpace(httpErrorContent) ? bva.epy.cD() : bva.epy.bHR() + httpErrorContent);
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Message = errorMessage,
                    // 5xx HTTP codes are transient: they are not a definitive license decision.
                    IsTransient = httpStatusGuard >= 500
                };
            }
            catch (Exception ex)
            {
                // Network failures and cancellations are reported as transient.
                bool isTransientNetworkException =
                    ex is HttpRequestException ||
                    ex is TaskCanceledException ||
                    ex is OperationCanceledException;
                // HttpClient timeouts surface as TaskCanceledException, so they get the network
                // message and IsTransient true; any other exception reports its own text.
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Message = isTransientNetworkException
                        ? bva.epy.bHa()
                        : bva.epy.bHr() + ex.Message,
                    IsTransient = isTransientNetworkException
                };
            }
        }
        private enum cjc
        {
            Paid,
            Refused,
            Failed
        }
        public enum cje
        {
            Ok,
            Refused,
            Failed,
            Unsupported
        }
        internal enum ToolFamily { None, Generate, Modify }
        private static class cjh
        {
            public static Action idc;
        }
        /// <summary>
        /// Carries the license into the four icq calls by ref, so all of them share one scope
        /// value.
        /// </summary>
        private struct ckf
        {
            public ToolLicense license;
        }
        #endregion
    }
}

namespace Tortabex
{
    /// <summary>
    /// Response model for server validation
    /// </summary>
    public class ServerValidationResponse
    {
        /// <summary>
        /// The parameterless constructor keeps the property initializers, so absent string fields
        /// deserialize as empty rather than null.
        /// </summary>
        [JsonConstructor]
        public ServerValidationResponse() { }

        public bool success { get; set; }
        /// <summary>
        /// Non-nullable, so an absent is_valid reads as false and the reply takes a failure path.
        /// </summary>
        public bool is_valid { get; set; }
        /// <summary>
        /// An explicit JSON null replaces this default, which is the only way the message null
        /// fallback in al is reached.
        /// </summary>
        public string message { get; set; } = string.Empty;
        public ServerLicenseData data { get; set; }
        public bool? device_reactivated { get; set; }
        public bool? is_new_device { get; set; }

        [JsonPropertyName("plan_type")]
        public string plan_type { get; set; } = string.Empty;
        [JsonPropertyName("remaining_tokens")]
        public int? remaining_tokens { get; set; }
        [JsonPropertyName("premium_tokens_total")]
        public int? premium_tokens_total { get; set; }

        public bool is_lifetime { get; set; }
        public string reason { get; set; } = string.Empty;
        public string latest_version { get; set; } = string.Empty;
        public string update_message { get; set; } = string.Empty;
        public string min_version { get; set; } = string.Empty;
        public bool? update_required { get; set; }
        public bool? self_uninstall { get; set; }
        public string uninstall_token { get; set; }
        public string request_id { get; set; } = string.Empty;
        public string request_nonce { get; set; }
        public string lease_token { get; set; }
        /// <summary>
        /// An absent timestamp stays default(DateTime), which al treats as not supplied.
        /// </summary>
        [JsonConverter(typeof(ExpiryDateJsonConverter))]
        [JsonPropertyName("server_timestamp")]
        public DateTime server_timestamp { get; set; }
    }
}
