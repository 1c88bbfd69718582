/*
 * Keeps a triangulation over a shared vertex list: triangle corners live in parallel arrays with
 * alive flags, and an edge map links each undirected edge to its one or two triangles. Add and
 * Remove are the only places that change triangles, so the map stays in step with them. Triangles
 * are kept counter-clockwise, and the flip, walk and containment tests all rely on that. Callers
 * add triangles with AddOriented and may mark constraint edges in Fixed. They then run LegalizeAll
 * for Delaunay flips, Insert for extra points and SplitLongEdges for refinement, and read the
 * result with Export.
 */
namespace Tortabex.PatternLab;

internal sealed class TriMesh
{
    /// <summary>
    /// Held by reference: vertices appended by Insert and SplitLongEdges appear in the caller's
    /// list, and new vertex ids are indices into it.
    /// </summary>
    private readonly List<V2> _v;
    // Triangle soup: triangle id → three vertex ids, or dead.
    private readonly List<int> _a = new(), _b = new(), _c = new();
    /// <summary>
    /// Dead triangles are only flagged, never compacted, so a triangle id stays a valid index into
    /// _a, _b and _c.
    /// </summary>
    private readonly List<bool> _alive = new();
    private int _aliveCount;
    // Undirected edge → at most two incident triangles.
    private readonly Dictionary<long, (int T1, int T2)> _e = new(EdgeKeyComparer.Instance);
    /// <summary>
    /// Edge keys that Legalize never flips; SplitLongEdges passes the mark to both halves of a
    /// split fixed edge.
    /// </summary>
    public readonly HashSet<long> Fixed = new(EdgeKeyComparer.Instance);
    /// <summary>
    /// Most recently added triangle; Locate starts its walk here unless it has since died.
    /// </summary>
    private int _last = -1;
    /// <summary>
    /// Cell to triangle ids; a triangle is listed in every cell its bounding box touches, and dead
    /// ids are pruned by Locate rather than by Remove.
    /// </summary>
    private Dictionary<(int, int), List<int>>? _grid;
    private double _gs;

    // Bucket grid for point location.
    public void UseGrid(double cell)
    {
        _gs = Math.Max(1e-6, cell);
        _grid = new();
        // Indexes the triangles already present; Add indexes later ones.
        for (int i = 0; i < _a.Count; i++) if (_alive[i]) Index(i);
    }

    private void Index(int id)
    {
        var p = _v[_a[id]]; var q = _v[_b[id]]; var r = _v[_c[id]];
        int x0 = (int)Math.Floor(Math.Min(p.X, Math.Min(q.X, r.X)) / _gs);
        int x1 = (int)Math.Floor(Math.Max(p.X, Math.Max(q.X, r.X)) / _gs);
        int y0 = (int)Math.Floor(Math.Min(p.Y, Math.Min(q.Y, r.Y)) / _gs);
        int y1 = (int)Math.Floor(Math.Max(p.Y, Math.Max(q.Y, r.Y)) / _gs);
        for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++)
        {
            if (!_grid!.TryGetValue((x, y), out var l)) _grid[(x, y)] = l = new List<int>();
            l.Add(id);
        }
    }

    public TriMesh(List<V2> verts) { _v = verts; }

    public int Count => _aliveCount;

    /// <summary>
    /// Order-independent key with the smaller id in the high 32 bits, e.g. Key(5, 3) == Key(3, 5)
    /// == (3 &lt;&lt; 32) | 5.
    /// </summary>
    public static long Key(int p, int q) => p < q ? ((long)p << 32) | (uint)q : ((long)q << 32) | (uint)p;

    /// <summary>
    /// Positive when p lies left of a→b, which is the inside of a counter-clockwise triangle's
    /// edge.
    /// </summary>
    private double Orient(int a, int b, V2 p) => (_v[b] - _v[a]).Cross(p - _v[a]);

    // Add a triangle normalised to counter-clockwise (positive area).
    public void AddOriented(int a, int b, int c)
    {
        double o = (_v[b] - _v[a]).Cross(_v[c] - _v[a]);
        // Near-collinear triples are dropped silently, so fewer triangles may exist than were
        // added.
        if (Math.Abs(o) < 1e-14) return;
        if (o < 0) Add(a, c, b); else Add(a, b, c);
    }

    private int Add(int a, int b, int c)
    {
        int id = _a.Count;
        _a.Add(a); _b.Add(b); _c.Add(c); _alive.Add(true); _aliveCount++;
        Link(Key(a, b), id); Link(Key(b, c), id); Link(Key(c, a), id);
        _last = id;
        if (_grid != null) Index(id);
        return id;
    }

    private void Remove(int id)
    {
        // The grid entry is left in place until Locate meets it.
        _alive[id] = false;
        _aliveCount--;
        Unlink(Key(_a[id], _b[id]), id);
        Unlink(Key(_b[id], _c[id]), id);
        Unlink(Key(_c[id], _a[id]), id);
    }

    private void Link(long k, int id)
    {
        // A third triangle on the same edge replaces the second entry, so an edge tracks at most
        // two.
        if (_e.TryGetValue(k, out var pr)) _e[k] = (pr.T1, id);
        else _e[k] = (id, -1);
    }

    private void Unlink(long k, int id)
    {
        if (!_e.TryGetValue(k, out var pr)) return;
        // The remaining triangle moves into T1; the key is deleted once no triangle uses it.
        if (pr.T1 == id) pr = (pr.T2, -1);
        else if (pr.T2 == id) pr = (pr.T1, -1);
        if (pr.T1 < 0) _e.Remove(k);
        else _e[k] = pr;
    }

    // Is the edge (p,q) an edge of triangle with vertices (a,b,c), and which corner
    // is opposite it?
    private bool Orient3(int id, int p, int q, out int x, out int y, out int z)
    {
        int a = _a[id], b = _b[id], c = _c[id];
        // Reports the edge in the triangle's own counter-clockwise order (x then y) with z
        // opposite, whichever direction p,q was given in.
        if (a == p && b == q || a == q && b == p) { x = a; y = b; z = c; return true; }
        if (b == p && c == q || b == q && c == p) { x = b; y = c; z = a; return true; }
        if (c == p && a == q || c == q && a == p) { x = c; y = a; z = b; return true; }
        x = y = z = -1; return false;
    }

    // Incircle test for counter-clockwise (a,b,c), robust enough for our scales.
    private static bool InCircle(V2 a, V2 b, V2 c, V2 d)
    {
        double ax = a.X - d.X, ay = a.Y - d.Y;
        double bx = b.X - d.X, by = b.Y - d.Y;
        double cx = c.X - d.X, cy = c.Y - d.Y;
        double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                   - (bx * bx + by * by) * (ax * cy - cx * ay)
                   + (cx * cx + cy * cy) * (ax * by - bx * ay);
        // The positive threshold keeps exactly cocircular points from flipping, which would
        // otherwise swap the same diagonal back and forth.
        return det > 1e-12;
    }

    // ----------------------------------------------------- Delaunay legalisation by flips
    public void LegalizeAll() => Legalize(new Queue<long>(_e.Keys));

    private void Legalize(Queue<long> queue)
    {
        // Dequeue cap, e.g. 500 triangle slots gives max(1000, 500) * 60 = 60000 steps.
        long guard = Math.Max(1000, _a.Count) * 60L;
        while (queue.Count > 0 && guard-- > 0)
        {
            long k = queue.Dequeue();
            if (Fixed.Contains(k)) continue;
            if (!_e.TryGetValue(k, out var pr) || pr.T2 < 0) continue;
            // Opposite corners d (in T1) and e (in T2), edge (p,q).
            if (!Orient3(pr.T1, (int)(k >> 32), (int)(k & 0xffffffffL), out int p, out int q, out int d)) continue;
            // The neighbour must hold the edge reversed (q then p), as two counter-clockwise
            // triangles sharing an edge do.
            if (!Orient3(pr.T2, p, q, out int p2, out int q2, out int e) || p2 != q || q2 != p) continue;
            if (!InCircle(_v[p], _v[q], _v[d], _v[e])) continue;
            // Reject a flip that would create an inverted triangle (as happens in a non-convex region).
            if (Orient(p, e, _v[d]) <= 1e-14 || Orient(e, q, _v[d]) <= 1e-14) continue;

            // Replaces (p,q,d) and (q,p,e) with (p,e,d) and (e,q,d), swapping diagonal pq for de;
            // both stay counter-clockwise.
            Remove(pr.T1); Remove(pr.T2);
            Add(p, e, d);
            Add(e, q, d);
            // The quad's four outer edges may now be illegal, so they are checked again.
            queue.Enqueue(Key(p, e)); queue.Enqueue(Key(e, q));
            queue.Enqueue(Key(q, d));
            queue.Enqueue(Key(d, p));
        }
    }

    // ------------------------------------------------------------ point location + insertion
    private int Neighbor(int id, int p, int q)
    {
        if (!_e.TryGetValue(Key(p, q), out var pr)) return -1;
        // The triangle across the edge, or -1 on a hull edge with one triangle.
        return pr.T1 != id ? pr.T1 : pr.T2;
    }

    private bool Contains(int id, V2 p)
    {
        // The small negative tolerance counts points on an edge as inside.
        return Orient(_a[id], _b[id], p) >= -1e-12 && Orient(_b[id], _c[id], p) >= -1e-12 && Orient(_c[id], _a[id], p) >= -1e-12;
    }

    // Walk from a known triangle to the one containing p.
    private int Locate(V2 p)
    {
        int t = _last;
        if (t >= 0 && !_alive[t]) t = -1;
        if (t < 0)
        {
            for (int i = _alive.Count - 1; i >= 0; i--) if (_alive[i]) { t = i; break; }
        }
        for (int guard = 0; t >= 0 && guard < 4000; guard++)
        {
            int a = _a[t], b = _b[t], c = _c[t];
            double e1 = Orient(a, b, p), e2 = Orient(b, c, p), e3 = Orient(c, a, p);
            int next;
            // Step across the first edge that has p on its outer side; when there is none, p is
            // inside t.
            if (e1 < -1e-12) next = Neighbor(t, a, b);
            else if (e2 < -1e-12) next = Neighbor(t, b, c);
            else if (e3 < -1e-12) next = Neighbor(t, c, a);
            else return t;
            // Leaving through a hull edge means p is outside the mesh or the walk went astray.
            if (next < 0) break;
            t = next;
        }
        if (_grid != null)
        {
            // With a grid, only p's own cell is searched, and a miss returns -1 without the linear
            // scan.
            if (_grid.TryGetValue(((int)Math.Floor(p.X / _gs), (int)Math.Floor(p.Y / _gs)), out var l))
                for (int i = l.Count - 1; i >= 0; i--)
                {
                    var id = l[i];
                    if (!_alive[id]) { l.RemoveAt(i); continue; }
                    if (Contains(id, p)) return id;
                }
            return -1;
        }
        // Fall back to a linear scan if the walk drifted.
        for (int i = 0; i < _alive.Count; i++)
        {
            if (!_alive[i]) continue;
            var a = _v[_a[i]]; var b = _v[_b[i]]; var c = _v[_c[i]];
            // Bounding-box rejection before the exact orientation test.
            if (p.X < Math.Min(a.X, Math.Min(b.X, c.X)) || p.X > Math.Max(a.X, Math.Max(b.X, c.X))) continue;
            if (p.Y < Math.Min(a.Y, Math.Min(b.Y, c.Y)) || p.Y > Math.Max(a.Y, Math.Max(b.Y, c.Y))) continue;
            if (Contains(i, p)) return i;
        }
        return -1;
    }

    public void Insert(V2 p)
    {
        int t = Locate(p);
        // Points outside every triangle are ignored.
        if (t < 0) return;
        int a = _a[t], b = _b[t], c = _c[t];
        // On or next to an edge → skip. Otherwise split the one triangle.
        double e1 = Orient(a, b, p), e2 = Orient(b, c, p), e3 = Orient(c, a, p);
        const double eps = 1e-9;
        // A point within 1e-9 of an edge line is skipped rather than splitting off a sliver; p on
        // edge ab gives e1 = 0.
        if (Math.Abs(e1) < eps || Math.Abs(e2) < eps || Math.Abs(e3) < eps) return;
        int v = _v.Count; _v.Add(p);
        Remove(t);
        Add(a, b, v); Add(b, c, v); Add(c, a, v);
        var q = new Queue<long>();
        // Only the old triangle's edges can have become illegal, and legalisation spreads outward
        // from them.
        q.Enqueue(Key(a, b)); q.Enqueue(Key(b, c)); q.Enqueue(Key(c, a));
        Legalize(q);
    }

    // Split every edge longer than maxEdge by inserting its midpoint, longest first.
    public void SplitLongEdges(double maxEdge)
    {
        double lim2 = maxEdge * maxEdge;
        // The negated squared length makes the min-queue pop the longest edge first.
        var heap = new PriorityQueue<long, double>();
        foreach (var k in _e.Keys)
        {
            var d = _v[(int)(k >> 32)] - _v[(int)(k & 0xffffffffL)];
            double l2 = d.Dot(d);
            if (l2 > lim2) heap.Enqueue(k, -l2);
        }
        // Caps the total triangle slots, live and dead, so a tiny maxEdge cannot run unbounded.
        int guard = 2_000_000;
        while (heap.Count > 0 && _a.Count < guard)
        {
            long k = heap.Dequeue();
            // Skips keys whose edge was split or flipped away after being queued.
            if (!_e.TryGetValue(k, out var pr)) continue;
            int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
            bool wasFixed = Fixed.Contains(k);
            int m = _v.Count; _v.Add((_v[a] + _v[b]) * 0.5);
            foreach (int t in new[] { pr.T1, pr.T2 })
            {
                if (t < 0 || !_alive[t]) continue;
                if (!Orient3(t, a, b, out int x, out int y, out int c)) continue;
                // Each side's (x,y,c) becomes (x,m,c) and (m,y,c) with the same orientation, and
                // no flips follow. With maxEdge 10, an edge of 25 splits into 12.5 pieces, which
                // split again into 6.25.
                Remove(t);
                Add(x, m, c); Add(m, y, c);
                // New edges are queued again if still too long.
                foreach (long nk in new[] { Key(m, c), Key(x, m), Key(m, y) })
                {
                    var d = _v[(int)(nk >> 32)] - _v[(int)(nk & 0xffffffffL)];
                    double l2 = d.Dot(d);
                    if (l2 > lim2) heap.Enqueue(nk, -l2);
                }
            }
            // Both halves inherit the constraint, so later legalisation leaves them in place.
            if (wasFixed) { Fixed.Add(Key(a, m)); Fixed.Add(Key(m, b)); }
        }
    }

    public List<int> Export()
    {
        // Flat list with three vertex ids per live triangle, in counter-clockwise order.
        var outTri = new List<int>(_aliveCount * 3);
        for (int i = 0; i < _a.Count; i++)
            if (_alive[i]) { outTri.Add(_a[i]); outTri.Add(_b[i]); outTri.Add(_c[i]); }
        return outTri;
    }
}
