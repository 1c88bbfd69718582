/*
 * Keeps one verified pet prompt body in memory and fills it first from an encrypted local cache,
 * then from a server endpoint. BeginRefresh starts one background task per process that loads the
 * cache and then fetches over HTTP. Both sources pass through TryAcceptResponse, which checks the
 * signature, kind, length, minimum client version, version floor and timestamps. An accepted
 * server response replaces _current, raises _floorVersion and rewrites the cache with the raw JSON
 * and its signature. The cache key is hashed from the user and machine names, so a file read under
 * a different user or machine name fails to decrypt and is ignored.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Tortabex.Pet
{
    /// <summary>
    /// 提供 pet system Prompt 正文的分发、签名验真、版本 + issuedAt 防重放
    /// 与本地离线缓存。仅维护一个「当前正文」，未取得前为 null（调用方应兜底，不应直接送测）。
    /// 客户端重启后从缓存恢复当前 prompt。
    /// </summary>
    internal static class PetPolicyService
    {
        private const string Product = "pixy-design-v3";

        private const string PolicyKind = "pet-system-prompt";

        // --- pet prompt 分发 ---

        private const string CacheFolder = "Pixy";

        private const string CacheFile = "pet-policy.dat";

        /// <summary>防止滥用的正文长度上限（字符）。</summary>
        private const int MaxBodyChars = 65536;

        /// <summary>
        /// Read once at type initialization; RefreshFromServerAsync appends the request values to
        /// it on every fetch.
        /// </summary>
        private static readonly string Endpoint = bva.epy.BuS();

        /// <summary>当前持有的（已验真的）pet prompt 正文；未取得则为 null。</summary>
        private static volatile string _current;

        /// <summary>本地持久化的服务端版本单调下限（回退/重放防护）。</summary>
        private static int _floorVersion;

        /// <summary>
        /// Guards only the flip of _started, not _current or _floorVersion.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Never reset, so after the first call every later BeginRefresh returns at once for the
        /// life of the process.
        /// </summary>
        private static volatile bool _started;

        /// <summary>
        /// 是否启用分发。
        /// </summary>
        public static bool Enabled => true;

        /// <summary>当前持有的（已验真的）pet prompt 正文；未取得则为 null。</summary>
        public static string CurrentBodyOrNull() => _current;

        // ---------- 后台刷新与缓存 ----------

        /// <summary>触发一次后台刷新并立即返回；从不向调用方抛出。</summary>
        public static void BeginRefresh()
        {
            if (!Enabled || _started) return;
            lock (Gate)
            {
                // Checked again inside the lock so that two callers passing the unlocked check
                // together still start only one task.
                if (_started) return;
                _started = true;
            }

            // The cache loads before the network call so an offline start still gets a body and a
            // floor, and the server response is then compared against that floor.
            _ = Task.Run(async () =>
            {
                try { LoadFromCache(); } catch { /* 缓存不可用即忽略 */ }
                try { await RefreshFromServerAsync().ConfigureAwait(false); } catch { /* 网络失败保留最近一次好的值 */ }
            });
        }

        private static async Task RefreshFromServerAsync()
        {
            var clientVersion = CurrentClientVersion();
            // Both appended values are escaped with Uri.EscapeDataString before concatenation.
            var url = Endpoint + bva.epy.bsm() + Uri.EscapeDataString(bva.epy.bsN()) + bva.epy.bsn() + Uri.EscapeDataString(clientVersion);
            // A new client is made per fetch; a timeout after 15 s throws, and BeginRefresh's
            // catch keeps the previous body.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var response = await http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return;
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Only the first value of the header is used; a missing header gives null, which
            // TryAcceptResponse rejects.
            string sig = response.Headers.TryGetValues(bva.epy.bHk(), out var vals) ? First(vals) : null;
            var floor = Volatile.Read(ref _floorVersion);
            // A rejected response returns before the cache write, so it never overwrites a good
            // cache.
            if (!TryAcceptResponse(json, sig, floor, out var body, out var newFloor, out _)) return;
            _current = body;
            Volatile.Write(ref _floorVersion, newFloor);
            try { SaveToCache(json, sig); } catch { /* 缓存写入失败不影响当前运行 */ }
        }

        // ---------- 缓存（AES-GCM；用于离线降级） ----------

        private static void LoadFromCache()
        {
            var path = CachePath();
            if (!System.IO.File.Exists(path)) return;
            var blob = System.IO.File.ReadAllBytes(path);
            var text = Decrypt(blob);
            if (string.IsNullOrEmpty(text)) return;
            var nl = text.IndexOf('\n');
            // Expects the signature, a newline, then the JSON; no newline or an empty signature
            // (newline at index 0) drops the cache.
            if (nl <= 0) return;
            var sig = text.Substring(0, nl);
            var json = text.Substring(nl + 1);
            var floor = Volatile.Read(ref _floorVersion);
            // The cached entry is checked again like a fresh response, including expiresAt, so an
            // expired cache is not used.
            if (TryAcceptResponse(json, sig, floor, out var body, out var newFloor, out _))
            {
                _current = body;
                Volatile.Write(ref _floorVersion, newFloor);
            }
        }

        private static void SaveToCache(string json, string sig)
        {
            var path = CachePath();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var blob = Encrypt(sig + bva.epy.bA() + json);
            // Replaces the whole file; there is one cache entry.
            System.IO.File.WriteAllBytes(path, blob);
        }

        private static string CachePath() => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            bva.epy.HR(), bva.epy.Buq());

        /// <summary>从机器/用户上下文派生稳定的 AES-256 密钥（用户名 + 机器名）。</summary>
        internal static byte[] DeriveKey()
        {
            // SHA-256 yields 32 bytes, giving an AES-256 key; renaming the user or the machine
            // changes it, and the old cache then decrypts to empty.
            var entropy = bva.epy.BuR() + Environment.UserName + bva.epy.fQ() + Environment.MachineName;
            using var sha = SHA256.Create();
            return sha.ComputeHash(Encoding.UTF8.GetBytes(entropy));
        }

        internal static byte[] Encrypt(string plain)
        {
            var key = DeriveKey();
            // A fresh random nonce per write; for a 100-byte UTF-8 plaintext the blob is 12 + 16 +
            // 100 = 128 bytes.
            var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
            RandomNumberGenerator.Fill(nonce);
            var plainBlob = Encoding.UTF8.GetBytes(plain);
            var cipher = new byte[plainBlob.Length];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            using (var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
                aes.Encrypt(nonce, plainBlob, cipher, tag);
            // 格式：nonce(12) || tag(16) || cipher(N)
            var blob = new byte[nonce.Length + tag.Length + cipher.Length];
            Buffer.BlockCopy(nonce, 0, blob, 0, nonce.Length);
            Buffer.BlockCopy(tag, 0, blob, nonce.Length, tag.Length);
            Buffer.BlockCopy(cipher, 0, blob, nonce.Length + tag.Length, cipher.Length);
            return blob;
        }

        internal static string Decrypt(byte[] blob)
        {
            const int nonceSize = 12;
            const int tagSize = 16;
            // Anything shorter than 28 bytes cannot hold nonce and tag; a wrong key or altered
            // bytes make Decrypt throw, which the catch turns into an empty string.
            if (blob == null || blob.Length < nonceSize + tagSize) return string.Empty;
            try
            {
                var key = DeriveKey();
                var nonce = new byte[nonceSize];
                Buffer.BlockCopy(blob, 0, nonce, 0, nonceSize);
                var tag = new byte[tagSize];
                Buffer.BlockCopy(blob, nonceSize, tag, 0, tagSize);
                var cipher = new byte[blob.Length - nonceSize - tagSize];
                Buffer.BlockCopy(blob, nonceSize + tagSize, cipher, 0, cipher.Length);
                var plain = new byte[cipher.Length];
                using (var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
                    aes.Decrypt(nonce, cipher, tag, plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return string.Empty; }
        }

        // ---------- 校验 ----------

        internal static bool TryAcceptResponse(string json, string signature, int floorVersion, out string body, out int newFloor, out string reason)
        {
            // Outputs are preset so every false return leaves body null and newFloor equal to the
            // input floor.
            body = null;
            newFloor = floorVersion;
            reason = null;
            if (string.IsNullOrEmpty(json)) { reason = bva.epy.BPO(); return false; }
            if (string.IsNullOrEmpty(signature)) { reason = bva.epy.Bul(); return false; }

            bool verified;
            // The signature is checked over the raw JSON text before parsing, so no payload field
            // is read from unverified text.
            try { verified = SignatureVerifier(json, signature); }
            catch { verified = false; }
            if (!verified) { reason = bva.epy.BuM(); return false; }

            PolicyPayload payload;
            try { payload = JsonSerializer.Deserialize<PolicyPayload>(json); }
            catch { reason = bva.epy.Bum(); return false; }
            if (payload == null) { reason = bva.epy.BuN(); return false; }

            // The kind must match exactly, ordinal and case-sensitive.
            if (!string.Equals(payload.kind, bva.epy.Bun(), StringComparison.Ordinal)) { reason = bva.epy.VS(); return false; }
            if (string.IsNullOrWhiteSpace(payload.body)) { reason = bva.epy.BuO(); return false; }
            // A 65536-character body passes; 65537 is rejected.
            if (payload.body.Length > MaxBodyChars) { reason = bva.epy.Buo(); return false; }
            if (!VersionAtLeast(CurrentClientVersion(), payload.minClientVersion)) { reason = bva.epy.BuP(); return false; }
            // An equal version passes, so the same policy served again or read back from the cache
            // is accepted; only lower versions are refused.
            if (payload.policyVersion < floorVersion) { reason = bva.epy.Bup(); return false; }

            var nowMs = UtcNow().ToUnixTimeMilliseconds();
            // 允许 5 分钟时钟偏差
            if (payload.issuedAt > 0 && nowMs + 300000L < payload.issuedAt) { reason = bva.epy.BuQ(); return false; }
            // Strict comparison: expiresAt equal to now is still accepted.
            if (payload.expiresAt > 0 && nowMs > payload.expiresAt) { reason = bva.epy.BoY(); return false; }

            body = payload.body;
            // The floor only rises, never falls.
            newFloor = payload.policyVersion > floorVersion ? payload.policyVersion : floorVersion;
            return true;
        }

        // ---------- 时钟与用户态注入 ----------

        /// <summary>签名验真原语；测试可替换。</summary>
        internal static Func<string, string, bool> SignatureVerifier = A.a.A;

        /// <summary>UTC 时钟；测试可替换以固定 expiresAt 时间。</summary>
        internal static Func<DateTimeOffset> UtcNow = () => DateTimeOffset.UtcNow;

        private static string CurrentClientVersion()
        {
            try { return typeof(PetPolicyService).Assembly.GetName().Version?.ToString() ?? bva.epy.Bur(); }
            catch { return bva.epy.Bur(); }
        }

        private static bool VersionAtLeast(string actual, string minimum)
        {
            if (string.IsNullOrWhiteSpace(minimum)) return true;
            if (!Version.TryParse(actual, out var av) || !Version.TryParse(minimum, out var mv)) return true;
            return av >= mv;
        }

        private static string First(IEnumerable<string> values)
        {
            // Returns the first element, or null for an empty sequence.
            foreach (var v in values) return v;
            return null;
        }

        /// <summary>
        /// Lower-case property names match the JSON keys under the default case-sensitive
        /// serializer; absent numbers deserialize to 0, which gives version 0 and disables both
        /// time checks.
        /// </summary>
        private sealed class PolicyPayload
        {
            public string kind { get; set; }

            public int policyVersion { get; set; }

            public string minClientVersion { get; set; }

            public string body { get; set; }

            public long issuedAt { get; set; }

            public long expiresAt { get; set; }
        }
    }
}
