using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tortabex.Animation;

namespace Tortabex
{
    /// <summary>
    /// Giydirme için veri odaklı varyasyon: mevcut seçeneklerden bir seferde az sayıda anlamlı alternatif üretir.
    /// Değişen girişler: panel şekli, ölçek ve fade/driver dalgası. Salt üretici mantığı (UI yok) → testlenebilir.
    /// </summary>
    internal static class KineticVariants
    {
        /// <summary>Seçeneklerin kopyası — Faces listesi ve Sun ayarları yeniden oluşturulur,
        /// diğer alanlar (CageData dahil) olduğu gibi aktarılır.</summary>
        public static KineticGeneratorOptions Clone(KineticGeneratorOptions o) => new KineticGeneratorOptions
        {
            Faces = new List<KineticGeneratorFaceSelection>(o.Faces ?? new List<KineticGeneratorFaceSelection>()),
            Alignment = o.Alignment, GridOrigin = o.GridOrigin, GridRotation = o.GridRotation,
            OffsetX = o.OffsetX, OffsetY = o.OffsetY, PreferFamilies = o.PreferFamilies,
            PanelType = o.PanelType, PanelTypeIdx = o.PanelTypeIdx, Scale = o.Scale,
            FadeEnabled = o.FadeEnabled, FadeOrigin = o.FadeOrigin, FadeIntensity = o.FadeIntensity,
            Driver = o.Driver, DriverX = o.DriverX, DriverY = o.DriverY, DriverAngle = o.DriverAngle,
            DriverReach = o.DriverReach, DriverInvert = o.DriverInvert, DriverText = o.DriverText,
            DriverImage = o.DriverImage,
            Sun = (o.Sun ?? new FinSunSettings()).Clone(),
            CageData = o.CageData, CageEnabled = o.CageEnabled,
            Irregularity = o.Irregularity, VariationSeed = o.VariationSeed, BrickMotion = o.BrickMotion,
            PocketPercent = o.PocketPercent, DepthCm = o.DepthCm, BrickGapPercent = o.BrickGapPercent,
            FrameMaterialId = o.FrameMaterialId, PanelMaterialId = o.PanelMaterialId
        };

        static readonly string[] VariantDrivers = { "Center", "Mouse", "Angle", "Text", "Image" };

        /// <summary>Bir varyasyon üretir: <see cref="Pixy.Animation.DesignVariant{T}"/> etiketi ve yeni seçenekler.
        /// Tarif sırayla seçilir (0 panel şekli, 1 ölçek, 2 fade/driver); yaklaşık yarısında farklı bir ikinci
        /// tarif de uygulanır.</summary>
        public static Tortabex.Animation.DesignVariant<KineticGeneratorOptions> Vary(KineticGeneratorOptions current, Random rng, int index)
        {
            var o = Clone(current);
            var said = new List<string>();
            // Index is treated as 1-based, so index 1 gives panel shape (0), 2 gives scale (1), 3
            // gives fade (2). At index 0 or below, C# % yields 0 or a negative value; a negative
            // recipe falls to the default branch and always applies fade.
            int recipe = (index - 1) % 3;
            Apply(o, recipe, rng, said);
            if (rng.NextDouble() < 0.5)
            {
                // The second recipe is only applied when it differs from the first, so a variant
                // changes at most two distinct aspects.
                int r2 = rng.Next(3);
                if (r2 != recipe) Apply(o, r2, rng, said);
            }
            return new Tortabex.Animation.DesignVariant<KineticGeneratorOptions>(string.Join(" · ", said), o);
        }

        static void Apply(KineticGeneratorOptions o, int recipe, Random rng, List<string> said)
        {
            switch (recipe)
            {
                case 0: // panel şekli — mevcut olandan farklı bir tane; etiket parantezden önceki kısım
                {
                    var pool = Enumerable.Range(0, KineticGeneratorUI.PanelKeys.Length).Where(i => i != o.PanelTypeIdx).ToList();
                    // Needs at least two panel keys. With one key that matches the current index,
                    // pool is empty and Next(0) returns 0, so pool[0] throws.
                    int i = pool[rng.Next(pool.Count)];
                    o.PanelTypeIdx = i; o.PanelType = KineticGeneratorUI.PanelKeys[i];
                    string label = KineticGeneratorUI.PanelLabels[i];
                    // Labels are shortened to the text before " (". When sp is 0 or -1, the whole
                    // label is kept.
                    int sp = label.IndexOf(" (", StringComparison.Ordinal);
                    said.Add(sp > 0 ? label.Substring(0, sp) : label);
                    break;
                }
                case 1: // ölçek — çarpanla, çeyreğe yuvarlanıp 0.25–30 aralığında
                {
                    double[] factors = { 0.5, 0.75, 1.5, 2.0 };
                    double f = factors[rng.Next(factors.Length)];
                    // Rounds to the nearest quarter, then clamps to 0.25–30. Example: Scale 1.3 ×
                    // 0.75 = 0.975, which becomes 3.9 after ×4, rounds to 4, giving 1.0. The
                    // result can equal the old value.
                    o.Scale = Math.Max(0.25, Math.Min(30, Math.Round(o.Scale * f * 4) / 4));
                    // The label adds a multiplication sign before the new scale, e.g. " ×1.5", and
                    // uses invariant culture so a dot is the separator.
                    said.Add((f < 1 ? "daha ince" : "daha geniş") + o.Scale.ToString(" ×0.##", CultureInfo.InvariantCulture));
                    break;
                }
                default: // fade — rastgele driver, konum, açı, erişim ve yoğunluk
                {
                    o.FadeEnabled = true;
                    o.Driver = VariantDrivers[rng.Next(VariantDrivers.Length)];
                    // Both coordinates fall in the 0–100 range, whole numbers only.
                    o.DriverX = Math.Round(rng.NextDouble() * 100);
                    o.DriverY = Math.Round(rng.NextDouble() * 100);
                    o.DriverAngle = Math.Round(rng.NextDouble() * 180);
                    // Reach falls between 30 and 100. Intensity falls between 0.5 and 1.0, rounded
                    // to two decimals.
                    o.DriverReach = Math.Round(30 + rng.NextDouble() * 70);
                    o.FadeIntensity = Math.Round(0.5 + rng.NextDouble() * 0.5, 2);
                    said.Add("dalga · " + o.Driver.ToLowerInvariant() + " · " + o.FadeIntensity.ToString("0.##", CultureInfo.InvariantCulture));
                    break;
                }
            }
        }
    }
}
