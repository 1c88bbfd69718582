using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Tortabex.PatternLab;

/// <summary>
/// Turns an authored <see cref="CustomPatternDefinition"/> into regular generator output: each
/// authored shape's outline is split into its outer regions, those regions are repeated over the
/// stencil print area (grid, staggered, hexagonal or alternating-mirror placement, or a single
/// authored area), clipped to the print area, de-duplicated and merged where they touch.
/// </summary>
public static class CustomPatternEngine
{
    public const double MmPerFt = 304.8;

    // flattening / coincidence tolerance
    const double Tolerance = 0.05;
    // pieces: discard sliver results below this area
    const double MinArea = 1.0;

    // ---- the engine ------------------------------------------------------------------

    /// <summary>Arrange the authored vectors over the stencil print area and fill
    /// <paramref name="res"/> with the resulting pieces.</summary>
    internal static void Generate(LabSettings s, double margin, LabResult res)
    {
        var def = s.Custom;
        if (def == null || def.Shapes.Count == 0) return;
        double k = MmPerFt;

        // Fade scales each copy by the same field the built-in generators fade on.
        Func<V2, double> fadeAt = null;
        if (s.CustomFade > 0)
        {
            var field = Fields.Build(s);
            fadeAt = c => FadeScale(field(c.X / k, c.Y / k), s.CustomFade);
        }

        // The print area is inset by the margin on every side, and all layout work runs in
        // millimetres.
        var layout = Arrange(def, margin * k, margin * k, (s.Width - margin) * k, (s.Height - margin) * k,
            Math.Max(1, s.MaxPieces), s.LowDetail, scaleAt: fadeAt);
        int invalid = 0;
        foreach (var piece in layout.Pieces)
        {
            var ft = piece.Pts.Select(v => new V2(v.X / k, v.Y / k)).ToList();
            // Pieces are checked again in feet: 0.0012 ft² is about 111 mm², well above MinArea in
            // mm².
            if (Math.Abs(Geo.SignedArea(ft)) < 0.0012) { invalid++; continue; }
            if (piece.Solid) res.Solids.Add(new LabPiece(ft, 1d, 0));
            else res.Holes.Add(new LabPiece(ft, 1d, 0));
        }
        string warning = layout.Warning;
        // The sliver warning appears only when more than a quarter of the pieces were dropped, so
        // an odd small loss goes unreported.
        if (invalid > 0 && invalid * 4 > layout.Pieces.Count)
            warning = (warning == null ? "" : warning + " · ") +
                      (invalid == 1 ? "1 piece" : $"{invalid} pieces") +
                      " removed as sub-minimum slivers of the source geometry.";
        res.Warning = warning;
    }

    /// <summary>
    /// Split an authored shape's outline into the regions it paints: its paths (open strokes widened
    /// into a band) are unioned into one silhouette, and each outer ring of that silhouette becomes
    /// its own region. <paramref name="islands"/> counts the enclosed interiors that were filled.
    /// </summary>
    public static List<List<V2>> Regions(CustomShape shape, bool lowDetail, out int islands)
    {
        islands = 0;
        if (shape == null || shape.Problem() != null)
            return new List<List<V2>>();

        var g = Polyline(shape.Outline(lowDetail), shape.IsClosed);
        if (!shape.IsClosed)
        {
            // open strokes are cut as a widened band
            var pen = new Pen(Brushes.Black, Math.Max(0.5, shape.StrokeMm))
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            g = g.GetWidenedPathGeometry(pen, Tolerance, ToleranceType.Absolute);
        }
        // Union the source's own paths: overlapping paths become one silhouette before piecing.
        g = Geometry.Combine(g, Geometry.Empty, GeometryCombineMode.Union, null, Tolerance, ToleranceType.Absolute);
        return Outers(g, out islands);
    }

    static List<Base> BaseRegions(CustomPatternDefinition def, bool lowDetail, Layout lay)
    {
        var list = new List<Base>();
        foreach (var shape in def.Shapes)
        {
            var regions = Regions(shape, lowDetail, out int islands);
            lay.IslandsFilled += islands;                     // fully-enclosed interiors, noted by the warning
            // Shapes that yield no region are counted for the warning rather than failing the run.
            if (regions.Count == 0) { lay.Invalid++; continue; }
            foreach (var poly in regions)
                list.Add(new Base { Pts = poly, Solid = shape.Role == CustomRole.Solid,
                    Box = Geo.Bounds(poly) });
        }
        return list;
    }

    /// <summary>Copy scale for a fade field value: 1 without fade, otherwise shrinking towards
    /// 0.1 as the field falls.</summary>
    internal static double FadeScale(double field, double fade) =>
        fade <= 0 ? 1 : Math.Max(0.1, 1 - Math.Min(1, fade) * (1 - Fields.Clamp01(field)));

    /// <summary>Scale <paramref name="pts"/> about <paramref name="c"/> by <paramref name="k"/>,
    /// in place.</summary>
    internal static void ScaleAbout(List<V2> pts, V2 c, double k)
    {
        for (int i = 0; i < pts.Count; i++)
            pts[i] = new V2(c.X + (pts[i].X - c.X) * k, c.Y + (pts[i].Y - c.Y) * k);
    }

    /// <summary>Tile a custom definition over the print area and return the arranged pieces.
    /// Shared by the generator run and previews so both produce the same geometry.</summary>
    public static Layout Arrange(CustomPatternDefinition def,
        double x0, double y0, double x1, double y1, int maxPieces, bool lowDetail,
        bool clip = true, V2? latticeOrigin = null, Func<V2, double> scaleAt = null)
    {
        var lay = new Layout();
        if (def == null || x1 - x0 < 1 || y1 - y0 < 1) return lay;
        var bases = BaseRegions(def, lowDetail, lay);
        if (bases.Count == 0) return lay;

        var pieces = new List<Piece>();
        bool emitCapped;
        foreach (var cop in Placements(def, x0, y0, x1, y1, bases.Select(b => b.Box),
            Math.Max(1, maxPieces / Math.Max(1, bases.Count)) + 1, out emitCapped, latticeOrigin))
        {
            foreach (var b in bases)
            {
                var p = new List<V2>(b.Pts.Count);
                foreach (var v in b.Pts) p.Add(cop.Map(v));
                // A negative determinant means the transform mirrors the copy, which flips
                // winding. Reversing the points keeps the original orientation.
                if (cop.Det < 0) p.Reverse();
                if (scaleAt != null)
                {
                    // per-copy sizing about the copy's own centroid
                    var mark = Geo.Centroid(p);
                    double ks = scaleAt(mark);
                    // Scales at or near 1 are skipped so that unfaded copies keep their exact
                    // coordinates.
                    if (ks < 0.999) ScaleAbout(p, mark, ks);
                }
                pieces.Add(new Piece(p, b.Solid));
            }
            // Raw pieces may run to twice the limit, since clipping, deduplication and merging
            // will still shrink the set.
            if (pieces.Count > maxPieces * 2) { lay.Truncated = true; break; }
        }
        if (emitCapped) lay.Truncated = true;
        // pieces crossing the window are cut in place; each cut outer becomes its own piece
        var outers = new List<Piece>(pieces.Count);
        var clipRect = clip ? new RectangleGeometry(new Rect(x0, y0, x1 - x0, y1 - y0)) : null;
        foreach (var p in pieces)
        {
            var box = Geo.Bounds(p.Pts);
            // A copy is dropped only when its box lies wholly outside. Boxes that merely touch an
            // edge are also treated as outside.
            if (clip && (box.maxX <= x0 || box.minX >= x1 || box.maxY <= y0 || box.minY >= y1)) continue;  // off-stencil repeat copy
            // Pieces fully inside the window skip the costly geometry intersection.
            if (!clip || (box.minX >= x0 && box.maxX <= x1 && box.minY >= y0 && box.maxY <= y1)) { outers.Add(p); continue; }  // fully inside
            var cut = Geometry.Combine(Polyline(p.Pts, true), clipRect, GeometryCombineMode.Intersect, null, Tolerance, ToleranceType.Absolute);
            foreach (var o in Outers(cut, out _)) outers.Add(new Piece(o, p.Solid));
        }
        // Drop stacked duplicates: pieces of the same kind with the same centroid and area.
        var uniq = new HashSet<(bool, long, long, long)>();
        var deduped = new List<Piece>(outers.Count);
        foreach (var p in outers)
        {
            double ar = Math.Abs(Geo.SignedArea(p.Pts));
            if (ar < MinArea) continue;
            var ctr = Geo.Centroid(p.Pts);
            // The dedup key quantises the centroid to 0.05 mm (×20) and the area to whole units,
            // so stacked copies from overlapping placements collapse into one.
            if (!uniq.Add((p.Solid, (long)Math.Round(ctr.X * 20), (long)Math.Round(ctr.Y * 20), (long)Math.Round(ar)))) continue;
            deduped.Add(p);
        }
        lay.Pieces = Merge(deduped, lay);
        // Merging and clipping can leave clockwise rings and near-collinear points, so pieces are
        // normalised before the final area filter.
        foreach (var p in lay.Pieces) p.Pts = Geo.Clean(Geo.EnsureCcw(p.Pts), 0.3);
        lay.Pieces.RemoveAll(p => p.Pts.Count < 3 || Math.Abs(Geo.SignedArea(p.Pts)) < MinArea);
        if (lay.Pieces.Count > maxPieces)
        {
            // This hard cap keeps the first pieces in merge-group order, not in any spatial order.
            lay.Pieces = lay.Pieces.Take(maxPieces).ToList();
            lay.Truncated = true;
        }
        return lay;
    }

    /// <summary>
    /// Enumerate repeat-copy transforms.
    /// <paramref name="latticeOrigin"/> overrides the group's own offset as the lattice anchor.
    /// </summary>
    public static IEnumerable<Affine2> Placements(CustomPatternDefinition def, double x0, double y0, double x1, double y1,
        IEnumerable<(double minX, double minY, double maxX, double maxY)> shapeBoxes, int maxCopies, out bool truncated,
        V2? latticeOrigin = null)
    {
        truncated = false;
        var list = new List<Affine2>();
        double WW = x1 - x0, HH = y1 - y0;
        var cen = new V2((x0 + x1) / 2, (y0 + y1) / 2);

        // Authored areas set their own size and position; the style only decides
        // distribution and contain/stretch behavior.
        if (def.Mode == CustomMode.Freeform)
        {
            // Authored area size is floored at 1 so that Contain and Stretch never divide by zero.
            double aw = Math.Max(1, def.AreaWidth), ah = Math.Max(1, def.AreaHeight);
            double cx = aw / 2, cy = ah / 2;
            double sx = 1, sy = 1;
            if (def.Placement == CustomPlacement.Contain) sx = sy = Math.Min(WW / aw, HH / ah);
            else if (def.Placement == CustomPlacement.Stretch) { sx = WW / aw; sy = HH / ah; }
            list.Add(new Affine2(sx, 0, 0, sy, cen.X - sx * cx, cen.Y - sy * cy));
            return list;
        }

        // Scale is floored at 0.05 and each step at 1 mm, so the lattice can never collapse into
        // an unbounded loop.
        double sc = Math.Max(0.05, def.Scale);
        double tw = Math.Max(1, def.TileWidth), th = Math.Max(1, def.TileHeight);
        double pxStep = Math.Max(1, (tw + def.SpacingX) * sc);
        double pyStep = Math.Max(1, (th + def.SpacingY) * sc);
        bool byRows = def.RepeatDirection == CustomRepeatDirection.Rows;

        bool hexagonal = def.Distribution == CustomDistribution.Hexagonal;
        bool staggerFamily = def.Distribution == CustomDistribution.Staggered || hexagonal;
        bool staggerRows = def.StaggerRows || (staggerFamily && byRows);
        bool staggerCols = def.StaggerColumns || (staggerFamily && !byRows);
        // Hexagonal packing tightens the stacking axis to three quarters of the step. With a 40 mm
        // step and the columns staggered, columns sit 30 mm apart.
        double colStep = hexagonal && !byRows ? pxStep * 0.75 : pxStep;
        double rowStep = hexagonal && byRows ? pyStep * 0.75 : pyStep;
        bool alternatingMirror = def.Distribution == CustomDistribution.AlternatingMirror;

        var rot = Affine2.RotateAbout(cen, def.RotationDeg);
        var invRot = Affine2.RotateAbout(cen, -def.RotationDeg);
        V2 origin = latticeOrigin ?? new V2(x0 + def.OffsetX, y0 + def.OffsetY);

        // window bounds in lattice space (rotated back, origin-relative)
        double uMin = double.MaxValue, vMin = double.MaxValue, uMax = double.MinValue, vMax = double.MinValue;
        foreach (var corner in new[] { new V2(x0, y0), new V2(x1, y0), new V2(x1, y1), new V2(x0, y1) })
        {
            var sp = invRot.Map(corner) - origin;
            uMin = Math.Min(uMin, sp.X); vMin = Math.Min(vMin, sp.Y);
            uMax = Math.Max(uMax, sp.X); vMax = Math.Max(vMax, sp.Y);
        }

        // shape extents in tile space
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var (bminX, bminY, bmaxX, bmaxY) in shapeBoxes)
        {
            minX = Math.Min(minX, bminX); minY = Math.Min(minY, bminY);
            maxX = Math.Max(maxX, bmaxX); maxY = Math.Max(maxY, bmaxY);
        }
        if (minX > maxX || minY > maxY) return list;             // no visible shapes
        // Mirroring reflects the tile across its own width, so the extent [minX, maxX] becomes [tw
        // − maxX, tw − minX]. With tw = 100 and shapes at 10..30, the result is 70..90.
        double localMinX = def.MirrorX ? tw - maxX : minX, localMaxX = def.MirrorX ? tw - minX : maxX;
        double localMinY = def.MirrorY ? th - maxY : minY, localMaxY = def.MirrorY ? th - minY : maxY;
        if (alternatingMirror)
        {
            // Alternating mirror mixes plain and mirrored copies, so the extent has to cover both
            // at once.
            localMinX = Math.Min(minX, tw - maxX); localMaxX = Math.Max(maxX, tw - minX);
            localMinY = Math.Min(minY, th - maxY); localMaxY = Math.Max(maxY, th - minY);
        }

        // The low bound reaches back by the shape's far edge, and by a further half step when rows
        // are staggered, so copies that start left of the window but still reach into it are
        // visited.
        double ci0 = Math.Floor((uMin - localMaxX * sc - (staggerRows ? pxStep / 2 : 0)) / colStep);
        // The high bound only needs the shape's near edge: a copy whose left side is already past
        // uMax cannot touch the window.
        double ci1 = Math.Ceiling((uMax - localMinX * sc) / colStep);
        double ri0 = Math.Floor((vMin - localMaxY * sc - (staggerCols ? pyStep / 2 : 0)) / rowStep);
        double ri1 = Math.Ceiling((vMax - localMinY * sc) / rowStep);
        // Bounds are checked as doubles before the int casts, because a tiny step over a huge
        // window would overflow the loop indices.
        if (ci0 <= int.MinValue || ri0 <= int.MinValue || ci1 >= int.MaxValue || ri1 >= int.MaxValue
            || (def.NativeLines && (ci1 - ci0 + 1) * (ri1 - ri0 + 1) > 1_000_000))
        { truncated = true; return list; }
        int cMin = (int)ci0, cMax = (int)ci1, rMin = (int)ri0, rMax = (int)ri1;

        double cells = (ci1 - ci0 + 1) * (ri1 - ri0 + 1);
        // With normal pieces a grid of more than four times the copy budget is flagged as
        // truncated even before the budget is hit, since the budget will probably run out partway.
        if (!def.NativeLines && cells > (long)maxCopies * 4) truncated = true;   // probable overrun, flagged up-front

        var cop = new V2(tw / 2, th / 2);
        for (int rj = rMin; rj <= rMax; rj++)
            for (int ci = cMin; ci <= cMax; ci++)
            {
                // Double modulo keeps parity right for negative indices: with -3, -3 % 2 is -1,
                // and (-1 + 2) % 2 gives 1, so the index counts as odd.
                bool oddR = (rj % 2 + 2) % 2 == 1, oddC = (ci % 2 + 2) % 2 == 1;
                double px = ci * colStep + (staggerRows && oddR ? pxStep / 2 : 0);
                double py = rj * rowStep + (staggerCols && oddC ? pyStep / 2 : 0);
                bool mx = def.MirrorX ^ (alternatingMirror && oddC);
                bool my = def.MirrorY ^ (alternatingMirror && oddR);

                // reject in column- / row-space before touching the path geometry
                if (px + (mx ? tw - minX : maxX) * sc <= uMin || px + (mx ? tw - maxX : minX) * sc >= uMax) continue;
                if (py + (my ? th - minY : maxY) * sc <= vMin || py + (my ? th - maxY : minY) * sc >= vMax) continue;

                var src = new Affine2(sc, 0, 0, sc, origin.X + px, origin.Y + py);
                // The mirror is applied about the tile centre before scale and offset, so a
                // mirrored copy stays in its own cell.
                if (mx || my) src = src.After(Affine2.ScaleAbout(cop, mx ? -1 : 1, my ? -1 : 1));
                var world = rot.After(src);

                // exact test: transformed copy bounds against the stencil window
                var wc = world.Map(new V2((minX + maxX) / 2, (minY + maxY) / 2));
                // These are half-extents of the transformed bounding box. The absolute matrix
                // terms give the axis-aligned size of a rotated box.
                double hu = (Math.Abs(world.A) * (maxX - minX) + Math.Abs(world.B) * (maxY - minY)) / 2;
                double hv = (Math.Abs(world.C) * (maxX - minX) + Math.Abs(world.D) * (maxY - minY)) / 2;
                if (wc.X + hu <= x0 || wc.X - hu >= x1 || wc.Y + hv <= y0 || wc.Y - hv >= y1) continue;

                list.Add(world);
                // Reaching the copy cap stops the enumeration at once and reports truncation.
                if (list.Count >= maxCopies) { truncated = true; return list; }
            }
        return list;
    }

    /// <summary>
    /// Merge pieces of the same kind (solid or hole) whose outlines touch within
    /// <see cref="Tolerance"/> into one piece per connected group.
    /// </summary>
    static List<Piece> Merge(List<Piece> pieces, Layout lay)
    {
        int n = pieces.Count;
        if (n < 2) return pieces;
        var boxes = pieces.Select(p => Geo.Bounds(p.Pts)).ToArray();   // (minX, minY, maxX, maxY)
        var parent = Enumerable.Range(0, n).ToArray();
        // Find uses path halving: each step links the node to its grandparent, which keeps the
        // trees shallow.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        // sweep in minX order so only x-neighbours are tested
        var order = Enumerable.Range(0, n).OrderBy(i => boxes[i].minX).ToArray();
        for (int a = 0; a < n; a++)
        {
            int i = order[a];
            for (int b = a + 1; b < n; b++)
            {
                int j = order[b];
                // Candidates are sorted by minX, so once one starts past this box's right edge
                // plus tolerance, all later ones do too.
                if (boxes[j].minX > boxes[i].maxX + Tolerance) break;          // past every remaining candidate
                if (pieces[i].Solid != pieces[j].Solid) continue;              // solids only merge with solids; holes with holes
                if (boxes[j].minY > boxes[i].maxY + Tolerance || boxes[j].maxY < boxes[i].minY - Tolerance) continue;
                if (Find(i) == Find(j)) continue;                              // already one group
                // Root is linked to root so whole groups join, not single members.
                if (Geo.PolygonGap(pieces[i].Pts, pieces[j].Pts) <= Tolerance) parent[Find(i)] = Find(j);
            }
        }
        var groups = new Dictionary<int, List<int>>();
        for (int k = 0; k < n; k++)
        {
            int r = Find(k);
            if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<int>();
            g.Add(k);
        }
        var result = new List<Piece>(groups.Count);
        foreach (var g in groups.Values)
        {
            if (g.Count == 1) { result.Add(pieces[g[0]]); continue; }
            var group = Polyline(pieces[g[0]].Pts, true);
            for (int k = 1; k < g.Count; k++)
                group = Geometry.Combine(group, Polyline(pieces[g[k]].Pts, true), GeometryCombineMode.Union, null, Tolerance, ToleranceType.Absolute);
            lay.Merged += g.Count - 1;
            // Uniting touching pieces can enclose new gaps. Those inner rings are filled and
            // counted, not cut.
            foreach (var o in Outers(group, out int islands)) { lay.IslandsFilled += islands; result.Add(new Piece(o, pieces[g[0]].Solid)); }
        }
        return result;
    }

    // ---- geometry helpers ------------------------------------------------------------

    /// <summary>Frozen polyline geometry through <paramref name="pts"/>.</summary>
    internal static Geometry Polyline(IList<V2> pts, bool closed)
    {
        var p = new StreamGeometry { FillRule = FillRule.Nonzero };
        if (pts.Count == 0) return p;
        using (var ctx = p.Open())
        {
            ctx.BeginFigure(new Point(pts[0].X, pts[0].Y), closed, closed);
            ctx.PolyLineTo(pts.Skip(1).Select(v => new Point(v.X, v.Y)).ToList(), true, false);
        }
        p.Freeze();
        return p;
    }

    /// <summary>Flattened rings of <paramref name="g"/> whose area is at least
    /// <paramref name="minArea"/>.</summary>
    internal static List<List<V2>> Rings(Geometry g, double minArea = 1.0)
    {
        var rings = new List<List<V2>>();
        if (g == null || g.IsEmpty()) return rings;
        foreach (var fig in g.GetFlattenedPathGeometry(Tolerance, ToleranceType.Absolute).Figures)
        {
            var list = new List<V2> { new V2(fig.StartPoint.X, fig.StartPoint.Y) };
            foreach (var seg in fig.Segments)
            {
                if (seg is LineSegment line)
                    list.Add(new V2(line.Point.X, line.Point.Y));
                else if (seg is PolyLineSegment poly)
                    foreach (var pt in poly.Points) list.Add(new V2(pt.X, pt.Y));
            }
            // Flattened closed figures may repeat the start point at the end. It is removed so the
            // ring has no zero-length edge.
            if (list.Count > 1 && (list[0] - list[list.Count - 1]).Length < 1e-6) list.RemoveAt(list.Count - 1);
            if (list.Count >= 3 && Math.Abs(Geo.SignedArea(list)) >= minArea) rings.Add(list);
        }
        return rings;
    }

    /// <summary>Outer (non-island) rings of a region, CCW: a ring contained by an even number of
    /// larger rings. <paramref name="islands"/> counts the others.</summary>
    static List<List<V2>> Outers(Geometry g, out int islands)
    {
        islands = 0;
        var all = Rings(g).OrderByDescending(l => Math.Abs(Geo.SignedArea(l))).ToList();
        var outers = new List<List<V2>>();
        for (int i = 0; i < all.Count; i++)
        {
            int depth = 0;
            // Rings are sorted by descending area, so only larger rings can contain ring i.
            // Testing its first vertex is enough because the rings do not cross.
            for (int j = 0; j < i; j++) if (Geo.PointInPolygon(all[i][0], all[j])) depth++;
            if (depth % 2 == 0) outers.Add(Geo.EnsureCcw(all[i]));
            else islands++;
        }
        return outers;
    }

    public sealed class Piece { public List<V2> Pts; public bool Solid; public Piece(List<V2> pts, bool solid) { Pts = pts; Solid = solid; } }

    sealed class Base
    {
        public List<V2> Pts;
        public bool Solid;
        public (double minX, double minY, double maxX, double maxY) Box;
    }

    public sealed class Layout
    {
        public List<Piece> Pieces = new();
        public bool Truncated;
        public string Warning         // caveats for the panel (null = a clean output)
        {
            get
            {
                var w = new List<string>();
                if (Truncated) w.Add("stopped at the piece limit");
                if (Invalid > 0) w.Add(Invalid == 1
                    ? "1 shape dropped — offset too small for the art's detail"
                    : $"{Invalid} shapes dropped — offset too small for the art's detail");
                if (IslandsFilled > 0) w.Add("enclosed interiors filled");
                return w.Count == 0 ? null : string.Join(" · ", w);
            }
        }
        public int Merged;
        public int Invalid;      // shapes that produced no region
        public int IslandsFilled; // enclosed interiors that were filled
    }
}
