using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Tortabex.PatternLab
{
    // ================================================================
    // Relief engine (smooth heightfield)
    //
    // One shared pipeline (signed distance -> face openings -> flute field ->
    // heightfield -> mesh) produces every relief mode:
    //   * round-over (front only): a cosine fall-off over the border radius,
    //     optionally with flutes subtracted in the flute band.
    //   * screen (double sided): a front and a back surface mirrored about
    //     the gap plane, rounded onto the bars.
    // ================================================================
    public sealed class ReliefMesh
    {
        public List<double> X = new List<double>(), Y = new List<double>(), Z = new List<double>();
        public List<int> T = new List<int>();
        /// <summary>
        /// T holds three vertex indices per triangle.
        /// </summary>
        public int Triangles { get { return T.Count / 3; } }
        public double CellSize;
        public bool DetailLimited;

        public int Add(double x, double y, double z) { X.Add(x); Y.Add(y); Z.Add(z); return X.Count - 1; }
    }

    public static class ReliefEngine
    {
        // Build the relief mesh. W & H = pattern size, outer = outer loop of the
        // relief rect, faceOpenings = boundary loops of face openings (plan
        // coordinates, island orientation), cells = tile cell loops.
        public static ReliefMesh Build(double W, double H, List<V2> outer,
            List<List<V2>> faceOpenings, List<List<V2>> cells, ReliefSettings s)
        {
            ReliefMesh mesh = new ReliefMesh();
            if (W <= 0 || H <= 0) return mesh;
            if (outer == null) outer = Geo.Rect(0, 0, W, H);

            // sanitise settings
            double R = Math.Max(0.005, s.Round);                  // border radius
            // Flute count is clamped to 0–40. Zero turns flutes off, and with them peak mode.
            int nf = Math.Max(0, Math.Min(40, s.Flutes));         // flute count, at most 40
            double lam = Math.Max(0.004, s.FluteWidth);           // flute width, at least 0.004 m
            bool peakMode = nf > 0;
            double fluteBand = nf * lam;

            // finest feature the grid has to resolve
            double band = peakMode ? Math.Min(R, lam) : R;
            // Worked example: R = 0.02 with no flutes gives band/6 ≈ 0.0033. A 3 × 3 pattern with
            // MaxPoints 10000 gives sqrt(9/10000) = 0.03. So cell = 0.03 and the point budget
            // wins.
            double cell = Math.Max(band / 6.0, Math.Sqrt(W * H / (double)Math.Max(10000, s.MaxPoints)));
            cell = Math.Max(cell, 0.004);
            int nx = (int)Math.Ceiling(W / cell) + 1, ny = (int)Math.Ceiling(H / cell) + 1;
            mesh.CellSize = cell;
            // True when the point budget, not the feature size, set the cell, so the finest detail
            // is undersampled.
            mesh.DetailLimited = cell > Math.Max(band / 6.0, 0.004) + 1e-9;

            // Example: R = 0.02 and cell = 0.01 give edgeR = min(0.02, max(0.015, 0.01)) = 0.015.
            // It never exceeds R and is at least 1.5 cells when R allows.
            double edgeR = Math.Min(R, Math.Max(cell * 1.5, R * 0.5));
            // Distances are only exact within lead. Two extra cells keep every profile band plus
            // the interpolation stencil inside it.
            double lead = Math.Max(Math.Max(R, edgeR), fluteBand) + 2.0 * cell;

            // distance to the tile cells, and the (negated) distance to the
            // outer loop and the face openings
            float[] dist = SignedDistance(cells, nx, ny, cell, lead);
            List<List<V2>> holeLoops = new List<List<V2>> { outer };
            if (faceOpenings != null) holeLoops.AddRange(faceOpenings);
            float[] embed = SignedDistance(holeLoops, nx, ny, cell, lead);
            // SignedDistance is negative inside the loops. Openings toggle parity inside the outer
            // loop, so after negation embed is positive on the panel and negative outside it or
            // inside an opening.
            for (int k = 0; k < embed.Length; k++) embed[k] = -embed[k];
            if (s.Tiled)
            {
                // tile joint lines (interior grid lines only)
                double jh = s.Joint / 2;
                for (int j = 0; j < ny; j++)
                {
                    for (int i = 0; i < nx; i++)
                    {
                        double x = i * cell, y = j * cell;
                        double dxg = Math.Abs(x - Math.Round(x / s.TileW) * s.TileW);
                        double dyg = Math.Abs(y - Math.Round(y / s.TileH) * s.TileH);
                        // Grid lines at 0 or at the far edge coincide with the outer boundary, so
                        // only interior joints are cut.
                        if (Math.Round(x / s.TileW) <= 0 || Math.Round(x / s.TileW) * s.TileW >= W - 1e-6) dxg = double.MaxValue;
                        if (Math.Round(y / s.TileH) <= 0 || Math.Round(y / s.TileH) * s.TileH >= H - 1e-6) dyg = double.MaxValue;
                        // g is negative within half a joint width of a grid line. Taking the
                        // minimum carves the joint into embed like an opening.
                        double g = Math.Min(dxg, dyg) - jh;
                        int o = j * nx + i;
                        if (g < embed[o]) embed[o] = (float)g;
                    }
                }
            }

            // flute profile: one cosine bump per flute width inside the flute
            // band, ramped in and out at both ends of the band
            double fluteDepth = Math.Min(lam * 0.35, Math.Max(0.003, s.Depth) * 0.45);
            double FLUTEBASE(double ev)
            {
                if (nf == 0 || ev < 0 || ev > fluteBand) return 0;
                const double TWOPI = 6.283185307179586;
                double celt = 0.5 * (1.0 - Math.Cos(TWOPI * ev / lam));
                // The +0.15 starts the first and last flute at 15% depth rather than zero. The
                // outer Min keeps the ramp at most 1.
                double ramp = Math.Min(1.0, Math.Min(ev, fluteBand - ev) / (lam * 0.5) + 0.15);
                return fluteDepth * celt * Math.Min(1.0, ramp);
            }

            if (!s.Screen)
            {
                // round-over: front only, flutes subtracted from the border profile
                double baseH = Math.Max(0, s.Base), dpth = Math.Max(0.003, s.Depth);
                double FH(double ev, double gv)                    // cosine fall-off over the border radius
                {
                    const double PI = 3.141592653589793;
                    double r = Math.Max(0.0, Math.Min(1.0, -ev / R));
                    double bowl = 0.5 * (1.0 + Math.Cos(PI * r));
                    double v = (baseH + dpth * bowl - FLUTEBASE(ev)) * Qb(gv / edgeR);
                    return v;
                }
                float[] shape = embed;
                byte[] code = new byte[dist.Length];
                for (int k = 0; k < code.Length; k++)
                    code[k] = embed[k] < edgeR ? (byte)0 : (dist[k] >= fluteBand ? (byte)1 : (dist[k] <= -R ? (byte)2 : (byte)0));
                Surface(mesh, nx, ny, cell, shape, dist, shape, FH, true, code, s.FlatBlock);
            }
            else
            {
                double T = Math.Max(0.003, s.Depth);
                // The gap plane sits half a thickness above Gap, so the back surface (gap - SH)
                // never drops below Gap.
                double gap = Math.Max(0, s.Gap) + T / 2.0;

                // At least one cell, so the rounding is resolved by the grid, and at most half the
                // thickness.
                double Rr = Math.Max(cell, Math.Min(R, T / 2.0));  // round radius of bar and gap transitions
                double SH(double ev, double gv)                    // half thickness about the gap plane
                {
                    // The thickness rounds off toward whichever boundary is nearer, the tile edge
                    // or the panel edge.
                    double half = T / 2.0 * Qb(Math.Min(ev, gv) / Rr);
                    // Flute relief is capped at 60% of the half thickness, so front and back never
                    // meet or cross.
                    double back = Math.Min(FLUTEBASE(ev), half * 0.6);
                    return half - back;
                }
                float[] shape = new float[dist.Length];
                for (int k = 0; k < shape.Length; k++) shape[k] = Math.Min(dist[k], embed[k]);
                byte[] code = new byte[dist.Length];
                // Code 1 only where min(ev, gv) >= Rr and no flute applies. There SH is exactly
                // T/2, so both surfaces are flat.
                for (int k = 0; k < code.Length; k++) code[k] = shape[k] >= Rr && dist[k] >= fluteBand ? (byte)1 : (byte)0;
                Surface(mesh, nx, ny, cell, shape, dist, embed,
                    (ev, gv) => gap + SH(ev, gv), true, code, s.FlatBlock);
                Surface(mesh, nx, ny, cell, shape, dist, embed,
                    (ev, gv) => gap - SH(ev, gv), false, code, s.FlatBlock);
            }
            return mesh;
        }

        // Triangulate the part of the grid where region >= 0. Heights come from
        // height(e, g); edges crossing the region boundary get a vertex at the
        // interpolated zero crossing. flat[] marks uniform blocks that may be
        // merged into single quads.
        private static void Surface(ReliefMesh m, int nx, int ny, double h, float[] region,
            float[] e, float[] g, Func<double, double, double> height, bool front,
            byte[] flat, int block)
        {
            Dictionary<int, int> corner = new Dictionary<int, int>();
            Dictionary<long, int> cross = new Dictionary<long, int>();
            int Id(int i, int j) { return j * nx + i; }
            int CornerVertex(int k)
            {
                int v;
                if (corner.TryGetValue(k, out v)) return v;
                int i = k % nx, j = k / nx;
                v = m.Add(i * h, j * h, height(e[k], g[k]));
                corner[k] = v;
                return v;
            }
            int CrossVertex(int a, int b)
            {
                // The key is the same whichever order the two grid indices come in, so the two
                // triangles sharing an edge reuse one crossing vertex and the surface stays
                // closed. Packing with 2147483647 keeps keys distinct while the larger index is
                // below that value.
                long key = a < b ? (long)a * 2147483647L + b : (long)b * 2147483647L + a;
                int v;
                if (cross.TryGetValue(key, out v)) return v;
                double fa = region[a], fb = region[b];
                // a lies inside the region (fa >= 0) and b outside (fb < 0), so fa - fb > 0 and t
                // falls in [0, 1). When fa is 0, t is 0 and the vertex lands on a.
                double t = fa / (fa - fb);                 // surface zero crossing
                int ai = a % nx, aj = a / nx, bi = b % nx, bj = b / nx;
                double ex = e[a] + (e[b] - e[a]) * t, gx = g[a] + (g[b] - g[a]) * t;
                // on the boundary only one of the two fields is kept
                if (region == g) gx = 0;
                else if (ex <= gx) ex = 0; else gx = 0;
                v = m.Add((ai + (bi - ai) * t) * h, (aj + (bj - aj) * t) * h, height(ex, gx));
                cross[key] = v;
                return v;
            }
            // The back surface reverses the winding so its normals face away from the front.
            void Emit(int a, int b, int c) { if (front) { m.T.Add(a); m.T.Add(b); m.T.Add(c); } else { m.T.Add(a); m.T.Add(c); m.T.Add(b); } }

            void Tri(int k0, int k1, int k2)
            {
                bool s0 = region[k0] >= 0, s1 = region[k1] >= 0, s2 = region[k2] >= 0;
                int cnt = (s0 ? 1 : 0) + (s1 ? 1 : 0) + (s2 ? 1 : 0);
                if (cnt == 0) return;
                if (cnt == 3) { Emit(CornerVertex(k0), CornerVertex(k1), CornerVertex(k2)); return; }
                int[] idx = { k0, k1, k2 };
                bool[] mask = { s0, s1, s2 };
                // m1 is the lone vertex: the single inside one when cnt is 1, the single outside
                // one when cnt is 2.
                int m1 = cnt == 1 ? Array.IndexOf(mask, true) : Array.IndexOf(mask, false);
                int a = idx[m1], b = idx[(m1 + 1) % 3], c = idx[(m1 + 2) % 3];
                if (cnt == 1)
                {
                    Emit(CornerVertex(a), CrossVertex(a, b), CrossVertex(a, c));
                    return;
                }
                int pAB = CrossVertex(a, b), pAC = CrossVertex(a, c);
                int cB = CornerVertex(b), cC = CornerVertex(c);
                // The inside part is a quad (two corners plus two crossings), split into two
                // triangles.
                Emit(pAB, cB, cC);
                Emit(pAB, cC, pAC);
            }

            void Cell(int i, int j)
            {
                int aa = Id(i, j), ba = Id(i + 1, j), ca = Id(i, j + 1), da = Id(i + 1, j + 1);
                Tri(aa, ba, da);
                Tri(aa, da, ca);
            }

            bool FlatSquare(int i0, int j0, int i1, int j1)
            {
                byte s = flat[Id(i0, j0)];
                if (s == 0) return false;
                for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++)
                        if (flat[Id(i, j)] != s) return false;
                return true;
            }

            // quadtree of blocks: a block whose flat codes are all the same
            // non-zero value becomes one quad, any other block is split down
            // to single cells
            void Square(int i0, int j0, int size)
            {
                // Blocks are clamped at the last grid row and column, so edge blocks may be
                // rectangles or empty.
                int i1 = Math.Min(nx - 1, i0 + size), j1 = Math.Min(ny - 1, j0 + size);
                if (i0 >= i1 || j0 >= j1) return;
                // Only blocks larger than one cell with one shared non-zero code are merged. Their
                // four corners carry the same height, so one quad matches the cells it replaces.
                if (size > 1 && FlatSquare(i0, j0, i1, j1))
                {
                    int q00 = CornerVertex(Id(i0, j0)), q10 = CornerVertex(Id(i1, j0)),
                        q11 = CornerVertex(Id(i1, j1)), q01 = CornerVertex(Id(i0, j1));
                    Emit(q00, q10, q11);
                    Emit(q00, q11, q01);
                    return;
                }
                if (size == 1) { Cell(i0, j0); return; }
                int hh = size / 2;
                Square(i0, j0, hh); Square(i0 + hh, j0, hh);
                Square(i0, j0 + hh, hh); Square(i0 + hh, j0 + hh, hh);
            }

            block = Math.Max(1, block);
            int bsz = 1;
            while (bsz < block) bsz *= 2;
            for (int j = 0; j < ny - 1; j += bsz)
                for (int i = 0; i < nx - 1; i += bsz)
                    Square(i, j, bsz);
        }

        public static float[] SignedDistance(List<List<V2>> loops, int nx, int ny, double h, double band)
        {
            float[] d = new float[nx * ny];
            // Points farther than band from every edge keep the value band, so callers see
            // distances capped at band.
            for (int k = 0; k < d.Length; k++) d[k] = (float)band;
            bool[] inside = new bool[nx * ny];
            if (loops == null) return d;
            // fill: scanline crossings per grid row (clamped to the area)
            foreach (List<V2> l in loops.Where(l => l != null && l.Count >= 3))
            {
                var b = Geo.Bounds(l);
                int j0 = Math.Max(0, (int)Math.Floor(b.minY / h)), j1 = Math.Min(ny - 1, (int)Math.Ceiling(b.maxY / h));
                List<double> xs = new List<double>();
                for (int j = j0; j <= j1; j++)
                {
                    double y = j * h;
                    xs.Clear();
                    for (int k = 0; k < l.Count; k++)
                    {
                        V2 p = l[k], q = l[(k + 1) % l.Count];
                        // The half-open test (<= on one end only) counts a vertex lying on the
                        // scanline once, not twice.
                        if ((p.Y <= y) != (q.Y <= y)) xs.Add(p.X + (y - p.Y) / (q.Y - p.Y) * (q.X - p.X));
                    }
                    xs.Sort();
                    for (int k = 0; k + 1 < xs.Count; k += 2)
                    {
                        int i0 = Math.Max(0, (int)Math.Ceiling(xs[k] / h)), i1 = Math.Min(nx - 1, (int)Math.Floor(xs[k + 1] / h));
                        // Spans toggle rather than set, so nested loops give even-odd fill.
                        for (int i = i0; i <= i1; i++) inside[j * nx + i] = !inside[j * nx + i];
                    }
                }
            }
            // distance to the boundary edges (exact within the band)
            List<(V2 A, V2 B)> edges = new List<(V2, V2)>();
            foreach (List<V2> l in loops.Where(l => l != null && l.Count >= 3))
                for (int k = 0; k < l.Count; k++) edges.Add((l[k], l[(k + 1) % l.Count]));
            int bandCells = (int)Math.Ceiling(band / h) + 1;
            // edge ranges run in parallel; a striped lock guards each distance write
            object[] locks = new object[64];
            for (int k = 0; k < locks.Length; k++) locks[k] = new object();
            Parallel.ForEach(Partitioner(edges.Count), range =>
            {
                for (int e = range.Item1; e < range.Item2; e++)
                {
                    var (A, B) = edges[e];
                    int i0 = Math.Max(0, (int)Math.Floor(Math.Min(A.X, B.X) / h) - bandCells);
                    int i1 = Math.Min(nx - 1, (int)Math.Ceiling(Math.Max(A.X, B.X) / h) + bandCells);
                    int r0 = Math.Max(0, (int)Math.Floor(Math.Min(A.Y, B.Y) / h) - bandCells);
                    int r1 = Math.Min(ny - 1, (int)Math.Ceiling(Math.Max(A.Y, B.Y) / h) + bandCells);
                    V2 seg = B - A;
                    double segL2 = seg.Dot(seg);
                    for (int j = r0; j <= r1; j++)
                        for (int i = i0; i <= i1; i++)
                        {
                            V2 p = new V2(i * h, j * h);
                            double t = segL2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - A).Dot(seg) / segL2));
                            float dd = (float)(p - (A + seg * t)).Length;
                            int k = j * nx + i;
                            // This is a cheap unlocked pre-check. The value is compared again
                            // under the lock, because another edge may have written a smaller
                            // distance meanwhile.
                            if (dd < d[k])
                            {
                                // 64 lock stripes chosen by index bits keep contention low without
                                // one lock per grid point.
                                lock (locks[k & 63])
                                {
                                    if (dd < d[k]) d[k] = dd;
                                }
                            }
                        }
                }
            });
            // The sign is applied only after all edges are done, so the parallel minimum works on
            // unsigned distances.
            for (int k = 0; k < d.Length; k++) if (inside[k]) d[k] = -d[k];
            return d;
        }

        // splits [0, n) into ranges of at least 64 items
        private static IEnumerable<Tuple<int, int>> Partitioner(int n)
        {
            // Example: n = 1000 on 8 processors gives 1000/32 + 1 = 32, raised to 64, so 16
            // ranges.
            int size = Math.Max(64, n / (Environment.ProcessorCount * 4) + 1);
            for (int start = 0; start < n; start += size)
                yield return Tuple.Create(start, Math.Min(n, start + size));
        }

        // quarter-circle ramp sqrt(1 - (1-x)^2), x clamped to [0, 1]
        internal static double Qb(double x)
        {
            x = Math.Max(0, Math.Min(1, x));
            double c = 1 - x;
            return Math.Sqrt(Math.Max(0, 1 - c * c));
        }
    }

    // ================================================================
    // Face map: face-local (x, y) plus an offset z along the normal to
    // model space - affine for a planar face, bilinear over a sampled
    // grid of points and normals for a curved face.
    // ================================================================
    public sealed class FaceMap
    {
        public bool Planar;
        public double W, H;              // face size
        // planar affine: p(x,y,z) = origin + x*ex + y*ey + z*n
        private double[] _o, _ex, _ey, _n;
        // curved grid p(x,y,z) = P + z*nrm, bilinear interpolation on the grid
        private int _g;
        private double[] _p, _nn;

        public static FaceMap PlanarMap(double W, double H, double[] origin, double[] perFootX, double[] perFootY, double[] normal)
        {
            return new FaceMap { Planar = true, W = W, H = H, _o = origin, _ex = perFootX, _ey = perFootY, _n = normal };
        }

        public static FaceMap CurvedMap(double W, double H, int g, Func<double, double, (double[] P, double[] Nrm)> sample)
        {
            // The grid holds (g + 1)² samples of 3 doubles each. g must be at least 1, since g is
            // a divisor below.
            FaceMap m = new FaceMap { Planar = false, W = W, H = H, _g = g, _p = new double[(g + 1) * (g + 1) * 3], _nn = new double[(g + 1) * (g + 1) * 3] };
            for (int j = 0; j <= g; j++)
                for (int i = 0; i <= g; i++)
                {
                    // Samples are spaced evenly over [0, W] × [0, H], with both ends included.
                    var (P, Nr) = sample(W * i / g, H * j / g);
                    int b = (j * (g + 1) + i) * 3;
                    m._p[b] = P[0]; m._p[b + 1] = P[1]; m._p[b + 2] = P[2];
                    m._nn[b] = Nr[0]; m._nn[b + 1] = Nr[1]; m._nn[b + 2] = Nr[2];
                }
            return m;
        }

        public void Map(double x, double y, double z, List<float> dst)
        {
            var (px, py, pz) = Position(x, y, z);
            dst.Add((float)px); dst.Add((float)py); dst.Add((float)pz);
        }

        // model-space position of face point (x, y) offset by z along the normal
        internal (double, double, double) Position(double x, double y, double z)
        {
            if (Planar)
                return (_o[0] + _ex[0] * x + _ey[0] * y + _n[0] * z,
                        _o[1] + _ex[1] * x + _ey[1] * y + _n[1] * z,
                        _o[2] + _ex[2] * x + _ey[2] * y + _n[2] * z);
            // bilinear over the control grid
            double gx = Math.Max(0, Math.Min(_g, x / W * _g)), gy = Math.Max(0, Math.Min(_g, y / H * _g));
            // Clamping to _g - 1 makes x = W fall in the last cell with fx = 1 rather than index
            // past the grid.
            int i0 = Math.Min(_g - 1, (int)gx), j0 = Math.Min(_g - 1, (int)gy);
            double fx = gx - i0, fy = gy - j0;
            int k00 = (j0 * (_g + 1) + i0) * 3, k10 = k00 + 3, k01 = ((j0 + 1) * (_g + 1) + i0) * 3, k11 = k01 + 3;
            double w00 = (1 - fx) * (1 - fy), w10 = fx * (1 - fy), w01 = (1 - fx) * fy, w11 = fx * fy;
            double P(int i) { return _p[k00 + i] * w00 + _p[k10 + i] * w10 + _p[k01 + i] * w01 + _p[k11 + i] * w11; }
            double Pn(int i) { return _nn[k00 + i] * w00 + _nn[k10 + i] * w10 + _nn[k01 + i] * w01 + _nn[k11 + i] * w11; }
            // The normal is interpolated without renormalising, so between samples the offset z is
            // scaled by the blended normal's length.
            return (P(0) + Pn(0) * z, P(1) + Pn(1) * z, P(2) + Pn(2) * z);
        }
    }
}
