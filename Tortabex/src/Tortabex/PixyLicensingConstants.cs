namespace Pixy.Licensing
{
    /// <summary>Licence constants the licence client reads; written from its callers.</summary>
    internal static class PixyLicensingConstants
    {
        /// <summary>The server's plan name for a licence that never expires (the pet's cloud sources read the same word).</summary>
        internal const string LifetimePlanName = "lifetime";
    }
}
