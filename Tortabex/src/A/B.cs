using System;

namespace A
{
    public static partial class B
    {
        /// <summary>
        /// Returns whatever global::A.d.B() reports, with no change.
        /// </summary>
        public static bool b()
        {
            return global::A.d.B();
        }

        /// <summary>
        /// Builds the hardware fingerprint as a Base64 SHA-256 string. The order of the entries is
        /// part of the value, so adding, removing or moving a probe gives every machine a new
        /// fingerprint.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        public static string C()
        {
            try
            {
                var hardwareInfo = new System.Collections.Generic.List<string>();

                hardwareInfo.Add(System.Environment.MachineName);
                hardwareInfo.Add(System.Environment.UserName);
                hardwareInfo.Add(System.Environment.ProcessorCount.ToString());
                hardwareInfo.Add(System.Environment.OSVersion.VersionString);
                hardwareInfo.Add(System.Environment.Is64BitOperatingSystem.ToString());
                hardwareInfo.Add(System.Environment.SystemDirectory);
                hardwareInfo.Add(System.Environment.Is64BitProcess.ToString());

                // When the processor probe comes back empty, a labelled processor count takes its
                // place. The entry count stays fixed, so the join always has the same shape.
                string procId = a();
                if (!string.IsNullOrEmpty(procId))
                {
                    hardwareInfo.Add(bva.epy.VE() + procId);
                }
                else
                {
                    hardwareInfo.Add($"{bva.epy.Ve()}{System.Environment.ProcessorCount}");
                }

                string mobo = irq();
                hardwareInfo.Add(!string.IsNullOrEmpty(mobo) ? bva.epy.Vf() + mobo : bva.epy.VF());

                // If one of these three probes throws, the probes after it are skipped and the
                // entries already added are kept. The hash then comes out different from a run
                // where all three succeed.
                try
                {
                    string csp = c();
                    hardwareInfo.Add(!string.IsNullOrEmpty(csp) ? bva.epy.Vg() + csp : bva.epy.VG());

                    string smbios = D();
                    hardwareInfo.Add(!string.IsNullOrEmpty(smbios) ? bva.epy.Vh() + smbios : bva.epy.VH());

                    string bmbid = d();
                    hardwareInfo.Add(!string.IsNullOrEmpty(bmbid) ? bva.epy.Vi() + bmbid : bva.epy.VI());
                }
                catch (System.Exception) { }

                // This constant entry always sits last, after every probe.
                hardwareInfo.Add(bva.epy.VJ());

                string combinedInfo = string.Join(bva.epy.fQ(), hardwareInfo);

                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    // Double hash: the first digest in Base64 (44 characters), plus the joined
                    // text's length in decimal, is hashed again. For example, joined text of 120
                    // characters hashes "<44 chars>120".
                    string hash1 = Convert.ToBase64String(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combinedInfo))) + combinedInfo.Length.ToString();
                    return Convert.ToBase64String(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(hash1)));
                }
            }
            catch (System.Exception)
            {
                // Fallback
                var fallback = new System.Collections.Generic.List<string>
                {
                    System.Environment.MachineName,
                    System.Environment.UserName,
                    System.Environment.OSVersion.VersionString,
                    System.Environment.Is64BitOperatingSystem.ToString(),
                    System.Environment.ProcessorCount.ToString(),
                    System.Environment.SystemDirectory
                };
                string combined = string.Join(bva.epy.fQ(), fallback);
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    return Convert.ToBase64String(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combined)));
                }
            }
        }
    }
}
