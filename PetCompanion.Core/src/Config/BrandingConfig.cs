/*
 * Init-only branding strings with defaults, so a `with` expression or an initializer can override
 * single values.
 */
namespace PetCompanion.Core.Config;

/// <summary>User-facing names and colors.</summary>
public sealed record BrandingConfig
{
    public string CharacterName { get; init; } = "Pixy";
    public string ProductName { get; init; } = "Pet Companion";
    public string RibbonTab { get; init; } = "Pet Lab";
    public string RibbonPanel { get; init; } = "Companion";
    public string RibbonButton { get; init; } = "Pet";
    /// <summary>
    /// Colors are hex strings in #RRGGBB form, and nothing here parses or validates them.
    /// </summary>
    public string Navy { get; init; } = "#13264B";
    public string Red { get; init; } = "#EB1E28";
    public string White { get; init; } = "#FFFFFF";
}
