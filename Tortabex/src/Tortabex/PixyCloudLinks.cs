namespace DalvaLia.Core
{
    /// <summary>
    /// The Pixy cloud's addresses. The publish service's endpoint is read from the setting (the
    /// DALVALIA_PUBLISH_ENDPOINT environment variable, else the saved publish endpoint), with the
    /// address the code itself names as the default; tests point the setting at loopback. Support
    /// (it sends messages and reads its thread, granting nothing) hangs off that endpoint too. The
    /// account and entitlement addresses (sign-in, profile, pixels) don't come from that setting:
    /// they hang off the licence server's address, which is not had here (empty), so they stay
    /// empty and every call to them refuses.
    /// </summary>
    internal static class PixyCloudLinks
    {
        private const string DefaultEndpoint = "https://center.example/";

        public static string PublishEndpoint
        {
            get
            {
                string configured = Settings.Load()?.EffectivePublishEndpoint;
                return string.IsNullOrWhiteSpace(configured) ? DefaultEndpoint : configured.TrimEnd('/') + "/";
            }
        }

        private static string AccountApi(string path)
        {
            string server = global::A.AniLicenseTransport.GetLicenseBaseUrl();
            return string.IsNullOrWhiteSpace(server) ? string.Empty : server.TrimEnd('/') + "/api/" + path;
        }

        public static string Api => AccountApi(string.Empty);
        public static string AuthSignInUrl => AccountApi("auth/sign-in");
        public static string AuthRefreshUrl => AccountApi("auth/refresh");
        public static string PixelsUrl => AccountApi("pixels");
        public static string SupportThreadUrl => PublishEndpoint + "api/support/thread";
        public static string SupportUnreadUrl => PublishEndpoint + "api/support/unread";
    }
}
