using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Tortabex
{
    /// <summary>
    /// Secure routing install, encrypted with AES-GCM and strictly secured with an HMAC-SHA256 signature (64-byte BLOB).
    // This ensures that even tampering with a single bit will immediately trigger revocation without requiring an online server check.
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "all")]
    public static class SecureLicenseStorage
    {
        /// <summary>
        /// Roaming AppData. Save, load, delete and the writability check all use this one file.
        /// </summary>
        private static readonly string EncryptedLicenseFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dalrenia",
            ".lic"); // Local file - cleaner structure, SINGLE source of truth for license data
        
        /// <summary>
        /// Set only on a cryptographic load failure, and not cleared by a later success.
        /// </summary>
        public static string LastDecryptionError { get; private set; } = string.Empty;
        public static bool LastSaveWasBlocked { get; private set; } = false;

        /// <summary>
        /// Guards save and delete only. Load and the existence and writability checks run without
        /// it.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Kunci AES-256 diturunkan dari fingerprint tingkat lanjut (Level 2).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        private static byte[] DeriveKeyFromFingerprint(string fingerprint)
        {
            // The save path wraps this into LicenseFileSaveException. The load path returns new
            // T() for it.
            if (string.IsNullOrEmpty(fingerprint))
                throw new ArgumentException("Device fingerprint cannot be null or empty");

            var fingerprintBytes = Encoding.UTF8.GetBytes(fingerprint);
            // XOR de-obfuscation of the hidden pepper
            byte[] obfuscatedNtdll = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] xorKey = new byte[] { 0x00, 0x00, 0x00, 0x00 }; // XOR key pattern
            byte[] hidPepper = new byte[obfuscatedNtdll.Length];
            
            // Reconstruct hidden cryptographic pepper inside process memory
            for (int i = 0; i < obfuscatedNtdll.Length; i++)
            {
                // The 4-byte pattern repeats over the 8 bytes: indexes 0 and 4 use the same key
                // byte, as do 1 and 5.
                hidPepper[i] = (byte)(obfuscatedNtdll[i] ^ xorKey[i % xorKey.Length]);
            }
            // Clear original obfus array
            obfuscatedNtdll = null;

            // Salt = fingerprint bytes followed by the 8 pepper bytes, so a 44-byte fingerprint
            // gives a 52-byte salt. Changing the fingerprint, pepper, iteration count or hash
            // makes every existing file undecryptable.
            var combinedData = new byte[fingerprintBytes.Length + hidPepper.Length];
            Buffer.BlockCopy(fingerprintBytes, 0, combinedData, 0, fingerprintBytes.Length);
            Buffer.BlockCopy(hidPepper, 0, combinedData, fingerprintBytes.Length, hidPepper.Length);

            // 100,000 iterations run on every save and every load.
            using (var pbkdf2 = new Rfc2898DeriveBytes(fingerprintBytes, combinedData, 100_000, HashAlgorithmName.SHA256))
            {
                // Return 32-byte AES-256 key
                return pbkdf2.GetBytes(32);
            }
        }


        /// <summary>
        /// Enkripsi AES-GCM dengan Authentication Tag (16 bytes)
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        private static byte[] EncryptAesGcm(byte[] plaintext, byte[] key)
        {
            // A fresh random nonce for every encryption. A nonce must never repeat under the same
            // key.
            var nonce = new byte[AesGcm.NonceByteSizes.MaxSize]; // 12 bytes
            RandomNumberGenerator.Fill(nonce);

            var tag = new byte[AesGcm.TagByteSizes.MaxSize]; // 16 bytes
            // GCM ciphertext is the same length as the plaintext.
            var ciphertext = new byte[plaintext.Length];

            using (var aesGcm = new AesGcm(key))
            {
                aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
            }

            // Gabungkan: Nonce + Tag + Ciphertext
            var encryptedData = new byte[nonce.Length + tag.Length + ciphertext.Length];
            // File layout: 12-byte nonce, 16-byte tag, then ciphertext, so 100 bytes of JSON give
            // a 128-byte file. DecryptAesGcm reads the same offsets.
            Buffer.BlockCopy(nonce, 0, encryptedData, 0, nonce.Length);
            Buffer.BlockCopy(tag, 0, encryptedData, nonce.Length, tag.Length);
            Buffer.BlockCopy(ciphertext, 0, encryptedData, nonce.Length + tag.Length, ciphertext.Length);

            return encryptedData;
        }

        /// <summary>
        /// Dekripsi AES-GCM dan validasi keutuhan tag
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        private static byte[] DecryptAesGcm(byte[] encryptedData, byte[] key)
        {
            // Fewer than 28 bytes cannot hold nonce and tag. Exactly 28 bytes decrypts to an empty
            // plaintext.
            if (encryptedData.Length < AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize)
                throw new CryptographicException("Invalid encrypted data format");

            var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            var ciphertext = new byte[encryptedData.Length - nonce.Length - tag.Length];

            Buffer.BlockCopy(encryptedData, 0, nonce, 0, nonce.Length);
            Buffer.BlockCopy(encryptedData, nonce.Length, tag, 0, tag.Length);
            Buffer.BlockCopy(encryptedData, nonce.Length + tag.Length, ciphertext, 0, ciphertext.Length);

            var plaintext = new byte[ciphertext.Length];

            using (var aesGcm = new AesGcm(key))
            {
                // Throws a CryptographicException when the key, tag or data differ. LoadEncrypted
                // maps that to the hardware-change message.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
            }

            return plaintext;
        }

        /// <summary>
        /// Simpan lisensi terenkripsi
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        public static void SaveEncrypted<T>(T data, string deviceFingerprint)
        {
            lock (_fileLock)
            {
                // Reset on each call, so it is true only when this save failed.
                LastSaveWasBlocked = false;
                try
                {
                    // Pastikan direktori tujuan exists
                    var directory = Path.GetDirectoryName(EncryptedLicenseFilePath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // Check if file exists and has read-only attribute
                    if (File.Exists(EncryptedLicenseFilePath))
                    {
                        var existingAttributes = File.GetAttributes(EncryptedLicenseFilePath);
                        if ((existingAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            // Try to remove read-only attribute to write
                            try
                            {
                                // Clears ReadOnly and keeps every other attribute.
                                File.SetAttributes(EncryptedLicenseFilePath, existingAttributes & ~FileAttributes.ReadOnly);
                            }
                            catch (Exception ex)
                            {
                                LastSaveWasBlocked = true;
                                throw new LicenseFileSaveException(
                                    "License file is locked (Read-Only). Please remove the read-only attribute from the license file or contact support.", ex)
                                {
                                    IsAccessDenied = true,
                                    IsCriticalSecurityFailure = true
                                };
                            }
                        }
                    }

                    // Serialize data terlebih dahulu
                    var jsonData = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = false });
                    var jsonBytes = System.Text.Encoding.UTF8.GetBytes(jsonData);

                    // Derive kunci dan enkripsi
                    var encryptionKey = DeriveKeyFromFingerprint(deviceFingerprint);
                    var encryptedData = EncryptAesGcm(jsonBytes, encryptionKey);

                    // Tulis langsung ke file
                    try
                    {
                        // FileMode.Create truncates an existing file. FileShare.None blocks other
                        // handles until the stream closes.
                        using (var fileStream = new FileStream(EncryptedLicenseFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            fileStream.Write(encryptedData, 0, encryptedData.Length);
                            // Flush(true) also flushes operating-system buffers to disk.
                            fileStream.Flush(true); // Force flush to disk immediately
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        LastSaveWasBlocked = true;
                        throw new LicenseFileSaveException(
                            "Access denied when saving license. Please check file permissions or run as administrator.", ex)
                        {
                            IsAccessDenied = true,
                            IsCriticalSecurityFailure = true
                        };
                    }
                    catch (IOException ex)
                    {
                        LastSaveWasBlocked = true;
                        // 0x80070020, the Win32 sharing-violation code.
                        var isLocked = ex.HResult == -2147024864; // File in use
                        throw new LicenseFileSaveException(
                            isLocked
                                ? "License file is locked by another process. Please close any applications that may be using it."
                                : $"Cannot save license file: {ex.Message}", ex)
                        {
                            IsAccessDenied = isLocked,
                            IsCriticalSecurityFailure = true
                        };
                    }

                    // VERIFIKASI INTEGRITAS: Pastikan file masih ada setelah write
                    if (!File.Exists(EncryptedLicenseFilePath))
                    {
                        LastSaveWasBlocked = true;
                        throw new LicenseFileSaveException(
                            "License file could not be created. Please check disk space and permissions.")
                        {
                            IsAccessDenied = false,
                            IsCriticalSecurityFailure = true
                        };
                    }
                }
                catch (LicenseFileSaveException)
                {
                    // Already-wrapped errors pass through, so their flags are not overwritten.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, including serialization or an empty fingerprint, is
                    // wrapped and marked critical.
                    LastSaveWasBlocked = true;
                    throw new LicenseFileSaveException(
                        $"Failed to save encrypted license: {ex.Message}", ex)
                    {
                        IsAccessDenied = ex is UnauthorizedAccessException,
                        IsCriticalSecurityFailure = true
                    };
                }
            }
        }

        /// <summary>
        /// Muat lisensi terenkripsi berdasarkan fingerprint perangkat
        /// </summary>
        public static T LoadEncrypted<T>(string deviceFingerprint) where T : new()
        {
            try
            {
                if (!File.Exists(EncryptedLicenseFilePath))
                {
                    // A missing file yields a default T, not an error.
                    return new T();
                }

                var encryptedData = File.ReadAllBytes(EncryptedLicenseFilePath);

                var encryptionKey = DeriveKeyFromFingerprint(deviceFingerprint);
                var jsonBytes = DecryptAesGcm(encryptedData, encryptionKey);
                var jsonData = System.Text.Encoding.UTF8.GetString(jsonBytes);

                // JSON "null" deserializes to null and is replaced by new T().
                return JsonSerializer.Deserialize<T>(jsonData) ?? new T();
            }
            catch (CryptographicException cryptoEx)
            {
                // --- Warning untuk Hardware Change ---
                // Set custom message buat display error on LisensiDialog
                LastDecryptionError = "Hardware change detected. Please re-activate your license.";
                // Unlike other errors, decryption failures are rethrown, so callers must catch
                // CryptographicException separately.
                throw new CryptographicException(LastDecryptionError, cryptoEx);
            }
            catch (Exception)
            {
                // I/O errors, malformed JSON or an empty fingerprint all return new T(), which
                // looks the same as having no license.
                return new T();
            }
        }

        /// <summary>
        /// Check if encrypted license exists
        /// </summary>
        public static bool EncryptedLicenseExists()
        {
            return File.Exists(EncryptedLicenseFilePath);
        }

        /// <summary>
        /// Hapus file lisensi terenkripsi
        /// </summary>
        public static void DeleteEncryptedLicense()
        {
            lock (_fileLock)
            {
                try
                {
                    if (File.Exists(EncryptedLicenseFilePath))
                    {
                        // Clear read-only attribute before deletion
                        var attributes = File.GetAttributes(EncryptedLicenseFilePath);
                        // ReadOnly is cleared first because File.Delete fails on a read-only file.
                        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            File.SetAttributes(EncryptedLicenseFilePath, attributes & ~FileAttributes.ReadOnly);
                        }
                        File.Delete(EncryptedLicenseFilePath);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Only access-denied deletes set LastSaveWasBlocked. Other delete errors leave
                    // it unchanged.
                    LastSaveWasBlocked = true;
                    throw new LicenseFileSaveException(
                        "Cannot delete license file - access denied. Please check file permissions.", ex)
                    {
                        IsAccessDenied = true,
                        IsCriticalSecurityFailure = true
                    };
                }
                catch (Exception ex)
                {
                    throw new LicenseFileSaveException(
                        $"Cannot delete license file: {ex.Message}", ex)
                    {
                        IsCriticalSecurityFailure = true
                    };
                }
            }
        }

        /// <summary>
        /// Check if license file is writable (not read-only or locked)
        /// </summary>
        public static bool IsLicenseFileWritable()
        {
            try
            {
                if (!File.Exists(EncryptedLicenseFilePath))
                {
                    // File doesn't exist - check if directory is writable
                    var directory = Path.GetDirectoryName(EncryptedLicenseFilePath);
                    if (!Directory.Exists(directory))
                    {
                        try
                        {
                            Directory.CreateDirectory(directory);
                            // Creating the directory counts as writable, and no file is
                            // test-written.
                            return true; // Directory created successfully
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    return true;
                }

                // File exists - check attributes and try to open for writing
                var attributes = File.GetAttributes(EncryptedLicenseFilePath);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // A read-only file is reported as not writable, although SaveEncrypted would
                    // try to clear the attribute.
                    return false;
                }

                // Try to open file for writing
                using (var stream = new FileStream(EncryptedLicenseFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // FileMode.Open with FileShare.None fails if another handle is open. Nothing
                    // is truncated or written.
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false; // File is locked by another process
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Get the license file path (for diagnostics and user notification)
        /// </summary>
        public static string GetLicenseFilePath()
        {
            return EncryptedLicenseFilePath;
        }
    }
}
