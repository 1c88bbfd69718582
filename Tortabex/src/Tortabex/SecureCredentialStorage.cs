using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;

namespace Tortabex
{
    /// <summary>
    /// Helper for secure storage of a secret in a user-protected encrypted file
    /// Improved to persist across app deletion/restoration
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "all")]
    internal static class SecureCredentialStorage
    {
        private const string ENCRYPTED_SECRET_FILE = ".secret.dat";
        
        // Persistent storage path that survives app deletion
        private static readonly string APP_DATA_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pixy"
        );

        public static string GetCredential(string target)
        {
            return null; // Always use file method
        }

        /// <summary>
        /// Saves the secret to the encrypted file
        /// </summary>
        public static bool SaveCredential(string target, string secret)
        {
            return SaveToEncryptedFile(secret);
        }

        /// <summary>
        /// Reads the secret from the encrypted file
        /// </summary>
        public static string GetFromEncryptedFile()
        {
            try
            {
                var filePath = Path.Combine(APP_DATA_PATH, ENCRYPTED_SECRET_FILE);
                if (!File.Exists(filePath)) return null;

                var protectedData = File.ReadAllBytes(filePath);
                var plainText = ProtectedData.Unprotect(protectedData, GetEntropy(), DataProtectionScope.CurrentUser);

                return Encoding.UTF8.GetString(plainText);
            }
            catch { return null; }
        }

        /// <summary>
        /// SaveToEncryptedFile: Simpan ke encrypted file
        /// </summary>
        public static bool SaveToEncryptedFile(string secret)
        {
            try
            {
                if (!Directory.Exists(APP_DATA_PATH))
                    Directory.CreateDirectory(APP_DATA_PATH);

                var plainText = Encoding.UTF8.GetBytes(secret);
                var protectedData = ProtectedData.Protect(plainText, GetEntropy(), DataProtectionScope.CurrentUser);

                var filePath = Path.Combine(APP_DATA_PATH, ENCRYPTED_SECRET_FILE);
                if (File.Exists(filePath))
                    File.SetAttributes(filePath, FileAttributes.Normal);
                File.WriteAllBytes(filePath, protectedData);

                // Set file as hidden for obscurity
                File.SetAttributes(filePath, FileAttributes.Hidden);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Generate entropy based on machine characteristics for encryption
        /// </summary>
        private static byte[] GetEntropy()
        {
            // Use machine-specific data as entropy (consistent across app deletion)
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName + "PIXY"));
            }
        }
    }
}
