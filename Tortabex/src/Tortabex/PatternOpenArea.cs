/*
 * Scales each hole polygon about its vertex-average centre so that the hole area in each band of
 * the face approaches a target fraction of that band's area. Apply splits the UV bounding box into
 * n equal bands, either columns along U or rows along V, and measures each band's face area by
 * clipping the face boundary to it. GrowthCaps limits how far each polygon may grow, based on its
 * nearest neighbour and the box edges. Four passes tune one multiplier per zone, and Factor blends
 * these multipliers near band boundaries. Apply then replaces the entries of polys with scaled
 * copies and returns the ratios actually reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex;

public static class PatternOpenArea
{
    /// <summary>
    /// ZoneCount maps bva.epy.aAO() to 3 zones, bva.epy.PJ() to 1 zone and any other string to 2
    /// zones.
    /// </summary>
    public static readonly string[] Zonings = new[]
    {
        bva.epy.PJ(),
        bva.epy.aAP(),
        bva.epy.aAO(),
        bva.epy.aAo()
    };

    /// <summary>
    /// Half-width, in normalised position t, of the smooth transition that Factor applies around
    /// each inner band boundary.
    /// </summary>
    private const double Blend = 0.06;
    public static int ZoneCount(string zoning) => zoning == bva.epy.aAO() ? 3 : zoning == bva.epy.PJ() ? 1 : 2;
    public static double[] Apply(List<List<UV>> polys, BoundingBoxUV bbox, List<UV> faceBoundary, string zoning, double[] targets)
    {
        int n = ZoneCount(zoning); var A = new double[n];
        // On null or empty input, or fewer targets than zones, the result is all zeros and polys
        // is left untouched.
        if (polys == null || polys.Count == 0 || bbox == null || targets == null || targets.Length < n) return A;
        var bmn = bbox.Min; var bmx = bbox.Max; double u0 = bmn.U, u1 = bmx.U, v0 = bmn.V, v1 = bmx.V;
        double W = Math.Max(1e-9, u1 - u0), H = Math.Max(1e-9, v1 - v0);
        bool columns = zoning == bva.epy.aAo();
        var bands = new double[n];
        for (int i = 0; i < n; i++)
        {
            double a = (double)i / n, b = (double)(i + 1) / n;
            var rect = columns ? Rect(u0 + a * W, v0, u0 + b * W, v1) : Rect(u0, v0 + a * H, u1, v0 + b * H);
            double band = 0.0;
            if (faceBoundary != null && faceBoundary.Count >= 3)
            {
                // The face area of the band is the face boundary clipped to the band rectangle,
                // which Rect builds counterclockwise as ClipConvex requires; any exception counts
                // as zero.
                try { band = Math.Abs(SignedArea(ClipConvex(faceBoundary, rect))); } catch { band = 0.0; }
            }
            // If clipping yields nothing, the full rectangle area is used instead, e.g. with two
            // rows, W=10 and H=4, each band is 20.
            bands[i] = band > 1e-9 ? band : (columns ? (b - a) * W * H : W * (b - a) * H);
        }
        int m = polys.Count;
        var c = new UV[m]; var areas = new double[m]; var reach = new double[m]; var t = new double[m];
        for (int i = 0; i < m; i++)
        {
            var p = polys[i];
            // Polygons with fewer than 3 points get a null centre, and every later loop skips
            // them, so they stay unchanged.
            if (p == null || p.Count < 3) { c[i] = null; continue; }
            double cu = p.Average(q => q.U), cv = p.Average(q => q.V);
            c[i] = new UV(cu, cv);
            areas[i] = Math.Abs(SignedArea(p));
            reach[i] = p.Max(q => Math.Sqrt((q.U - cu) * (q.U - cu) + (q.V - cv) * (q.V - cv)));
            t[i] = columns ? (cu - u0) / W : (cv - v0) / H;
        }
        var gcap = GrowthCaps(c, reach, u0, v0, u1, v1);
        var rad = Enumerable.Repeat(1.0, n).ToArray(); var ach = new double[m];
        // Area grows with the square of the scale, so each pass predicts area·k² and corrects each
        // zone's multiplier by √(target/achieved). For example, a target of 0.2 with 0.05 achieved
        // doubles the multiplier, which is clamped to [0.05, 4].
        for (int pass = 0; pass < 4; pass++)
        {
            var got = new double[n];
            for (int g = 0; g < m; g++)
            {
                if (c[g] == null) continue;
                ach[g] = Math.Min(gcap[g], Factor(rad, t[g], n));
                got[Zone(t[g], n)] += areas[g] * ach[g] * ach[g];
            }
            for (int j = 0; j < n; j++)
            {
                A[j] = got[j] / bands[j];
                double tgt = Math.Max(0.005, Math.Min(.9, targets[j]));
                // A zone with no predicted hole area keeps its multiplier.
                if (A[j] > 1e-9) rad[j] = Math.Max(.05, Math.Min(4.0, rad[j] * Math.Sqrt(tgt / A[j])));
            }
        }
        for (int g = 0; g < m; g++)
        {
            if (c[g] == null) continue;
            double k = Math.Min(gcap[g], Factor(rad, t[g], n));
            if (Math.Abs(k - 1.0) >= 1e-4)
            {
                double cu = c[g].U, cv = c[g].V;
                polys[g] = polys[g].Select(q => new UV(cu + (q.U - cu) * k, cv + (q.V - cv) * k)).ToList();
            }
        }
        // The final ratios are recomputed from the scaled polygons, not taken from the last
        // prediction.
        Array.Clear(A, 0, n);
        for (int g = 0; g < m; g++) if (c[g] != null) A[Zone(t[g], n)] += Math.Abs(SignedArea(polys[g]));
        for (int j = 0; j < n; j++) A[j] /= bands[j];
        return A;
    }

    /// <summary>
    /// For example, t=0.5 with n=3 gives floor(1.5)=1; values outside [0,1] are clamped to the
    /// first or last zone.
    /// </summary>
    static int Zone(double t, int n) => Math.Max(0, Math.Min(n - 1, (int)Math.Floor(t * n)));
    /// <summary>
    /// Within Blend of a boundary b/n, the result moves from F[b-1] to F[b] along a smoothstep. At
    /// t exactly 1/3 with n=3, h=0.5, which gives the midpoint. With n=1 there are no boundaries.
    /// </summary>
    static double Factor(double[] F, double t, int n)
    {
        int z = Zone(t, n); double f = F[z];
        for (int b = 1; b < n; b++)
        {
            double x = (double)b / n, d = t - x;
            if (Math.Abs(d) >= Blend) continue;
            double h = (d + Blend) / (2.0 * Blend); h = h * h * (3.0 - 2.0 * h);
            return F[b - 1] + (F[b] - F[b - 1]) * h;
        }
        return f;
    }
    /// <summary>
    /// Each cap is at least 1, so the cap limits only growth, never shrinking. Entries not in live
    /// keep a cap of 0.
    /// </summary>
    static double[] GrowthCaps(UV[] c, double[] r, double u0, double v0, double u1, double v1)
    {
        int n = c.Length; var caps = new double[n];
        var live = Enumerable.Range(0, n).Where(i => c[i] != null && r[i] > 1e-12).ToList();
        if (live.Count == 0) return caps;
        // The grid cell size gives on average about one live centre per cell.
        double grid = Math.Max(1e-6, Math.Sqrt((u1 - u0) * (v1 - v0) / live.Count));
        var hash = new Dictionary<(int, int), List<int>>();
        foreach (int i in live)
        {
            var key = ((int)Math.Floor((c[i].U - u0) / grid), (int)Math.Floor((c[i].V - v0) / grid));
            if (!hash.TryGetValue(key, out var b)) hash[key] = b = new List<int>(); b.Add(i);
        }
        foreach (int i in live)
        {
            int gi = (int)Math.Floor((c[i].U - u0) / grid), gj = (int)Math.Floor((c[i].V - v0) / grid);
            double nearest = double.MaxValue;
            // Rings grow up to 4 cells out and stop after the first ring that finds a neighbour;
            // if none is found, the neighbour limit is 3.
            for (int ring = 1; ring <= 4 && nearest == double.MaxValue; ring++)
                for (int di = -ring; di <= ring; di++)
                    for (int dj = -ring; dj <= ring; dj++)
                        if (hash.TryGetValue((gi + di, gj + dj), out var b))
                            foreach (int j in b)
                                if (j != i)
                                {
                                    double du = c[j].U - c[i].U, dv = c[j].V - c[i].V;
                                    nearest = Math.Min(nearest, Math.Sqrt(du * du + dv * dv));
                                }
            // After scaling, the reach becomes 0.47 of the nearest-centre distance, so two such
            // polygons leave a gap of about 0.06 of that distance between them.
            double popLimit = nearest == double.MaxValue ? 3.0 : 0.47 * nearest / r[i];
            double edge = Math.Min(Math.Min(c[i].U - u0, u1 - c[i].U), Math.Min(c[i].V - v0, v1 - c[i].V));
            // The reach stays within 98% of the distance to the nearest box edge; a centre on or
            // outside the box gets a limit of 1.
            double boundaryLimit = edge > 0 ? 0.98 * edge / r[i] : 1.0;
            caps[i] = Math.Max(1.0, Math.Min(popLimit, boundaryLimit));
        }
        return caps;
    }
    static List<UV> Rect(double a, double b, double c, double d) => new List<UV> { new UV(a, b), new UV(c, b), new UV(c, d), new UV(a, d) };
    internal static double SignedArea(IList<UV> p)
    {
        // Shoelace formula: the result is positive for counterclockwise vertex order.
        double area = 0.0; for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) area += p[j].U * p[i].V - p[i].U * p[j].V; return area / 2.0;
    }
    /// <summary>
    /// Clips the subject against each edge of the clip polygon in turn, keeping points on or left
    /// of each directed edge, so the clip polygon must be convex and counterclockwise. Cross
    /// returns q when the lines are parallel.
    /// </summary>
    private static List<UV> ClipConvex(List<UV> subject, List<UV> clip)
    {
        var output = subject;
        for (int e = 0; e < clip.Count && output.Count > 0; e++)
        {
            var a = clip[e]; var b = clip[(e + 1) % clip.Count];
            bool Inside(UV p) => (b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U) >= 0.0;
            UV Cross(UV p, UV q)
            {
                double r = b.U - a.U, s = b.V - a.V, x = q.U - p.U, y = q.V - p.V;
                double den = r * y - s * x; if (Math.Abs(den) < 1e-15) return q;
                double t = (r * (a.V - p.V) - s * (a.U - p.U)) / den; return new UV(p.U + t * x, p.V + t * y);
            }
            var input = output; output = new List<UV>();
            var s = input[input.Count - 1];
            foreach (var e2 in input)
            {
                if (Inside(e2)) { if (!Inside(s)) output.Add(Cross(s, e2)); output.Add(e2); }
                else if (Inside(s)) output.Add(Cross(s, e2));
                s = e2;
            }
        }
        return output;
    }
}
