/*
 * Turns per-vertex data into one colour per triangle, then reduces those colours to a small
 * palette. FromTexture and FromVertexColors walk the index list three entries at a time and write
 * colour i for triangle i, so their output lines up with the index list that Quantize later
 * splits. Quantize seeds a palette from the most populated 4-bit colour buckets, then alternates
 * Assign and Refine passes of k-means. It emits one index list per palette entry that received
 * triangles. Average instead gives a single unweighted mean, with a fallback grey when there is
 * nothing to average.
 */
using System.Collections.Generic;

namespace DalvaLia.Meshing
{
    /// <summary>
    /// Samples colour out of textures and folds vertex colours, per triangle.
    /// </summary>
    public static class ColorPalette
    {
        /// <summary>
        /// Colour each triangle from its texture. Takes the texture sample at the
        /// triangle's centroid, multiplied by the base colour factor.
        /// </summary>
        public static Rgb[] FromTexture(double[] uvs, int[] indices, ITextureSampler sampler, Rgb tint)
        {
            // One colour per triangle; UVs are read as two interleaved values per vertex, so
            // vertex n's pair starts at n*2.
            var colors = new Rgb[indices.Length / 3];
            int t = 0, i = 0;
            while (t < indices.Length)
            {
                int a = indices[t] * 2, b = indices[t + 1] * 2, c = indices[t + 2] * 2;
                // Centroid in UV space: UVs (0,0), (1,0) and (0,1) give (1/3, 1/3), and that one
                // lookup colours the whole triangle.
                double u = (uvs[a] + uvs[b] + uvs[c]) / 3.0;
                double v = (uvs[a + 1] + uvs[b + 1] + uvs[c + 1]) / 3.0;
                // The sampled alpha is discarded; only RGB is multiplied by the tint.
                sampler.Sample(u, v, out double r, out double g, out double bl, out _);
                colors[i] = new Rgb(r * tint.R, g * tint.G, bl * tint.B);
                t += 3;
                i++;
            }
            return colors;
        }

        /// <summary>Colour each triangle by averaging its vertex colours.</summary>
        public static Rgb[] FromVertexColors(double[] vertexColors, int[] indices, Rgb tint)
        {
            var colors = new Rgb[indices.Length / 3];
            int t = 0, i = 0;
            while (t < indices.Length)
            {
                // Vertex colours are four values per vertex (RGBA), so the stride is 4; the fourth
                // value is never read.
                int a = indices[t] * 4, b = indices[t + 1] * 4, c = indices[t + 2] * 4;
                double r = (vertexColors[a] + vertexColors[b] + vertexColors[c]) / 3.0;
                double g = (vertexColors[a + 1] + vertexColors[b + 1] + vertexColors[c + 1]) / 3.0;
                double bl = (vertexColors[a + 2] + vertexColors[b + 2] + vertexColors[c + 2]) / 3.0;
                colors[i] = new Rgb(r * tint.R, g * tint.G, bl * tint.B);
                t += 3;
                i++;
            }
            return colors;
        }

        /// <summary>Mean colour of a set of triangles.</summary>
        public static Rgb Average(IReadOnlyList<Rgb> triangleColors)
        {
            // Null or empty input yields Rgb.DefaultGrey rather than dividing by zero; otherwise
            // each triangle counts equally regardless of its size.
            if (triangleColors == null || triangleColors.Count == 0) return Rgb.DefaultGrey;
            double r = 0, g = 0, b = 0;
            foreach (var c in triangleColors)
            {
                r += c.R;
                g += c.G;
                b += c.B;
            }
            double n = triangleColors.Count;
            return new Rgb(r / n, g / n, b / n);
        }

        /// <summary>
        /// Bucket triangles by quantised colour and return one group per bucket, in
        /// palette order.
        ///
        /// Each group carries its palette colour, the given alpha and its own index list.
        /// </summary>
        public static List<ColorGroup> Quantize(Rgb[] triangleColors, int[] indices, int paletteSize, double alpha = 1.0, int iterations = 2)
        {
            // Null or empty input, or a palette size below one, returns null rather than an empty
            // list.
            if (triangleColors == null || triangleColors.Length == 0 || paletteSize < 1) return null;

            var seeds = SeedPalette(triangleColors, paletteSize);
            if (seeds.Count == 0) return null;

            // A few rounds of k-means refinement.
            var assignment = Assign(triangleColors, seeds);
            // With the default iterations of 2, the sequence is Assign, Refine, Assign, Refine,
            // Assign; zero iterations keeps the first assignment.
            for (int round = 0; round < iterations; round++)
            {
                seeds = Refine(triangleColors, seeds, assignment);
                assignment = Assign(triangleColors, seeds);
            }
            // A last Refine without reassigning, so each palette colour ends as the mean of
            // exactly the triangles in its bucket.
            seeds = Refine(triangleColors, seeds, assignment);

            // Buckets are keyed by palette index and created only when a triangle lands there, so
            // unused palette entries produce no group.
            var buckets = new Dictionary<int, List<int>>();
            for (int t = 0; t < assignment.Length; t++)
            {
                int bucket = assignment[t];
                if (!buckets.TryGetValue(bucket, out var tris))
                {
                    tris = new List<int>();
                    buckets[bucket] = tris;
                }
                // Triangle t owns index entries t*3 to t*3+2; the copied indices still refer to
                // the caller's vertex buffer.
                int i = t * 3;
                tris.Add(indices[i]);
                tris.Add(indices[i + 1]);
                tris.Add(indices[i + 2]);
            }

            var groups = new List<ColorGroup>(buckets.Count);
            // Ascending palette index is the descending-frequency order SeedPalette produced,
            // because Refine keeps each seed at its position in the list.
            foreach (var key in SortedKeys(buckets))
            {
                var tris = buckets[key];
                if (tris.Count == 0) continue;
                groups.Add(new ColorGroup { Color = seeds[key], Alpha = alpha, Indices = tris.ToArray() });
            }
            return groups.Count > 0 ? groups : null;
        }

        /// <summary>
        /// Seed the palette from the most common colours.
        ///
        /// Colours are counted at 16 steps per channel first, and the most common
        /// buckets become the seeds.
        /// </summary>
        private static List<Rgb> SeedPalette(Rgb[] colors, int paletteSize)
        {
            // Each key packs three 4-bit channel steps into 12 bits; each entry holds summed R, G
            // and B plus a count.
            var counts = new Dictionary<int, double[]>();
            foreach (var c in colors)
            {
                // Example: R 0.5, G 1.0 and B 0.2 give steps 7, 15 and 3, so the key is 7<<8 |
                // 15<<4 | 3 = 2035.
                int key = (Quantise4Bit(c.R) & 15) << 8 | (Quantise4Bit(c.G) & 15) << 4 | (Quantise4Bit(c.B) & 15);
                if (!counts.TryGetValue(key, out var acc))
                {
                    counts[key] = new double[4] { c.R, c.G, c.B, 1.0 };
                }
                else
                {
                    acc[0] += c.R;
                    acc[1] += c.G;
                    acc[2] += c.B;
                    acc[3] += 1.0;
                }
            }

            var ranked = new List<double[]>(counts.Values);
            // Sorts descending by count; List.Sort is unstable, so buckets with equal counts come
            // out in no guaranteed order.
            ranked.Sort((left, right) => right[3].CompareTo(left[3]));

            var seeds = new List<Rgb>(System.Math.Min(paletteSize, ranked.Count));
            for (int i = 0; i < ranked.Count && i < paletteSize; i++)
            {
                var acc = ranked[i];
                // A seed is the mean of the colours in its bucket, not the bucket's step value.
                seeds.Add(new Rgb(acc[0] / acc[3], acc[1] / acc[3], acc[2] / acc[3]));
            }
            return seeds;
        }

        private static int Quantise4Bit(double value)
        {
            // Truncates, so only values of 1.0 or above reach step 15 (0.99 gives 14.85, stored as
            // 14); out-of-range values clamp to 0 or 15.
            int step = (int)(value * 15.0);
            return step < 0 ? 0 : (step > 15 ? 15 : step);
        }

        private static int[] Assign(Rgb[] colors, List<Rgb> seeds)
        {
            var assignment = new int[colors.Length];
            for (int t = 0; t < colors.Length; t++)
            {
                var c = colors[t];
                // Uses squared RGB distance; the strict less-than sends ties to the lower seed
                // index, and Quantize only calls this with at least one seed, so index 0 is always
                // real.
                int best = 0;
                double bestDistance = double.MaxValue;
                for (int s = 0; s < seeds.Count; s++)
                {
                    var seed = seeds[s];
                    double dr = c.R - seed.R, dg = c.G - seed.G, db = c.B - seed.B;
                    double distance = dr * dr + dg * dg + db * db;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = s;
                    }
                }
                assignment[t] = best;
            }
            return assignment;
        }

        private static List<Rgb> Refine(Rgb[] colors, List<Rgb> seeds, int[] assignment)
        {
            // Re-centre each seed on the mean of the triangles that landed on it.
            var sums = new double[seeds.Count][];
            for (int s = 0; s < seeds.Count; s++) sums[s] = new double[4];

            for (int t = 0; t < colors.Length; t++)
            {
                var acc = sums[assignment[t]];
                acc[0] += colors[t].R;
                acc[1] += colors[t].G;
                acc[2] += colors[t].B;
                acc[3] += 1.0;
            }

            var refined = new List<Rgb>(seeds.Count);
            for (int s = 0; s < seeds.Count; s++)
            {
                var acc = sums[s];
                // A seed that no triangle chose keeps its previous colour instead of dividing by a
                // zero count.
                refined.Add(acc[3] > 0 ? new Rgb(acc[0] / acc[3], acc[1] / acc[3], acc[2] / acc[3]) : seeds[s]);
            }
            return refined;
        }

        private static IEnumerable<int> SortedKeys(Dictionary<int, List<int>> buckets)
        {
            // Keys are copied and sorted ascending so that group order does not depend on
            // Dictionary enumeration order.
            var keys = new List<int>(buckets.Keys);
            keys.Sort();
            return keys;
        }
    }
}
