using Tortabex.PatternLab;

namespace Tortabex
{
    /// <summary>English names and messages of the Lab build on planar faces.</summary>
    internal static class PixyEnglish
    {
        /// <summary>The bordered-container pattern: covers the face's openings (as LabSettings.CoversOpenings).</summary>
        public static string HexMesh() => PatternLabCatalog.Odonata;
        /// <summary>The mask pattern: a hole panel over a layer of strips.</summary>
        public static string PlasticHook() => PatternLabCatalog.Kawaii;
        public static string Window() => "Tortabex_Lab_";
        public static string RobustCellEnlarged() => "The cell size was enlarged to keep the piece count within the limit.";
    }
}
