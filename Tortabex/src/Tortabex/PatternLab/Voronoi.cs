/*
 * Builds one Voronoi cell per seed by clipping a copy of the region with the perpendicular
 * bisector between that seed and each other seed. Seeds are bucketed in a uniform grid. Each cell
 * visits buckets only in growing square rings, until no farther seed can cut it.
 */
namespace Tortabex.PatternLab;

using System;
using System.Collections.Generic;

/// <summary>Voronoi cells as bounded half-plane clips of the region.</summary>
internal static class Voronoi
{
    /// <summary>Grid-accelerated: neighbors are seeds in rings around the cell, so it is
    /// O(cells * local neighbors) instead of O(cells^2).</summary>
    public static List<List<V2>> Cells(List<V2> seeds, List<V2> region)
    {
        var cells = new List<List<V2>>(seeds.Count);
        if (seeds.Count == 0) return cells;
        var (minX, minY, maxX, maxY) = Geo.Bounds(region);
        double area = Math.Max(1e-9, (maxX - minX) * (maxY - minY));
        // Sized for about one seed per bucket: a 100x100 region with 100 seeds gives cell 10 and a
        // 10x10 grid.
        double cell = Math.Max(1e-6, Math.Sqrt(area / seeds.Count));
        int nx = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cell));
        int ny = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cell));
        var grid = new List<int>[nx, ny];
        for (int i = 0; i < seeds.Count; i++)
        {
            // Seeds outside the region's bounding box are clamped into edge buckets.
            int gx = Math.Max(0, Math.Min(nx - 1, (int)((seeds[i].X - minX) / cell)));
            int gy = Math.Max(0, Math.Min(ny - 1, (int)((seeds[i].Y - minY) / cell)));
            (grid[gx, gy] ??= new()).Add(i);
        }
        for (int i = 0; i < seeds.Count; i++)
        {
            var s = seeds[i];
            var cellPoly = new List<V2>(region);
            int gx = Math.Max(0, Math.Min(nx - 1, (int)((s.X - minX) / cell)));
            int gy = Math.Max(0, Math.Min(ny - 1, (int)((s.Y - minY) / cell)));
            int maxRing = Math.Max(nx, ny);
            for (int ring = 0; ring <= maxRing && cellPoly.Count > 0; ring++)
            {
                // cells in the current ring border (Chebyshev distance == ring)
                for (int gxx = gx - ring; gxx <= gx + ring; gxx++)
                    for (int gyy = gy - ring; gyy <= gy + ring; gyy++)
                    {
                        if (Math.Max(Math.Abs(gxx - gx), Math.Abs(gyy - gy)) != ring) continue;
                        if (gxx < 0 || gyy < 0 || gxx >= nx || gyy >= ny) continue;
                        var bucket = grid[gxx, gyy];
                        if (bucket == null) continue;
                        foreach (int j in bucket)
                        {
                            if (j == i) continue;
                            var o = seeds[j];
                            // Keeps the side with n·p >= n·mid, which is nearer s. A duplicate
                            // seed gives n = 0, which clips nothing, so both copies keep the same
                            // cell.
                            var n = s - o;
                            var mid = (s + o) * 0.5;
                            cellPoly = Geo.ClipHalfPlane(cellPoly, n, n.Dot(mid));
                            if (cellPoly.Count == 0) break;
                        }
                        if (cellPoly.Count == 0) break;
                    }
                // stop once the frontier is beyond the cell's farthest clip vertex
                if (cellPoly.Count == 0) break;
                double maxR = 0;
                foreach (var v in cellPoly) maxR = Math.Max(maxR, (v - s).Length);
                // Every vertex lies within maxR of s, so a seed farther than 2*maxR has its
                // bisector beyond all of them. Seeds in the next ring are at least ring*cell away,
                // and the loop stops once that distance exceeds 2*maxR plus one cell of margin.
                if (ring * cell > 2.0 * maxR + cell) break;
            }
            // Cells clipped below three vertices are dropped, so cells[i] need not belong to
            // seeds[i].
            if (cellPoly.Count >= 3) cells.Add(cellPoly);
        }
        return cells;
    }
}
