namespace Tortabex;

/// <summary>
/// The Design Explorer's texts in English; <see cref="PixyLocalizer.T"/> takes them as its keys.
/// </summary>
internal static class Txt
{
    internal const string DesignExplorer = "Design Explorer";
    internal const string VaryOff = "Off";
    internal const string VaryMinTip = "Lowest value tried";
    internal const string VaryMaxTip = "Highest value tried";
    internal const string ScoreRules = "Score rules";
    internal const string FormEven = "Even";
    internal const string FormMixed = "Mixed";
    internal const string Target = "Open area %";
    internal const string TipTarget = "The open area the best designs come closest to. Empty uses the current design's.";
    internal const string MinPiece = "Min piece cm";
    internal const string TipMinPiece = "Pieces smaller than this count against a design.";
    internal const string FormLbl = "Form";
    internal const string TipForm = "Prefer pieces of even size, or a mix of sizes.";
    internal const string Count = "Designs";
    internal const string TipCount = "How many designs are made and scored.";
    internal const string Seed = "Seed";
    internal const string TipSeed = "The same seed makes the same designs again.";
    internal const string RunExplorer = "Run explorer";
    internal const string Results = "Results";
    internal const string ExpModal = "The pattern changed. Open the Design Explorer again.";
    internal const string ExpPickOne = "Pick at least one setting to vary.";
    internal const string ExpInvalid = "These settings make no valid pattern.";
    internal const string ExpTooComplex = "The current design is too complex to explore.";
    internal const string Computing = "Computing…";
    internal const string ExpFmt = "{0} designs scored · best {1:0}";
    internal const string Current = "Current";
    internal const string Best = "Best";
    internal const string ExpCurrent = "Current design";
    internal const string ExpWhy = "Why: ";
    internal const string Preview = "Preview";
    internal const string Insert = "Insert";
    internal const string PreviewTip = "Show this design in the preview.";
    internal const string InsertTip = "Apply this design's settings to the pattern.";
}
