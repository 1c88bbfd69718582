using System;

namespace Tortabex.PatternLab
{
    /// <summary>Pattern option lists for the UI and a short description per motif.</summary>
    public static class MotifCatalog
    {
        public static readonly string[] Grids =
            { "bracingeven", "stragglingeven", "rail", "waffle", "line", "even", "glebe" };

        public static readonly string[] Motifs =
            { "radiate", "rays", "manypoint", "kagome", "bracing", "spandrel", "stragglingbracing",
              "hub", "weave", "ferms", "dot", "percolate", "rail" };

        public static readonly string[] Drives = { "thicksize", "dotdensity", "both", "static", "portal" };

        /// <summary>
        /// A null value is compared as an empty string, so it never matches and the fallback is
        /// returned.
        /// </summary>
        public static string Pick(string[] list, string value, string fallback)
            => Array.IndexOf(list, value ?? "") >= 0 ? value : fallback;

        /// <summary>Short description of a motif for the panel; unknown motifs get the default.</summary>
        public static string ShapeMeaning(string motif) => motif switch
        {
            "radiate" => "Ring",
            "manypoint" => "Points",
            "bracing" or "spandrel" or "percolate" or "kagome" => "Truss",
            "stragglingbracing" or "weave" => "Spindly truss",
            "hub" => "Keystone",
            "ferms" => "Collar",
            "dot" => "Dots",
            "rail" => "Track",
            _ => "Radial threads",
        };
    }
}
