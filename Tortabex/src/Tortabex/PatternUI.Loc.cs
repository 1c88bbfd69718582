namespace Tortabex;

/// <summary>
/// The pattern window's texts in English; <see cref="PixyLocalizer.T"/> takes them as its keys.
/// </summary>
internal static class Loc
{
    internal static class Family
    {
        internal const string Empty = "";
        internal const string Pattern = "Pattern";
        internal const string LabPattern = "Lab pattern";
        internal const string LaboratoryPatterns = "Laboratory patterns";
        internal const string Refining = "Refining";
    }

    internal static class Ui
    {
        internal const string PatternPickerChevron = "▾";
        internal const string ChooseMaterialFull = "Choose material";
        internal const string ReduceMotion = "Reduce motion";
        internal const string PatternLightingCandidates = "Lighting candidates";
        internal const string AiTitle = "Ask AI";
        internal const string CouldNotBuildExplorer = "Could not build the Design Explorer: ";
        internal const string BrowseSettings = "Design Explorer";
        internal const string ExploreCandidates = "Explore designs";
        internal const string AiPrefix = "✦ ";
        internal const string AppliedFromPix = "Applied from Pixy";
        internal const string UiBack = "← ";
        internal const string RestorePrevious = "Restore previous";
        internal const string RestoreSettingsToolTip = "Put back the settings from before this direction was applied.";
        internal const string CouldNotRestore = "Could not restore the settings: ";
    }

    internal static class Tip
    {
        internal const string PatternPicker = "Choose the pattern";
        internal const string ReduceMotion = "Fewer animations in this window";
    }

    internal static class Tool
    {
        internal const string PixyName = "Pattern Generator";
    }
}
