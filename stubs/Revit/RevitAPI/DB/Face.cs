// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// A bounded face: a surface map from (u, v) to model space, trimmed by loops. Evaluation,
/// derivatives, inside tests, areas and triangulation are computed from the map and the loops.
/// </summary>
public abstract class Face : GeometryObject
{
    private readonly List<CurveLoop> _loops;

    protected Face(IEnumerable<CurveLoop> loops)
    {
        _loops = loops?.ToList() ?? new List<CurveLoop>();
    }

    public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
    public Reference Reference { get; internal set; }
    public bool IsTwoSided { get; internal set; }
    public bool OrientationMatchesSurfaceOrientation => true;

    /// <summary>The edges of the face, one array per loop; set when the face joins a solid.</summary>
    public EdgeArrayArray EdgeLoops { get; internal set; } = new EdgeArrayArray();

    internal IReadOnlyList<CurveLoop> Loops => _loops;

    public abstract XYZ Evaluate(UV params_);

    /// <summary>The surface parameters of the point of the surface nearest <paramref name="point"/>.</summary>
    internal abstract UV ParametersOf(XYZ point);

    internal abstract Face Transformed(Transform transform);

    public Transform ComputeDerivatives(UV point)
    {
        const double h = 1e-5;
        XYZ p = Evaluate(point);
        XYZ du = (Evaluate(new UV(point.U + h, point.V)) - Evaluate(new UV(point.U - h, point.V))) / (2 * h);
        XYZ dv = (Evaluate(new UV(point.U, point.V + h)) - Evaluate(new UV(point.U, point.V - h))) / (2 * h);
        var frame = Transform.Identity;
        frame.Origin = p;
        frame.BasisX = du;
        frame.BasisY = dv;
        frame.BasisZ = du.CrossProduct(dv).Normalize();
        return frame;
    }

    public virtual XYZ ComputeNormal(UV point) => ComputeDerivatives(point).BasisZ;

    public IList<CurveLoop> GetEdgesAsCurveLoops() => _loops.Select(CurveLoop.CreateViaCopy).ToList();

    private List<List<UV>> UvPolygons() =>
        _loops.Select(l => l.SelectMany(c => { var pts = c.Tessellate(); return pts.Take(pts.Count - 1); }).Select(ParametersOf).ToList()).ToList();

    public BoundingBoxUV GetBoundingBox()
    {
        var all = UvPolygons().SelectMany(p => p).ToList();
        if (all.Count == 0) return new BoundingBoxUV();
        return new BoundingBoxUV(all.Min(p => p.U), all.Min(p => p.V), all.Max(p => p.U), all.Max(p => p.V));
    }

    /// <summary>Even-odd test of the point against the face's loops in (u, v).</summary>
    public bool IsInside(UV point)
    {
        bool inside = false;
        foreach (var polygon in UvPolygons())
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                UV a = polygon[i], b = polygon[j];
                if ((a.V > point.V) != (b.V > point.V) && point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U)
                    inside = !inside;
            }
        return inside;
    }

    public bool IsInside(UV point, out IntersectionResult result)
    {
        bool inside = IsInside(point);
        result = inside ? new IntersectionResult(Evaluate(point), point, 0, 0) : null;
        return inside;
    }

    /// <summary>The nearest point of the face to <paramref name="point"/>, or null when it falls outside the face (its edges count as on it).</summary>
    public IntersectionResult Project(XYZ point)
    {
        UV uv = ParametersOf(point);
        if (!IsInside(uv) && !OnEdge(uv)) return null;
        XYZ onFace = Evaluate(uv);
        return new IntersectionResult(onFace, uv, 0, onFace.DistanceTo(point));
    }

    private bool OnEdge(UV point)
    {
        foreach (var polygon in UvPolygons())
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                UV a = polygon[i], b = polygon[j];
                double du = b.U - a.U, dv = b.V - a.V, length2 = du * du + dv * dv;
                double t = length2 == 0 ? 0 : Math.Clamp(((point.U - a.U) * du + (point.V - a.V) * dv) / length2, 0, 1);
                double eu = a.U + t * du - point.U, ev = a.V + t * dv - point.V;
                if (eu * eu + ev * ev < 1e-18) return true;
            }
        return false;
    }

    /// <summary>The area of the face: the outer loop's area less the holes', on the surface.</summary>
    public double Area => Triangulate().Area;

    public Surface GetSurface() => Plane.CreateByNormalAndOrigin(ComputeNormal(GetBoundingBox().Min), Evaluate(GetBoundingBox().Min));

    public Mesh Triangulate() => Triangulate(0.5);

    /// <summary>Ear-clipping of the face's loops (holes bridged to the outer loop) in (u, v), mapped onto the surface.</summary>
    public Mesh Triangulate(double levelOfDetail)
    {
        var polygons = UvPolygons().Where(p => p.Count >= 3).ToList();
        if (polygons.Count == 0) return new Mesh(new List<XYZ>(), new List<int>()) { MaterialElementId = MaterialElementId };
        var outer = polygons.OrderByDescending(p => Math.Abs(SignedArea(p))).First();
        var ring = Orient(outer, true);
        foreach (var hole in polygons.Where(p => p != outer)) ring = Bridge(ring, Orient(hole, false));
        var indices = EarClip(ring);
        return new Mesh(ring.Select(Evaluate).ToList(), indices) { MaterialElementId = MaterialElementId };
    }

    private static double SignedArea(List<UV> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count; i++) a += p[i].U * p[(i + 1) % p.Count].V - p[(i + 1) % p.Count].U * p[i].V;
        return a / 2;
    }

    private static List<UV> Orient(List<UV> p, bool counterClockwise)
    {
        var copy = new List<UV>(p);
        if ((SignedArea(copy) > 0) != counterClockwise) copy.Reverse();
        return copy;
    }

    private static List<UV> Bridge(List<UV> outer, List<UV> hole)
    {
        int h = hole.IndexOf(hole.OrderByDescending(p => p.U).First());
        // The bridge goes to the nearest outer vertex to the right of the hole, so it crosses neither loop.
        var right = Enumerable.Range(0, outer.Count).Where(i => outer[i].U >= hole[h].U).ToList();
        int o = (right.Count > 0 ? right : Enumerable.Range(0, outer.Count).ToList()).OrderBy(i => outer[i].DistanceTo(hole[h])).First();
        var result = outer.Take(o + 1).ToList();
        for (int k = 0; k <= hole.Count; k++) result.Add(hole[(h + k) % hole.Count]);
        result.AddRange(outer.Skip(o));
        return result;
    }

    private static List<int> EarClip(List<UV> ring)
    {
        var remaining = Enumerable.Range(0, ring.Count).ToList();
        var triangles = new List<int>();
        int guard = ring.Count * ring.Count;
        while (remaining.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int i = 0; i < remaining.Count; i++)
            {
                int a = remaining[(i + remaining.Count - 1) % remaining.Count], b = remaining[i], c = remaining[(i + 1) % remaining.Count];
                if ((ring[b] - ring[a]).CrossProduct(ring[c] - ring[b]) <= 1e-15) continue;
                bool empty = remaining.All(k => k == a || k == b || k == c
                    || ring[k].IsAlmostEqualTo(ring[a]) || ring[k].IsAlmostEqualTo(ring[b]) || ring[k].IsAlmostEqualTo(ring[c])
                    || !InTriangle(ring[k], ring[a], ring[b], ring[c]));
                if (!empty) continue;
                triangles.AddRange(new[] { a, b, c });
                remaining.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped) break;
        }
        if (remaining.Count == 3) triangles.AddRange(remaining);
        return triangles;
    }

    private static bool InTriangle(UV p, UV a, UV b, UV c)
    {
        double d1 = (b - a).CrossProduct(p - a), d2 = (c - b).CrossProduct(p - b), d3 = (a - c).CrossProduct(p - c);
        return d1 >= 0 && d2 >= 0 && d3 >= 0;
    }

    internal IEnumerable<CurveLoop> TransformedLoops(Transform transform) => _loops.Select(l => CurveLoop.CreateViaTransform(l, transform));
}
