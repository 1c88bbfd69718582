using System;
using System.Collections.Generic;
using System.Linq;
namespace Tortabex.PatternLab;
/// <summary>Capped slab renderer: floor, ceiling and outer/hole walls.</summary>
public static class FastPreview {
    /// <summary>
    /// Fills t with mapped vertices, three per triangle; skips outlines with fewer than three
    /// points, and a planar map or a non-positive facet gives a flat earcut.
    /// </summary>
    public static void Slab(List<float> t, FaceMap m, System.Collections.Generic.List<V2> outer,
        System.Collections.Generic.List<System.Collections.Generic.List<V2>>? holes, double z0, double z1, double facet) {
        if (outer == null || outer.Count < 3) return;
        List<V2> v; List<int> idx;
        // Earcut gets a counter-clockwise copy of the outline, so the caller's list keeps its
        // order.
        if (m.Planar || facet <= 0) idx = Earcut.Triangulate(Geo.EnsureCcw(new List<V2>(outer)), holes, out v);
        else { var pm = PanelMesh.Build(outer, holes, int.MaxValue, facet); v = pm.Verts; idx = pm.Tris; }
        Caps(t, m, v, idx, z0, z1);
        Walls(t, m, outer, z0, z1);
        if (holes != null) foreach (var h in holes) Walls(t, m, h, z0, z1);
    }
    public static void Prism(List<float> t, FaceMap m, List<V2> poly, double z0, double z1) {
        if (poly == null || poly.Count < 3) return;
        var p = Geo.EnsureCcw(new List<V2>(poly));
        var idx = Earcut.Triangulate(p, null, out var v);
        Caps(t, m, v, idx, z0, z1);
        Walls(t, m, p, z0, z1);
    }
    static void Caps(List<float> t, FaceMap m, List<V2> v, List<int> idx, double z0, double z1) {
        for (int i = 0; i + 2 < idx.Count; i += 3) {
            var a = v[idx[i]]; var b = v[idx[i + 1]]; var c = v[idx[i + 2]];
            // Forces counter-clockwise order so the top cap faces up and the bottom, wound the
            // other way, faces down.
            if ((b - a).Cross(c - a) < 0) { var tmp = b; b = c; c = tmp; }
            Tri(t, m, a, b, c, z1);
            Tri(t, m, a, c, b, z0);
        }
    }
    static void Tri(List<float> t, FaceMap m, V2 a, V2 b, V2 c, double z) {
        m.Map(a.X, a.Y, z, t); m.Map(b.X, b.Y, z, t); m.Map(c.X, c.Y, z, t);
    }
    /// <summary>
    /// Each edge, including the closing one from the last point to the first, gives two triangles
    /// from z0 up to z1.
    /// </summary>
    static void Walls(List<float> t, FaceMap m, System.Collections.Generic.List<V2> loop, double z0, double z1) {
        for (int k = 0; k < loop.Count; k++) {
            var a = loop[k]; var b = loop[(k + 1) % loop.Count];
            m.Map(a.X, a.Y, z0, t); m.Map(b.X, b.Y, z0, t); m.Map(b.X, b.Y, z1, t);
            m.Map(a.X, a.Y, z0, t); m.Map(b.X, b.Y, z1, t); m.Map(a.X, a.Y, z1, t);
        }
    }
    /// <summary>Render a ReliefMesh lifted by micro.</summary>
    public static void Relief(List<float> t, FaceMap m, ReliefMesh? mesh, double micro) {
        // Throws on a null mesh; Z values are offsets added to micro.
        for (int i = 0; i + 2 < mesh.T.Count; i += 3) for (int k = 0; k < 3; k++) { int a = mesh.T[i + k]; m.Map(mesh.X[a], mesh.Y[a], micro + mesh.Z[a], t); }
    }
    /// <summary>Cheap cleanup for generated polygons: clip to the outer contour (or keep only polygons fully inside it) and drop those overlapping openings.</summary>
    public static List<System.Collections.Generic.List<V2>> CleanHoles(System.Collections.Generic.List<V2> outer, System.Collections.Generic.List<System.Collections.Generic.List<V2>>? openings, System.Collections.Generic.IEnumerable<System.Collections.Generic.List<V2>>? polys) {
        var res = new System.Collections.Generic.List<System.Collections.Generic.List<V2>>();
        var o = Geo.EnsureCcw(new List<V2>(outer));
        // Convex outlines are clipped to an outline pulled in by 0.004, so pieces stay just inside
        // it; concave ones only keep polygons wholly inside.
        var convexOuter = IsConvex(o);
        var gridC = convexOuter ? Geo.InsetConvex(o, 0.004) : o;
        // If the inset collapses below three points, the raw outline is used.
        if (gridC.Count < 3) gridC = o;
        var openBoxes = openings?.Select(Geo.Bounds).ToList();
        foreach (var raw in polys) {
            if (raw == null || raw.Count < 3) continue;
            // Duplicate points within 0.0001 are removed before winding is fixed.
            var p = Geo.EnsureCcw(Geo.Clean(new List<V2>(raw), 0.0001));
            if (p.Count < 3) continue;
            if (convexOuter) p = Geo.ClipConvex(p, gridC);
            else { if (p.Any(v => !Geo.PointInPolygon(v, o)) || Geo.CrossesContour(p, o)) continue; }
            // Clipping can leave slivers, so anything under 1e-6 in area is dropped.
            if (p.Count < 3 || Math.Abs(Geo.SignedArea(p)) < 1e-6) continue;
            bool overlap = false;
            if (openings != null) {
                var b = Geo.Bounds(p);
                for (int i = 0; i < openings.Count && !overlap; i++) { var ob = openBoxes[i];
                    // Bounding boxes that don't touch skip the exact tests.
                    if (b.maxX < ob.minX || b.minX > ob.maxX || b.maxY < ob.minY || b.minY > ob.maxY) continue;
                    // Vertex containment both ways plus edge crossing covers partial overlap and a
                    // polygon fully containing an opening.
                    overlap = p.Any(v => Geo.PointInPolygon(v, openings[i])) || openings[i].Any(v => Geo.PointInPolygon(v, p)) || Geo.CrossesContour(p, openings[i]);
                }
            }
            if (!overlap) res.Add(p);
        }
        return res;
    }
    /// <summary>
    /// Expects counter-clockwise input; a right turn beyond -1e-9 makes it concave, so collinear
    /// points still count as convex.
    /// </summary>
    static bool IsConvex(System.Collections.Generic.List<V2> p) { int n = p.Count; if (n < 3) return false; for (int i = 0; i < n; i++) if ((p[(i + 1) % n] - p[i]).Cross(p[(i + 2) % n] - p[(i + 1) % n]) < -1e-9) return false; return true; }
}
