using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace A
{
    internal static class b
    {
        private static readonly string APP_DATA_PATH = System.IO.Path.Combine(
            Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            bva.epy.HR());

        private const string ENCRYPTED_SECRET_FILE = ".secret.dat";

        public static string A(string e)
        {
            return null;
        }

        public static bool A(string e, string f)
        {
            return a(f);
        }

        /// <summary>
        /// Reads the small secret protected by DPAPI for the current user. It returns null when the
        /// file is missing or any step fails, including an Unprotect failure.
        /// </summary>
        public static string A()
        {
            try
            {
                string path = System.IO.Path.Combine(APP_DATA_PATH, bva.epy.Vn());
                if (!System.IO.File.Exists(path))
                    return null;

                byte[] encrypted = System.IO.File.ReadAllBytes(path);
                // The entropy depends on the machine and user names. After either one is renamed,
                // Unprotect fails and this method returns null.
                byte[] entropy = GetEntropy();
                byte[] decrypted = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the secret under DPAPI CurrentUser with the same entropy as the reader. It
        /// returns false instead of throwing on any failure.
        /// </summary>
        public static bool a(string e)
        {
            try
            {
                if (!System.IO.Directory.Exists(APP_DATA_PATH)) { System.IO.Directory.CreateDirectory(APP_DATA_PATH); }

                byte[] data = System.Text.Encoding.UTF8.GetBytes(e);
                byte[] entropy = GetEntropy();
                byte[] encrypted = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
                string path = System.IO.Path.Combine(APP_DATA_PATH, bva.epy.Vn());

                System.IO.File.WriteAllBytes(path, encrypted);
                System.IO.File.SetAttributes(path, System.IO.FileAttributes.Hidden);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// SHA-256 of the machine name, the user name and a fixed suffix. The reader and the writer
        /// must produce identical bytes.
        /// </summary>
        private static byte[] GetEntropy()
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    Environment.MachineName + Environment.UserName + bva.epy.ow()));
            }
        }
    }
}
