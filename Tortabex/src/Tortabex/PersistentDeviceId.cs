using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Tortabex
{
    /// <summary>
    /// Persistent Device ID - Survives app deletion & restoration
    /// Stored in multiple hidden locations for recovery
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "all")]
    public static class PersistentDeviceId
    {
        // PERSISTENT storage locations (survive app deletion)
        private static readonly string FILE_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pixy", ".device_id"
        );

        /// <summary>
        /// Per-user HKCU key. Reads and writes use the same value name.
        /// </summary>
        private const string REGISTRY_KEY = @"Software\Pixy";
        private const string REGISTRY_VALUE = "DeviceId";

        /// <summary>
        /// Once set, later calls return it without touching the registry or the file.
        /// </summary>
        private static string _cachedId;

        public static string GetOrCreateDeviceId()
        {
            // Return cached if available
            if (!string.IsNullOrEmpty(_cachedId))
                return _cachedId;

            // Priority: Registry > Hidden File > Generate New
            _cachedId = GetFromRegistry() ?? GetFromFile();

            // An ID recovered from the file is copied back into the registry, so the next start
            // finds it at the higher-priority source.
            if (!string.IsNullOrEmpty(_cachedId))
            {
                // Ensure persisted in registry
                SaveToRegistry(_cachedId);
                return _cachedId;
            }

            // Final fallback: Generate new unique ID
            _cachedId = Guid.NewGuid().ToString("N").ToUpperInvariant();

            // Store in multiple locations for persistence
            SaveToRegistry(_cachedId);
            // Only a newly generated ID is written to the file. It is 32 uppercase hex characters
            // with no dashes (format "N"). An ID recovered from the registry is never written
            // there.
            SaveToFile(_cachedId);

            return _cachedId;
        }

        #region Registry Operations (HKCU = User-level, survives app deletion)
        private static string GetFromRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    // Null when either the key or the value is missing.
                    return key?.GetValue(REGISTRY_VALUE)?.ToString();
                }
            }
            catch { return null; }
        }

        private static void SaveToRegistry(string id)
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so this overwrites the value.
                // Errors are swallowed, and callers get no signal that the write failed.
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    key?.SetValue(REGISTRY_VALUE, id);
                }
            }
            catch { }
        }
        #endregion

        #region Hidden File Operations
        private static string GetFromFile()
        {
            try
            {
                // Trim drops a trailing newline or spaces from the stored text. An empty file
                // yields "", which GetOrCreateDeviceId treats as missing.
                return File.Exists(FILE_PATH) ? File.ReadAllText(FILE_PATH).Trim() : null;
            }
            catch { return null; }
        }

        private static void SaveToFile(string id)
        {
            try
            {
                var directory = Path.GetDirectoryName(FILE_PATH);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Overwrites earlier content. The attribute call that follows replaces all
                // attributes with Hidden alone.
                File.WriteAllText(FILE_PATH, id);

                // Make file hidden but accessible
                File.SetAttributes(FILE_PATH, FileAttributes.Hidden);
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Get enhanced fingerprint with persistent ID component
        /// </summary>
        public static string GetEnhancedFingerprintWithPersistentId()
        {
            // The persistent ID comes first in the combined string, and swapping the order changes
            // every result.
            var persistentId = GetOrCreateDeviceId();
            var hardwareFingerprint = DeviceFingerprintHelper.GenerateEnhancedFingerprint();

            // Combine persistent ID with hardware fingerprint
            var combined = $"{persistentId}|{hardwareFingerprint}";

            using (var sha256 = SHA256.Create())
            {
                // The result is a 44-character Base64 SHA-256.
                var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combined));
                return Convert.ToBase64String(hash);
            }
        }
    }
}
