// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Cuts flat-faced solids by planes: every face polygon is clipped to the kept side and the cut
/// is closed by cap faces chained from the clipped faces' new sides.
/// </summary>
internal static class SolidClipper
{
    private const double Tolerance = 1e-9;

    /// <summary>The part of <paramref name="solid"/> where (p - origin)·normal ≤ 0.</summary>
    internal static Solid Clip(Solid solid, XYZ origin, XYZ normal)
    {
        XYZ n = normal.Normalize();
        double D(XYZ p) => (p - origin).DotProduct(n);
        var faces = new List<Face>();
        var cuts = new List<(XYZ A, XYZ B)>();
        foreach (Face face in solid.Faces)
        {
            if (!(face is PlanarFace planar)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only flat faces can be cut here.");
            var kept = new List<IList<XYZ>>();
            foreach (var loop in planar.Loops)
            {
                var ring = SolidBuilder.Ring(loop);
                // Only a loop that loses part of itself leaves a cut side to close.
                bool crossed = ring.Any(p => D(p) > Tolerance) && ring.Any(p => D(p) < -Tolerance);
                var clipped = new List<XYZ>();
                for (int i = 0; i < ring.Count; i++)
                {
                    XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
                    double da = D(a), db = D(b);
                    if (da <= Tolerance) clipped.Add(a);
                    if ((da < -Tolerance && db > Tolerance) || (da > Tolerance && db < -Tolerance))
                        clipped.Add(a + (b - a) * (da / (da - db)));
                }
                clipped = Dedupe(clipped);
                if (clipped.Count < 3 || SolidBuilder.AreaNormal(clipped).GetLength() < 1e-12) continue;
                kept.Add(clipped);
                for (int i = 0; i < clipped.Count; i++)
                {
                    XYZ a = clipped[i], b = clipped[(i + 1) % clipped.Count];
                    if (crossed && Math.Abs(D(a)) <= 1e-7 && Math.Abs(D(b)) <= 1e-7 && a.DistanceTo(b) > 1e-9) cuts.Add((a, b));
                }
            }
            if (kept.Count > 0) faces.Add(SolidBuilder.Flat(kept, planar.FaceNormal, planar.MaterialElementId));
        }
        foreach (var cap in Caps(cuts, n))
            faces.Add(SolidBuilder.Flat(cap, n, faces.Count > 0 ? faces[0].MaterialElementId : ElementId.InvalidElementId));
        return new Solid(faces);
    }

    private static List<XYZ> Dedupe(List<XYZ> points)
    {
        var result = new List<XYZ>();
        foreach (var p in points)
            if (result.Count == 0 || result[result.Count - 1].DistanceTo(p) > 1e-9) result.Add(p);
        if (result.Count > 1 && result[0].DistanceTo(result[result.Count - 1]) <= 1e-9) result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>The cut sides chained into loops; loops inside others become their holes.</summary>
    private static List<List<IList<XYZ>>> Caps(List<(XYZ A, XYZ B)> cuts, XYZ n)
    {
        var loops = new List<List<XYZ>>();
        var remaining = cuts.Where(c => !cuts.Any(o => o.A.IsAlmostEqualTo(c.B, 1e-7) && o.B.IsAlmostEqualTo(c.A, 1e-7))).ToList();
        while (remaining.Count > 0)
        {
            var loop = new List<XYZ> { remaining[0].A };
            XYZ current = remaining[0].B;
            remaining.RemoveAt(0);
            while (!current.IsAlmostEqualTo(loop[0], 1e-7))
            {
                int next = remaining.FindIndex(s => s.A.IsAlmostEqualTo(current, 1e-7));
                if (next < 0) next = remaining.FindIndex(s => s.B.IsAlmostEqualTo(current, 1e-7));
                if (next < 0) break;
                var s = remaining[next];
                remaining.RemoveAt(next);
                loop.Add(current);
                current = s.A.IsAlmostEqualTo(current, 1e-7) ? s.B : s.A;
            }
            if (loop.Count >= 3) loops.Add(loop);
        }
        XYZ x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : XYZ.BasisX;
        XYZ y = n.CrossProduct(x);
        UV Flat2(XYZ p) => new UV(p.DotProduct(x), p.DotProduct(y));
        bool Inside(List<XYZ> outer, XYZ point)
        {
            var poly = outer.Select(Flat2).ToList();
            UV q = Flat2(point);
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > q.V) != (poly[j].V > q.V) && q.U < (poly[j].U - poly[i].U) * (q.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            return inside;
        }
        var caps = new List<List<IList<XYZ>>>();
        foreach (var loop in loops.OrderByDescending(l => SolidBuilder.AreaNormal(l).GetLength()))
        {
            var container = caps.FirstOrDefault(c => Inside((List<XYZ>)c[0], SolidBuilder.Centroid(loop)));
            if (container != null) container.Add(loop);
            else caps.Add(new List<IList<XYZ>> { loop });
        }
        return caps;
    }

    internal static bool IsConvex(Solid solid)
    {
        var points = solid.Triangles().SelectMany(t => new[] { t.A, t.B, t.C }).ToList();
        foreach (Face face in solid.Faces)
        {
            if (!(face is PlanarFace planar)) return false;
            if (points.Any(p => (p - planar.Origin).DotProduct(planar.FaceNormal) > 1e-7)) return false;
        }
        return true;
    }

    /// <summary>The part of <paramref name="solid"/> inside the convex solid <paramref name="convex"/>.</summary>
    internal static Solid Intersect(Solid solid, Solid convex)
    {
        var result = solid;
        foreach (PlanarFace face in convex.Faces)
        {
            result = Clip(result, face.Origin, face.FaceNormal);
            if (result.Faces.Size == 0) break;
        }
        return result;
    }

    /// <summary>The part of <paramref name="solid"/> outside the convex solid <paramref name="convex"/>, as faces of disjoint pieces.</summary>
    internal static IEnumerable<Face> Subtract(Solid solid, Solid convex)
    {
        var pieces = new List<Face>();
        var rest = solid;
        foreach (PlanarFace face in convex.Faces)
        {
            // Only a part that reaches past the face is cut off: a solid lying against the face
            // (on its plane) leaves nothing outside it.
            XYZ n = face.FaceNormal.Normalize();
            if (rest.Faces.Items.OfType<PlanarFace>().SelectMany(f => f.Loops).SelectMany(SolidBuilder.Ring)
                    .Any(p => (p - face.Origin).DotProduct(n) > Tolerance))
                pieces.AddRange(Clip(rest, face.Origin, face.FaceNormal.Negate()).Faces.Items);
            rest = Clip(rest, face.Origin, face.FaceNormal);
            if (rest.Faces.Size == 0) break;
        }
        return pieces;
    }
}
