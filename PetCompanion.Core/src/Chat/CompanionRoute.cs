/*
 * Lists the closed set of request families a companion turn can be routed to, covering social
 * talk, tools, Revit, licences, pixels, payments, account help and support.
 */
using System.Text.Json.Nodes;
using PetCompanion.Core.Catalog;

namespace PetCompanion.Core.Chat
{
    /// <summary>Closed request families.</summary>
    public enum CompanionRoute
    {
        /// <summary>
        /// Unknown has value zero, so an unset route reads as Unknown.
        /// </summary>
        Unknown,
        Social,
        Product,
        ToolDiscovery,
        ToolUsage,
        Troubleshoot,
        Balance,
        PixelPurchase,
        SubscriptionPurchase,
        Plan,
        Entitlement,
        Payment,
        LicenseInventory,
        LicenseExpiry,
        LicenseActivation,
        LicenseDevices,
        AccountHelp,
        Revit,
        Support,
        Trial,
        Documentation,
        History,
        Selection,
        LicenseHelp,
        Account,
        Activation,
        PixelTopUp,
        Pixels
    }
}
