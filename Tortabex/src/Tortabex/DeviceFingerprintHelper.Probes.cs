using System;
using System.Management;

namespace Tortabex
{
    /// <summary>
    /// The hardware probes the fingerprint reads, through WMI. Each returns null (or false) when
    /// the value can't be read, and the fingerprint then falls back as it says.
    /// </summary>
    public static partial class DeviceFingerprintHelper
    {
        internal static string GetCpuId() => ReadWmi("Win32_Processor", "ProcessorId");

        internal static string GetMotherboardSerial() => ReadWmi("Win32_BaseBoard", "SerialNumber");

        internal static string GetBiosSerialNumber() => ReadWmi("Win32_BIOS", "SerialNumber");

        private static string GetHardDriveSerialNumber() => ReadWmi("Win32_DiskDrive", "SerialNumber");

        internal static string GetSystemUuid() => ReadWmi("Win32_ComputerSystemProduct", "UUID");

        private static bool IsRunningInVirtualMachine()
        {
            string model = (ReadWmi("Win32_ComputerSystem", "Manufacturer") + " " + ReadWmi("Win32_ComputerSystem", "Model")).ToLowerInvariant();
            return model.Contains("virtual") || model.Contains("vmware") || model.Contains("qemu") || model.Contains("xen");
        }

        /// <summary>The first non-blank value of that property, trimmed; null when WMI can't answer.</summary>
        internal static string ReadWmi(string wmiClass, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass);
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    string value = item[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
