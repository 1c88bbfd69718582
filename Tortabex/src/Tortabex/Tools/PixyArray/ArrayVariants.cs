using System;
using System.Collections.Generic;
using System.Globalization;
using Tortabex.Animation;

namespace Tortabex.Tools.PixyArray
{
    /// <summary>The recipe for "keep these elements but try another arrangement".</summary>
    internal static class ArrayVariants
    {
        /// <summary>
        /// Successive variants cycle through the four recipes (index 1 gives recipe 0); a second,
        /// different recipe is layered on about 40% of the time. The caller's options stay untouched.
        /// </summary>
        public static DesignVariant<ArrayOptions> Vary(ArrayOptions current, Random rng, int index)
        {
            ArrayOptions next = DesignVariants.Copy(current);
            var said = new List<string>();
            int recipe = (index - 1) % 4;
            Apply(next, recipe, rng, said);
            if (rng.NextDouble() < 0.4)
            {
                int extra = rng.Next(4);
                if (extra != recipe) Apply(next, extra, rng, said);
            }
            return new DesignVariant<ArrayOptions>(string.Join(", ", said), next);
        }

        private static void Apply(ArrayOptions o, int recipe, Random rng, List<string> said)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            string[] profiles = VariationProfiles.RunNames;
            switch (recipe)
            {
                case 0:
                    o.EnableRotation = true;
                    o.RotationStartDeg = 0;
                    o.RotationEndDeg = new double[] { 45, 90, 180, 360 }[rng.Next(4)];
                    o.VaryProfile = profiles[rng.Next(profiles.Length)];
                    said.Add("turn to " + o.RotationEndDeg.ToString(ci) + "°, " + o.VaryProfile.ToLowerInvariant());
                    break;
                case 1:
                    o.EnableScale = true;
                    // Start falls in 0.5 to 1.0 and end in 1.2 to 2.0, so the copies always grow.
                    o.ScaleStart = Math.Round(0.5 + rng.NextDouble() * 0.5, 2);
                    o.ScaleEnd = Math.Round(1.2 + rng.NextDouble() * 0.8, 2);
                    o.VaryProfile = profiles[rng.Next(profiles.Length)];
                    said.Add("scale " + o.ScaleStart.ToString("0.##", ci) + "–" + o.ScaleEnd.ToString("0.##", ci) + "×, " + o.VaryProfile.ToLowerInvariant());
                    break;
                case 2:
                    double factor = new double[] { 0.7, 0.85, 1.25, 1.5 }[rng.Next(4)];
                    o.SpacingXFt *= factor;
                    o.SpacingYFt *= factor;
                    o.SpacingZFt *= factor;
                    o.PathSpacingFt *= factor;
                    said.Add("spacing ×" + factor.ToString(ci));
                    break;
                default:
                    // The count moves by -2..+3, never below 2.
                    int step = rng.Next(-2, 4);
                    o.CountX = Math.Max(2, o.CountX + step);
                    o.PathCount = Math.Max(2, o.PathCount + step);
                    said.Add((o.Mode == ArrayMode.AlongPath ? o.PathCount : o.CountX).ToString(ci) + " copies");
                    break;
            }
        }
    }
}
