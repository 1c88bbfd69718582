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

    // The same lift off the host face as PatternGenerator.LabSurfaceMicroOffset.
    const double Micro = 0.001;

    /// <summary>Soft relief: the relief mesh of the cells, lifted by the micro offset.</summary>
    public static float[] Build(FaceMap m, List<V2> outer, List<List<V2>> openings, ReliefSettings rs, List<List<V2>> cells) {
        var t = new List<float>();
        Relief(t, m, ReliefEngine.Build(m.W, m.H, outer, openings, cells, rs), Micro);
        return t.ToArray();
    }

    /// <summary>
    /// Classic pattern: holes cut through a slab of the face, or pieces raised from it. With random
    /// thickness each piece stands thickness * (0.5 + r * strength) high.
    /// </summary>
    public static float[] Build(FaceMap m, List<V2> outer, List<List<V2>>? holes, List<List<V2>>? pieces,
        double thickness, double facet, bool randomThickness, int seed, double strength) {
        var t = new List<float>();
        if (holes != null) Slab(t, m, outer, CleanHoles(outer, null, holes), Micro, Micro + thickness, facet);
        if (pieces != null) {
            var rng = randomThickness ? new Random(seed) : null;
            foreach (var p in CleanHoles(outer, null, pieces))
                Prism(t, m, p, Micro, Micro + (rng != null ? thickness * (0.5 + rng.NextDouble() * strength) : thickness));
        }
        return t.ToArray();
    }

    /// <summary>
    /// Lab pattern, as the generator builds it: a panel cut by the holes (and the face's openings
    /// unless the pattern covers them), panel regions at full thickness, and solids raised by
    /// their layer: layer 1 strips at the louver depth, the others at their relative depth.
    /// </summary>
    public static float[] Labyrinth(FaceMap m, List<V2> outer, List<List<V2>> faceOpenings, LabResult? pre, LabSettings s,
        double thickness, double relief, bool twoLayer, bool alwaysSolid, bool covers, double louverDepth, double gap) {
        var r = pre ?? PatternLabEngine.Generate(s);
        var t = new List<float>();
        if (r.PanelRegions != null) {
            foreach (var piece in r.PanelRegions) Prism(t, m, piece.Pts, Micro, Micro + thickness);
        } else if (r.Holes.Count > 0) {
            // The two-layer pattern's panel sits above its strip and container layers.
            double offset = twoLayer ? louverDepth + gap : 0;
            var cut = CleanHoles(outer, null, r.Holes.Select(h => h.Pts));
            if (!covers) cut.AddRange(faceOpenings);
            Slab(t, m, outer, cut, Micro + offset, Micro + offset + thickness, 0);
        }
        foreach (var piece in r.Solids) {
            double depth = piece.Layer == 1 ? louverDepth : Math.Max(0.01, piece.Depth * (alwaysSolid ? relief : thickness));
            Prism(t, m, piece.Pts, Micro, Micro + depth);
        }
        return t.ToArray();
    }

    /// <summary>One animation unit of a built mesh, ordered by the key; fewer than nine floats add nothing.</summary>
    static void Unit(Tortabex.PatternFaceAnimation r, float[] mesh, double orderKey, Tortabex.Animation.PartKinematics? morph = null) {
        if (mesh.Length < 9) return;
        r.Built.Add(mesh);
        r.Units.Add(new Tortabex.Animation.AnimationUnit {
            Mesh = new Tortabex.Animation.TriangleMesh(mesh), OrderKey = orderKey, Kinematics = morph,
            Supports = morph != null ? Tortabex.Animation.AnimationProperties.All
                : Tortabex.Animation.AnimationProperties.Translation | Tortabex.Animation.AnimationProperties.Rotation
                  | Tortabex.Animation.AnimationProperties.Scale | Tortabex.Animation.AnimationProperties.Visibility
        });
    }

    static double Distance(V2 c, double u, double v) => Math.Sqrt((c.X - u) * (c.X - u) + (c.Y - v) * (c.Y - v));

    /// <summary>
    /// Soft relief as an animation. The relief is one unit; zScale scales the relief depth. With a
    /// fade it is ordered by the distance of the face centre from the fade origin over maxDist.
    /// </summary>
    internal static Tortabex.PatternFaceAnimation BuildAnimation(FaceMap m, List<V2> outer, List<List<V2>> openings,
        ReliefSettings rs, List<List<V2>> cells, bool fadeEnabled, string fadeStyle, double thickness,
        double originU, double originV, double maxDist, double zScale, double feather) {
        var r = new Tortabex.PatternFaceAnimation();
        rs.Depth *= zScale;
        double key = fadeEnabled && maxDist > 0 ? Distance(new V2(m.W / 2, m.H / 2), originU, originV) / maxDist : 0;
        Unit(r, Build(m, outer, openings, rs, cells), key);
        return r;
    }

    /// <summary>Lab pattern as an animation: the panel is one unit, every raised piece its own, ordered bottom row first.</summary>
    internal static Tortabex.PatternFaceAnimation LabyrinthAnimation(FaceMap m, List<V2> outer, List<List<V2>> faceOpenings,
        LabResult r, LabSettings s, LabBuildDepths d) {
        var a = new Tortabex.PatternFaceAnimation();
        var panelOnly = new LabResult { Holes = r.Holes, PanelRegions = r.PanelRegions };
        Unit(a, Labyrinth(m, outer, faceOpenings, panelOnly, s, d.Thickness, d.Relief, d.TwoLayer, d.AlwaysSolid,
            d.Covers, d.LouverDepth, d.Gap), double.MinValue);
        foreach (var piece in r.Solids) {
            if (piece.Pts == null || piece.Pts.Count < 3) continue;
            var t = new List<float>();
            double depth = piece.Layer == 1 ? d.LouverDepth : Math.Max(0.01, piece.Depth * (d.AlwaysSolid ? d.Relief : d.Thickness));
            Prism(t, m, piece.Pts, d.Micro, d.Micro + depth);
            var c = PatternGeneratorRings.Centre(piece.Pts);
            Unit(a, t.ToArray(), c.Y * 1000 + c.X);
        }
        return a;
    }

    /// <summary>
    /// Fade as an animation between the full pattern and the faded one. Each full piece morphs from
    /// its full size to the size of its faded match (paired by index when both sets have the same
    /// count, else by nearest centre): the factor is the square root of the area ratio, clamped to
    /// oMin..1. Pieces are ordered by distance from the fade origin (raised to power), a piece
    /// stands thickness high (T when thickness is not positive).
    /// </summary>
    internal static Tortabex.PatternFaceAnimation BuildFade(FaceMap m, List<V2> outer, List<List<V2>> faded, List<List<V2>> full,
        double T, double oMin, double power, double thickness, string style, double originU, double originV,
        double facet, bool doors, bool fixedRange) {
        var a = new Tortabex.PatternFaceAnimation();
        double z1 = Micro + (thickness > 0 ? thickness : T);
        var fadedCentres = faded.Select(PatternGeneratorRings.Centre).ToList();
        foreach (var (piece, i) in full.Select((p, i) => (p, i))) {
            if (piece == null || piece.Count < 3) continue;
            var c = PatternGeneratorRings.Centre(piece);
            List<V2>? match = faded.Count == full.Count ? faded[i] : null;
            if (match == null && faded.Count > 0) {
                int best = 0;
                for (int k = 1; k < fadedCentres.Count; k++)
                    if (Distance(fadedCentres[k], c.X, c.Y) < Distance(fadedCentres[best], c.X, c.Y)) best = k;
                match = faded[best];
            }
            double af = Math.Abs(PatternGeneratorRings.Area(piece));
            double am = match == null ? af : Math.Abs(PatternGeneratorRings.Area(match));
            double k01 = af > 1e-12 ? Math.Max(Math.Max(0.02, oMin), Math.Min(1.0, Math.Sqrt(am / af))) : 1.0;
            var lo = new List<float>(); var hi = new List<float>();
            PatternGeneratorRings.Prism(lo, m, piece, c, 1.0, Micro, z1);
            PatternGeneratorRings.Prism(hi, m, piece, c, k01, Micro, z1);
            double key = Math.Pow(Distance(c, originU, originV), power > 0 ? power : 1);
            Unit(a, lo.ToArray(), key, Tortabex.Animation.PartKinematics.Morph(new[] { lo.ToArray(), hi.ToArray() }));
        }
        return a;
    }
}

