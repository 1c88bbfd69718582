namespace PetCompanion.Core.Chat;

/// <summary>
/// One understood request. The normalized text and route hint are context for
/// the model; routing never creates authorization or bypasses model reasoning.
/// </summary>
public sealed record CompanionTurn(
    CompanionRoute Route,
    string Query,
    string? ArticleId,
    string Context,
    bool Recovery,
    bool ClarifyProduct = false,
    string Intent = "",
    string IntentTool = "")
{
    /// <summary>Route the completion was issued for; used to detect stale async work.</summary>
    internal string RequestRoute { get; init; } = "";

    /// <summary>
    /// True when the question needs the user's OWN account data. Only these
    /// routes may carry account identity into the model.
    /// </summary>
    public bool IsPrivate => Route is CompanionRoute.Balance or CompanionRoute.Entitlement
        or CompanionRoute.Payment or CompanionRoute.Plan or CompanionRoute.LicenseInventory
        or CompanionRoute.LicenseExpiry or CompanionRoute.LicenseActivation or CompanionRoute.LicenseDevices
        or CompanionRoute.AccountHelp;

    /// <summary>True when this is a purchase, including an explicit exploratory request.</summary>
    public bool IsCommerce => Route is CompanionRoute.PixelPurchase or CompanionRoute.SubscriptionPurchase;
}
