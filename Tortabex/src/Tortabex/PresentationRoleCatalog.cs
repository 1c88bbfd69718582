/*
 * Maps presentation role names to fixed style rules. For presets in the lineless category, it also
 * adjusts those rules with the style's look and fills every unset weight, transparency and
 * halftone value. ForStyle starts from For, so an unknown role throws in both, and the overridden
 * role yields null. PresentationTarget pairs an id and name with a kind for display.
 */
namespace Tortabex;

internal sealed record PresentationTarget(string Id, string Name, string Kind)
{
    public override string ToString() => Kind + ": " + Name;
}

/// <summary>
/// Except for Ink and OutlineOnly, a null property leaves that setting unspecified, and ForStyle
/// fills it only for lineless presets.
/// </summary>
internal sealed record PresentationRule(
    int Ink,
    int? Surface = null,
    int? Cut = null,
    int? LineWeight = null,
    int? CutWeight = null,
    int? Transparency = null,
    bool? Halftone = null,
    bool OutlineOnly = false,
    int? Hatch = null,
    int? CutFill = null)
{
    internal static PresentationRule ForStyle(string role, string style)
    {
        PresentationRule? rule = For(role);
        // When the style is unknown or its preset is not lineless, the catalog rule is returned
        // unchanged, including null for the overridden role.
        if (rule is null || !ThemePresets.Presets.TryGetValue(style, out ColorPreset? preset)
            || preset.Category != PresentationRoleCatalog.Lineless)
            return rule!;
        ViewLook? look = PresentationLooks.For(style);
        // Glass transparency from the look is set before the defaults below, so the 0 fallback
        // never replaces it. Without a look, the catalog's 55 stays.
        if (role == PresentationRoleCatalog.Glass && look is not null)
            rule = rule with { Transparency = look.GlassTransparency };
        // A look's line weight replaces the catalog's own value.
        if (look?.LineWeight is int lineWeight)
            rule = rule with { LineWeight = lineWeight };
        // Only unset values get defaults, and OutlineOnly is recomputed. For example, Fade keeps
        // weights 1 and Halftone true, gains transparency 0, and turns OutlineOnly on because it
        // has no surface, hatch or cut fill. Violation, with Hatch 1, gets weights 2 and 3 and
        // OutlineOnly off.
        return rule with
        {
            LineWeight = rule.LineWeight ?? 2,
            CutWeight = rule.CutWeight ?? 3,
            Transparency = rule.Transparency ?? 0,
            Halftone = rule.Halftone ?? false,
            OutlineOnly = rule.Surface is null && rule.Hatch is null && rule.CutFill is null,
        };
    }

    /// <summary>
    /// Each call builds a new rule from constants. Overridden is the only role mapped to null, and
    /// any unlisted role throws with a message chosen by AppLanguage.Pick.
    /// </summary>
    internal static PresentationRule? For(string role) => role switch
    {
        PresentationRoleCatalog.Inactive => new PresentationRule(
            Ink: 1, Surface: 1),
        PresentationRoleCatalog.Disabled => new PresentationRule(
            Ink: 3, Surface: 2),
        PresentationRoleCatalog.Elevation => new PresentationRule(Ink: 0),
        PresentationRoleCatalog.ExplodedX => new PresentationRule(Ink: 0, Surface: 2),
        PresentationRoleCatalog.ExplodedY => new PresentationRule(Ink: 0, Surface: 1),
        PresentationRoleCatalog.ExplodedZ => new PresentationRule(Ink: 0, Surface: 0),
        PresentationRoleCatalog.Ghosted => new PresentationRule(
            Ink: 0, Surface: 1, Cut: 0, LineWeight: 2, CutWeight: 5, Transparency: 0, Halftone: false),
        PresentationRoleCatalog.None => new PresentationRule(
            Ink: 0, Surface: 1, LineWeight: 1, CutWeight: 1,
            Transparency: 65, Halftone: false),
        PresentationRoleCatalog.Fade => new PresentationRule(
            Ink: 3, LineWeight: 1, CutWeight: 1, Halftone: true),
        PresentationRoleCatalog.Violation => new PresentationRule(
            Ink: 0, Hatch: 1),
        PresentationRoleCatalog.Mass => new PresentationRule(
            Ink: 2, Hatch: 1),
        PresentationRoleCatalog.Demolition => new PresentationRule(
            Ink: 3, Hatch: 1),
        PresentationRoleCatalog.Creation => new PresentationRule(
            Ink: 4, LineWeight: 1, CutWeight: 1, Transparency: 0,
            Halftone: false, Hatch: 5),
        PresentationRoleCatalog.Glass => new PresentationRule(
            Ink: 6, LineWeight: 1, CutWeight: 1, Transparency: 55,
            Halftone: false, Hatch: 7),
        PresentationRoleCatalog.PhasedExisting => new PresentationRule(
            Ink: 0, Cut: 3, LineWeight: 1, CutWeight: 5,
            Transparency: 0, Halftone: false, Hatch: 1, CutFill: 3),
        PresentationRoleCatalog.PhasedNew => new PresentationRule(
            Ink: 0, LineWeight: 1, CutWeight: 1, Transparency: 55,
            Halftone: false),
        PresentationRoleCatalog.Overridden => null,
        _ => throw new InvalidOperationException(AppLanguage.Pick(
            "未知 Pixy/Revit 演示角色：", "Unknown Pixy/Revit presentation role: ") + role),
    };
}
