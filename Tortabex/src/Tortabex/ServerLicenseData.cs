using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortabex
{


    // ServerLicenseData class
    // NOTE: expiry_date uses ExpiryDateJsonConverter (handles date strings and epoch ms)
    public class ServerLicenseData
    {
        [JsonPropertyName("expiry_date")]
        [JsonConverter(typeof(ExpiryDateJsonConverter))]
        public DateTime expiry_date { get; set; }
        /// <summary>
        /// No JsonPropertyName is needed on the remaining members because the property names
        /// already match the snake_case JSON fields.
        /// </summary>
        public int max_devices { get; set; }
        public string status { get; set; } = string.Empty;
        public string tool { get; set; }
        public string product_id { get; set; }
        [JsonPropertyName("all_bundle_includes_extended")]
        public bool? all_bundle_includes_extended { get; set; }

        [JsonConstructor]
        public ServerLicenseData() { }
    }

    // Lease token data
    public class LeaseTokenData
    {
        /// <summary>
        /// Null when the stored JSON lacks a token; loaders pass that null through to callers.
        /// </summary>
        public string Token { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    /// <summary>
    /// Secure storage for device lease tokens
    /// </summary>
    public static class LeaseStorage
    {
        private static readonly string LeaseFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Config.Paths.CompanyFolder);
        private static readonly string LeaseFilePath = Path.Combine(LeaseFolder, Config.Paths.DeviceLeaseFile);

        /// <summary>
        /// Returns a per-tool lease file path derived from the caller-supplied toolType string.
        /// Each tool gets its own lease file.
        /// The toolType is sanitized: lowercased, spaces removed, only [a-z0-9-] kept.
        /// Uses the default tool name if toolType is null or empty.
        /// </summary>
        private static string GetScopedLeaseFilePath(string toolType)
        {
            if (string.IsNullOrEmpty(toolType))
            {
                toolType = Config.Paths.DefaultToolName;
            }
            
            var sanitized = new System.Text.StringBuilder(toolType.Length);
            // Lowercasing before filtering means "Tool A" and "tool-a" differ, but "TOOL" and
            // "tool" share one lease file.
            var raw = toolType.ToLowerInvariant().Trim();
            for (int i = 0; i < raw.Length; i++)
            {
                var c = raw[i];
                // only keep [a-z0-9-] after lowercasing; drop everything else including spaces, dots, path separators
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
                {
                    sanitized.Append(c);
                }
            }
            // If every character was stripped, such as a name made only of dots or slashes, the
            // default tool name is used so the file name is never just prefix plus extension.
            var safeToolType = sanitized.Length == 0 ? Config.Paths.DefaultToolName : sanitized.ToString();
            var scopedPath = System.IO.Path.Combine(LeaseFolder, Config.Paths.DeviceLeasePrefix + safeToolType + Config.Paths.DeviceLeaseExtension);

            // Defense-in-depth: the sanitizer above already strips every unsafe character, but
            // verify the composed path still lives inside LeaseFolder before using it.
            // If the invariant ever fails, fall back to a fixed lease file inside LeaseFolder.
            var full = System.IO.Path.GetFullPath(scopedPath);
            var root = System.IO.Path.GetFullPath(LeaseFolder);
            // The separator is appended so a sibling folder whose name merely starts with the same
            // text does not pass as inside the root.
            if (!full.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return System.IO.Path.Combine(LeaseFolder, Config.Paths.FallbackLeaseFile);
            }
            return scopedPath;
        }
        
        /// <summary>
        /// Save lease token to disk for the given tool.
        /// </summary>
        public static void SaveLeaseToken(string token, string toolType)
        {
            try
            {
                var data = new LeaseTokenData
                {
                    Token = token,
                    LastSeenUtc = DateTime.UtcNow
                };
                var json = JsonSerializer.Serialize(data);
                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                // CurrentUser scope ties the file to this Windows user, so another account on the
                // same machine cannot decrypt it and the load methods return null.
                var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                    bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                if (!Directory.Exists(LeaseFolder))
                    Directory.CreateDirectory(LeaseFolder);
                // The path is resolved after the folder exists; the sanitized name can never add a
                // subfolder, so creating LeaseFolder alone is enough.
                File.WriteAllBytes(GetScopedLeaseFilePath(toolType), encrypted);
            }
            catch { }
        }
        
        /// <summary>
        /// Load lease token from disk. toolType must match whatever was passed to SaveLeaseToken.
        /// </summary>
        public static string LoadLeaseToken(string toolType)
        {
            try
            {
                var path = GetScopedLeaseFilePath(toolType);
                if (!File.Exists(path))
                    return null;
                var encrypted = File.ReadAllBytes(path);
                var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var json = System.Text.Encoding.UTF8.GetString(bytes);
                var data = JsonSerializer.Deserialize<LeaseTokenData>(json);
                return data?.Token;
            }
            catch
            {
                // Corrupt or unreadable lease - clean it up so callers can start fresh,
                // and return null so callers treat the user as unlicensed.
                DeleteLeaseToken(toolType);
                return null;
            }
        }
        
        /// <summary>
        /// Update last seen timestamp for per-tool lease (call frequently while Tortabex is running)
        /// </summary>
        public static void UpdateLastSeen(string toolType)
        {
            // This rewrites the whole file with a fresh UtcNow, so the token is kept and only
            // LastSeenUtc moves forward.
            var token = LoadLeaseToken(toolType);
            if (token != null)
            {
                SaveLeaseToken(token, toolType);
            }
        }
        
        /// <summary>
        /// Get last seen timestamp from disk for per-tool lease
        /// </summary>
        public static DateTime? GetLastSeen(string toolType)
        {
            try
            {
                var path = GetScopedLeaseFilePath(toolType);
                if (!File.Exists(path))
                    return null;

                var encrypted = File.ReadAllBytes(path);
                var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var json = System.Text.Encoding.UTF8.GetString(bytes);
                var data = JsonSerializer.Deserialize<LeaseTokenData>(json);
                return data?.LastSeenUtc;
            }
            catch
            {
                // Unlike LoadLeaseToken, a read failure here leaves the file in place; only the
                // load path deletes it.
                return null;
            }
        }
        
        /// <summary>
        /// Delete lease token for per-tool lease
        /// </summary>
        public static void DeleteLeaseToken(string toolType)
        {
            try
            {
                var path = GetScopedLeaseFilePath(toolType);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        // --- Legacy method overloads (read/write the global lease file) ---

        /// <summary>Save lease token to global file. Prefer the scoped overload for per-tool storage.</summary>
        public static void SaveLeaseToken(string token)
        {
            try
            {
                var data = new LeaseTokenData
                {
                    Token = token,
                    LastSeenUtc = DateTime.UtcNow
                };
                var json = JsonSerializer.Serialize(data);
                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                    bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                if (!Directory.Exists(LeaseFolder))
                    Directory.CreateDirectory(LeaseFolder);
                File.WriteAllBytes(LeaseFilePath, encrypted);
            }
            catch { }
        }

        /// <summary>Load lease token from global file. Prefer the scoped overload for per-tool storage.</summary>
        public static string LoadLeaseToken()
        {
            try
            {
                if (!File.Exists(LeaseFilePath))
                    return null;
                var encrypted = File.ReadAllBytes(LeaseFilePath);
                var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var json = System.Text.Encoding.UTF8.GetString(bytes);
                var data = JsonSerializer.Deserialize<LeaseTokenData>(json);
                return data?.Token;
            }
            catch
            {
                // Same cleanup rule as the scoped overload, applied to the single global file.
                DeleteLeaseToken();
                return null;
            }
        }

        /// <summary>Update last-seen timestamp in global lease file. Prefer the scoped overload for per-tool storage.</summary>
        public static void UpdateLastSeen()
        {
            var token = LoadLeaseToken();
            if (token != null)
            {
                SaveLeaseToken(token);
            }
        }

        /// <summary>Get last-seen timestamp from global lease file. Prefer the scoped overload for per-tool storage.</summary>
        public static DateTime? GetLastSeen()
        {
            try
            {
                if (!File.Exists(LeaseFilePath))
                    return null;
                var encrypted = File.ReadAllBytes(LeaseFilePath);
                var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var json = System.Text.Encoding.UTF8.GetString(bytes);
                var data = JsonSerializer.Deserialize<LeaseTokenData>(json);
                return data?.LastSeenUtc;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Delete lease token from global file. Prefer the scoped overload for per-tool storage.</summary>
        public static void DeleteLeaseToken()
        {
            try
            {
                if (File.Exists(LeaseFilePath))
                    File.Delete(LeaseFilePath);
            }
            catch { }
        }
    }

    // ─── Trial premium-usage debt (per license key) ─────────────────────────
    // Records unpaid premium usages locally (DPAPI-protected) so they can be
    // settled later.
    public class TrialPremiumDebtData
    {
        /// <summary>License key -> unpaid premium usages</summary>
        public Dictionary<string, int> Owed { get; set; }
            = new(StringComparer.Ordinal);
        /// <summary>
        /// Set by Save on every write, not by callers.
        /// </summary>
        public DateTime UpdatedUtc { get; set; }
    }

    internal static class TrialPremiumDebtStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Config.Paths.CompanyFolder, Config.Paths.TrialDebtFile);
        private static readonly object _lock = new();

        /// <summary>Normalize a pasted license key to its canonical form.</summary>
        private static string KeyOf(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return string.Empty;
            var sb = new System.Text.StringBuilder(licenseKey.Length);
            foreach (var c in licenseKey)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        private static TrialPremiumDebtData Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new TrialPremiumDebtData();
                var encrypted = File.ReadAllBytes(FilePath);
                var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var data = JsonSerializer.Deserialize<TrialPremiumDebtData>(
                    System.Text.Encoding.UTF8.GetString(bytes));
                if (data?.Owed == null) return new TrialPremiumDebtData();
                // Rebuild with the ordinal comparer so keys always match what Get/Add/Pay look up.
                data.Owed = new Dictionary<string, int>(data.Owed, StringComparer.Ordinal);
                return data;
            }
            catch { return new TrialPremiumDebtData(); }
        }

        private static void Save(TrialPremiumDebtData data)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Remove the file when nothing is owed.
                if (data.Owed.Count == 0) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
                data.UpdatedUtc = DateTime.UtcNow;
                var bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data));
                File.WriteAllBytes(FilePath, System.Security.Cryptography.ProtectedData.Protect(
                    bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { }
        }

        /// <summary>How many unpaid premium usages are recorded for this key (0 if none).</summary>
        public static int Get(string licenseKey)
        {
            var k = KeyOf(licenseKey);
            if (k.Length == 0) return 0;
            // The lock covers the whole load-modify-save cycle so concurrent Add and Pay calls in
            // this process do not lose an update; it does not guard against other processes.
            lock (_lock)
            {
                // Non-positive stored values report as 0.
                return Load().Owed.TryGetValue(k, out var n) && n > 0 ? n : 0;
            }
        }

        /// <summary>Record one more unpaid premium usage for this key.</summary>
        public static void Add(string licenseKey)
        {
            var k = KeyOf(licenseKey);
            if (k.Length == 0) return;
            lock (_lock)
            {
                var d = Load();
                d.Owed.TryGetValue(k, out var n);
                // Math.Max treats a stored negative count as zero, so a count of -3 becomes 1, not
                // -2.
                d.Owed[k] = Math.Max(0, n) + 1;
                Save(d);
            }
        }

        /// <summary>Record that one unpaid usage has been settled.</summary>
        public static void Pay(string licenseKey)
        {
            var k = KeyOf(licenseKey);
            if (k.Length == 0) return;
            lock (_lock)
            {
                var d = Load();
                if (!d.Owed.TryGetValue(k, out var n)) return;
                // A count of 1 or less removes the key, so stored values stay positive and the
                // file disappears once the last key is paid.
                if (n <= 1) d.Owed.Remove(k); else d.Owed[k] = n - 1;
                Save(d);
            }
        }
    }
    // Custom JSON converter to handle ambiguous DateTime formats
    public class ExpiryDateJsonConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                if (reader.TokenType == JsonTokenType.String)
                {
                    var dateString = reader.GetString();
                    // RoundtripKind keeps a trailing Z as Utc and an offset-less string as
                    // Unspecified; a string that fails to parse falls through to MinValue.
                    if (DateTime.TryParse(dateString, null, DateTimeStyles.RoundtripKind, out DateTime result))
                    {
                        return result;
                    }
                }
                else if (reader.TokenType == JsonTokenType.Number)
                {
                    // Handle Unix timestamp in milliseconds
                    var timestamp = reader.GetInt64();
                    // The result is UTC; for example 0 gives 1970-01-01 00:00:00. Values outside
                    // the range FromUnixTimeMilliseconds accepts throw and end as MinValue.
                    return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).DateTime;
                }
            }
            catch (Exception)
            {
                // Fallback
            }
            // MinValue signals an unreadable or missing date (null, bool or bad text) instead of
            // failing the whole response.
            return DateTime.MinValue;
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // Always write in ISO 8601 format for consistency
            writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
        }
    }
}
