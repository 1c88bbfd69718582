namespace Tortabex;

/// <summary>The licence manager's store and catalog addresses: both hang off the Pixy cloud
/// endpoint setting (DalvaLia.Core.PixyCloudLinks).</summary>
internal static class LicenseManagerConfig
{
    internal static string StarterUrl => DalvaLia.Core.PixyCloudLinks.PublishEndpoint + "store";
    internal static string CatalogBaseUrl => DalvaLia.Core.PixyCloudLinks.Api + "catalog/";
}
