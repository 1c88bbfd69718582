/*
 * Measures a candidate's cut-up shapes and scores them. Measure writes piece count, cut ratio,
 * sliver count, smallest piece size and uniformity onto the candidate. Score reads those fields
 * and adds four weighted parts (40, 25, 20 and 15 points) into a rounded total, with one reason
 * line for each part. An Error set earlier forces a score of zero. Samples builds seeded
 * Latin-hypercube points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortabex.PatternLab;

namespace Tortabex
{
    internal static class ExplorerScoring
    {
        public const double Cm = 30.48;

        public static void Measure(ExplorerCandidate c)
        {
            // Net area is the outer area minus the openings, using absolute values so winding
            // direction doesn't matter.
            var full = Math.Abs(Geo.SignedArea(c.Outer))
                     - c.Openings.Sum(o => Math.Abs(Geo.SignedArea(o)));
            // Degenerate shapes of area 1e-9 or less are dropped, so Count covers only real
            // pieces.
            var areas = c.Shapes.Select(s => Math.Abs(Geo.SignedArea(s))).Where(a => a > 1e-9).ToList();
            c.Count = areas.Count;
            if (full <= 1e-9 || areas.Count == 0)
            {
                // ??= keeps any error already set.
                c.Error ??= "no interior divisions";
                return;
            }

            // Capped at 1 so overlapping shapes can't report more than 100%.
            c.Ratio = Math.Min(1, areas.Sum() / full);
            // Upper median: with four areas it takes index 2, the larger middle value.
            var median = areas.OrderBy(a => a).ElementAt(areas.Count / 2);
            // With a median of 10, any piece under 0.8 counts as a sliver.
            c.Slivers = areas.Count(a => a < 0.08 * median);

            // Minimum piece measured as equal-area diameter, converted to cm.
            var min = areas.Where(a => a >= 0.08 * median).DefaultIfEmpty(areas.Min()).Min();
            // Diameter of a circle of equal area: area π gives 2, then it is multiplied by Cm.
            c.MinPieceCm = 2 * Math.Sqrt(min / Math.PI) * Cm;

            // Uniformity compares the pieces that are not slivers.
            var hand = areas.Where(a => a >= 0.08 * median).ToList();
            var mean = hand.Count > 0 ? hand.Average() : areas.Average();
            var spread = Math.Sqrt((hand.Count > 0 ? hand : areas).Average(a => (a - mean) * (a - mean)));
            // One minus the coefficient of variation, clamped to [0,1].
            c.Uniformity = Math.Max(0, Math.Min(1, 1 - spread / Math.Max(1e-9, mean)));
        }

        /// <summary>
        /// maxPieces defaults to the generator's own cap: ComputePatternPolygons keeps at most 1000
        /// pieces per face.
        /// </summary>
        public static void Score(ExplorerCandidate c, double target, double minPieceCm,
                                 bool preferEven, int maxPieces = 1000)
        {
            c.Why.Clear();
            if (c.Error != null)
            {
                c.Score = 0;
                c.Why.Add(c.Error);
                return;
            }

            var what = c.Holes ? "opening" : "shape";

            // For a target of 0.3 the band is 0.7, so a ratio of 0.65 scores 40·(1−0.35/0.7) = 20.
            var band = Math.Max(target, 1 - target);
            var ratioScore = 40 * Math.Max(0, 1 - Math.Abs(c.Ratio - target) / Math.Max(0.05, band));
            c.Why.Add($"{ratioScore:0.0} — {c.Ratio * 100:0.0}% cut into {what}s"
                      + $", aiming for {target * 100:0.0}%");

            // Neither too small to handle nor too many to cut.
            var keep = c.MinPieceCm >= minPieceCm ? 25 : 25 * c.MinPieceCm / Math.Max(0.1, minPieceCm);
            // 2000 pieces against a cap of 1000 halves this part.
            if (c.Count > maxPieces) keep *= (double)maxPieces / c.Count;
            c.Why.Add($"{keep:0.0} — smallest piece {c.MinPieceCm:0.#} cm"
                      + $" (want at least {minPieceCm:0.#}), {c.Count} pieces"
                      + (c.Count <= maxPieces ? "" : $", over the {maxPieces} cap"));

            var gridScore = preferEven ? c.Uniformity : 1 - c.Uniformity;
            var grid = 20 * gridScore;
            c.Why.Add($"{grid:0.0} — {(preferEven ? "evenness" : "unevenness")}"
                      + $" {gridScore * 100:0.0}%");

            // Fifteen times the share of non-slivers; zero pieces scores 0.
            var sliver = 15 * (c.Count == 0 ? 0 : 1 - (double)c.Slivers / c.Count);
            c.Why.Add($"{sliver:0.0} — {c.Slivers} slivers to discard");

            // At most 100.
            c.Score = Math.Round(ratioScore + keep + grid + sliver, 1);
        }

        /// Latin-hypercube samples in [0,1]^dims: cheap, covers every axis evenly.
        public static List<double[]> Samples(int count, int dims, int seed)
        {
            // The same seed gives the same samples.
            var rnd = new Random(seed);
            var columns = new List<int[]>();
            for (var d = 0; d < dims; d++)
            {
                var column = Enumerable.Range(0, count).ToArray();
                // Fisher–Yates shuffle, so each axis uses every stratum exactly once.
                for (var i = count - 1; i > 0; i--)
                {
                    var j = rnd.Next(i + 1);
                    (column[i], column[j]) = (column[j], column[i]);
                }
                columns.Add(column);
            }

            var samples = new List<double[]>();
            for (var i = 0; i < count; i++)
                samples.Add(Enumerable.Range(0, dims).Select(d => (columns[d][i] + rnd.NextDouble()) / count).ToArray());
            return samples;
        }
    }
}
