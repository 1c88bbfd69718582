using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Tortabex.PatternLab
{
    public sealed class PatternCage
    {
        /// <summary>Cols×Rows control points: a displacement field over the frame,
        /// interpolated smoothly over the plane between them.</summary>
        public const int MinHandles = 2, MaxHandles = 7;
        public int Cols { get; private set; } = 4;
        public int Rows { get; private set; } = 4;
        public bool Smooth = true;     // Mesh: smooth low-variation field; off: bilinear between handles
        // Free handles move symmetrically — the opposite handle mirrors across the
        // frame's vertical centerline.
        public bool Mirror;
        public bool CutOpen;
        private double[] _dx, _dy;       // per-handle displacement as a fraction of the frame

        public PatternCage() => Resize(4, 4);
        public PatternCage(int cols, int rows) => Resize(cols, rows);

        public void Resize(int cols, int rows)
        {
            Cols = Math.Max(MinHandles, Math.Min(MaxHandles, cols));
            Rows = Math.Max(MinHandles, Math.Min(MaxHandles, rows));
            _dx = new double[Cols * Rows];
            _dy = new double[Cols * Rows];
        }

        public void Reset()
        {
            Array.Clear(_dx, 0, _dx.Length);
            Array.Clear(_dy, 0, _dy.Length);
        }
        public bool IsIdentity
        {
            get
            {
                for (int k = 0; k < _dx.Length; k++)
                    if (Math.Abs(_dx[k]) > 1e-6 || Math.Abs(_dy[k]) > 1e-6) return false;
                return true;
            }
        }

        public PatternCage Clone()
        {
            var c = new PatternCage(Cols, Rows) { Smooth = Smooth, Mirror = Mirror, CutOpen = CutOpen };
            Array.Copy(_dx, c._dx, _dx.Length); Array.Copy(_dy, c._dy, _dy.Length);
            return c;
        }

        public (double x, double y) Rest(int i, int j) => ((double)i / (Cols - 1), (double)j / (Rows - 1));
        public (double x, double y) Handle(int i, int j)
        {
            var (ox, oy) = Rest(i, j);
            return (ox + _dx[j * Cols + i], oy + _dy[j * Cols + i]);
        }
        public bool IsCorner(int i, int j) => (i == 0 || i == Cols - 1) && (j == 0 || j == Rows - 1);
        public bool IsEdge(int i, int j) => i == 0 || i == Cols - 1 || j == 0 || j == Rows - 1;
        /// <summary>True when an edge handle has moved inward, into the frame.</summary>
        public bool FreesArea
        {
            get
            {
                for (int j = 0; j < Rows; j++)
                    for (int i = 0; i < Cols; i++)
                    {
                        int k = j * Cols + i;
                        if ((i == 0 && _dx[k] > 0.0001) || (i == Cols - 1 && _dx[k] < -0.0001) ||
                            (j == 0 && _dy[k] > 0.0001) || (j == Rows - 1 && _dy[k] < -0.0001)) return true;
                    }
                return false;
            }
        }

        /// <summary>Move a handle to a target; ripple keeps neighbours from overtaking.</summary>
        public void MoveHandle(int i, int j, double s, double t)
        {
            if (Mirror && Cols - 1 - i == i) s = Rest(i, j).x;   // centre column keeps its rest x
            Place(i, j, s, t);
            if (Mirror)
            {
                int mi = Cols - 1 - i;        // mirror across the frame's Y centerline
                // A handle on the centre column is its own mirror, so it is pinned to its rest x
                // and moves only vertically.
                if (mi != i) Place(mi, j, 1.0 - s, t);
                else { double x = Rest(i, j).x; Place(i, j, x, t); }
            }
        }

        private void Place(int i, int j, double s, double t)
        {
            var (rx, ry) = Rest(i, j);
            double stepX = 1.0 / (Cols - 1), stepY = 1.0 / (Rows - 1);
            var (hx, hy) = Handle(i, j);
            const double ripple = 0.25;       // neighbours keep a quarter cell apart
            // Each neighbour push recurses, so one drag can ripple down a whole row or column
            // before this handle is clamped between its (possibly moved) neighbours.
            if (i < Cols - 1 && s > hx && s > Handle(i + 1, j).x - stepX * ripple) Place(i + 1, j, s + stepX * ripple, Handle(i + 1, j).y);
            if (i > 0 && s < hx && s < Handle(i - 1, j).x + stepX * ripple) Place(i - 1, j, s - stepX * ripple, Handle(i - 1, j).y);
            if (j < Rows - 1 && t > hy && t > Handle(i, j + 1).y - stepY * ripple) Place(i, j + 1, Handle(i, j + 1).x, t + stepY * ripple);
            if (j > 0 && t < hy && t < Handle(i, j - 1).y + stepY * ripple) Place(i, j - 1, Handle(i, j - 1).x, t - stepY * ripple);
            double lo = i > 0 ? Handle(i - 1, j).x + stepX * ripple : 0;
            double hi = i < Cols - 1 ? Handle(i + 1, j).x - stepX * ripple : 1;
            double lo2 = j > 0 ? Handle(i, j - 1).y + stepY * ripple : 0;
            double hi2 = j < Rows - 1 ? Handle(i, j + 1).y - stepY * ripple : 1;
            // The clamp runs after the ripple so the bounds use the neighbours' new positions; it
            // also keeps every handle inside the unit frame.
            s = Math.Max(Math.Max(0, lo), Math.Min(Math.Min(1, hi), s));
            t = Math.Max(Math.Max(0, lo2), Math.Min(Math.Min(1, hi2), t));
            int k = j * Cols + i;
            double odx = _dx[k], ody = _dy[k];
            double nx = s - rx, ny = t - ry;
            _dx[k] = nx; _dy[k] = ny;
            // Only the fold check can undo the clamp result; the common path stores the full pull
            // and returns.
            if (!Folds()) return;
            // The pull folded the grid: back off to the deepest safe pull along this
            // same direction (a bisection), so the drag never freezes; it stops just
            // short of the limit, never past it.
            double tLo = 0, tHi = 1;
            // Seven halvings narrow the safe fraction to within 1/128 of the requested pull; tLo
            // starts at 0, the old position, which did not fold, so the result never folds.
            for (int it = 0; it < 7; it++)
            {
                double m = (tLo + tHi) / 2;
                _dx[k] = odx + (nx - odx) * m; _dy[k] = ody + (ny - ody) * m;
                if (Folds()) tHi = m; else tLo = m;
            }
            _dx[k] = odx + (nx - odx) * tLo; _dy[k] = ody + (ny - ody) * tLo;
        }

        /// <summary>Any fold in the warped grid (a quad whose winding flips or nearly
        /// collapses), checked on a 40×40 sample of mapped positions.</summary>
        public bool Folds()
        {
            // 41×41 mapped samples per call, and Place may call this up to eight times per handle
            // move, so raising N grows drag cost quadratically.
            const int N = 40;
            var X = new double[N + 1, N + 1];
            var Y = new double[N + 1, N + 1];
            for (int a = 0; a <= N; a++)
                for (int b = 0; b <= N; b++) { var (px, py) = Map(a / (double)N, b / (double)N); X[a, b] = px; Y[a, b] = py; }
            const double tiny = 5e-5;
            for (int a = 0; a < N; a++)
                for (int b = 0; b < N; b++)
                {
                    double o1 = (X[a + 1, b] - X[a, b]) * (Y[a, b + 1] - Y[a, b]) - (Y[a + 1, b] - Y[a, b]) * (X[a, b + 1] - X[a, b]);
                    double o2 = (X[a, b + 1] - X[a + 1, b + 1]) * (Y[a + 1, b] - Y[a + 1, b + 1]) - (Y[a, b + 1] - Y[a + 1, b + 1]) * (X[a + 1, b] - X[a + 1, b + 1]);
                    // o1 and o2 are the cross products at opposite corners of a sample quad; a
                    // value below tiny means that corner turns the wrong way or is nearly
                    // degenerate, so even a near-collapse counts as a fold.
                    if (o1 < tiny || o2 < tiny) return true;
                }
            return false;
        }

        /// <summary>Where a unit-grid point lands: the point plus its interpolated displacement.</summary>
        public (double x, double y) Map(double s, double t)
        {
            var (dx, dy) = Displacement(s, t);
            return (s + dx, t + dy);
        }

        private (double x, double y) Displacement(double s, double t)
        {
            s = Math.Max(0, Math.Min(1, s)); t = Math.Max(0, Math.Min(1, t));
            // position in a cell of the control grid
            double fs = s * (Cols - 1), ft = t * (Rows - 1);
            // The cell index is capped at Cols-2 and Rows-2 so that s or t equal to 1 falls in the
            // last cell with u or v of 1 instead of indexing past the grid.
            int ci = Math.Min(Cols - 2, (int)Math.Floor(fs)), cj = Math.Min(Rows - 2, (int)Math.Floor(ft));
            double u = fs - ci, v = ft - cj;
            double Bl(double[] d) => (d[cj * Cols + ci] * (1 - u) + d[cj * Cols + ci + 1] * u) * (1 - v)
                                   + (d[(cj + 1) * Cols + ci] * (1 - u) + d[(cj + 1) * Cols + ci + 1] * u) * v;
            // Hermite (PCHIP) along each control row, then along the column of results:
            // a C1 surface that passes EXACTLY through every handle — continuous velocity,
            // so the points flow as they cross cell borders, while the handles keep their
            // exact, predictable heights.
            double Interp(double[] d)
            {
                var rowv = new double[Rows];
                var y = new double[Cols];
                for (int j = 0; j < Rows; j++)
                {
                    for (int i = 0; i < Cols; i++) y[i] = d[j * Cols + i];
                    rowv[j] = Pchip(y, fs);
                }
                return Pchip(rowv, ft);
            }
            // Both modes take the same fractional displacement, so Smooth only changes the shape
            // between handles, never the handle positions themselves.
            return Smooth ? (Interp(_dx), Interp(_dy)) : (Bl(_dx), Bl(_dy));
        }

        /// <summary>Monotone Hermite interpolation over samples at 0..n-1, evaluated
        /// at x: C1 and hits every sample exactly.</summary>
        private static double Pchip(double[] y, double x)
        {
            int n = y.Length;
            double Slope(int j)                                  // zero at local extremes
            {
                if (j == 0) return y[1] - y[0];
                if (j == n - 1) return y[n - 1] - y[n - 2];
                double a = y[j] - y[j - 1], b = y[j + 1] - y[j];
                // The harmonic mean of the two secants keeps the curve monotone between samples;
                // opposite signs or a zero secant give slope 0, so no overshoot past a local
                // extreme.
                return a * b <= 0 ? 0 : 2 / (1 / a + 1 / b);
            }
            // With one sample there is no segment; Cols and Rows are at least 2, so this only
            // guards direct calls.
            if (n == 1) return y[0];
            int i = Math.Max(0, Math.Min(n - 2, (int)Math.Floor(x)));
            double h = Math.Max(0, Math.Min(1, x - i));
            double d0 = Slope(i), d1 = Slope(i + 1), y0 = y[i], y1 = y[i + 1];
            double h2 = h * h, h3 = h2 * h;
            return (2 * h3 - 3 * h2 + 1) * y0 + (h3 - 2 * h2 + h) * d0
                 + (-2 * h3 + 3 * h2) * y1 + (h3 - h2) * d1;
        }

        /// <summary>Clip the closed polyline to the frame, sample it at a step and push
        /// every sampled point through the warp; a budget caps the number of points by
        /// coarsening the step.</summary>
        public List<(double x, double y)> Warp(IReadOnlyList<(double x, double y)> pts,
            double x0, double y0, double x1, double y1, double maxStep = 0.012, int maxPoints = 600)
        {
            var outp = new List<(double x, double y)>((pts?.Count ?? 0) * 2);
            if (pts == null || pts.Count == 0) return outp;
            pts = ClipToRect(pts, x0, y0, x1, y1);     // mesh can reach past the frame — the shape stays home
            // Clipping can leave fewer than three points when the shape lies outside the frame;
            // such a result is returned empty.
            if (pts.Count < 3) return outp;
            // The 1e-12 floor keeps a zero-width or zero-height frame from dividing by zero.
            double W = Math.Max(1e-12, x1 - x0), H = Math.Max(1e-12, y1 - y0);
            int N = pts.Count;
            int budget = Math.Max(N, maxPoints);
            double step = maxStep;
            double len = 0;
            for (int i = 0; i < N; i++)
            {
                var p0 = pts[i]; var p1 = pts[(i + 1) % N];
                // Segment length is measured as the larger of its normalised x and y spans,
                // matching the per-segment step count below.
                len += Math.Max(Math.Abs(p1.x - p0.x) / W, Math.Abs(p1.y - p0.y) / H);
            }
            // Example: len 3, step 0.012 and N 100 gives about 350 samples, under a budget of 600;
            // with len 10, step grows to 10/500 = 0.02.
            if (len / step + N > budget) step = len / Math.Max(1, budget - N);
            for (int i = 0; i < N; i++)
            {
                var p0 = pts[i]; var p1 = pts[(i + 1) % N];
                double a = (p0.x - x0) / W, bb = (p0.y - y0) / H;
                double x1n = (p1.x - x0) / W, y1n = (p1.y - y0) / H;
                int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(x1n - a), Math.Abs(y1n - bb)) / step));
                for (int k = 0; k < steps; k++)  // k==0 is the vertex itself; the segment's end
                {                                // is the next segment's first sample
                    double f = k / (double)steps;
                    var (sx, sy) = Map(a + (x1n - a) * f, bb + (y1n - bb) * f);
                    outp.Add((x0 + sx * W, y0 + sy * H));
                }
            }
            return outp;
        }

        /// <summary>Clip a closed ring to the rectangle, one side at a time; a plain copy
        /// when no point lies outside.</summary>
        public static List<(double x, double y)> ClipToRect(IReadOnlyList<(double x, double y)> pts,
            double x0, double y0, double x1, double y1)
        {
            bool outside = false;
            foreach (var p in pts) if (p.x < x0 || p.x > x1 || p.y < y0 || p.y > y1) { outside = true; break; }
            if (!outside) return new List<(double x, double y)>(pts);
            var ring = new List<(double x, double y)>(pts);
            // Sutherland–Hodgman: each pass keeps the points inside one bound and adds the
            // crossing point wherever an edge enters or leaves it.
            for (int side = 0; side < 4 && ring.Count > 0; side++)      // clip to each bound in turn
            {
                var next = new List<(double x, double y)>(ring.Count + 4);
                for (int i = 0; i < ring.Count; i++)
                {
                    var p = ring[i]; var q = ring[(i + 1) % ring.Count];
                    bool pin = Inside(p, x0, y0, x1, y1, side), qin = Inside(q, x0, y0, x1, y1, side);
                    if (pin) next.Add(p);
                    if (pin != qin) next.Add(Cross(p, q, x0, y0, x1, y1, side));
                }
                ring = next;
            }
            return ring;
        }
        private static bool Inside((double x, double y) p, double x0, double y0, double x1, double y1, int side)
            => side == 0 ? p.x >= x0 : side == 1 ? p.x <= x1 : side == 2 ? p.y >= y0 : p.y <= y1;
        private static (double x, double y) Cross((double x, double y) a, (double x, double y) b,
            double x0, double y0, double x1, double y1, int side)
        {
            // Cross is only reached when p and q are on opposite sides of the bound, so the
            // denominator is non-zero.
            double t = side == 0 ? (x0 - a.x) / (b.x - a.x) : side == 1 ? (x1 - a.x) / (b.x - a.x)
                     : side == 2 ? (y0 - a.y) / (b.y - a.y) : (y1 - a.y) / (b.y - a.y);
            return (a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        /// <summary>Areas the mesh frees inside the home frame — where the warped frame
        /// border has moved inward. Each area is a run of home-border points followed by
        /// the matching warped border points in reverse order.</summary>
        public List<List<(double x, double y)>> FreedAreas(double x0, double y0, double x1, double y1)
        {
            var freed = new List<List<(double x, double y)>>();
            if (!FreesArea) return freed;
            double W = x1 - x0, H = y1 - y0;
            var outer = new List<(double x, double y)>();
            var homes = new List<(double x, double y)>();
            var touch = new List<bool>();
            // The unwarped frame border, walked as one loop. Points whose warped position
            // lies inside the frame are marked — the frees are the runs of marked points.
            for (int side = 0; side < 4; side++)
                for (int k = 0; k < 90; k++)
                {
                    double t = k / 90.0;
                    double u, v;
                    (u, v) = side switch { 0 => (t, 0.0), 1 => (1.0, t), 2 => (1.0 - t, 1.0), _ => (0.0, 1.0 - t) };
                    var (sx, sy) = Map(u, v);
                    var raw = (x: x0 + sx * W, y: y0 + sy * H);
                    // dLo is how far the warped point has moved inward from its own side; at a
                    // corner the adjoining side is also checked, since either can pull it in.
                    double dLo = side switch { 0 => sy, 1 => 1 - sx, 2 => 1 - sy, _ => sx };
                    bool homeTouch = k == 0;
                    if (homeTouch) dLo = Math.Max(dLo, side switch { 0 => sx, 1 => sy, 2 => 1 - sx, _ => 1 - sy });
                    (double x, double y) home;
                    if (homeTouch)
                        home = (x0 + u * W, y0 + v * H);
                    else
                        home = (u, v) switch { ( _, 0) => (x: raw.x, y: y0), (1, _) => (x: x1, y: raw.y),
                                               (_, 1) => (x: raw.x, y: y1), _ => (x: x0, y: raw.y) };
                    // outer holds the home-border points and homes the warped ones; the names are
                    // swapped relative to the summary, so the ring is home run then warped run
                    // reversed.
                    outer.Add(home); homes.Add(raw); touch.Add(dLo > 0.003);
                }
            int N = touch.Count;
            // When every sample is marked there is no unmarked start for the run scan, so two
            // opposite points are cleared to split the loop into two areas.
            if (touch.TrueForAll(b => b)) { touch[0] = false; touch[N / 2] = false; }   // full-frame safety
            int start = touch.IndexOf(false);
            var run = new List<int>();
            // Walking from just after an unmarked index through N steps ends on that same index,
            // so a run that wraps past the start is closed off.
            for (int n = 1; n <= N; n++)
            {
                int idx = (start + n) % N;
                if (touch[idx]) { run.Add(idx); continue; }
                // A run of a single point cannot enclose an area and is dropped.
                if (run.Count >= 2)
                {
                    var ring = new List<(double x, double y)>(run.Select(i => outer[i]));
                    for (int n2 = run.Count - 1; n2 >= 0; n2--) ring.Add(homes[run[n2]]);
                    freed.Add(ring);
                }
                run.Clear();
            }
            return freed;
        }

        /// <summary>Warp overload for V2 points.</summary>
        public List<V2> Warp(List<V2> pts, double x0, double y0, double x1, double y1, double maxStep = 0.012)
            => Warp(pts.Select(p => (p.X, p.Y)).ToList(), x0, y0, x1, y1, maxStep)
                       .Select(p => new V2(p.x, p.y)).ToList();

        /// <summary>Single vertex through the warp.</summary>
        public V2 WarpPoint(V2 p, double x0, double y0, double x1, double y1)
        {
            double W = Math.Max(1e-12, x1 - x0), H = Math.Max(1e-12, y1 - y0);
            var (sx, sy) = Map((p.X - x0) / W, (p.Y - y0) / H);
            return new V2(x0 + sx * W, y0 + sy * H);
        }

        // ---- persistence ----
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("H2;").Append(Cols).Append(';').Append(Rows).Append(';').Append(Smooth ? 1 : 0)
              .Append(';').Append(Mirror ? 1 : 0).Append(';').Append(CutOpen ? 1 : 0);
            for (int i = 0; i < _dx.Length; i++)
                sb.Append(';').Append(_dx[i].ToString("R", CultureInfo.InvariantCulture)).Append(',')
                  .Append(_dy[i].ToString("R", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        public static PatternCage Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // H1 text has no CutOpen field, so its displacements start one field earlier and
            // CutOpen stays false.
            bool v2 = text.StartsWith("H2;", StringComparison.Ordinal);
            if (!v2 && !text.StartsWith("H1;", StringComparison.Ordinal)) return null;
            try
            {
                var parts = text.Split(';');
                // The constructor clamps the sizes to 2..7; extra pairs beyond Cols×Rows are
                // ignored, and missing pairs leave zero displacement.
                var c = new PatternCage(int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture))
                { Smooth = parts[3] == "1", Mirror = parts[4] == "1", CutOpen = v2 && parts[5] == "1" };
                int first = v2 ? 6 : 5;
                for (int i = 0; i < c._dx.Length && first + i < parts.Length; i++)
                {
                    var kv = parts[first + i].Split(',');
                    c._dx[i] = double.Parse(kv[0], CultureInfo.InvariantCulture);
                    c._dy[i] = double.Parse(kv[1], CultureInfo.InvariantCulture);
                }
                return c;
            }
            catch { return null; }
        }
        /// <summary>null when the cage is absent or identity.</summary>
        public static PatternCage Active(string text) { var c = Parse(text); return c != null && !c.IsIdentity ? c : null; }
    }
}
