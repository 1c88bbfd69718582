using System;
using System.Globalization;

namespace Tortabex;

/// <summary>
/// The presentation roles a category can be drawn with (the keys of a style's assignments, see
/// <see cref="PresentationRule.For"/>), and the preset group of the look presets.
/// </summary>
internal static class PresentationRoleCatalog
{
    internal const string Inactive = nameof(Inactive);
    internal const string Disabled = nameof(Disabled);
    internal const string Elevation = nameof(Elevation);
    internal const string ExplodedX = nameof(ExplodedX);
    internal const string ExplodedY = nameof(ExplodedY);
    internal const string ExplodedZ = nameof(ExplodedZ);
    internal const string Ghosted = nameof(Ghosted);
    internal const string None = nameof(None);
    internal const string Fade = nameof(Fade);
    internal const string Violation = nameof(Violation);
    internal const string Mass = nameof(Mass);
    internal const string Demolition = nameof(Demolition);
    internal const string Creation = nameof(Creation);
    internal const string Glass = nameof(Glass);
    internal const string PhasedExisting = nameof(PhasedExisting);
    internal const string PhasedNew = nameof(PhasedNew);
    internal const string Overridden = nameof(Overridden);

    /// <summary>The preset group the look presets are registered under (PresentationStyles).</summary>
    internal static readonly string Lineless = bva.epy.aRe();
}

/// <summary>The shared key of a Revit category for the look rules: which kind of thing it draws.</summary>
internal static class PresentationCategory
{
    internal const string Mass = nameof(Mass);
    internal const string Objects = nameof(Objects);
    internal const string Structure = nameof(Structure);
    internal const string Glazing = nameof(Glazing);
    internal const string Plants = nameof(Plants);
    internal const string Site = nameof(Site);

    /// <summary>The key of a category by its Revit name; null when it is none of the six.</summary>
    internal static string Key(string category)
    {
        switch ((category ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "mass":
                return Mass;
            case "furniture":
            case "furniture systems":
            case "casework":
            case "generic models":
            case "specialty equipment":
            case "plumbing fixtures":
            case "lighting fixtures":
            case "entourage":
                return Objects;
            case "structural columns":
            case "structural framing":
            case "structural foundations":
            case "columns":
                return Structure;
            case "windows":
            case "curtain panels":
            case "curtain wall mullions":
                return Glazing;
            case "planting":
                return Plants;
            case "topography":
            case "toposolid":
            case "site":
                return Site;
            default:
                return null;
        }
    }
}

/// <summary>Picks the text of the user's interface language: Chinese or English.</summary>
internal static class AppLanguage
{
    internal static string Pick(string chinese, string english) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? chinese : english;
}
