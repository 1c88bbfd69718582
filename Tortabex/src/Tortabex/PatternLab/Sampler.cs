namespace Tortabex.PatternLab;

using System;
using System.Collections.Generic;

/// <summary>Poisson disk sampling with a spatially varying spacing.
/// Uses a background grid so each candidate is tested only against nearby buckets;
/// bounded by maxPoints and a candidate budget.</summary>
internal static class Sampler
{
    public static List<V2> Poisson(Random rng, double x0, double y0, double x1, double y1,
        Func<V2, double> spacing, double minSpacing, double maxSpacing, int maxPoints)
    {
        var pts = new List<V2>();
        var sp = new List<double>();
        double cell = Math.Max(1e-6, minSpacing);
        int nx = Math.Max(1, (int)Math.Ceiling((x1 - x0) / cell));
        int ny = Math.Max(1, (int)Math.Ceiling((y1 - y0) / cell));
        // Caps the background grid near 4 million cells, coarsening it when minSpacing is tiny for
        // the area.
        if ((long)nx * ny > 4_000_000L) { cell = Math.Sqrt((x1 - x0) * (y1 - y0) / 4_000_000.0); nx = (int)Math.Ceiling((x1 - x0) / cell); ny = (int)Math.Ceiling((y1 - y0) / cell); }
        var grid = new List<int>[nx, ny];
        // The search reaches maxSpacing plus one cell, so any neighbour close enough to conflict
        // is visited.
        int range = (int)Math.Ceiling(maxSpacing / cell) + 1;
        // Candidate budget: 12 per minSpacing^2 of area plus 2000, capped at 3M.
        double area = (x1 - x0) * (y1 - y0);
        long budget = Math.Min(3_000_000L, (long)(area / (minSpacing * minSpacing) * 12) + 2000L);
        long tried = 0;
        int rejects = 0;
        // Ends at the candidate budget, at maxPoints, or after too many rejections in a row.
        while (tried++ < budget && pts.Count < maxPoints)
        {
            var c = new V2(x0 + rng.NextDouble() * (x1 - x0), y0 + rng.NextDouble() * (y1 - y0));
            // The spacing function is clamped to [minSpacing, maxSpacing], so the grid search
            // range stays valid.
            double r = Math.Max(minSpacing, Math.Min(maxSpacing, spacing(c)));
            int gx = Math.Min(nx - 1, (int)((c.X - x0) / cell));
            int gy = Math.Min(ny - 1, (int)((c.Y - y0) / cell));
            bool ok = true;
            for (int gxx = Math.Max(0, gx - range); gxx <= Math.Min(nx - 1, gx + range) && ok; gxx++)
                for (int gyy = Math.Max(0, gy - range); gyy <= Math.Min(ny - 1, gy + range) && ok; gyy++)
                {
                    var bucket = grid[gxx, gyy];
                    if (bucket == null) continue;
                    foreach (var idx in bucket)
                    {
                        double required = (r + sp[idx]) * 0.5;   // local blend keeps density smooth
                        var d = pts[idx] - c;
                        // Compares squared distances, which avoids a square root.
                        if (d.Dot(pts[idx] - c) < required * required) { ok = false; break; }
                    }
                }
            if (!ok) { if (++rejects > 60000) break; continue; }   // fail-safe: too dense to place more
            // The reject counter resets after each accepted point, so the limit counts only
            // consecutive failures.
            rejects = 0;
            (grid[gx, gy] ??= new()).Add(pts.Count);
            pts.Add(c);
            sp.Add(r);
        }
        return pts;
    }
}
