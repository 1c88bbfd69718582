namespace Tortabex
{
    /// <summary>Where the licence client keeps its local files, under %LocalAppData%.</summary>
    internal static class Config
    {
        internal static class Paths
        {
            internal const string CompanyFolder = "Pixy";
            internal const string DeviceLeaseFile = "device.lease";
            internal const string DeviceLeasePrefix = "device-";
            internal const string DeviceLeaseExtension = ".lease";
            internal const string FallbackLeaseFile = "device-default.lease";
            internal const string DefaultToolName = "default";
            internal const string TrialDebtFile = "trial-debt.dat";
        }
    }
}
