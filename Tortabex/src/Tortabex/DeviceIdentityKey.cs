using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Tortabex
{
    /// <summary>
    /// Per-device ECDSA P-256 signing key used to attach device proofs to request bodies
    /// </summary>
    internal static class DeviceIdentityKey
    {
        internal const string ProofVersion = "tortabex-device-proof-v1";
        /// <summary>The tool claim of a detached (device) lease: a hidden value, read as its opaque token (nothing decoded).</summary>
        internal static string DetachedLeaseTool => bva.epy.sV();
        private const string TpmProviderName = "Microsoft Platform Crypto Provider";

        private static readonly object Gate = new object();
        private static ECDsaCng _key;
        private static string _kind;
        private static string _spki;
        private static DateTime _retryAfterUtc = DateTime.MinValue;

        /// <summary>
        /// Name of the persisted CNG key. Renaming it orphans the existing key, and a new key with
        /// a different public key gets created.
        /// </summary>
        private static string KeyName
        {
            get { return bva.epy.Vp(); }
        }

        private static string MarkerPath
        {
            get
            {
                return Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), bva.epy.HR()),
                    bva.epy.VQ());
            }
        }

        /// <summary>
        /// Signs the request fields and adds key info, signature and timestamp to the body
        /// </summary>
        internal static bool TryAttachProof(JsonObject body, string operation, string licenseHash, string deviceHash, string nonce)
        {
            try
            {
                if (body == null || string.IsNullOrEmpty(nonce) || !TryGetKey(out ECDsaCng key, out string kind, out string spki))
                {
                    return false;
                }

                // The clock value is labelled UTC before conversion, so the milliseconds do not
                // shift with the local time zone.
                long timestamp = new DateTimeOffset(DateTime.SpecifyKind(global::Tortabex.Security.ServerTimeVerifier.GetTrustedUtcNow(), DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                string separator = bva.epy.bA();
                // The signed bytes are these six fields joined in this order. Any change in order,
                // separator or formatting changes the signature the verifier must check.
                string payload = string.Join(separator, new string[]
                {
                    bva.epy.Vq(),
                    operation,
                    licenseHash,
                    deviceHash,
                    nonce,
                    timestamp.ToString(CultureInfo.InvariantCulture)
                });

                byte[] signature;
                // Signing happens under the same lock that guards key creation, so one ECDsaCng
                // instance is never used by two threads at once.
                lock (Gate)
                {
                    signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
                }

                body[bva.epy.VR()] = new JsonObject
                {
                    [bva.epy.uU()] = bva.epy.Vr(),
                    [bva.epy.VS()] = kind,
                    [bva.epy.Vs()] = spki
                };
                body[bva.epy.VT()] = Convert.ToBase64String(signature);
                body[bva.epy.Vt()] = timestamp;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TryGetKey(out ECDsaCng key, out string kind, out string spki)
        {
            lock (Gate)
            {
                // After a failed load, no new attempt is made for 10 minutes, so repeated requests
                // don't keep hitting a failing key provider.
                if (_key == null && DateTime.UtcNow >= _retryAfterUtc && !TryLoadOrCreate())
                {
                    _retryAfterUtc = DateTime.UtcNow.AddMinutes(10);
                }
                key = _key;
                kind = _kind;
                spki = _spki;
                return key != null;
            }
        }

        private static bool TryLoadOrCreate()
        {
            // The marker records which provider last held the key, so that one is tried first. A
            // read error there returns false rather than trying the other kinds.
            string marker = ReadMarker();
            if (marker != null)
            {
                CngProvider markerProvider = ProviderFor(marker);
                bool exists;
                try
                {
                    exists = CngKey.Exists(KeyName, markerProvider);
                }
                catch (CryptographicException)
                {
                    return false;
                }
                if (exists)
                {
                    return Use(CngKey.Open(KeyName, markerProvider), marker);
                }
            }

            // Without a usable marker, each kind is tried in order. An existing key is reused, and
            // otherwise one is created. A CryptographicException moves on to the next kind.
            foreach (string kind in new string[] { bva.epy.VU(), bva.epy.Vu() })
            {
                try
                {
                    CngProvider provider = ProviderFor(kind);
                    if (CngKey.Exists(KeyName, provider))
                    {
                        return Use(CngKey.Open(KeyName, provider), kind);
                    }

                    // The private key is created as non-exportable and usable only for signing.
                    var parameters = new CngKeyCreationParameters
                    {
                        Provider = provider,
                        ExportPolicy = CngExportPolicies.None,
                        KeyUsage = CngKeyUsages.Signing,
                        KeyCreationOptions = CngKeyCreationOptions.None
                    };
                    return Use(CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, parameters), kind);
                }
                catch (CryptographicException)
                {
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts only a 256-bit key. Any other size is disposed and counts as a failure. Success
        /// caches the key, kind and SPKI, and records the kind in the marker.
        /// </summary>
        private static bool Use(CngKey cng, string kind)
        {
            var ecdsa = new ECDsaCng(cng);
            if (ecdsa.KeySize != 256)
            {
                ecdsa.Dispose();
                return false;
            }
            _spki = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
            _key = ecdsa;
            _kind = kind;
            WriteMarker(kind);
            return true;
        }

        /// <summary>
        /// Only the first kind maps to the named provider. Every other value falls back to the
        /// software key storage provider.
        /// </summary>
        private static CngProvider ProviderFor(string kind)
        {
            if (kind != bva.epy.VU())
            {
                return CngProvider.MicrosoftSoftwareKeyStorageProvider;
            }
            return new CngProvider(bva.epy.VV());
        }

        private static string ReadMarker()
        {
            try
            {
                string value = File.Exists(MarkerPath) ? File.ReadAllText(MarkerPath).Trim() : null;
                // Only the two known kinds are accepted. Any other content counts as no marker.
                return value == bva.epy.VU() || value == bva.epy.Vu() ? value : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static void WriteMarker(string kind)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath));
                // Rewrites the marker only when its content differs, which avoids a write on every
                // load.
                if (ReadMarker() != kind)
                {
                    File.WriteAllText(MarkerPath, kind);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
