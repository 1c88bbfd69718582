using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Tortabex
{
    /// <summary>
    /// Creates a secure device fingerprint using machine identifiers
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "all")]
    public static partial class DeviceFingerprintHelper
    {
        /// <summary>
        /// Creates an enhanced device fingerprint with multiple hardware identifiers
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        [Obfuscation(Exclude = false, Feature = "all")]
        public static string GenerateEnhancedFingerprint()
        {
            // Any exception from the identifier reads or the hashing falls through to the reduced
            // fingerprint in the catch block below.
            try
            {
                // The parts are joined in insertion order, so reordering, adding or removing an
                // entry changes the result for every device.
                var identifierParts = new List<string>();

                // Basic system identifiers
                identifierParts.Add(Environment.MachineName);
                // UserName is part of the input, so two accounts on the same machine get different
                // fingerprints.
                identifierParts.Add(Environment.UserName);
                identifierParts.Add(Environment.ProcessorCount.ToString());
                identifierParts.Add(Environment.OSVersion.VersionString);
                identifierParts.Add(Environment.Is64BitOperatingSystem.ToString());
                identifierParts.Add(Environment.SystemDirectory);
                identifierParts.Add(Environment.Is64BitProcess.ToString());

                // Enhanced hardware identifiers
                var cpuId = GetCpuId();
                // Null and empty both take the fallback, which still adds a "CPU:" entry.
                if (!string.IsNullOrEmpty(cpuId))
                {
                    identifierParts.Add($"CPU:{cpuId}");
                }
                else
                {
                    // Fallback: Add basic CPU info if ID unavailable
                    identifierParts.Add($"CPU:FALLBACK-{Environment.ProcessorCount}");
                }

                var motherboardSerial = GetMotherboardSerial();
                // Unlike the CPU, a missing motherboard serial adds no entry at all.
                if (!string.IsNullOrEmpty(motherboardSerial))
                {
                    identifierParts.Add($"MB:{motherboardSerial}");
                }

                // A failure here is swallowed: parts already added stay, and the reads after the
                // failing one are skipped.
                try
                {
                    var biosSerial = GetBiosSerialNumber();
                    if (!string.IsNullOrEmpty(biosSerial))
                        identifierParts.Add($"BIOS:{biosSerial}");

                    var hardDriveSerial = GetHardDriveSerialNumber();
                    if (!string.IsNullOrEmpty(hardDriveSerial))
                        identifierParts.Add($"HD:{hardDriveSerial}");

                    var systemUuid = GetSystemUuid();
                    if (!string.IsNullOrEmpty(systemUuid))
                        identifierParts.Add($"UUID:{systemUuid}");
                }
                catch (Exception)
                {
                }

                // Check if running in VM
                var isVirtualMachine = IsRunningInVirtualMachine();
                // Formatted from a bool, so this is "VM:True" or "VM:False".
                identifierParts.Add($"VM:{isVirtualMachine}");

                // Combine with separator
                var combinedString = string.Join("|", identifierParts);

                // First layer: Compute SHA256 hash of the combined string
                using (var sha256 = SHA256.Create())
                {
                    var firstHashBytes = System.Text.Encoding.UTF8.GetBytes(combinedString);
                    var firstHash = sha256.ComputeHash(firstHashBytes);
                    var firstHashString = Convert.ToBase64String(firstHash);

                    // Second layer: Add salt and hash again for additional obfuscation
                    var saltedString = firstHashString + combinedString.Length.ToString();
                    // The second input is the Base64 first hash followed by the decimal length of
                    // the joined string. For a 180-character string, "180" is appended.
                    var secondHashBytes = System.Text.Encoding.UTF8.GetBytes(saltedString);
                    var finalHash = sha256.ComputeHash(secondHashBytes);

                    // Always 44 characters: 32 hash bytes in Base64 with one '=' pad.
                    return Convert.ToBase64String(finalHash);
                }
            }
            catch (Exception)
            {
                // Fallback to a basic fingerprint
                var identifierParts = new List<string>
                {
                    Environment.MachineName,
                    Environment.UserName,
                    Environment.OSVersion.VersionString,
                    Environment.Is64BitOperatingSystem.ToString(),
                    DateTime.UtcNow.Ticks.ToString() // Add some uniqueness
                };

                // The tick count changes on every call, so this fallback never reproduces an
                // earlier value. It also uses a single hash round, unlike the main path.
                var combinedString = string.Join("|", identifierParts);

                using (var sha256 = SHA256.Create())
                {
                    var hashBytes = System.Text.Encoding.UTF8.GetBytes(combinedString);
                    var hash = sha256.ComputeHash(hashBytes);
                    return Convert.ToBase64String(hash);
                }
            }
        }
    }
}
