/*
 * Builds the geometry for fade animations: vertex centres, signed areas, and closed prisms or
 * rings whose outline is scaled about a centre. Each shape is written as vertex triples through
 * FaceMap.Map.
 */
using System.Collections.Generic;
using System.Linq;
namespace Tortabex.PatternLab;

static class PatternGeneratorRings {
    /// <summary>
    /// This is the plain average of the vertices, not the area centroid, and it throws on an empty
    /// list.
    /// </summary>
    public static V2 Centre(System.Collections.Generic.List<V2> p) => new(p.Average(q => q.X), p.Average(q => q.Y));
    /// <summary>
    /// Shoelace sum over each edge j to i, positive for counterclockwise outlines; for example, the
    /// unit square (0,0),(1,0),(1,1),(0,1) sums to 2, giving an area of 1.
    /// </summary>
    public static double Area(System.Collections.Generic.List<V2> p) { double s = 0; for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) s += (p[j].X + p[i].X) * (p[i].Y - p[j].Y); return s / 2; }
    static V2 Scaled(V2 p, V2 c, double k) => new(c.X + (p.X - c.X) * k, c.Y + (p.Y - c.Y) * k);
    static void Tri(List<float> dst, FaceMap m, V2 a, double za, V2 b, double zb, V2 c, double zc) { m.Map(a.X, a.Y, za, dst); m.Map(b.X, b.Y, zb, dst); m.Map(c.X, c.Y, zc, dst); }
    /// <summary>
    /// Fans each edge to c, writing a top triangle at z1, a bottom one at z0 with reversed winding,
    /// and two wall triangles, so 12 vertices per edge; k of 1 keeps the outline.
    /// </summary>
    public static void Prism(List<float> dst, FaceMap m, System.Collections.Generic.List<V2> poly, V2 c, double k, double z0, double z1) {
        int n = poly.Count;
        for (int i = 0; i < n; i++) {
            var A = Scaled(poly[i], c, k); var B = Scaled(poly[(i + 1) % n], c, k);
            Tri(dst, m, c, z1, A, z1, B, z1); Tri(dst, m, c, z0, B, z0, A, z0);
            Tri(dst, m, A, z0, B, z0, B, z1); Tri(dst, m, A, z0, B, z1, A, z1);
        }
    }
    public static void Ring(List<float> dst, FaceMap m, System.Collections.Generic.List<V2> hole, V2 c, double k, double z0, double z1) => Ring(dst, m, hole, hole.Select(p => Scaled(p, c, k)).ToList(), z0, z1);
    /// <summary>
    /// Fills the band between hole and inner at both heights and adds a wall only along the inner
    /// loop; inner must match hole vertex for vertex.
    /// </summary>
    public static void Ring(List<float> dst, FaceMap m, System.Collections.Generic.List<V2> hole, System.Collections.Generic.List<V2> inner, double z0, double z1) {
        int n = hole.Count;
        for (int i = 0; i < n; i++) {
            var A = hole[i]; var B = hole[(i + 1) % n]; var C = inner[i]; var D = inner[(i + 1) % n];
            Tri(dst, m, A, z1, B, z1, D, z1); Tri(dst, m, A, z1, D, z1, C, z1);
            Tri(dst, m, A, z0, D, z0, B, z0); Tri(dst, m, A, z0, C, z0, D, z0);
            Tri(dst, m, C, z0, D, z1, D, z0); Tri(dst, m, C, z0, C, z1, D, z1);
        }
    }
}
