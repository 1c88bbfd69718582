/*
 * Talks to a license server over HTTP to register trials, find the stored key for an owned trial,
 * fetch upgrade quotes, check machine status and server health, and decide whether a tool is
 * licensed. The registration, upgrade, machine-status and health methods catch all exceptions and
 * return a failure value, so callers only ever see a result and never an exception. Machine
 * identity comes from ActivationFingerprint in each request body that carries a machineId.
 * IsToolLicensedAsync puts a timed per-tool cache in front of its validation, and callers asking
 * at the same time share a single in-flight task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace A
{
    public static partial class A
    {
        static async Task<cjb> RegisterTrialAsync(string name, string email)
        {
            try
            {
                // A dedicated client is created and disposed on each call, so a server slower than
                // 60 seconds ends in the catch below with a connection-failed result.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                var payload = new
                {
                    name = (name ?? string.Empty).Trim(),
                    email = (email ?? string.Empty).Trim(),
                    machineId = ActivationFingerprint(),
                    productCode = global::A.C.A(),
                    clientVersion = GetDisplayVersion(),
                    acceptNewsletter = global::A.B.b()
                };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The path is appended without a leading slash, so the URL is only well-formed
                // when c() ends with '/'.
                var response = await client.PostAsync(c() + "api/keys/issuance/register", content).ConfigureAwait(false);
                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is parsed whatever the status code, so a non-JSON error page throws and
                // is reported as a connection failure.
                using var doc = JsonDocument.Parse(responseJson);
                var root = doc.RootElement;

                // Success needs both a 2xx status and a JSON literal true; a string "true" or the
                // number 1 counts as failure.
                if (response.IsSuccessStatusCode && root.TryGetProperty("success", out var successEl) && successEl.ValueKind == JsonValueKind.True)
                {
                    DateTime? expiry = null;
                    // A missing or unparseable expiryDate leaves ExpiryDate null without failing
                    // the registration; a non-string value makes GetString throw and lands in the
                    // catch.
                    if (root.TryGetProperty("expiryDate", out var expiryEl) && DateTime.TryParse(expiryEl.GetString(), out var parsedExpiry))
                        expiry = parsedExpiry;

                    return new cjb
                    {
                        Success = true,
                        LicenseKey = root.TryGetProperty("licenseKey", out var keyEl) ? keyEl.GetString() : null,
                        ExpiryDate = expiry
                    };
                }

                // A failure body without an error field gets the generic message.
                var errorMsg = root.TryGetProperty("error", out var errEl) ? errEl.GetString() : null;
                return new cjb { Success = false, Error = errorMsg ?? "Activation failed" };
            }
            catch (Exception ex)
            {
                return new cjb { Success = false, Error = "Connection failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Returns the activation key of the cached license that holds the given trial key,
        /// revalidating that license once when no key is available yet.
        /// </summary>
        static async Task<string?> GetOwnedTrialKeyAsync(string trialKey)
        {
            // If several cached licenses carry the same key, whichever the dictionary enumerates
            // first is used.
            var ownedLicense = _cachedLicenses.Values.FirstOrDefault(cached =>
                string.Equals(cached.LicenseKey, trialKey, StringComparison.OrdinalIgnoreCase));
            if (ownedLicense != null)
            {
                // The stored lease is tried first, so no network call happens when one already
                // exists.
                var cachedKey = LoadStoredLease(ownedLicense, ActivationFingerprint());
                if (cachedKey != null) return cachedKey;

                try
                {
                    // Validation is retried only once, and the lease is reread only when it
                    // reports IsValid; a failed or throwing validation falls through to null.
                    var refreshedValidation = await al(ownedLicense).ConfigureAwait(false);
                    if (refreshedValidation.IsValid)
                    {
                        var refreshedKey = LoadStoredLease(ownedLicense, ActivationFingerprint());
                        if (refreshedKey != null) return refreshedKey;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Asks the license server whether the current tool's trial license qualifies
        /// for an upgrade quote.
        /// </summary>
        static async Task<UpgradeOffer?> CheckUpgradeOfferAsync(ISet<string>? ownedKeys)
        {
            try
            {
                var tool = J();
                // A null ownedKeys skips the ownership filter, while a supplied set must contain
                // the tool's key under its own comparer.
                if (tool == null || (ownedKeys != null && !ownedKeys.Contains(tool.LicenseKey)))
                    return null;

                // One online validation is attempted before giving up, and u() is checked again
                // afterwards.
                if (!u())
                {
                    await ValidateLicenseOnlineAsync(tool, null).ConfigureAwait(false);
                    if (!u()) return null;
                }

                // The value from global::A.a.iqz stays alive until the method exits, covering both
                // the request and the parsing.
                using var preview = global::A.a.iqz("check-upgrade preview");
                var response = await D().PostAsync("api/keys/check-upgrade", new { trialKey = tool.LicenseKey, machineId = ActivationFingerprint() }, null).ConfigureAwait(false);
                if (response == null || !response.IsSuccessStatusCode) return null;

                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(responseJson);
                var root = doc.RootElement;
                if (!root.TryGetProperty("success", out var successEl) || successEl.ValueKind != JsonValueKind.True)
                    return null;

                var offerUrl = root.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
                // An offer without a usable url is dropped, even when the server reports success.
                if (string.IsNullOrWhiteSpace(offerUrl)) return null;

                var offer = new UpgradeOffer
                {
                    Url = offerUrl,
                    Tier = root.TryGetProperty("tier", out var tierEl) ? tierEl.GetString() : null,
                    Credit = root.TryGetProperty("credit", out var creditEl) && creditEl.TryGetDecimal(out var creditValue) ? creditValue : 0
                };

                // Quotes are read only when the field is an array; any other kind leaves the list
                // empty.
                if (root.TryGetProperty("quotes", out var quotesEl) && quotesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var q in quotesEl.EnumerateArray())
                    {
                        offer.Quotes.Add(new UpgradeQuote
                        {
                            Target = q.TryGetProperty("target", out var t) ? t.GetString() : null,
                            Pay = q.TryGetProperty("pay", out var p) && p.TryGetDecimal(out var pv) ? pv : 0,
                            ListPrice = q.TryGetProperty("listPrice", out var l) && l.TryGetDecimal(out var lv) ? lv : 0
                        });
                    }
                }

                // For example, success with a url but an empty quotes array still returns null.
                return offer.Quotes.Count > 0 ? offer : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the 2xx reply holds the property named by bva.epy.bgZ() with a
        /// JSON true value; every other outcome, including a timeout after 15 seconds, returns
        /// false.
        /// </summary>
        static async Task<bool> CheckMachineStatusAsync()
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var json = JsonSerializer.Serialize(new { machineId = ActivationFingerprint() });
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(c() + bva.epy.bgy(), content).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return false;

                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(responseJson);
                return doc.RootElement.TryGetProperty(bva.epy.bgZ(), out var flagEl) && flagEl.ValueKind == JsonValueKind.True;
            }
            catch
            {
                return false;
            }
        }

        static async Task<bool> CheckServerHealthAsync()
        {
            try
            {
                // A missing, blank or slash-only base such as "///" trims to empty and fails
                // without any request.
                if (string.IsNullOrWhiteSpace(c()?.TrimEnd('/')))
                {
                    return false;
                }

                var client = D();
                // The reply must echo this fresh nonce exactly (ordinal, case-sensitive), which
                // ties the reply to this request.
                var nonce = GenerateProofNonce();
                using var response = await client.GetAsync("health?nonce=" + nonce).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return false;
                // The response must also pass global::A.a.iqz before its body is read.
                if (!global::A.a.iqz(response))
                    return false;

                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var document = JsonDocument.Parse(responseJson);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return false;
                if (!root.TryGetProperty("nonce", out var echoedNonce)
                    || echoedNonce.ValueKind != JsonValueKind.String
                    || !string.Equals(echoedNonce.GetString(), nonce, StringComparison.Ordinal))
                    return false;
                if (!root.TryGetProperty("unixTime", out var signedTime)
                    || !TryParseVerifiedReceipt(signedTime, out var serverTime))
                    return false;

                // Duration makes the check symmetric: if the tolerance were two minutes, a server
                // clock 90 seconds behind passes and one 3 minutes ahead fails.
                return (serverTime - DateTime.UtcNow).Duration() <= HealthTimestampTolerance;
            }
            catch
            {
            }

            return false;
        }

        internal static async Task<bool> IsToolLicensedAsync(string toolName, CancellationToken ct = default)
        {
            // Both the cache and the in-flight map are keyed by the canonical name, so inputs that
            // canonicalise alike share entries.
            toolName = GetCanonicalToolName(toolName);

            if (_licenseStatusCache.TryGetValue(toolName, out var cached)
                && DateTime.UtcNow < cached.expiry)
            {
                // A cached negative is returned as it stands, but a cached positive is reused only
                // when the tool is bypassed, or when its license is unexpired and lists the tool
                // in its receipt; otherwise a fresh check runs.
                if (!cached.valid || IsToolCheckBypassed(toolName) || (!IsPurchaseExpired(ResolveValidationLicense(toolName)) && ToolInReceipt(ResolveValidationLicense(toolName), toolName)))
                    return cached.valid;
            }

            // Avoid duplicate validation calls when several commands ask at once.
            var inFlight = _inFlightChecks.GetOrAdd(toolName, tn => af(tn, ct));
            try
            {
                return await inFlight;
            }
            finally
            {
                // Removing by key and task deletes the entry only while it still maps to this
                // task; the first finishing caller removes it, and a faulted task is not reused by
                // the next call.
                _inFlightChecks.TryRemove(new KeyValuePair<string, Task<bool>>(toolName, inFlight));
            }
        }
    }
}
