/*
 * Makes a design variant of filler options by copying the current options and changing them with
 * one of four recipes, chosen in turn by the variant index, and sometimes a second, random one.
 * Each recipe that runs adds a short phrase, and the joined phrases become the variant's label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Tortabex.Animation;

namespace Tortabex.Tools.Filler;

/// <summary>The recipe for "keep this family but try another shape/texture".</summary>
internal static class FillerVariants
{
    /// <summary>
    /// The recipe follows index: 1 gives recipe 0, 2 gives 1, and 5 gives 0 again; an index of 0
    /// gives -1, which the switch treats as the default recipe.
    /// </summary>
    public static DesignVariant<FillerOptions> Vary(FillerOptions current, Random rng, int index)
    {
        FillerOptions next = DesignVariants.Copy(current);
        List<string> said = new List<string>();
        int recipe = (index - 1) % 4;
        Apply(next, recipe, rng, said);
        // A second recipe runs with probability 0.4 and is skipped if it repeats the first, so at
        // most two change the copy.
        if (rng.NextDouble() < 0.4)
        {
            int extra = rng.Next(4);
            if (extra != recipe) Apply(next, extra, rng, said);
        }
        return new DesignVariant<FillerOptions>(string.Join(pcaC("JI"), said), next);
    }

    private static void Apply(FillerOptions o, int recipe, Random rng, List<string> said)
    {
        CultureInfo ci = CultureInfo.InvariantCulture;
        string[] profiles = VariationProfiles.AreaNames;
        switch (recipe)
        {
            case 0:
                List<FillPattern> others = new List<FillPattern>();
                foreach (FillPattern p in Enum.GetValues(typeof(FillPattern)))
                    if (p != o.Pattern) others.Add(p);
                // The new pattern is drawn only from the values other than the current one, so it
                // always differs.
                o.Pattern = others[rng.Next(others.Count)];
                said.Add(o.Pattern + pcaC("BMA"));
                break;
            case 1:
                o.Randomize = true;
                o.RandomRotation = true;
                o.RotationMinDeg = 0;
                o.RotationMaxDeg = new double[] { 45, 90, 180, 360 }[rng.Next(4)];
                o.VaryProfile = profiles[rng.Next(profiles.Length)];
                said.Add(pcaC("BMa") + o.RotationMaxDeg.ToString(pcaC("iI"), ci) + pcaC("BMB") + o.VaryProfile.ToLowerInvariant());
                break;
            case 2:
                o.Randomize = true;
                o.RandomScale = true;
                // ScaleMin falls between 0.5 and 0.9 and ScaleMax between 1.1 and 1.7 after
                // rounding to two places, so the minimum always stays below the maximum.
                o.ScaleMin = Math.Round(0.5 + rng.NextDouble() * 0.4, 2);
                o.ScaleMax = Math.Round(1.1 + rng.NextDouble() * 0.6, 2);
                o.VaryProfile = profiles[rng.Next(profiles.Length)];
                said.Add(pcaC("BMb") + o.ScaleMin.ToString(pcaC("ja"), ci) + pcaC("agk") + o.ScaleMax.ToString(pcaC("ja"), ci)
                    + pcaC("CY") + o.VaryProfile.ToLowerInvariant());
                break;
            default:
                double factor = new double[] { 0.7, 0.85, 1.25, 1.5 }[rng.Next(4)];
                o.SpacingFt *= factor;
                o.MinDistanceFt *= factor;
                // The count scales by 1 over factor squared, with a floor of 5; for example, 100
                // becomes 204 at factor 0.7 and 44 at factor 1.5.
                o.ScatterCount = Math.Max(5, (int)Math.Round(o.ScatterCount / (factor * factor)));
                o.Seed = 1 + rng.Next(9999);
                said.Add(factor < 1 ? pcaC("BMc") : pcaC("BMC"));
                break;
        }
    }

    // The hidden string table's lookup: its text is not in the repo, so a key stands for itself.
    private static string pcaC(string key) => key;
}
