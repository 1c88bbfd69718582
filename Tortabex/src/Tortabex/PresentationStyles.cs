/*
 * Register fills a name-to-preset dictionary: each add call turns four hex colors into bytes,
 * copies the default category assignments, overrides fixed categories with wall, site or constant
 * keys, applies an optional per-category rule, regroups the result by key and stores the preset.
 * After nine fixed presets, PresentationLooks.Register receives addLook to add more presets to the
 * same dictionary. FromImage maps an image's opaque pixels to a palette, weights each entry by
 * alpha over the whole image and along its edge, and builds presets from those weights.
 */
using s = bva.epy;

namespace Tortabex
{
    internal static class PresentationStyles
    {
        internal static void Register(Dictionary<string, ColorPreset> presets)
        {
            void addLook(string name, string description, string ink, string surface, string accent, string highlight, ViewLook look,
                     Func<string, string>? rule = null) => add(name, description, ink, surface, accent, highlight, null, null, rule);

            void add(string name, string description, string ink, string surface, string accent, string highlight, string? wallRule, string? siteRule, Func<string, string>? lookRule = null)
            {
                var preset = new ColorPreset(s.aRe(), description, FromHex(ink), FromHex(surface), FromHex(accent), FromHex(highlight));

                // Inverts key → category list into category → key, rebuilt on every call so one
                // preset's overrides never reach the next; ToDictionary throws if a category sits
                // under two keys.
                var base_ = ThemePresets.DefaultCategoryAssignments
                    .SelectMany(p => p.Value.Select(c => (c, p.Key)))
                    .ToDictionary(p => p.c, p => p.Key);

                // With a null wallRule the indexer reads the existing key, so these categories
                // must already be in the defaults; the later lines only write and may add
                // categories.
                foreach (var c in new[] { s.aPR(), s.aPr() })
                    base_[c] = wallRule ?? base_[c];
                foreach (var c in new[] { s.aPt(), s.aPU(), s.aPu() })
                    base_[c] = s.aqH();
                foreach (var c in new[] { s.aPm(), s.aPO() })
                    base_[c] = s.aRf();
                foreach (var c in new[] { s.js(), s.aPp(), s.@do(), s.aPQ() })
                    base_[c] = siteRule ?? s.aqh();
                base_[s.awK()] = wallRule ?? s.aqr();
                base_[s.awm()] = s.aOE();
                base_[s.Bb()] = s.dQ();

                // Runs after the fixed overrides, so a rule can replace them; a null result keeps
                // the current key, and the keys are snapshotted before values change.
                if (lookRule is not null)
                    foreach (string c in base_.Keys.ToList())
                    {
                        string? override_ = lookRule(c);
                        if (override_ is not null) base_[c] = override_;
                    }

                // Groups back into key → category list, so a key left with no categories
                // disappears.
                preset.CategoryAssignments = base_.GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.Select(p => p.Key).ToList());
                // Throws on a duplicate name, so names must differ across add and addLook calls.
                presets.Add(name, preset);
            }

            add(s.aqB(), s.aqb(), s.aqC(), s.aqc(), s.aqD(), s.aqd(), s.aOE(), s.dQ());
            add(s.aqE(), s.aqe(), s.aqF(), s.aqf(), s.aqG(), s.aqg(), s.aqH(), s.aqh());
            add(s.aqI(), s.aqi(), s.aqJ(), s.aqj(), s.aqK(), s.aqk(), s.aqL(), s.dQ());
            add(s.aql(), s.aqM(), s.aqm(), s.aqN(), s.aqn(), s.aqO(), s.aqH(), s.aOE());
            add(s.aqo(), s.aqP(), s.aqp(), s.aqQ(), s.aqq(), s.aqR(), s.aqr(), s.aqh());
            add(s.aqS(), s.aqs(), s.aqT(), s.aqt(), s.aqU(), s.aqu(), s.aqH(), s.dQ());
            add(s.aqV(), s.aqv(), s.aqW(), s.aqw(), s.aqX(), s.aqx(), s.aqY(), s.aqh());
            add(s.aqy(), s.aqZ(), s.aqz(), s.aRA(), s.aRa(), s.aRB(), s.aqH(), s.aOE());
            add(s.aRb(), s.aRC(), s.aRc(), s.aRD(), s.aRd(), s.aRE(), s.aqY(), s.aqh());

            PresentationLooks.Register(addLook);
        }


        internal static List<ColorPreset> FromImage(System.Windows.Media.Imaging.BitmapSource image)
        {
            var map = ImageColorMap.From(image);
            var bitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
            // checked raises OverflowException for very large images instead of wrapping the size.
            byte[] pixels = new byte[checked(width * height * 4)];
            bitmap.CopyPixels(pixels, width * 4, 0);
            var area = new double[map.Palette.Count];
            var border = new double[area.Length];

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int offset = 4 * (y * width + x);
                    // Skips fully transparent pixels; the rest add their alpha, so a
                    // half-transparent pixel counts about half as much as an opaque one.
                    if (pixels[offset + 3] == 0) continue;
                    // Bgra32 stores each pixel as blue, green, red, alpha, hence offsets 2, 1, 0
                    // give red, green, blue.
                    int index = map.Closest(pixels[offset + 2], pixels[offset + 1], pixels[offset]);
                    area[index] += pixels[offset + 3];
                    // Edge pixels count in both arrays; in a 3×3 image eight pixels reach border
                    // and only the center stays out.
                    if (x == 0 || x == width - 1 || y == 0 || y == height - 1) border[index] += pixels[offset + 3];
                }

            return [.. ReferencePalettes.Create([.. map.Palette.Select(c => new[] { c.R, c.G, c.B })], area, border).Select(p => new ColorPreset(s.Bv(), p.Name, p.Ink, p.Surface, p.Fill, p.Highlight))];
        }

        /// <summary>
        /// Two hex digits per byte, e.g. "FF8000" gives 255, 128, 0; odd length or non-hex
        /// characters throw FormatException.
        /// </summary>
        internal static byte[] FromHex(string hex) => Convert.FromHexString(hex);
    }
}
