/*
 * Sends HTTP requests to a base URL and checks RSA signatures on the responses and on lease
 * tokens. GetAsync and PostAsync both normalize the endpoint, add client, correlation and
 * authorization headers, and send through one HttpClient. They then pass the response to
 * AnnotateSignedEnvelopeAsync, which records its verdict in an X-Signature-Status header that
 * IsSignatureVerified and IsUnsupportedProtocol read back. For a fixed set of POST endpoints,
 * PostAsync rewrites the JSON body with a nonce and protocol version and keeps a
 * SignedKeygenRequest that the signed response must echo. TryVerifyLease checks a three-part RS256
 * token against a device, license and tool, and caches successes in a static dictionary shared by
 * all instances.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics;
using System.Collections.Concurrent;

namespace Tortabex
{
    public class ApiClient : IDisposable
    {
        /// <summary>
        /// Prefix for every request URL; the normalized endpoint, which always starts with "/api/",
        /// is appended to it directly, so a trailing slash here would produce a double slash.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Single HttpClient owned by this instance, created in the constructor and disposed by
        /// Dispose or the finalizer.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// PEM public key imported on each VerifySignature call; it checks both signed response
        /// bodies and the signature segment of lease tokens.
        /// </summary>
        private static readonly string RSA_PUBLIC_KEY =
        @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAsw1nY8/pnXCpnCJsgQD2
TYn1xxB/CPl43flVYSUeslIauLUa0RFCG20ahF+/YBIw6wsizZpEOysbIO0bPkE8
scHDD8CGuW/yvI1wK68EXUAY1UroY1YANayZHl2qLGPBAX52REge1UdyzmERGfY1
8QynU5Ig4eboxOMAixXTdZhhLw4sLhA34X1EfGHfUkSVHOC48RK6+ThKyJLABd9t
RF8X2S4kOcvEyH9y5T+PxEXxMABIL6IzgxbxJxYk+6NU8dTjrE2NmKg+6SlcVYhQ
K+JrVCyjlHxMMQS6SFKW89JRcXTStWy/LYzQ3pJ7BQPKDAHmYjgIhzCKFNW0PO75
FQIDAQAB
-----END PUBLIC KEY-----";

        /// <summary>
        /// Header that AnnotateSignedEnvelopeAsync writes onto responses; any copy sent by the
        /// server is removed first, so only the locally computed value remains.
        /// </summary>
        internal const string SignatureStatusHeader = "X-Signature-Status";
        /// <summary>
        /// Set only when the body signature verifies and any request binding validates.
        /// </summary>
        internal const string SignatureVerified = "verified";
        internal const string SignatureInvalid = "invalid";
        /// <summary>
        /// Set when a response is annotated but carries no non-empty signature header.
        /// </summary>
        internal const string SignatureUnsigned = "unsigned";
        /// <summary>
        /// Set when reading or checking the body throws anything other than SecurityException.
        /// </summary>
        internal const string SignatureError = "error";
        /// <summary>
        /// Set when the body signature is valid but the request binding fails and the body's sig.v
        /// is not 2.
        /// </summary>
        internal const string SignatureUnsupported = "unsupported-protocol";

        /// <summary>
        /// AsyncLocal, so a value set with PushCheckKind flows into awaited calls from that context
        /// and not into unrelated concurrent flows.
        /// </summary>
        public static readonly AsyncLocal<string> CheckKind = new AsyncLocal<string>();
        /// <summary>
        /// Static and shared by every instance and thread, so it holds the id of whichever request
        /// was built most recently anywhere in the process.
        /// </summary>
        private static string lastRequestId = string.Empty;
        /// <summary>
        /// Successful lease verifications, keyed by a SHA-256 of token, device, canonical license
        /// and tool; TryVerifyLease clears it entirely once it reaches 128 entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SignedLease> VerifiedLeases =
            new ConcurrentDictionary<string, SignedLease>(StringComparer.Ordinal);

        /// <summary>
        /// Returned by PushCheckKind; disposing it puts back the CheckKind value that was current
        /// before the push, so nested using blocks unwind in reverse order.
        /// </summary>
        private sealed class CheckKindScope : IDisposable
        {
            private readonly string _previous;

            public CheckKindScope(string previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                CheckKind.Value = _previous;
            }
        }

        /// <summary>
        /// Result of a verified lease: its validity window and a cloned payload that stays usable
        /// after the parsed JsonDocument is disposed.
        /// </summary>
        internal sealed class SignedLease
        {
            internal System.DateTime ExpiresUtc;
            internal System.DateTime NotBeforeUtc;
            internal JsonElement Payload;
        }

        /// <summary>
        /// Binds one POST to its signed response: the response must echo the nonce and carry a v2
        /// "sig" object with matching operation, hashes and tool.
        /// </summary>
        private sealed class SignedKeygenRequest
        {
            internal string Nonce;
            internal string Operation;
            internal string LicenseHash;
            internal string DeviceHash;
            internal string Tool;

            /// <summary>
            /// Reports whether the body has a sig.v of 2; malformed JSON or a missing "v" yields
            /// false instead of throwing, which lets the caller tell "invalid" from
            /// "unsupported-protocol".
            /// </summary>
            internal bool IsProtocolV2(string responseJson)
            {
                try
                {
                    using (var document = JsonDocument.Parse(responseJson))
                    {
                        return document.RootElement.TryGetProperty("sig", out var sig) &&
                            sig.GetProperty("v").GetInt32() == 2;
                    }
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Any missing property, wrong JSON type or parse error lands in the catch and yields
            /// false, so only a fully matching body passes.
            /// </summary>
            internal bool TryValidate(string responseJson)
            {
                try
                {
                    using (var document = JsonDocument.Parse(responseJson))
                    {
                        var root = document.RootElement;
                        if (!root.TryGetProperty("nonce", out var returnedNonce) ||
                            returnedNonce.GetString() != Nonce ||
                            !root.TryGetProperty("sig", out var sig) ||
                            sig.GetProperty("v").GetInt32() != 2 ||
                            sig.GetProperty("op").GetString() != Operation ||
                            sig.GetProperty("lh").GetString() != LicenseHash ||
                            sig.GetProperty("dh").GetString() != DeviceHash ||
                            sig.GetProperty("tool").GetString() != Tool)
                        {
                            return false;
                        }

                        // dkp must equal the top-level dkr, and dki - dkp gives a window in
                        // milliseconds. Example: dkp=1000 and dki=61000 give a 60000 ms window,
                        // which passes only if it is at most 300000 and the local stopwatch shows
                        // at most 60000 ms.
                        long purpose = sig.GetProperty("dkp").GetInt64();
                        long issued = sig.GetProperty("dki").GetInt64();
                        if (purpose != root.GetProperty("dkr").GetInt64() ||
                            issued <= purpose ||
                            issued - purpose > 300000 ||
                            elapsed.Elapsed.TotalMilliseconds > issued - purpose)
                        {
                            return false;
                        }
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Field initializers run at construction, so timing starts when PostAsync creates this
            /// object, before the proof is attached and the request is sent.
            /// </summary>
            private readonly Stopwatch elapsed = Stopwatch.StartNew();
        }

        public static string LastRequestId
        {
            get => lastRequestId;
            private set => lastRequestId = value;
        }

        /// <summary>
        /// Use in a using block; the kind is attached as X-Check-Kind to every request built in
        /// this async flow until the scope is disposed.
        /// </summary>
        public static IDisposable PushCheckKind(string kind)
        {
            var previous = CheckKind.Value;
            CheckKind.Value = kind;
            return new CheckKindScope(previous);
        }

        /// <summary>
        /// A null response, a missing header or any other first value gives false.
        /// </summary>
        internal static bool IsUnsupportedProtocol(HttpResponseMessage response)
        {
            return response != null &&
                response.Headers.TryGetValues(SignatureStatusHeader, out var values) &&
                values.FirstOrDefault() == SignatureUnsupported;
        }

        /// <summary>
        /// True only when AnnotateSignedEnvelopeAsync wrote "verified"; unannotated failure
        /// responses have no header and give false.
        /// </summary>
        public static bool IsSignatureVerified(HttpResponseMessage response)
        {
            if (response == null) return false;
            if (!response.Headers.TryGetValues(SignatureStatusHeader, out var values)) return false;
            return string.Equals(values.FirstOrDefault(), SignatureVerified, StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks an RSA PKCS#1 v1.5 SHA-256 signature over the UTF-8 bytes of data; bad base64, a
        /// failed key import or any other exception gives false.
        /// </summary>
        public static bool VerifySignature(string data, string signatureBase64)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportFromPem(RSA_PUBLIC_KEY.AsSpan());
                    byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                    byte[] signatureBytes = Convert.FromBase64String(signatureBase64);
                    return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void AddCorrelationHeaders(HttpRequestMessage request)
        {
            // A fresh GUID per request, also published through the static LastRequestId.
            LastRequestId = Guid.NewGuid().ToString();
            request.Headers.TryAddWithoutValidation("X-Request-Id", LastRequestId);
            var checkKind = CheckKind.Value;
            if (!string.IsNullOrWhiteSpace(checkKind))
                request.Headers.TryAddWithoutValidation("X-Check-Kind", checkKind);
        }

        private static void AddLeaseAuthorization(HttpRequestMessage request, string endpoint)
        {
            // These two prefixes never receive the stored lease; PostAsync's bearerOverride can
            // still set Authorization for them.
            if (endpoint.StartsWith("/api/keygen/licensing/", StringComparison.OrdinalIgnoreCase) ||
                endpoint.StartsWith("/api/ai/compute/gateway/", StringComparison.OrdinalIgnoreCase))
                return;
            var lease = LeaseStorage.LoadLeaseToken();
            if (string.IsNullOrWhiteSpace(lease)) return;
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("ATATT", lease);
        }

        /// <summary>
        /// Index 0 and 1 pick the two header values; any other index gives an empty string.
        /// </summary>
        private static string ClientHeaderValue(int index)
        {
            string[] values = new string[] { Lb.uM(), Lb.uN() };
            if (index >= 0 && index < values.Length)
                return values[index];
            return string.Empty;
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased invariantly: "ab-12 cd" gives "AB12CD", and
        /// null gives "".
        /// </summary>
        internal static string CanonicalLicenseToken(string licenseKey)
        {
            var builder = new StringBuilder();
            var value = licenseKey ?? string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                if (char.IsLetterOrDigit(character))
                    builder.Append(char.ToUpperInvariant(character));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Lowercase hex of SHA-256 over UTF-8, always 64 characters.
        /// </summary>
        internal static string Sha256Hex(string value)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }

        internal static bool TryVerifyLease(
            string leaseToken,
            string deviceId,
            string expectedLicenseKey,
            string expectedTool,
            DateTime nowUtc,
            out SignedLease lease)
        {
            lease = null;
            try
            {
                // Both token and device are required; an empty license or tool is still allowed
                // here.
                if (string.IsNullOrEmpty(leaseToken) || string.IsNullOrEmpty(deviceId)) return false;
                string cacheKey = Sha256Hex(leaseToken + "\n" + deviceId + "\n" + CanonicalLicenseToken(expectedLicenseKey) + "\n" + expectedTool);
                // A cached entry is trusted without re-checking the signature; outside its window
                // it is removed and false is returned, with no fresh verification on this call.
                if (VerifiedLeases.TryGetValue(cacheKey, out var cached))
                {
                    if (nowUtc >= cached.NotBeforeUtc && nowUtc < cached.ExpiresUtc)
                    {
                        lease = cached;
                        return true;
                    }
                    VerifiedLeases.TryRemove(cacheKey, out _);
                    return false;
                }

                // Expects header.payload.signature in base64url; the signature covers the first
                // two segments exactly as received.
                var parts = leaseToken.Split('.');
                if (parts.Length != 3) return false;
                using var header = JsonDocument.Parse(Base64UrlDecode(parts[0]));
                if (!header.RootElement.TryGetProperty("alg", out var alg) ||
                    alg.GetString() != "RS256") return false;
                string signingInput = parts[0] + "." + parts[1];
                // Base64url is converted to standard base64 because VerifySignature expects that
                // form.
                if (!VerifySignature(signingInput, Convert.ToBase64String(Base64UrlDecode(parts[2])))) return false;

                using var document = JsonDocument.Parse(Base64UrlDecode(parts[1]));
                var root = document.RootElement;
                if (!root.TryGetProperty("v", out var version) || version.GetString() != "attested-lease-v1") return false;
                // The "dev" claim carries the license value; it is compared only when an expected
                // license is given, after canonicalizing both sides.
                if (!root.TryGetProperty("dev", out var claimedLicense) ||
                    string.IsNullOrWhiteSpace(claimedLicense.GetString())) return false;
                if (!string.IsNullOrEmpty(expectedLicenseKey) &&
                    CanonicalLicenseToken(claimedLicense.GetString()) != CanonicalLicenseToken(expectedLicenseKey)) return false;
                // The "lh" claim must equal the SHA-256 hex of the device id.
                if (!root.TryGetProperty("lh", out var deviceHash) ||
                    deviceHash.GetString() != Sha256Hex(deviceId)) return false;
                // A token without "det" counts as "owner-check", which is the tool IsLeaseValid
                // expects.
                string claimedTool = root.TryGetProperty("det", out var tool) ? tool.GetString() : "owner-check";
                if (claimedTool != expectedTool) return false;
                // "exp" is required; if it is missing or not an integer, GetProperty or GetInt64
                // throws and the catch returns false.
                long exp = root.GetProperty("exp").GetInt64();
                var expiry = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
                if (nowUtc >= expiry) return false;
                // With no "nbf", MinValue leaves the cached window open from the start.
                var notBefore = DateTime.MinValue;
                if (root.TryGetProperty("nbf", out var nbf))
                {
                    if (!nbf.TryGetInt64(out long claimedNbf)) return false;
                    notBefore = DateTimeOffset.FromUnixTimeSeconds(claimedNbf).UtcDateTime;
                    if (nowUtc < notBefore) return false;
                }
                // For the detached lease tool, a "kid" claim equal to "exp" is also required.
                if (expectedTool == Tortabex.DeviceIdentityKey.DetachedLeaseTool &&
                    (!root.TryGetProperty("kid", out var kid) || kid.GetInt64() != exp)) return false;

                lease = new SignedLease
                {
                    ExpiresUtc = expiry,
                    NotBeforeUtc = notBefore,
                    Payload = root.Clone()
                };
                // Clearing everything at 128 entries bounds memory; later calls just verify again.
                if (VerifiedLeases.Count >= 128) VerifiedLeases.Clear();
                VerifiedLeases[cacheKey] = lease;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Verifies for the current time with no license constraint and the "owner-check" tool.
        /// </summary>
        public static bool IsLeaseValid(string leaseToken, string deviceId)
        {
            return TryVerifyLease(leaseToken,
                deviceId,
                null,
                "owner-check",
                DateTime.UtcNow,
                out _);
        }

        /// <summary>
        /// Restores padding from the length: "abc" (3 mod 4) becomes "abc=", "ab" becomes "ab==",
        /// and length 1 mod 4 throws, which TryVerifyLease's catch turns into false.
        /// </summary>
        private static byte[] Base64UrlDecode(string value)
        {
            string s = value;
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 0: break;
                default: throw new Exception(Lb.uA());
            }
            return Convert.FromBase64String(s);
        }

        public ApiClient(string baseUrl)
        {
            _baseUrl = baseUrl;
            // Each instance opens its own HttpClient with a 100-second timeout.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(100)
            };
        }

        public async Task<HttpResponseMessage> GetAsync(string endpoint)
        {
            // Accept endpoints with or without "/api/" prefix
            string normalizedEndpoint = endpoint.StartsWith("/api/") ? endpoint : ("/api/" + endpoint);
            string url = _baseUrl + normalizedEndpoint;

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Tortabex-Platform", ClientHeaderValue(0));
            request.Headers.Add("X-Tortabex-Version", ClientHeaderValue(1));
            AddCorrelationHeaders(request);
            AddLeaseAuthorization(request, normalizedEndpoint);
            // The request message is not disposed here; the response is returned to the caller,
            // who owns it.
            var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            // Called without a request binding, so a validly signed GET response is "verified" on
            // the signature alone.
            await AnnotateSignedEnvelopeAsync(response).ConfigureAwait(false);
            return response;
        }

        public async Task<HttpResponseMessage> PostAsync(string endpoint, object data, string bearerOverride = null)
        {
            string normalizedEndpoint = endpoint.StartsWith("/api/") ? endpoint : ("/api/" + endpoint);
            string url = _baseUrl + normalizedEndpoint;

            var options = new JsonSerializerOptions
            {
                WriteIndented = false
            };

            // Compact JSON; for the bound endpoints this text is reparsed and rewritten below.
            string jsonData = JsonSerializer.Serialize(data, options);
            SignedKeygenRequest signedRequest = null;
            if (normalizedEndpoint == Lb.uO() || normalizedEndpoint == Lb.uP() ||
                normalizedEndpoint == Lb.uQ() || normalizedEndpoint == Lb.uR() ||
                normalizedEndpoint == Lb.uS() || normalizedEndpoint == Lb.uT() ||
                normalizedEndpoint == Lb.uU() || normalizedEndpoint == Lb.uV())
            {
                // Mutate one JSON node instead of concatenating request fields.
                var requestNode = System.Text.Json.Nodes.JsonNode.Parse(jsonData)
                    as System.Text.Json.Nodes.JsonObject ??
                    throw new InvalidOperationException(Lb.uW());
                // A caller-supplied nonce is kept; otherwise 16 random bytes become 32 lowercase
                // hex characters.
                string nonce = requestNode["nonce"]?.GetValue<string>();
                if (string.IsNullOrEmpty(nonce)) nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                requestNode["pv"] = 2;
                requestNode["nonce"] = nonce;
                // The hashes are computed from the rewritten body, so they match exactly what the
                // server receives.
                signedRequest = new SignedKeygenRequest
                {
                    Nonce = nonce,
                    Operation = normalizedEndpoint.Substring(Lb.uX().Length),
                    LicenseHash = Sha256Hex(CanonicalLicenseToken(requestNode["licenseKey"]?.GetValue<string>())),
                    DeviceHash = Sha256Hex(requestNode["device-id"]?.GetValue<string>() ?? string.Empty),
                    Tool = requestNode["tool"]?.GetValue<string>() ?? string.Empty
                };
                // Only two of the bound endpoints get DeviceIdentityKey.TryAttachProof, which
                // receives the node and the values just bound.
                if (normalizedEndpoint == Lb.uO() || normalizedEndpoint == Lb.uT())
                {
                    Tortabex.DeviceIdentityKey.TryAttachProof(
                        requestNode, signedRequest.Operation,
                        signedRequest.LicenseHash, signedRequest.DeviceHash, nonce);
                }
                jsonData = requestNode.ToJsonString();
            }
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jsonData, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-Tortabex-Platform", ClientHeaderValue(0));
            request.Headers.Add("X-Tortabex-Version", ClientHeaderValue(1));
            AddCorrelationHeaders(request);
            // An explicit bearer token replaces the stored lease, and is used even on prefixes
            // AddLeaseAuthorization skips.
            if (!string.IsNullOrWhiteSpace(bearerOverride))
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("ATATT", bearerOverride);
            }
            else AddLeaseAuthorization(request, normalizedEndpoint);
            var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            // signedRequest stays null for unbound endpoints, so those responses are judged on the
            // signature alone.
            await AnnotateSignedEnvelopeAsync(response, signedRequest).ConfigureAwait(false);
            return response;
        }


        private static async Task AnnotateSignedEnvelopeAsync(HttpResponseMessage response, SignedKeygenRequest requestBinding = null)
        {
            // Cleared first so a server cannot supply its own status; failure responses without a
            // signature header return here and carry none.
            response.Headers.Remove(SignatureStatusHeader);
            if (!response.IsSuccessStatusCode && !response.Headers.Contains("x-tortabex-device-signature")) return;
            try
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                string status;
                // Only the first value of the signature header is used, and an empty value counts
                // as unsigned.
                if (response.Headers.TryGetValues("x-tortabex-device-signature", out var signatureValues) &&
                    !string.IsNullOrEmpty(signatureValues.FirstOrDefault()))
                {
                    // A valid signature is "verified" unless a binding fails; then a v2 body is
                    // "invalid" and anything else is "unsupported-protocol".
                    if (VerifySignature(body, signatureValues.FirstOrDefault()))
                        status = requestBinding == null || requestBinding.TryValidate(body)
                            ? SignatureVerified
                            : (requestBinding.IsProtocolV2(body) ? SignatureInvalid : SignatureUnsupported);
                    else status = SignatureInvalid;
                }
                else status = SignatureUnsigned;
                response.Headers.Remove(SignatureStatusHeader);
                response.Headers.TryAddWithoutValidation(SignatureStatusHeader, status);
                // Preserve the original body for callers while exposing the
                // validation result via a header-friendly accessor.
                var original = response.Content;
                // The replacement content is labelled application/json whatever the original
                // content type was.
                response.Content = new StringContent(body, Encoding.UTF8, "application/json");
                try { original?.Dispose(); } catch { }
            }
            catch (System.Security.SecurityException)
            {
                // SecurityException is rethrown to the caller and leaves no status header, since
                // it was removed at the start.
                throw;
            }
            catch (Exception)
            {
                try
                {
                    response.Headers.Remove(SignatureStatusHeader);
                    response.Headers.TryAddWithoutValidation(SignatureStatusHeader, SignatureError);
                }
                catch { }
            }
        }



        /// <summary>
        /// SuppressFinalize stops the finalizer from disposing the HttpClient a second time after
        /// an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called.
        /// </summary>
        ~ApiClient()
        {
            _httpClient?.Dispose();
        }
    }
}
