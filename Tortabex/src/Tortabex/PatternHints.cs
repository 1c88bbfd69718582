namespace Tortabex
{
    /// <summary>What a pattern type needs from the host before the live preview can draw it.</summary>
    internal static class PatternHints
    {
        /// <summary>
        /// A custom (model line) drawing is fitted to the host's outline, so it needs the boundary
        /// loops; every other type reads the face itself.
        /// </summary>
        internal static bool NeedsBoundary(string patternType) => PatternLab.PatternLabCatalog.IsCustom(patternType);
    }
}
