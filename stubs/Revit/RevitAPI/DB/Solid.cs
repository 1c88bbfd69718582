// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// A solid held as its faces; edges are paired from the faces' loops. Volume, centroid and box
/// are computed from the triangulated faces (divergence theorem).
/// </summary>
public class Solid : GeometryObject
{
    internal Solid(IEnumerable<Face> faces)
    {
        foreach (var face in faces) Faces.Append(face);
        var edges = new List<(Edge Edge, XYZ A, XYZ B)>();
        foreach (Face face in Faces)
        {
            var loops = new EdgeArrayArray();
            foreach (var loop in face.Loops)
            {
                var array = new EdgeArray();
                foreach (var curve in loop)
                {
                    XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
                    var match = edges.FirstOrDefault(e => e.A.IsAlmostEqualTo(b, 1e-6) && e.B.IsAlmostEqualTo(a, 1e-6));
                    Edge edge;
                    if (match.Edge != null)
                    {
                        edge = match.Edge;
                        edge.AddFace(face, true);
                    }
                    else
                    {
                        edge = new Edge(curve);
                        edge.AddFace(face, false);
                        edges.Add((edge, a, b));
                        Edges.Append(edge);
                    }
                    array.Append(edge);
                }
                loops.Append(array);
            }
            face.EdgeLoops = loops;
        }
    }

    public FaceArray Faces { get; } = new FaceArray();
    public EdgeArray Edges { get; } = new EdgeArray();

    public double SurfaceArea => Faces.Items.Sum(f => f.Area);

    public double Volume
    {
        get
        {
            double volume = 0;
            foreach (var (a, b, c) in Triangles()) volume += a.DotProduct(b.CrossProduct(c)) / 6;
            return Math.Abs(volume);
        }
    }

    public XYZ ComputeCentroid()
    {
        double volume = 0;
        XYZ sum = XYZ.Zero;
        foreach (var (a, b, c) in Triangles())
        {
            double v = a.DotProduct(b.CrossProduct(c)) / 6;
            volume += v;
            sum += (a + b + c) * (v / 4);
        }
        return Math.Abs(volume) < 1e-15 ? XYZ.Zero : sum / volume;
    }

    public BoundingBoxXYZ GetBoundingBox()
    {
        var points = Triangles().SelectMany(t => new[] { t.A, t.B, t.C }).ToList();
        if (points.Count == 0) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
        };
    }

    /// <summary>The segments of <paramref name="curve"/> inside the solid, found by ray crossing its faces' triangles.</summary>
    public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
    {
        var points = curve.Tessellate();
        var segments = new List<Curve>();
        var triangles = Triangles().ToList();
        for (int i = 0; i + 1 < points.Count; i++)
        {
            XYZ mid = (points[i] + points[i + 1]) / 2;
            if (!Contains(mid, triangles)) continue;
            if (points[i].DistanceTo(points[i + 1]) >= 1.0 / 256.0) segments.Add(Line.CreateBound(points[i], points[i + 1]));
        }
        return new SolidCurveIntersection(segments);
    }

    private static bool Contains(XYZ point, List<(XYZ A, XYZ B, XYZ C)> triangles)
    {
        XYZ direction = new XYZ(0.5773, 0.5774, 0.5775);
        int crossings = 0;
        foreach (var (a, b, c) in triangles)
        {
            XYZ e1 = b - a, e2 = c - a, h = direction.CrossProduct(e2);
            double det = e1.DotProduct(h);
            if (Math.Abs(det) < 1e-15) continue;
            XYZ s = point - a;
            double u = s.DotProduct(h) / det;
            if (u < 0 || u > 1) continue;
            XYZ q = s.CrossProduct(e1);
            double v = direction.DotProduct(q) / det;
            if (v < 0 || u + v > 1) continue;
            if (e2.DotProduct(q) / det > 0) crossings++;
        }
        return crossings % 2 == 1;
    }

    internal IEnumerable<(XYZ A, XYZ B, XYZ C)> Triangles()
    {
        foreach (Face face in Faces)
        {
            var mesh = face.Triangulate();
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                var t = mesh.get_Triangle(i);
                yield return (t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2));
            }
        }
    }

    internal Solid Transformed(Transform transform) => new Solid(Faces.Items.Select(f => f.Transformed(transform)));
}
