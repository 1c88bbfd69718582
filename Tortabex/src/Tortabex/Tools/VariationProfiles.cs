using System;

namespace Tortabex.Tools
{
    /// <summary>
    /// How a tool's rotation and scale vary over its copies. A run profile reshapes the position
    /// t (0 at the first copy, 1 at the last); an area profile reads a value from a point's place
    /// in the boundary (u, v each 0..1), or none, leaving the value random.
    /// </summary>
    internal static class VariationProfiles
    {
        public static readonly string[] RunNames = { "Linear", "Ease", "Reverse", "Wave", "Alternate" };
        public static readonly string[] AreaNames = { "None", "Left to right", "Bottom to top", "Diagonal", "Centre out" };

        /// <summary>The profiled value (0..1) of position <paramref name="t"/>; an unknown name is linear.</summary>
        public static double Run(string profile, double t, int index, int cycles)
        {
            t = Math.Clamp(t, 0, 1);
            switch (profile)
            {
                case "Ease": return t * t * (3 - 2 * t);
                case "Reverse": return 1 - t;
                // A wave rises from 0 to 1 and back once per cycle.
                case "Wave": return 0.5 - 0.5 * Math.Cos(2 * Math.PI * t * Math.Max(1, cycles));
                case "Alternate": return Math.Abs(index) % 2;
                default: return t;
            }
        }

        /// <summary>The value (0..1) at (u, v) in the boundary, or null when the profile leaves it random.</summary>
        public static double? Area(string profile, double u, double v)
        {
            u = Math.Clamp(u, 0, 1);
            v = Math.Clamp(v, 0, 1);
            switch (profile)
            {
                case "Left to right": return u;
                case "Bottom to top": return v;
                case "Diagonal": return (u + v) / 2;
                // 0 at the centre, 1 at the corners.
                case "Centre out": return Math.Sqrt((u - 0.5) * (u - 0.5) + (v - 0.5) * (v - 0.5)) / Math.Sqrt(0.5);
                default: return null;
            }
        }
    }
}
