/*
 * Builds one preview-tile variant from the current options: it clones them, applies the recipe
 * picked by the tile index and, 45% of the time, a second random recipe. Each recipe edits the
 * clone and appends a caption phrase, and the phrases are joined with commas. Seven recipes exist,
 * numbered 0 to 6, and anything outside 0 to 5 falls to the orientation flip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Tortabex;

/// <summary>
/// Design variants of the fin generator's options for preview tiles. Each variant applies one recipe change,
/// and sometimes a second. A recipe changes the rotation pattern, twist, relief shape, section style, spacing
/// and depth, size ramp or orientation. The caption names what changed.
/// </summary>
internal static class FinVariants
{
    /// <summary>
    /// Profile names for recipe 3, which picks one that differs from the current profile. A null
    /// profile counts as Flat.
    /// </summary>
    private static readonly string[] Sections = { "Flat", "Arch", "Cupped", "Teardrop" };

    public static Tortabex.Animation.DesignVariant<FinGeneratorOptions> Vary(FinGeneratorOptions current, Random rng, int index)
    {
        var design = current.Clone();
        var said = new List<string>();
        // Index 1 gives recipe 0 and index 8 wraps back to 0. Index 0 gives -1, which the switch
        // sends to the orientation case.
        int first = (index - 1) % 7;
        Apply(design, first, rng, said);
        if (rng.NextDouble() < 0.45)
        {
            int second = rng.Next(7);
            // A repeat of the first recipe is skipped, so each variant gets one or two distinct
            // changes.
            if (second != first) Apply(design, second, rng, said);
        }
        return new Tortabex.Animation.DesignVariant<FinGeneratorOptions>(string.Join(", ", said), design);
    }

    /// <summary>One recipe change; appends what changed to <paramref name="said"/> for the tile caption.</summary>
    private static void Apply(FinGeneratorOptions o, int recipe, Random rng, List<string> said)
    {
        // Invariant culture keeps caption numbers free of a local decimal separator.
        var inv = CultureInfo.InvariantCulture;
        switch (recipe)
        {
            case 0: // rotation: another preset and a new sweep
                var presets = FinGeneratorEngine.RotationPresets.Where(p => p != "None" && p != o.RotationPreset).ToList();
                o.RotationPreset = presets[rng.Next(presets.Count)];
                o.EnableRotation = true;
                // rng.Next(13) yields 0..12, so the sweep is 15..75 degrees in steps of 5.
                o.RotationMaxAngleDeg = 15 + 5 * rng.Next(13);
                if (o.RotationPreset == FinGeneratorEngine.ScatteredRotationPreset) o.Seed = 1 + rng.Next(99);
                said.Add($"{o.RotationPreset} rotation to {o.RotationMaxAngleDeg.ToString(inv)}°");
                break;
            case 1: // twist on, angle and facing
                o.EnableTwist = true;
                double[] angles = { 30, 45, 60, 75, 90 };
                o.TwistMaxAngleDeg = angles[rng.Next(angles.Length)];
                o.TwistClockwise = rng.NextDouble() < 0.5;
                said.Add($"{o.TwistMaxAngleDeg.ToString(inv)}° {(o.TwistClockwise ? "clockwise" : "counterclockwise")} twist");
                break;
            case 2: // relief shape
                // The relief is edited on a clone of the existing settings, or on fresh ones when
                // there are none.
                var relief = (o.Relief ?? new FinReliefSettings()).Clone();
                relief.Enabled = true;
                relief.Shape = FinReliefSettings.Shapes[rng.Next(FinReliefSettings.Shapes.Length)];
                relief.Seed = 1 + rng.Next(99);
                relief.Frequency = 1 + rng.Next(4);
                // With 35% odds a second, different shape is mixed in at 0.25..0.55; otherwise the
                // mix is "None".
                relief.MixShape = rng.NextDouble() < 0.35 ? FinReliefSettings.Shapes.Where(s => s != relief.Shape).ElementAt(rng.Next(FinReliefSettings.Shapes.Length - 1)) : "None";
                relief.MixAmount = 0.25 + rng.NextDouble() * 0.30;
                o.Relief = relief;
                said.Add(relief.MixShape == "None" ? $"{relief.Shape} relief" : $"{relief.Shape} and {relief.MixShape} relief");
                break;
            case 3: // section style
                var profiles = Sections.Where(s => s != (o.Profile ?? "Flat")).ToList();
                o.Profile = profiles[rng.Next(profiles.Count)];
                said.Add($"{o.Profile} sections");
                break;
            case 4: // spacing and depth
                double ratio = new[] { 0.5, 0.7, 1.5, 2 }[rng.Next(4)];
                // Spacing is raised to at least 2 before scaling, then rounded to 0.1 cm and kept
                // at 1 or more. For example, 10 cm with ratio 0.7 gives 7.0, and 0.5 cm with ratio
                // 0.5 gives 1.
                o.PanelSpacingCm = Math.Max(1, Math.Round(Math.Max(o.PanelSpacingCm, 2) * ratio, 1));
                // Depth is scaled by a factor between 0.8 and 1.4.
                o.PanelDepthCm = Math.Max(1, Math.Round(o.PanelDepthCm * (0.8 + rng.NextDouble() * 0.6), 1));
                said.Add(ratio < 1 ? "closer together and thin" : "spread out and thick");
                break;
            case 5: // size ramp
                o.EnableScale = true;
                bool rising = rng.NextDouble() < 0.5;
                // Small lies in 0.4..0.7 and large in 1.0..1.4. Rising puts small at the minimum
                // end of the ramp.
                double small = Math.Round(0.4 + rng.NextDouble() * 0.3, 2), large = Math.Round(1 + rng.NextDouble() * 0.4, 2);
                o.ScaleMin = rising ? small : large;
                o.ScaleMax = rising ? large : small;
                o.ScaleAffectsWidth = rng.NextDouble() < 0.5;
                said.Add(rising ? "small growing to large" : "large shrinking to small");
                break;
            default: // orientation
                // A null direction counts as horizontal, so it flips to vertical.
                o.Direction = (o.Direction ?? FinGeneratorOptions.DirHorizontal) == FinGeneratorOptions.DirVertical ? FinGeneratorOptions.DirHorizontal : FinGeneratorOptions.DirVertical;
                said.Add(o.Direction == FinGeneratorOptions.DirVertical ? "running vertically" : "running horizontally");
                break;
        }
    }
}
