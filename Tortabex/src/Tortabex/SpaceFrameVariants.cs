/*
 * Builds a design variant by copying the current frame settings and applying one or two randomized
 * recipes. Each recipe adds a short phrase to the label. The index picks the primary recipe in
 * rotation, and 45% of the time a second, different recipe is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortabex.Animation;

namespace Tortabex
{
    internal static class SpaceFrameVariants
    {
        public static DesignVariant<SpaceFrameGeneratorWindow.FrameSettings> Vary(
            SpaceFrameGeneratorWindow.FrameSettings current, Random rng, int index)
        {
            var s = DesignVariants.Copy(current);
            var said = new List<string>();

            // Index 1 to 4 selects recipes 0 to 3 and index 5 starts over; index 0 gives -1, which
            // falls to the default recipe.
            int primary = (index - 1) % 4;
            Apply(s, primary, rng, said);
            // Draws happen in a fixed order, so Random instances in the same state yield the same
            // variant and label.
            if (rng.NextDouble() < 0.45)
            {
                int secondary = rng.Next(4);
                if (secondary != primary)
                    Apply(s, secondary, rng, said);
            }

            return new DesignVariant<SpaceFrameGeneratorWindow.FrameSettings>(
                string.Join(", ", said), s);
        }

        private static void Apply(SpaceFrameGeneratorWindow.FrameSettings o, int recipe, Random rng, List<string> said)
        {
            switch (recipe)
            {
                case 0: // a different pattern
                    {
                        var others = SpaceFrameGenerator.PatternNames.Where(n => n != o.Pattern).ToList();
                        o.Pattern = others[rng.Next(others.Count)];
                        said.Add(o.Pattern);
                        break;
                    }
                case 1: // denser, or sparser
                    {
                        double k = new[] { 0.6, 0.8, 1.3, 1.6 }[rng.Next(4)];
                        // Both counts share one factor and are clamped to 1..50: U 10 with 1.3
                        // becomes 13, while U 45 with 1.6 rounds to 72 and clamps to 50.
                        o.U = Math.Max(1, Math.Min(50, (int)Math.Round(o.U * k)));
                        o.V = Math.Max(1, Math.Min(50, (int)Math.Round(o.V * k)));
                        said.Add($"{o.U}x{o.V}");
                        break;
                    }
                case 2: // a bolder or a lighter grade
                    {
                        double k = new[] { 0.7, 1.4, 1.8 }[rng.Next(3)];
                        // The profile is drawn independently of the factor, so a bolder label can
                        // still come with 0.7 and read as finer.
                        bool heavier = rng.NextDouble() < 0.5;
                        o.ProfileType = heavier ? "CHS" : "RHS";
                        o.WidthFt *= k;
                        o.DepthFt *= k;
                        o.RadiusFt *= k;
                        said.Add((heavier ? "bolder" : "lighter") + (k < 1 ? ", finer" : ""));
                        break;
                    }
                default: // the same frame, with bolted nodes or cladding toggled
                    // A coin flip toggles either Mero or Panels, never both, and the label
                    // describes the new state.
                    if (rng.NextDouble() < 0.5)
                    {
                        o.Mero = !o.Mero;
                        said.Add(o.Mero ? "same frame, in steel bolted at the nodes" : "same frame, in steel");
                        break;
                    }
                    o.Panels = !o.Panels;
                    said.Add(o.Panels ? "same frame, cladding the faces" : "same frame, in another metal");
                    break;
            }
        }
    }
}
