using System;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace A
{
    public static class C
    {
        private static string _cachedId;
        private static readonly string FILE_PATH = System.IO.Path.Combine(
            Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            bva.epy.HR(), bva.epy.VP());

        private const string REGISTRY_KEY = "Software\\Tortabex";
        private const string REGISTRY_VALUE = "DeviceId";

        /// <summary>
        /// Gets the device ID from registry, file, or generates a new one
        /// </summary>
        public static string A()
        {
            if (!string.IsNullOrEmpty(_cachedId)) return _cachedId;

            // The registry value wins over the file. The file only matters when the registry value
            // is missing.
            _cachedId = ReadFromRegistry() ?? ReadFromFile();

            if (!string.IsNullOrEmpty(_cachedId))
            {
                // Writes the value back to the registry, so an ID recovered from the file is
                // restored there.
                SaveToRegistry(_cachedId);
                return _cachedId;
            }

            // A new ID is created only when both stores are empty. It is saved to both so that
            // either one can restore it later.
            _cachedId = System.Guid.NewGuid().ToString(bva.epy.aa()).ToUpperInvariant();
            SaveToRegistry(_cachedId);
            SaveToFile(_cachedId);
            return _cachedId;
        }

        /// <summary>
        /// Reads device ID from Windows Registry
        /// </summary>
        private static string ReadFromRegistry()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(bva.epy.VO()))
                {
                    // A missing key or value yields null, which makes the caller fall back to the
                    // file.
                    return key?.GetValue(bva.epy.Vo())?.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Saves device ID to Windows Registry (HKCU)
        /// </summary>
        private static void SaveToRegistry(string deviceId)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(bva.epy.VO()))
                {
                    key?.SetValue(bva.epy.Vo(), deviceId);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads device ID from hidden file
        /// </summary>
        private static string ReadFromFile()
        {
            try
            {
                // Trim drops the whitespace or newline a hand edit may add, so the ID still
                // matches.
                return File.Exists(FILE_PATH) ? File.ReadAllText(FILE_PATH).Trim() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Saves device ID to hidden file
        /// </summary>
        private static void SaveToFile(string deviceId)
        {
            try
            {
                string directory = System.IO.Path.GetDirectoryName(FILE_PATH);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(FILE_PATH, deviceId);
                File.SetAttributes(FILE_PATH, System.IO.FileAttributes.Hidden);
            }
            catch { }
        }

        /// <summary>
        /// Gets a fingerprint combining device ID with hardware characteristics
        /// This ties the device ID to actual hardware (harder to copy)
        /// </summary>
        public static string b()
        {
            string deviceId = A();
            string fingerprint = deviceId + bva.epy.fQ() + global::A.B.C();
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(fingerprint));
                return Convert.ToBase64String(hash);
            }
        }
    }
}
