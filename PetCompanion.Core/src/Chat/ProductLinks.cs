namespace PetCompanion.Core.Chat;

/// Fixed destinations the Tools page may offer. The local app never opens an
/// arbitrary link: only these and the shared CheckoutCatalog's option URLs
/// are allowed.
public static class ProductLinks
{
    /// <summary>
    /// Exact ordinal strings with no normalisation. A trailing slash, different case or extra query
    /// parameter is not allowed.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "https://store.example/#tools",
        "https://store.example/ai-suite-checkout.html?plan=starter-pack",
    };

    /// <summary>
    /// Checkout option URLs are checked at call time, so changes to CheckoutCatalog.Options take
    /// effect without editing this set.
    /// </summary>
    public static bool IsAllowed(string url)
        => Allowed.Contains(url) || CheckoutCatalog.Options.Any(p => p.Url == url);
}
