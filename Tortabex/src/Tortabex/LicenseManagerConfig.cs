namespace Tortabex;

/// <summary>The licence manager's store and catalog addresses (DalvaLia.Core.PixyCloudLinks): the
/// store hangs off the Pixy cloud endpoint setting, the catalog off the account address.</summary>
internal static class LicenseManagerConfig
{
    internal static string StarterUrl => DalvaLia.Core.PixyCloudLinks.PublishEndpoint + "store";
    internal static string CatalogBaseUrl => DalvaLia.Core.PixyCloudLinks.Api + "catalog/";
}
