using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Tortabex;

namespace A
{
    /// <summary>
    /// Secure License Storage Service
    /// Uses AES-256-GCM Encryption + PBKDF2 Key Derivation + LocalApplicationData
    /// </summary>
    public static class c
    {
        /// <summary>
        /// The current license file sits under local, not roaming, application data.
        /// </summary>
        internal static readonly string EncryptedLicenseFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            bva.epy.vb(), bva.epy.vC());

        internal static readonly string LegacyRoamingLicensePath = System.IO.Path.Combine(
            Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            bva.epy.vb(), bva.epy.vC());

        private static readonly object _fileLock = new object();

        /// <summary>
        /// Detailed diagnostic info about last failure
        /// </summary>
        public static string LastDecryptionError { get; private set; } = string.Empty;
        public static bool LastSaveWasBlocked { get; private set; } = false;


        /// <summary>
        /// Saves license data with AES-256-GCM encryption using device-specific key
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        public static void A<T>(T e, string f)
        {
            lock (_fileLock)
            {
                // Reset at the start of each save, so the flag reflects only this attempt.
                LastSaveWasBlocked = false;
                try
                {
                    // Ensure directory exists
                    string directory = Path.GetDirectoryName(EncryptedLicenseFilePath);
                    if (!Directory.Exists(directory)) { Directory.CreateDirectory(directory); }

                    // PRE-CHECK: If existing file is ReadOnly, clear it to allow replacement
                    if (File.Exists(EncryptedLicenseFilePath))
                    {
                        var attributes = File.GetAttributes(EncryptedLicenseFilePath);
                        // FileMode.Create cannot replace a ReadOnly file, so the flag is cleared
                        // first. If that fails, the save is reported as blocked before any
                        // encryption work.
                        if ((attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                        {
                            try
                            {
                                // Clear ReadOnly to allow replacement
                                File.SetAttributes(EncryptedLicenseFilePath, attributes & ~System.IO.FileAttributes.ReadOnly);
                            }
                            catch (Exception ex)
                            {
                                LastSaveWasBlocked = true;
                                throw new LicenseFileSaveException(bva.epy.Vv(), ex)
                                {
                                    IsAccessDenied = true,
                                    IsCriticalSecurityFailure = true
                                };
                            }
                        }
                    }

                    // 1. Serialize License Data
                    var jsonString = System.Text.Json.JsonSerializer.Serialize(e, new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
                    byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(jsonString);

                    // 2. Derive Encryption Key from Device ID using PBKDF2
                    byte[] keyBytes = DeriveKeyFromDeviceId(f);

                    byte[] encryptedBytes;
                    try
                    {
                        // 3. Encrypt with AES-256-GCM (Authenticated Encryption)
                        encryptedBytes = EncryptAesGcm(jsonBytes, keyBytes);
                    }
                    finally
                    {
                        // Secure cleanup of encryption key
                        Array.Clear(keyBytes, 0, keyBytes.Length);
                    }

                    // 4. Write securely; the file stays writable for later syncs.
                    try
                    {
                        // FileShare.None keeps other handles out during the write. Flush(true)
                        // pushes the data to disk before the file is checked.
                        using (var fs = new System.IO.FileStream(
                            EncryptedLicenseFilePath, 
                            FileMode.Create, 
                            System.IO.FileAccess.Write, 
                            System.IO.FileShare.None))
                        {
                            fs.Write(encryptedBytes, 0, encryptedBytes.Length);
                            fs.Flush(true);
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        LastSaveWasBlocked = true;
                        throw new LicenseFileSaveException(bva.epy.VW(), ex)
                        {
                            IsAccessDenied = true,
                            IsCriticalSecurityFailure = true
                        };
                    }
                    catch (IOException ex)
                    {
                        LastSaveWasBlocked = true;
                        // This is the Win32 sharing-violation HRESULT, meaning another process
                        // holds the file open.
                        bool isAccessDenied = ex.HResult == -2147024864;
                        throw new LicenseFileSaveException(isAccessDenied ? bva.epy.VX() : bva.epy.Vw() + ex.Message, ex)
                        {
                            IsAccessDenied = isAccessDenied,
                            IsCriticalSecurityFailure = true
                        };
                    }

                    // FINAL VERIFICATION: Ensure the file was written
                    if (!File.Exists(EncryptedLicenseFilePath))
                    {
                        LastSaveWasBlocked = true;
                        throw new LicenseFileSaveException(bva.epy.Vx()) { IsAccessDenied = false, IsCriticalSecurityFailure = true };
                    }
                }
                catch (LicenseFileSaveException) { throw; }
                catch (Exception ex)
                {
                    LastSaveWasBlocked = true;
                    throw new LicenseFileSaveException(bva.epy.VY() + ex.Message, ex) { IsAccessDenied = ex is UnauthorizedAccessException, IsCriticalSecurityFailure = true };
                }
            }
        }

        /// <summary>
        /// Loads and decrypts license data using device-specific key
        /// </summary>
        public static T A<T>(string e) where T : new()
        {
            lock (_fileLock)
            {
                // MIGRATION CHECK
                // If new machine-local path is missing but old roaming path exists, migrate silently.
                if (!File.Exists(EncryptedLicenseFilePath) && File.Exists(LegacyRoamingLicensePath))
                {
                    try
                    {
                        string directory = Path.GetDirectoryName(EncryptedLicenseFilePath);
                        if (!Directory.Exists(directory)) { Directory.CreateDirectory(directory); }

                        // Copy before delete, so a failure in between leaves both files rather
                        // than neither. The next load then finds the new file and skips migration.
                        File.Copy(LegacyRoamingLicensePath, EncryptedLicenseFilePath);
                        File.Delete(LegacyRoamingLicensePath);
                    }
                    catch
                    {
                        // Migration failure shouldn't block loading, will fallback to fresh state
                    }
                }

                try
                {
                    if (!File.Exists(EncryptedLicenseFilePath)) { return new T(); }

                    byte[] encryptedBytes = File.ReadAllBytes(EncryptedLicenseFilePath);

                    // Derive decryption key from current device ID
                    byte[] keyBytes = DeriveKeyFromDeviceId(e);

                    try
                    {
                        // Decrypt with the device key
                        byte[] decryptedBytes = DecryptAesGcm(encryptedBytes, keyBytes);

                        string json = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                        var result = System.Text.Json.JsonSerializer.Deserialize<T>(json);
                        // A JSON literal null deserializes to null, and it is replaced by an empty
                        // T.
                        return result ?? new T();
                    }
                    finally
                    {
                        // Secure cleanup of encryption key
                        Array.Clear(keyBytes, 0, keyBytes.Length);
                    }
                }
                catch (System.Security.Cryptography.CryptographicException cex)
                {
                    LastDecryptionError = bva.epy.Vy();
                    throw new System.Security.Cryptography.CryptographicException(bva.epy.Vy(), cex);
                }
                catch (Exception)
                {
                    return new T();
                }
            }
        }

        /// <summary>
        /// Checks if license file exists
        /// </summary>
        public static bool A()
        {
            return File.Exists(EncryptedLicenseFilePath);
        }

        /// <summary>
        /// Deletes license file safely.
        /// </summary>
        public static void a()
        {
            lock (_fileLock)
            {
                try
                {
                    string path = EncryptedLicenseFilePath;

                    // First try to clear ReadOnly flag directly without Exist check
                    FileAttributes attributes = File.GetAttributes(path);
                    if ((attributes & System.IO.FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(path, attributes & ~System.IO.FileAttributes.ReadOnly);
                    }

                    // Delete
                    File.Delete(path);

                    // Verify immediately - if we can still see it, something is wrong (e.g. delayed delete or filter)
                    File.GetAttributes(path); // Will throw FileNotFoundException if gone

                    // If we reached here, file still exists!
                    throw new IOException(bva.epy.VZ());
                }
                catch (FileNotFoundException) { return; } 
                catch (DirectoryNotFoundException) { return; }
                catch (UnauthorizedAccessException ex)
                {
                    LastSaveWasBlocked = true;
                    throw new LicenseFileSaveException(bva.epy.Vz(), ex) { IsAccessDenied = true, IsCriticalSecurityFailure = true };
                }
                catch (Exception ex)
                {
                    throw new LicenseFileSaveException(bva.epy.vA() + ex.Message, ex) { IsCriticalSecurityFailure = true };
                }
            }
        }

        /// <summary>
        /// Pre-flight check to see if we can safely overwrite the license file.
        /// Returns false if the file exists and is ReadOnly.
        /// </summary>
        public static bool B()
        {
            // Also creates the folder when it is missing. Opening with FileShare.None fails if any
            // other handle is open, so true means no other handle was open at the moment of the
            // check.
            try
            {
                if (!File.Exists(EncryptedLicenseFilePath))
                {
                    string directory = Path.GetDirectoryName(EncryptedLicenseFilePath);
                    if (!Directory.Exists(directory)) 
                    {
                        try { Directory.CreateDirectory(directory); return true; }
                        catch { return false; }
                    }
                    return true; 
                }
                
                // Check ReadOnly
                if ((File.GetAttributes(EncryptedLicenseFilePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    return false;
                }

                // Final stream access check
                using (var fs = new FileStream(EncryptedLicenseFilePath, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.None))
                {
                    return true;
                }
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Gets the current license file path
        /// </summary>
        public static string b()
        {
            return EncryptedLicenseFilePath;
        }

        /// <summary>
        /// Derives a 256-bit encryption key from device ID using PBKDF2
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static byte[] DeriveKeyFromDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                throw new ArgumentException(bva.epy.va());

            // Use PBKDF2 with 100,000 iterations for key derivation
            byte[] password = Encoding.UTF8.GetBytes(deviceId);

            // Fixed application salt
            byte[] salt = Encoding.UTF8.GetBytes("PBKDF2_SALT_PLACEHOLDER");

            using (var deriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(
                password,
                salt,
                100000, // High iteration count for security
                HashAlgorithmName.SHA256))
            {
                // 32 bytes give the 256-bit key that AesGcm needs here.
                return deriveBytes.GetBytes(32); // 256-bit key
            }
        }

        /// <summary>
        /// Encrypts data using AES-256-GCM (Authenticated Encryption with Associated Data)
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static byte[] EncryptAesGcm(byte[] data, byte[] key)
        {
            // Generate random nonce (12 bytes for GCM)
            byte[] nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
            RandomNumberGenerator.Fill(nonce);

            // Tag buffer (16 bytes for GCM), filled by encryption
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

            // Create ciphertext buffer
            byte[] ciphertext = new byte[data.Length];

            // Encrypt using AES-256-GCM
            using (var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            {
                aesGcm.Encrypt(nonce, data, ciphertext, tag);
            }

            // Combine: [Nonce][Tag][Ciphertext]
            byte[] combined = new byte[nonce.Length + tag.Length + ciphertext.Length];
            Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
            Buffer.BlockCopy(tag, 0, combined, nonce.Length, tag.Length);
            Buffer.BlockCopy(ciphertext, 0, combined, nonce.Length + tag.Length, ciphertext.Length);

            return combined;
        }

        /// <summary>
        /// Decrypts data using AES-256-GCM
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static byte[] DecryptAesGcm(byte[] encryptedData, byte[] key)
        {
            // Anything shorter than 28 bytes cannot hold a nonce and a tag. It is rejected with
            // the same exception type a failed tag check produces.
            if (encryptedData.Length < AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize) { throw new CryptographicException(bva.epy.vB()); }

            // Extract components
            byte[] nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
            byte[] ciphertext = new byte[encryptedData.Length - nonce.Length - tag.Length];

            Buffer.BlockCopy(encryptedData, 0, nonce, 0, nonce.Length);
            Buffer.BlockCopy(encryptedData, nonce.Length, tag, 0, tag.Length);
            Buffer.BlockCopy(encryptedData, nonce.Length + tag.Length, ciphertext, 0, ciphertext.Length);

            // Decrypt using AES-256-GCM
            byte[] plaintext = new byte[ciphertext.Length];

            using (var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            {
                // Decrypt throws a CryptographicException when the tag does not match, which
                // covers a wrong key or changed bytes.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
            }

            return plaintext;
        }
    }
}

namespace Tortabex
{
    /// <summary>
    /// Exception thrown when license file cannot be saved
    /// </summary>
    public class LicenseFileSaveException : Exception
    {
        public bool IsAccessDenied { get; set; }
        public bool IsCriticalSecurityFailure { get; set; }

        public LicenseFileSaveException(string message) : base(message) { }
        public LicenseFileSaveException(string message, Exception innerException) : base(message, innerException) { }
    }
}
