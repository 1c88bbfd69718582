/*
 * Generates tile grids over an axis-aligned window and turns each tile into motif outlines. Cells
 * walks a lattice a little beyond the window, keeps only tiles whose every vertex lies inside it,
 * and wraps each in MakeCell with a centroid, counter-clockwise outline, angle and symmetry order.
 * Motif then takes one Cell and yields zero or more outline polylines, sized from the tile's
 * in-radius less half the rib. Cells is lazy, so tiles are built only as the caller enumerates.
 */
namespace Tortabex.PatternLab;

/// <summary>
/// Tile grids and the motifs marked inside each tile. A Cell is a closed tile polygon with its
/// centroid, an orientation angle and the symmetry order the motifs follow.
/// </summary>
internal static class MotifEngine
{
    /// <summary>
    /// MakeCell stores Tile counter-clockwise; Sym decides the lobe and point counts chosen by the
    /// Almond cross and Star motifs.
    /// </summary>
    internal struct Cell { public V2 C; public List<V2> Tile; public double Ang; public int Sym; }

    /// <summary>Axis-aligned clip window; a polygon counts only when every vertex lies inside.</summary>
    private sealed class _Window
    {
        public double x0, y0, x1, y1;
        /// <summary>
        /// The 1e-9 slack keeps tiles whose edges land exactly on the window border, as
        /// default-grid squares do, from being lost to rounding.
        /// </summary>
        public bool Inside(List<V2> p) => p.TrueForAll(v => v.X >= x0 - 1e-9 && v.Y >= y0 - 1e-9 && v.X <= x1 + 1e-9 && v.Y <= y1 + 1e-9);
    }
    /// <summary>
    /// a is the grid pitch; a grid name that matches no case falls through to the default square
    /// grid.
    /// </summary>
    internal static IEnumerable<Cell> Cells(string grid, double a, double x0, double y0, double x1, double y1)
    {
        _Window w = new() { x0 = x0, y0 = y0, x1 = x1, y1 = y1 };
        double W = w.x1 - w.x0, H = w.y1 - w.y0;
        switch (grid)
        {
            /* brick: 1.6a × 0.8a courses, every other course shifted by half a brick */
            case "Brick bond":
            {
                double W_ = a * 1.6, h = a * 0.8;
                // Rows and columns run one pitch past the window, and columns start at -1, so
                // shifted courses still cover the left edge; tiles that overhang are dropped by
                // Inside.
                for (int row = 0; row * h < H + h; row++)
                for (int col = -1; col * W_ < W + W_; col++)
                {
                    // With a = 1, bricks are 1.6 by 0.8 and odd rows move 0.8 right, so row 1, col
                    // -1 starts at x0 - 0.8 and is discarded.
                    double xx = w.x0 + col * W_ + ((row & 1) == 1 ? W_ / 2 : 0), yy = w.y0 + row * h;
                    List<V2> t = Geo.Rect(xx, yy, xx + W_, yy + h);
                    if (!w.Inside(t)) continue;
                    yield return MakeCell(t, 0, 2);
                }
                break;
            }
            /* diamonds: squares of diagonal a turned 45°, rows a/2 apart and staggered */
            case "Diamond":
            {
                double h2 = a / 2;
                for (int row = 0; row * h2 <= H + a; row++)
                for (int col = -1; col * a <= W + a; col++)
                {
                    // Each diamond has half-diagonal a/2, and rows a/2 apart with a half-pitch
                    // shift make neighbouring diamonds share edges.
                    V2 c = new(w.x0 + col * a + ((row & 1) == 1 ? a / 2 : 0), w.y0 + row * h2);
                    List<V2> outer = new() { c + new V2(h2, 0), c + new V2(0, h2), c + new V2(-h2, 0), c + new V2(0, -h2) };
                    if (w.Inside(outer)) yield return MakeCell(outer, Math.PI / 4, 4);
                }
                break;
            }
            /* Hexagonal: pointy-top hexagons, across-flats a, every other row ½-staggered */
            case "Hexagonal":
            {
                // R = a/√3 is the circumradius of a regular hexagon whose flat-to-flat width is a;
                // rows sit 1.5R apart, so a = 1 gives R ≈ 0.577 and a row step ≈ 0.866.
                double R = a / Math.Sqrt(3), dx = a;
                for (int row = 0; row * (1.5 * R) <= H + 2 * R; row++)
                for (int col = -1; col * dx <= W + dx; col++)
                {
                    V2 c = new(w.x0 + col * dx + ((row & 1) == 1 ? dx / 2 : 0), w.y0 + row * 1.5 * R);
                    List<V2> hex = Geo.RegularPolygon(c, R, 6, Math.PI / 6);
                    if (w.Inside(hex)) yield return MakeCell(hex, Math.PI / 2, 6);
                }
                break;
            }
            /* Triangles: equilateral triangles of side 1.3a, alternately pointing up and down */
            case "Triangles":
            {
                // Columns step half a side and the parity of col + row flips the triangle, so
                // adjacent triangles share edges; a = 1 gives side 1.3 and height ≈ 1.126.
                double side = a * 1.3, th = side * Math.Sqrt(3) / 2;
                for (int row = 0; row * th <= H; row++)
                for (int col = -2; col * side / 2 <= W; col++)
                {
                    double tx = w.x0 + col * side / 2, ty = w.y0 + row * th;
                    bool up = ((col + row) & 1) == 0;
                    List<V2> tri = up
                        ? new List<V2> { new V2(tx, ty), new V2(tx + side, ty), new V2(tx + side / 2, ty + th) }
                        : new List<V2> { new V2(tx, ty + th), new V2(tx + side / 2, ty), new V2(tx + side, ty + th) };
                    if (w.Inside(tri)) yield return MakeCell(tri, up ? Math.PI / 2 : -Math.PI / 2, 3);
                }
                break;
            }
            /* Hexagonal + triangles: each hexagon split into three rhombi meeting at its centre */
            case "Hexagonal + triangles":
            {
                // Spacing √3·R sets hexagons flat to flat; each hexagon yields three
                // quadrilaterals of the centre and three consecutive vertices, the last wrapping
                // through index 0 by the modulo.
                double R = a * 0.9, dx = Math.Sqrt(3) * R;
                for (int row = 0; row * (1.5 * R) <= H + 2 * R; row++)
                for (int col = -1; col * dx <= W + dx; col++)
                {
                    V2 c = new(w.x0 + col * dx + ((row & 1) == 1 ? dx / 2 : 0), w.y0 + row * 1.5 * R);
                    List<V2> hex = Geo.RegularPolygon(c, R, 6, Math.PI / 6);
                    for (int j = 0; j < 3; j++)
                    {
                        List<V2> tri = new() { c, hex[2 * j], hex[2 * j + 1], hex[(2 * j + 2) % 6] };
                        // The cell angle points from the centre to the middle vertex of its
                        // quadrilateral.
                        V2 d = hex[2 * j + 1] - c;
                        if (w.Inside(tri)) yield return MakeCell(tri, Math.Atan2(d.Y, d.X), 2);
                    }
                }
                break;
            }
            /* octagons on an a-grid with small squares in the gaps between them */
            case "Square Baker's":
            {
                // s is the octagon side for which s(1 + √2) = a, so octagons touch across the
                // grid; Rc is that octagon's circumradius and b1 = s/√2 the circumradius of a
                // square of side s. With a = 1: s ≈ 0.414, Rc ≈ 0.541, b1 ≈ 0.293.
                double s = a / (1 + Math.Sqrt(2));
                double Rc = s / (2 * Math.Sin(Math.PI / 8)), b1 = s / Math.Sqrt(2);
                for (int row = 0; row * a <= H + a; row++)
                for (int col = 0; col * a <= W + a; col++)
                {
                    V2 c = new(w.x0 + a / 2 + col * a, w.y0 + a / 2 + row * a);
                    List<V2> oct = Geo.RegularPolygon(c, Rc, 8, Math.PI / 8);
                    if (w.Inside(oct)) yield return MakeCell(oct, 0, 8);
                    // The gap square is centred on the grid corner between four octagons.
                    List<V2> square = Geo.RegularPolygon(c + new V2(a / 2, a / 2), b1, 4, 0);
                    if (w.Inside(square)) yield return MakeCell(square, Math.PI / 4, 4);
                }
                break;
            }
            default:
                // Only whole squares of side a are kept, and the leftover margin is split evenly;
                // with W = 10 and a = 3 there are three columns and cx = x0 + 0.5.
                for (int row = 0; (row + 1) * a <= H + 1e-9; row++)
                for (int col = 0; (col + 1) * a <= W + 1e-9; col++)
                {
                    double cx = w.x0 + (W - Math.Floor(W / a) * a) / 2, cy = w.y0 + (H - Math.Floor(H / a) * a) / 2;
                    List<V2> t = Geo.Rect(cx + col * a, cy + row * a, cx + (col + 1) * a, cy + (row + 1) * a);
                    if (w.Inside(t)) yield return MakeCell(t, 0, 4);
                }
                break;
        }
    }

    private static V2 Dir(double ang) => V2.FromAngle(ang);
    private static List<V2> Circle(V2 c, double r, int n) => Geo.Circle(c, r, n);

    /// <summary>
    /// Builds an n-bladed star with three vertices per blade: an inner point on the bisector
    /// between blades and two tip corners hw either side of the blade axis at distance len. bd = hw
    /// / sin(π/n) is where the offset edges of neighbouring blades meet; n = 4, hw = 0.1 gives bd ≈
    /// 0.141. hw is capped at 0.45·len.
    /// </summary>
    private static List<V2> Blades(V2 c, int n, double len, double hw, double rot)
    {
        hw = Math.Min(hw, len * 0.45);
        double a = Math.PI / n, bd = hw / Math.Sin(a);
        List<V2> pts = new();
        for (int k = 0; k < n; k++)
        {
            double aa = rot + k * 2 * Math.PI / n;
            V2 d = Dir(aa), pe = d.Perp;
            pts.Add(c + Dir(aa - a) * bd); pts.Add(c + d * len - pe * hw); pts.Add(c + d * len + pe * hw);
        }
        return pts;
    }
    /// <summary>
    /// Samples seg + 1 points from r0 to r1 along axis with half-width hw·sin(πf), which is zero at
    /// both ends. The reversed second side skips its first and last points because they coincide
    /// with the first side's ends, so seg = 8 gives 16 vertices.
    /// </summary>
    private static List<V2> Lens(V2 c, V2 axis, double r0, double r1, double hw, int seg)
    {
        V2 pe = axis.Perp; List<V2> a = new(), b = new();
        for (int k = 0; k <= seg; k++)
        {
            double f = (double)k / seg, h = hw * Math.Sin(Math.PI * f);
            V2 pt = c + axis * (r0 + (r1 - r0) * f);
            a.Add(pt + pe * h); b.Add(pt - pe * h);
        }
        b.Reverse();
        a.AddRange(b.Skip(1).Take(b.Count - 2));
        return a;
    }

    /// <summary>Motif outlines for one cell. size scales against the cell's in-radius less half
    /// the rib, shape varies the motif's proportions, turn is added to the cell angle in radians.</summary>
    internal static IEnumerable<List<V2>> Motif(string motif, Cell cell, double size, double shape,
        double turn, double rib, bool low)
    {
        // Motif sizes come from the tile's in-radius less half the rib, shrunk by size clamped to
        // [0, 1]; in-radius 0.5, rib 0.1, size 0.8 gives s = 0.36. Cells too small for the rib, or
        // motifs below max(0.35·rib, 0.012), yield nothing.
        double rib_ = Geo.InRadius(cell.Tile) - rib / 2;
        if (rib_ <= 0) yield break;
        double s = rib_ * Math.Max(0, Math.Min(1, size));
        if (s < Math.Max(rib * 0.35, 0.012)) yield break;
        V2 c = cell.C;
        double rot = cell.Ang + turn;
        int nc = low ? 16 : 32;
        switch (motif)
        {
            /* solid fill: the cell retracted to the rib — tiled, the rib a grid */
            case "Solid fill":
            {
                // Solid fill ignores s: it insets the tile by half the rib, scales by size clamped
                // to [0.05, 1], and rounds corners only when shape exceeds 0.05.
                List<V2> p = Geo.InsetConvex(cell.Tile, rib / 2);
                if (p.Count < 3) yield break;
                p = Geo.Scale(p, c, Math.Max(0.05, Math.Min(1, size)));
                if (Math.Abs(turn) > 1e-6) p = Geo.Rotate(p, c, turn);
                yield return shape > 0.05 ? RoundCorners(p, shape, low) : p;
                break;
            }
            case "Circle": yield return Circle(c, s, nc); break;
            case "C-lobe":
            {
                // Yields two open arcs of radius s facing opposite ways; each spans ±Rb, where Rb
                // = acos(bulge/s) narrows as wd grows. With s = 1 and wd = 0.5, Rb ≈ 1.318 rad.
                double wd = Math.Min(s * 0.95, rib * 0.5 + shape * s * 0.95);
                V2 t = Dir(rot + Math.PI / 2);
                foreach (int sgn in new[] { 1, -1 })
                {
                    double bulge = wd / 2, Rb = Math.Acos(Math.Min(0.999, bulge / s));
                    double phi = Math.Atan2(t.Y * sgn, t.X * sgn);
                    List<V2> ring = new();
                    for (int k = 0; k <= nc / 2; k++) ring.Add(c + Dir(phi - Rb + 2 * Rb * k / (nc / 2)) * s);
                    yield return ring;
                }
                break;
            }
            // Blade counts are 3, 4 and 6; the X-cross is turned a further 45°.
            case "Pinwheel": yield return Blades(c, 3, s, rib * 0.25 + (0.07 + 0.2 * shape) * s, rot); break;
            case "X-cross": yield return Blades(c, 4, s, rib * 0.25 + (0.07 + 0.22 * shape) * s, rot + Math.PI / 4); break;
            case "Ferris wheel": yield return Blades(c, 6, s, rib * 0.2 + (0.05 + 0.13 * shape) * s, rot); break;
            case "Almond cross":
            {
                // Symmetry 6 or more gives six lobes, 3 gives three, anything else four, and 8
                // then overrides to eight; more than four lobes are made 20% narrower.
                int lobes = cell.Sym >= 6 ? 6 : cell.Sym == 3 ? 3 : 4;
                if (cell.Sym == 8) lobes = 8;
                double wd = (0.10 + 0.28 * shape) * s * (lobes > 4 ? 0.8 : 1.0);
                for (int k = 0; k < lobes; k++)
                    yield return Lens(c, Dir(rot + k * 2 * Math.PI / lobes), s * 0.22, s, wd, low ? 8 : 14);
                break;
            }
            case "Star":
            {
                // Alternates 2·sym points between radius s and an inner radius running from 0.22s
                // to 0.70s as shape goes from 0 to 1.
                int sym = cell.Sym == 8 ? 8 : cell.Sym >= 6 ? 6 : cell.Sym == 3 ? 3 : 4, n = 2 * sym;
                double inner = s * (0.22 + 0.48 * shape);
                List<V2> pts = new();
                for (int k = 0; k < n; k++) pts.Add(c + Dir(rot + k * Math.PI / sym) * (k % 2 == 0 ? s : inner));
                yield return pts;
                break;
            }
            case "Half-moon":
                // The lens starts s behind the centre and runs 2s along the angle, so it is
                // centred on c.
                yield return Lens(c - Dir(rot) * s, Dir(rot), 0, 2 * s, (0.12 + 0.4 * shape) * s, low ? 10 : 18);
                break;
            /* two bars splayed by the spread angle, joined at a point behind the centre */
            case "Cusped":
            {
                // Spread runs from 40° to 130°; di = w / sin(spread/2) puts the two joint points
                // on the centre line where the bar edges cross.
                double spread = (40 + 90 * shape) * Math.PI / 180, w = rib * 0.25 + 0.11 * s;
                V2 r = Dir(rot); V2 mid = c - r * s * 0.5;
                V2 a1 = Dir(rot + spread / 2), a2 = Dir(rot - spread / 2);
                double R = s * 1.35, di = w / Math.Sin(spread / 2);
                // Each bar's normal is flipped to point away from the other bar so the outline's
                // vertices run in a consistent order.
                V2 p1 = a1.Perp; if (p1.Dot(a2) > 0) p1 *= -1;
                V2 p2 = a2.Perp; if (p2.Dot(a1) > 0) p2 *= -1;
                yield return new List<V2> { mid + a1 * R + p1 * w, mid - r * di,
                    mid + a2 * R + p2 * w, mid + a2 * R - p2 * w, mid + r * di, mid + a1 * R - p1 * w };
                break;
            }
            case "Crescent":
            {
                // The gap of angle span is centred on rot - π/2, leaving an arc of 2π - span, 340°
                // at shape 0. The band is cut thick, and the inner radius never drops below 0.15s.
                double cut = Math.Max(rib * 0.5, 0.24 * s), span = (20 + 150 * shape) * Math.PI / 180;
                double a0 = rot - Math.PI / 2 + span / 2, a1 = rot - Math.PI / 2 + 2 * Math.PI - span / 2;
                List<V2> pts = new();
                for (int k = 0; k <= nc; k++) pts.Add(c + Dir(a0 + (a1 - a0) * k / nc) * s);
                for (int k = nc; k >= 0; k--) pts.Add(c + Dir(a0 + (a1 - a0) * k / nc) * Math.Max(s * 0.15, s - cut));
                yield return pts;
                break;
            }
            case "Sliver":
            {
                V2 axis = Dir(rot); double w = Math.Max(rib * 0.3, (0.08 + 0.22 * shape) * s);
                // The spine ends sit s - w from the centre, and the capsule is given width 2w.
                yield return Geo.Capsule(c - axis * (s - w), c + axis * (s - w), w * 2, low ? 4 : 8);
                break;
            }
            case "Diamond":
            {
                V2 axis = Dir(rot), perp = axis.Perp;
                // The diamond is 2s long and its half-width grows from 0.25s to 0.95s with shape.
                double halfw = s * (0.25 + 0.7 * shape);
                yield return new List<V2> { c + axis * s, c + perp * halfw, c - axis * s, c - perp * halfw };
                break;
            }
        }
    }

    /// <summary>Replaces every vertex with a quadratic curve between two points trimmed back along
    /// its edges; the trim is up to half the shortest edge, scaled by amount.</summary>
    private static List<V2> RoundCorners(List<V2> p, double amount, bool low)
    {
        // Trimming by at most half the shortest edge keeps the two trims on any edge from
        // overlapping. Each vertex becomes k + 1 points on a quadratic curve whose control point
        // is the corner. A unit square at amount 1 trims 0.5, so neighbouring curves meet at the
        // edge midpoints; the 1e-9 floor guards zero-length edges.
        int n = p.Count;
        if (n < 3) return p;
        double el = double.MaxValue;
        for (int i = 0; i < n; i++)
        {
            el = Math.Min(el, (p[(i + 1) % n] - p[i]).Length);
        }
        double trim = el * 0.5 * Math.Max(0, Math.Min(1, amount));
        int k = low ? 3 : 6;
        List<V2> o = new();
        for (int i = 0; i < n; i++)
        {
            V2 prev = p[(i - 1 + n) % n], cur = p[i], nxt = p[(i + 1) % n];
            V2 a = cur + (prev - cur) * (trim / Math.Max(1e-9, (prev - cur).Length));
            V2 b = cur + (nxt - cur) * (trim / Math.Max(1e-9, (nxt - cur).Length));
            for (int j = 0; j <= k; j++)
            {
                double u = (double)j / k;
                o.Add(a * ((1 - u) * (1 - u)) + cur * (2 * u * (1 - u)) + b * (u * u));
            }
        }
        return o;
    }

    /// <summary>
    /// The centroid is taken from the tile as passed, before its winding is made counter-clockwise.
    /// </summary>
    internal static Cell MakeCell(List<V2> tile, double ang, int sym) => new() { C = Geo.Centroid(tile), Tile = Geo.EnsureCcw(tile), Ang = ang, Sym = sym };
}
