// The hardware probes of the device fingerprint (class B), written from their caller on the
// add-in's WMI probes (DeviceFingerprintHelper): each gives null when it can't be read, so the
// fingerprint takes its labelled fallback entry instead.
using Tortabex;

namespace A
{
    public static partial class B
    {
        private static string a() => DeviceFingerprintHelper.GetCpuId();

        private static string irq() => DeviceFingerprintHelper.GetMotherboardSerial();

        private static string c() => DeviceFingerprintHelper.GetSystemUuid();

        private static string D() => DeviceFingerprintHelper.GetBiosSerialNumber();

        /// <summary>The baseboard's product id.</summary>
        private static string d() => DeviceFingerprintHelper.ReadWmi("Win32_BaseBoard", "Product");
    }

    /// <summary>The registration's newsletter consent: none is stored, so it is not given.</summary>
    internal static class d
    {
        internal static bool B() => false;
    }
}
