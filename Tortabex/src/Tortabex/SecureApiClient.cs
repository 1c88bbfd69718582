using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Tortabex
{
    /// <summary>
    /// Advanced protected API client
    /// Time validation + signature validation + encryption
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "all")]
    public class SecureApiClient
    {
        private readonly string _baseUrl;
        private readonly HttpClient _httpClient;

        private static readonly byte[] _encryptedBaseUrlPattern = new byte[]
        {
            0x2a, 0x55, 0x07, 0xe8, 0x77, 0x50, 0x16, 0xf2, 0x3f, 0x52, 0x0c, 0xf4
        };

        // RSA 2048-bit Public Key (For signature verification only)
        private static readonly string RSA_PUBLIC_KEY = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAuC0mxZvWXCp9wpUgLwW5
xE1j16StBkBQS72yp1OsEVYbSuAGsQG0ja0kjQjN7s0RlbPJi2W9m8EheITwB1Ea
TLssO6G+oxDg7RloFXYc7AywXBYxBcY7zjIiuuLTfUZwxSLSuKvKtfb5T/bRJUdp
YpxjbPU8ze7BjDEjZmcihfopxgEm1jw349K0bk1bhaIn3WR92hUCWRSxsmdjDhdu
RnMGHw2eWnWEXcvdGIar729tcE4p9wjKhD3YbpbWeR5r3AbLPKhoqmbHVjJZuQdF
qww1CJYcyqlmSbiFbZg6nnfg9MYLL/rHGOAYHtziximPAK8Z4aetsBKckg2MB0+9
SwIDAQAB
-----END PUBLIC KEY-----";

        public SecureApiClient(string baseUrl)
        {
            // Joined to the endpoint by plain concatenation, and the endpoint always starts with
            // "/". A trailing slash here would yield "//".
            _baseUrl = baseUrl;

            // One client per instance, released only by Dispose.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(100)
            };
        }
        // --- SERVER SIGNATURE VERIFICATION ---
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        public static bool VerifyServerSignature(string data, string base64Signature)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    // The key is parsed on every call. A PEM or Base64 error throws inside the try
                    // and yields false.
                    rsa.ImportFromPem(RSA_PUBLIC_KEY.AsSpan());

                    var dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                    var signatureBytes = Convert.FromBase64String(base64Signature);

                    // Must match the server's scheme: RSA PKCS#1 v1.5 over SHA-256 of the UTF-8
                    // body bytes.
                    return rsa.VerifyData(dataBytes, signatureBytes,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }



        [Obfuscation(Exclude = false, Feature = "all")]
        public async Task<HttpResponseMessage> GetAsync(string endpoint)
        {
            try
            {
                // "api/x" and "/api/x" both become "/api/x". A null endpoint throws here.
                string normalizedEndpoint = endpoint.StartsWith("/") ? endpoint : "/" + endpoint;
                string requestUrl = _baseUrl + normalizedEndpoint;
                var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);

                request.Headers.Add("X-Client-Version", GetHeaderValue(0)); // Version 
                request.Headers.Add("User-Agent", GetHeaderValue(1)); // Platform
                // Must run after normalisation, because the skip list matches only the
                // leading-slash form.
                AddLeaseAuthorizationHeader(request, normalizedEndpoint);
                
                // The verification that follows throws SecurityException for a success response
                // that is unsigned or fails the check, so that response is never returned.
                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

                // === VERIFY SERVER RESPONSE SIGNATURE ===
                await VerifyResponseSignatureAsync(response).ConfigureAwait(false);

                return response;
            }
            catch (Exception)
            {
                 throw; 
            }
        }

        [Obfuscation(Exclude = false, Feature = "all")]
        public async Task<HttpResponseMessage> PostAsync(string endpoint, object data)
        {
            try
            {
                string normalizedEndpoint = endpoint.StartsWith("/") ? endpoint : "/" + endpoint;
                string requestUrl = _baseUrl + normalizedEndpoint;

                var options = new JsonSerializerOptions { WriteIndented = false };
                // Property names are kept as declared, since no naming policy is set.
                var jsonData = JsonSerializer.Serialize(data, options);

                var request = new HttpRequestMessage(HttpMethod.Post, requestUrl)
                {
                    Content = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json")
                };

                request.Headers.Add("X-Client-Version", GetHeaderValue(0));
                request.Headers.Add("User-Agent", GetHeaderValue(1));
                AddLeaseAuthorizationHeader(request, normalizedEndpoint);
                
                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

                // === VERIFY SERVER RESPONSE SIGNATURE ===
                await VerifyResponseSignatureAsync(response).ConfigureAwait(false);

                return response;
            }
            catch (Exception)
            {
                throw; 
            }
        }

        /// <summary>
        /// Verifies server response signature from HTTP headers
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        private static async Task VerifyResponseSignatureAsync(HttpResponseMessage response)
        {
            // Non-2xx responses are returned without any signature check.
            if (!response.IsSuccessStatusCode)
                return; // Skip verification for error responses

            try
            {
                // Read response content
                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Check for signature header
                if (response.Headers.TryGetValues("X-Server-Signature", out var signatures))
                {
                    // Only the first header value is checked, and any extra values are ignored.
                    var signature = signatures.FirstOrDefault();
                    if (string.IsNullOrEmpty(signature))
                    {
                        throw new SecurityException("Security Alert: Server response is unsigned!");
                    }

                    // Verify the signature
                    if (!VerifyServerSignature(responseContent, signature))
                    {
                        throw new SecurityException("Security Alert: Server signature verification failed! Possible Man-in-the-Middle attack.");
                    }
                }
                else
                {
                    throw new SecurityException("Security Alert: Server response is unsigned!");
                }

                var existingContent = response.Content;
                // Reading the body as a string consumed the content. It is replaced so callers can
                // read it again. The content type becomes application/json whatever it was before.
                response.Content = new StringContent(responseContent, Encoding.UTF8, "application/json");
                try
                {
                    existingContent?.Dispose();
                }
                catch
                {
                    // Ignore old content cleanup handle errors
                }
            }
            catch (SecurityException)
            {
                // Only SecurityException escapes. Any other failure, such as reading the body, is
                // swallowed and the response is returned as is.
                throw; // Re-throw security exceptions
            }
            catch (Exception)
            {
                // Don't fail the request for signature verification issues
                // Let the calling code handle the response normally
            }
        }

        /// <summary>
        /// Prefix match is case-insensitive, so "/API/Check-Version/x" is also sent without
        /// Authorization.
        /// </summary>
        private static void AddLeaseAuthorizationHeader(HttpRequestMessage request, string normalizedEndpoint)
        {
            // These two endpoints seed the lease before a device token exists.
            if (normalizedEndpoint.StartsWith("/api/validate-license", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (normalizedEndpoint.StartsWith("/api/check-version", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var leaseToken = LeaseStorage.LoadLeaseToken();
            if (string.IsNullOrWhiteSpace(leaseToken))
            {
                // With no stored token the request goes out without Authorization instead of
                // failing.
                return;
            }

            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", leaseToken);
        }

        // --- OBFUSCATED (NAMELESS) HEADERS ---
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        private static string GetHeaderValue(int index)
        {
            // 0: Version, 1: Platform
            string[] values = { "1.0.0", "Pixy-Revit-Addin/1.0" };
            // Any index other than 0 or 1 returns an empty string.
            return (index >= 0 && index < values.Length) ? values[index] : string.Empty;
        }
        // --- JWT TOKEN VALIDATION ---
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        public static bool VerifyOfflineToken(string token, string expectedFingerprint)
        {
            try
            {
                // Every failure path, including parse errors, ends in false. This method does not
                // throw.
                if (string.IsNullOrEmpty(token)) return false;

                // Parse JWT parts (header.payload.signature)
                var parts = token.Split('.');
                // Exactly three dot-separated segments. "a.b.c." splits into four and is rejected.
                if (parts.Length != 3) return false;

                var headerB64 = parts[0];
                var payloadB64 = parts[1];
                var signatureB64 = parts[2];

                // Verify signature using RSA public key
                var dataBytes = System.Text.Encoding.UTF8.GetBytes($"{headerB64}.{payloadB64}");
                // The signature covers the "header.payload" text exactly as received, before any
                // decoding.
                var signatureBytes = Base64UrlDecode(signatureB64);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportFromPem(RSA_PUBLIC_KEY.AsSpan());

                    // PKCS#1 v1.5 with SHA-256, the same key and scheme as VerifyServerSignature.
                    if (!rsa.VerifyData(dataBytes, SHA256.Create(), signatureBytes))
                    {
                        return false;
                    }
                }

                // Decode and verify payload
                var payloadJson = System.Text.Encoding.UTF8.GetString(Base64UrlDecode(payloadB64));
                using (var doc = JsonDocument.Parse(payloadJson))
                {
                    // iss and aud are compared with ordinal, case-sensitive equality. aud must
                    // equal the fingerprint passed in. A non-string claim makes GetString throw,
                    // which ends in false.
                    var root = doc.RootElement;
                    
                    // Verify issuer
                    if (!root.TryGetProperty("iss", out var issProp) || issProp.GetString() != "pixy-license-server")
                        return false;
                    
                    // Verify audience (device fingerprint)
                    if (!root.TryGetProperty("aud", out var audProp) || audProp.GetString() != expectedFingerprint)
                        return false;
                    
                    // Verify expiry
                    if (!root.TryGetProperty("exp", out var expProp))
                        return false;
                    
                    // exp is Unix seconds. A fractional or non-numeric value throws and ends in
                    // false.
                    var exp = expProp.GetInt64();
                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // exp equal to now already counts as expired, and there is no clock-skew
                    // allowance.
                    if (exp <= now)
                        return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] Base64UrlDecode(string input)
        {
            var output = input;
            output = output.Replace('-', '+').Replace('_', '/');
            // Base64url drops padding. A length remainder of 2 needs "==", 3 needs "=", and 1 is
            // never valid. For example, "YQ" becomes "YQ==".
            switch (output.Length % 4)
            {
                case 0: break;
                case 2: output += "=="; break;
                case 3: output += "="; break;
                default: throw new Exception("Illegal base64url string!");
            }
            return Convert.FromBase64String(output);
        }

        [Obfuscation(Exclude = false, Feature = "all")]
        public void Dispose()
        {
            // The class does not declare IDisposable, so this must be called explicitly.
            _httpClient?.Dispose();
        }


    }
}
