/*
 * Turns a custom pattern's shapes into region pieces clipped to a surface made of an outer ring
 * minus its openings. Generate turns closed shapes and widened open strokes into WPF geometries
 * and sorts them into solids or openings. It can then repeat them over a tiled placement grid and
 * scale each piece by a fade field. Openings inside the surface become holes and the rest becomes
 * panels, while solids are clipped to the surface. Pieces splits each result into outer rings with
 * inner loops scaled back by 1/K, and PrepareRevitEdges then removes or rejects edges at or below
 * the short-curve length.
 */
namespace Tortabex.PatternLab;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using static Tortabex.PatternLab.Geo;

/// <summary>Builds model-line output regions from a custom pattern.</summary>
internal static class ModelLineRegions {
    /// <summary>
    /// Input coordinates are multiplied by K before any boolean work, and Pieces divides by K on
    /// the way out, so the 0.05 tolerances apply in the scaled space.
    /// </summary>
    private const double K = 304.8;
    /// <summary>
    /// Every boolean operation flattens curves to the same absolute tolerance of 0.05 scaled units.
    /// </summary>
    private static Geometry Combine(Geometry a, Geometry b, GeometryCombineMode mode) => Geometry.Combine(a, b, mode, null, 0.05, ToleranceType.Absolute);

    /// <summary>
    /// Pairwise reduction halves the list on each pass, so five parts become three, then two, then
    /// one; an empty list gives Geometry.Empty and a single part is returned unchanged.
    /// </summary>
    private static Geometry Union(List<Geometry> parts, CancellationToken cancel) {
        while (parts.Count > 1) {
            cancel.ThrowIfCancellationRequested();
            var next = new List<Geometry>((parts.Count + 1) / 2);
            for (int i = 0; i < parts.Count; i += 2)
                next.Add(i + 1 < parts.Count ? Combine(parts[i], parts[i + 1], GeometryCombineMode.Union) : parts[i]);
            parts = next;
        }
        return parts.Count == 0 ? Geometry.Empty : parts[0];
    }

    internal static LabResult Generate(LabSettings s, CancellationToken cancel = default) {
        LabResult r = new() { PanelRegions = [] };
        var c = s.Custom;
        // With no shapes the result holds only an empty panel list.
        if (c.Shapes.Count == 0) return r;
        // The first ring is the outer boundary, which defaults to a Width by Height rectangle at
        // the origin; any opening rings follow it.
        List<List<V2>> surfaces = [s.Outer ?? Geo.Rect(0, 0, s.Width, s.Height),
            .. s.Openings ?? new List<List<V2>>()];
        // EvenOdd makes each opening ring cut a hole in the outer ring, so the group is the
        // surface minus its openings, scaled by K.
        var boundary = new GeometryGroup { FillRule = FillRule.EvenOdd };
        foreach (var ring in surfaces)
            boundary.Children.Add(CustomPatternEngine.Polyline([.. ring.Select(p => p * K)], true));

        List<Geometry> parts = [], strokes = [];
        foreach (var shape in c.Shapes) {
            cancel.ThrowIfCancellationRequested();
            var geometry = CustomPatternEngine.Polyline(shape.Outline(false), shape.IsClosed);
            // Closed shapes become fill parts; open shapes are used only when StrokeOpenPaths is
            // set and are otherwise dropped.
            if (shape.IsClosed) parts.Add(geometry);
            else if (c.StrokeOpenPaths) {
                // Checked per open shape, so a non-positive width fails only when there is an open
                // path to stroke.
                if (c.StrokeWidth <= 0) throw new InvalidOperationException("Fixable on-screen error: the stroke path width must be positive.");
                var pen = new Pen(Brushes.Black, c.StrokeWidth) {
                    LineJoin = PenLineJoin.Round,
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                // Round joins and caps turn each open polyline into a filled band StrokeWidth
                // wide.
                strokes.Add(geometry.GetWidenedPathGeometry(pen, 0.05, ToleranceType.Absolute));
            }
        }

        // In Openings mode the closed parts stay an EvenOdd group, so overlapping parts cancel
        // rather than merge; otherwise they are unioned into solids.
        Geometry networkGeometry = c.Interpretation == ProfileInterpretation.Openings
            ? new GeometryGroup { Children = new GeometryCollection(parts), FillRule = FillRule.EvenOdd }
            : Union(parts, cancel);
        Geometry solids = c.Interpretation == ProfileInterpretation.Openings ? Geometry.Empty : networkGeometry;
        // Stroke bands always count as material, even in Openings mode, where they are unioned
        // onto empty solids.
        if (strokes.Count > 0)
            solids = Combine(solids, Union(strokes, cancel), GeometryCombineMode.Union);
        Geometry openings = c.Interpretation == ProfileInterpretation.Openings ? networkGeometry : Geometry.Empty;

        if (c.Mode == CustomMode.Tile) {
            Rect tile;
            // With a boundary, the tile is the boundary's bounding box and both solids and
            // openings are clipped to it; TileBoundary points are read as [x, y] and are not
            // scaled by K.
            if (c.Sizing == TileSizing.Boundary) {
                if (c.TileBoundary == null || c.TileBoundary.Count < 3) throw new InvalidOperationException("Fixable on-screen error: choose a valid tile boundary in Revit first.");
                var boundaryGeometry = CustomPatternEngine.Polyline([.. c.TileBoundary.Select(p => new V2(p[0], p[1]))], true);
                tile = boundaryGeometry.Bounds;
                solids = Combine(solids, boundaryGeometry, GeometryCombineMode.Intersect);
                openings = Combine(openings, boundaryGeometry, GeometryCombineMode.Intersect);
            } else tile = System.Windows.Rect.Union(solids.Bounds, openings.Bounds);
            Rect measuredGeometry = System.Windows.Rect.Union(solids.Bounds, openings.Bounds);
            // If clipping left nothing, the result has no pieces.
            if (measuredGeometry.IsEmpty) return r;
            if (tile.IsEmpty) throw new InvalidOperationException("Fixable on-screen error: Pixy could not create a tile from the selected geometry.");
            // Unless sizing is manual, the measured size is written back into the custom settings,
            // so this call changes them.
            if (c.Sizing != TileSizing.Manual) {
                c.TileWidth = tile.Width;
                c.TileHeight = tile.Height;
            }
            if (c.TileWidth < 1 || c.TileHeight < 1) throw new InvalidOperationException("Fixable on-screen error: set a positive custom tile width and height before generating.");
            if (c.TileWidth + c.SpacingX < 1 || c.TileHeight + c.SpacingY < 1) throw new InvalidOperationException("Fixable on-screen error: the tile width plus horizontal spacing, and the tile height plus vertical spacing, must each stay greater than 0.");

            // The viewport is the geometry's extent measured from the tile's top-left corner.
            var viewport = (
                measuredGeometry.Left - tile.Left,
                measuredGeometry.Top - tile.Top,
                measuredGeometry.Right - tile.Left,
                measuredGeometry.Bottom - tile.Top
            );
            var rings = CustomPatternEngine.Rings(solids, 0).Concat(CustomPatternEngine.Rings(openings, 0)).ToList();
            if (rings.Count == 0) return r;
            long perInstanceVertices = rings.Sum(ring => (long)ring.Count);
            // Each instance costs one piece per ring and all of its vertices. For example, 4 rings
            // with 200 vertices and MaxPieces 1000 give min(250, 1500) = 250 instances.
            int tileCapacity = (int)Math.Min(s.MaxPieces / rings.Count, 300000L / perInstanceVertices);
            var placements = CustomPatternEngine.Placements(c, 0, 0, s.Width * K, s.Height * K, [viewport],
                tileCapacity + 1, out bool truncated, new V2(tile.Left + c.OffsetX, tile.Top + c.OffsetY));
            // A truncated placement list is rejected instead of tiling only part of the area.
            if (truncated) throw new InvalidOperationException("Fixable on-screen error: this pattern cannot fit within the model-line piece and 300,000 vertex limits at this tile size.");
            // Each placement is composed with a translation by minus the tile's top-left, so the
            // tile corner moves to the origin.
            var shifted = placements.Select(m => m.After(Affine2.Translate(-tile.Left, -tile.Top))).ToList();
            Geometry Place(Geometry g) {
                if (g.IsEmpty()) return g;
                var instances = new List<Geometry>();
                foreach (var m in shifted) {
                    cancel.ThrowIfCancellationRequested();
                    // Cloning gives each instance its own Transform.
                    var instance = g.Clone();
                    // WPF takes M11, M12, M21, M22, OffsetX, OffsetY in that order, so C goes to
                    // M12 and B to M21.
                    instance.Transform = new MatrixTransform(m.A, m.C, m.B, m.D, m.Tx, m.Ty);
                    instances.Add(instance);
                }
                return Union(instances, cancel);
            }
            solids = Place(solids);
            openings = Place(openings);
        }

        // Fade runs after tiling, so each placed piece is scaled by the field at its own centroid.
        if (s.CustomFade > 0) {
            var field = Fields.Build(s);
            solids = Fade(solids, field, s.CustomFade, cancel);
            openings = Fade(openings, field, s.CustomFade, cancel);
        }

        if (!openings.IsEmpty()) {
            // Holes are the openings that fall inside the surface.
            var subtraction = Combine(boundary, openings, GeometryCombineMode.Intersect);
            r.Holes = Pieces(subtraction, cancel);
            // If no hole pieces survive, PanelRegions stays empty and solids are kept.
            if (r.Holes.Count > 0) {
                var panels = Combine(boundary, openings, GeometryCombineMode.Exclude);
                if (!solids.IsEmpty()) {
                    // Material shadows glass when they overlap.
                    subtraction = Combine(subtraction, solids, GeometryCombineMode.Exclude);
                    r.Holes = Pieces(subtraction, cancel);
                    // With solids carved out of the holes, the panels now cover the solid areas,
                    // so solids are cleared to avoid emitting them twice.
                    panels = Combine(boundary, subtraction, GeometryCombineMode.Exclude);
                    solids = Geometry.Empty;
                }
                r.PanelRegions = Pieces(panels, cancel);
            }
        }
        if (!solids.IsEmpty()) r.Solids = Pieces(Combine(boundary, solids, GeometryCombineMode.Intersect), cancel);
        // Only solids and panels get edge preparation; holes do not.
        foreach (var region in r.Solids.Concat(r.PanelRegions)) {
            PrepareRevitEdges(region.Pts, s.ShortCurveFt);
            if (region.InnerLoops != null)
                foreach (var loop in region.InnerLoops) PrepareRevitEdges(loop, s.ShortCurveFt);
        }
        return r;
    }

    /// <summary>
    /// Rings here are in unscaled units, which is why DistPointSeg results are multiplied by K
    /// before the 0.05 comparison.
    /// </summary>
    private static void PrepareRevitEdges(List<V2> ring, double minimum) {
        bool hasShortEdge = false;
        for (int i = 0; i < ring.Count && !hasShortEdge; i++)
            hasShortEdge = (ring[i] - ring[(i + 1) % ring.Count]).Length <= minimum;
        if (!hasShortEdge) return;
        var rebuilt = new LinkedList<V2>(ring);
        var node = rebuilt.First;
        int remaining = rebuilt.Count;
        // remaining counts the steps left in the circular walk; each removal adds one back, so the
        // walk ends after a run of long edges.
        while (remaining-- > 0) {
            var next = node.Next ?? rebuilt.First;
            if ((node.Value - next.Value).Length > minimum) { node = next; continue; }
            var previous = node.Previous ?? rebuilt.Last;
            var after = next.Next ?? rebuilt.First;
            // The Count > 3 guard keeps at least a triangle. A short edge on a triangle, or one
            // whose points are not nearly collinear with a neighbour, throws.
            if (rebuilt.Count > 3 && DistPointSeg(node.Value, previous.Value, next.Value) * K <= 0.05) {
                rebuilt.Remove(node);
                // Its edge disappears with the point, so re-check from the previous point.
                node = previous;
            } else if (rebuilt.Count > 3 && DistPointSeg(next.Value, node.Value, after.Value) * K <= 0.05) {
                // node is kept, so its new edge to after is checked on the next step.
                rebuilt.Remove(next);
            } else {
                throw new InvalidOperationException($"Lỗi có thể sửa trực tiếp: mô hình có cạnh ngắn hơn {minimum * K:0.#} mm. Revit coi Model Line quá ngắn là nhiễu, vì vậy Pixy từ chối xuất thay vì phóng to khác hình. Hãy tăng kích thước tile hoặc bỏ chi tiết nhỏ đó.");
            }
            remaining += 1;
        }
        // The caller's list is rewritten in place with the simplified points.
        ring.Clear();
        ring.AddRange(rebuilt);
    }

    /// <summary>Scale each piece about its centroid by the fade field.</summary>
    private static Geometry Fade(Geometry g, Func<double, double, double> field, double fade, CancellationToken cancel) {
        // Empty geometry is returned unchanged.
        if (g.IsEmpty()) return g;
        var output = new GeometryGroup { FillRule = FillRule.EvenOdd };
        // Pieces returns coordinates divided by K, so the centroid and field lookups are unscaled
        // and each ring is multiplied by K again.
        foreach (var piece in Pieces(g, cancel)) {
            var center = Centroid(piece.Pts);
            // Factors of 0.999 or more leave the piece at full size.
            double factor = CustomPatternEngine.FadeScale(field(center.X, center.Y), fade);
            // The outer ring and its inner loops all scale about the outer centroid, so holes stay
            // aligned with their piece.
            foreach (var ring in new[] { piece.Pts }.Concat(piece.InnerLoops ?? [])) {
                // ToList copies the ring, so the piece's own lists are left unchanged.
                var scaled = ring.ToList();
                if (factor < 0.999) CustomPatternEngine.ScaleAbout(scaled, center, factor);
                output.Children.Add(CustomPatternEngine.Polyline([.. scaled.Select(p => p * K)], true));
            }
        }
        return output;
    }

    /// <summary>Convert filled geometry into one simple polygon per model-line piece.</summary>
    private static List<LabPiece> Pieces(Geometry geometry, CancellationToken cancel) {
        // Sorting by absolute area puts every possible container ahead of the rings it encloses.
        var rings = CustomPatternEngine.Rings(geometry, 1e-8).OrderByDescending(p => Math.Abs(SignedArea(p))).ToList();
        if (rings.Sum(p => (long)p.Count) > 300000) throw ModelLineTopology.ComplexityLimit();
        var built = new LabPiece[rings.Count];
        var bounds = rings.Select(Bounds).ToArray();
        var result = new List<LabPiece>();
        // a counts containment work, one per candidate plus the vertex count of each
        // point-in-polygon test, capped at 24,000,000.
        long a = 0;
        for (int i = 0; i < rings.Count; i++) {
            cancel.ThrowIfCancellationRequested();
            var p = rings[i][0];
            int j = i - 1;
            // Earlier, larger rings are scanned backward, nearest first. The scan stops at the
            // first one whose box contains this ring's box and whose polygon contains its first
            // point; j is -1 if none does.
            while (j >= 0) {
                var b = bounds[j]; if ((a += 1) > 24000000) throw ModelLineTopology.ComplexityLimit();
                var x = bounds[i]; if (x.minX >= b.minX && x.minY >= b.minY && x.maxX <= b.maxX && x.maxY <= b.maxY)
                    { a += rings[j].Count; if (PointInPolygon(p, rings[j])) break; }
                j--;
            }
            var ring = rings[i].Select(v => v * (1 / K)).ToList();
            // A ring is a hole only when its container is an outer piece; a ring inside a hole
            // starts a new outer piece, so islands inside holes are kept.
            bool hole = j >= 0 && built[j] != null;
            // Outer rings end with positive signed area and holes with non-positive area: a
            // positive-area hole or a non-positive outer ring is reversed.
            if ((SignedArea(ring) > 0) == hole) ring.Reverse();
            if (hole) (built[j].InnerLoops ??= []).Add(ring);
            else { built[i] = new LabPiece(ring, 1, 0); result.Add(built[i]); }
        }
        return result;
    }
}
