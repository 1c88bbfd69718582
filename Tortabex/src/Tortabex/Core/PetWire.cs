using DalvaLia.Core;

namespace Tortabex.Core
{
    /// <summary>
    /// The wire facts of the pet's cloud link (PetCloudLink): the endpoint it posts to hangs off
    /// the Pixy cloud's account address (PixyCloudLinks.Api), not the publish setting.
    /// </summary>
    internal static class PetWire
    {
        public static string PetLinkEndpointUrl => PixyCloudLinks.Api + "pet/link";

        /// <summary>A body that names no client: the endpoint's client_id gate answers it 400.</summary>
        public const string PingBody = "{}";

        public const string ResultDigestHeader = "X-Result-Digest";

        public const string AccessTokenScheme = "Bearer";
    }
}
