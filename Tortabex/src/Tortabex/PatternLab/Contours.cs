/*
 * Marching squares over f, where sample f[i,j] sits at (x0 + i*step, y0 + j*step). Each cell whose
 * corners straddle level emits one or two segments, and each segment end is tagged with the id of
 * the grid edge it lies on. Segments that share an id are then chained into polylines. Closed
 * contours end with their first point repeated; open ones end on the grid border.
 */
namespace Tortabex.PatternLab;

using System.Collections.Generic;

/// <summary>Marching squares over a scalar grid: returns the polylines at the given
/// level (chaining segments).</summary>
internal static class Contours
{
    public static List<List<V2>> Trace(double[,] f, double x0, double y0, double step, double level)
    {
        int nx = f.GetLength(0), ny = f.GetLength(1);
        var segs = new List<(long a, V2 pa, long b, V2 pb)>();
        // Neighbouring cells compute the same id for a shared edge, and chaining matches on that
        // id. With ny=3, the horizontal edge at (2,1) gets (2*4+1)*2 = 18.
        long EdgeId(int i, int j, int dir) => ((long)i * (ny + 1) + j) * 2 + dir; // dir 0 = horizontal
        V2 Interp(int i, int j, int dir)
        {
            double a = f[i, j];
            double b = dir == 0 ? f[i + 1, j] : f[i, j + 1];
            // With a=1, b=3 and level=2, t=0.5 and the point lands mid-edge. A flat edge uses the
            // midpoint, and the clamp keeps the point on the edge.
            double t = System.Math.Abs(b - a) < 1e-12 ? 0.5 : (level - a) / (b - a);
            t = System.Math.Max(0, System.Math.Min(1, t));
            return dir == 0 ? new V2(x0 + (i + t) * step, y0 + j * step) : new V2(x0 + i * step, y0 + (j + t) * step);
        }
        // The point delegates run at once, while the captured loop variables i and j still hold
        // this cell's values.
        void Add((long id, System.Func<V2> pt) p, (long id, System.Func<V2> pt) q)
            => segs.Add((p.id, p.pt(), q.id, q.pt()));
        for (int i = 0; i < nx - 1; i++)
            for (int j = 0; j < ny - 1; j++)
            {
                int idx = 0;
                if (f[i, j] > level) idx |= 1;              // bottom-left
                if (f[i + 1, j] > level) idx |= 2;          // bottom-right
                if (f[i + 1, j + 1] > level) idx |= 4;      // top-right
                if (f[i, j + 1] > level) idx |= 8;          // top-left
                // A bit is set when that corner is strictly above level; 0 and 15 have no
                // crossing, so they emit nothing.
                if (idx == 0 || idx == 15) continue;
                var bottom = (EdgeId(i, j, 0), (System.Func<V2>)(() => Interp(i, j, 0)));
                var right = (EdgeId(i + 1, j, 1), (System.Func<V2>)(() => Interp(i + 1, j, 1)));
                var top = (EdgeId(i, j + 1, 0), (System.Func<V2>)(() => Interp(i, j + 1, 0)));
                var left = (EdgeId(i, j, 1), (System.Func<V2>)(() => Interp(i, j, 1)));
                switch (idx)
                {
                    case 1: case 14: Add(left, bottom); break;
                    case 2: case 13: Add(bottom, right); break;
                    case 3: case 12: Add(left, right); break;
                    case 4: case 11: Add(right, top); break;
                    case 6: case 9: Add(bottom, top); break;
                    case 7: case 8: Add(left, top); break;
                    case 5: Add(left, bottom); Add(right, top); break;
                    case 10: Add(bottom, right); Add(top, left); break;
                }
            }
        // chain segments into polylines via edge-id adjacency
        var adj = new Dictionary<long, List<int>>();
        // Each edge borders at most two cells, and a cell emits at most one segment per edge, so
        // every list holds one or two segment indices.
        for (int s = 0; s < segs.Count; s++) { (adj.TryGetValue(segs[s].a, out var la) ? la : (adj[segs[s].a] = new List<int>())).Add(s); (adj.TryGetValue(segs[s].b, out var lb) ? lb : (adj[segs[s].b] = new List<int>())).Add(s); }
        var used = new bool[segs.Count];
        var lines = new List<List<V2>>();
        for (int s = 0; s < segs.Count; s++)
        {
            if (used[s]) continue; used[s] = true;
            var line = new LinkedList<V2>();
            line.AddLast(segs[s].pa); line.AddLast(segs[s].pb);
            long tail = segs[s].b; long head = segs[s].a;
            bool grew = true;
            // Each pass grows the tail and the head by at most one unused segment. A loop closes
            // when the tail reaches the head's edge, and that edge's point is added again at the
            // end.
            while (grew)
            {
                grew = false;
                if (adj.TryGetValue(tail, out var lst))
                    foreach (var k in lst) if (!used[k])
                        { used[k] = true; if (segs[k].a == tail) { line.AddLast(segs[k].pb); tail = segs[k].b; } else { line.AddLast(segs[k].pa); tail = segs[k].a; } grew = true; break; }
                if (adj.TryGetValue(head, out var lst2))
                    foreach (var k in lst2) if (!used[k])
                        { used[k] = true; if (segs[k].a == head) { line.AddFirst(segs[k].pb); head = segs[k].b; } else { line.AddFirst(segs[k].pa); head = segs[k].a; } grew = true; break; }
            }
            lines.Add(new List<V2>(line));
        }
        return lines;
    }
}
