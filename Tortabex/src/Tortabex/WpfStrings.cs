namespace Tortabex
{
    /// <summary>The texts the pattern generator's animation shows (tool name, notes, motion presets).</summary>
    internal static class WpfStrings
    {
        internal const string AnimationToolPattern = "Pattern Generator";
        internal const string AnimationFacesSkipped = "{0} face(s) could not be read and were skipped.";
        internal const string AnimationFadeLabel = "Fade";
        internal const string AnimationFadeHint = "Pieces fade in and out across the pattern.";
        internal const string AnimationFadeHolesHint = "Holes open and close across the pattern.";
        internal const string AnimationDepthLabel = "Depth";
        internal const string AnimationDepthHint = "Pieces move forward from behind the wall to rest in place.";
        internal const string AnimationUnitPercent = "%";
        internal const string AnimationUnitUnits = "units";
    }
}
