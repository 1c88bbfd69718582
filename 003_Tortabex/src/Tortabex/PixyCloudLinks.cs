namespace DalvaLia.Core
{
    /// <summary>
    /// The Pixy cloud's addresses (sign-in, pixels, support, publishing). They all hang off one
    /// endpoint read from the setting (the DALVALIA_PUBLISH_ENDPOINT environment variable, else the
    /// saved publish endpoint), with the address the code itself names as the default; tests point
    /// the setting at loopback.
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

        public static string Api => PublishEndpoint + "api/";
        public static string AuthSignInUrl => PublishEndpoint + "api/auth/sign-in";
        public static string AuthRefreshUrl => PublishEndpoint + "api/auth/refresh";
        public static string PixelsUrl => PublishEndpoint + "api/pixels";
        public static string SupportThreadUrl => PublishEndpoint + "api/support/thread";
        public static string SupportUnreadUrl => PublishEndpoint + "api/support/unread";
    }
}
