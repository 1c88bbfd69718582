// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A chain of curves, end to end; orientation, plane, offset and transform are computed.</summary>
public class CurveLoop : IEnumerable<Curve>, IDisposable
{
    private readonly List<Curve> _curves = new List<Curve>();

    public CurveLoop() { }

    public static CurveLoop Create(IList<Curve> curves)
    {
        var loop = new CurveLoop();
        foreach (var curve in curves) loop.Append(curve);
        return loop;
    }

    public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original._curves.Select(c => c.Clone()).ToList());

    public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) =>
        Create(loop._curves.Select(c => c.CreateTransformed(transform)).ToList());

    /// <summary>
    /// Each straight side moved by <paramref name="offsetDist"/> to the right of its direction
    /// about <paramref name="normal"/> (outward for a loop turning counterclockwise about it), corners re-met.
    /// </summary>
    public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
    {
        var points = original._curves.Select(c => c.GetEndPoint(0)).ToList();
        int n = points.Count;
        if (n < 3 || original.IsOpen()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only closed loops can be offset.");
        XYZ up = normal.Normalize();
        var moved = new List<(XYZ P, XYZ D)>();
        for (int i = 0; i < n; i++)
        {
            XYZ a = points[i], b = points[(i + 1) % n];
            XYZ d = (b - a).Normalize();
            moved.Add((a + d.CrossProduct(up) * offsetDist, d));
        }
        var corners = new List<XYZ>();
        for (int i = 0; i < n; i++)
        {
            var (p1, d1) = moved[(i + n - 1) % n];
            var (p2, d2) = moved[i];
            XYZ cross = d1.CrossProduct(d2);
            double denominator = cross.DotProduct(cross);
            if (denominator < 1e-18) { corners.Add(p2); continue; }
            double t = (p2 - p1).CrossProduct(d2).DotProduct(cross) / denominator;
            corners.Add(p1 + d1 * t);
        }
        var loop = new CurveLoop();
        for (int i = 0; i < n; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % n]));
        return loop;
    }

    public void Append(Curve curve)
    {
        if (_curves.Count > 0 && !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1.0 / 256.0))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not start where the loop ends.");
        _curves.Add(curve);
    }

    public int NumberOfCurves() => _curves.Count;

    public bool IsOpen() => _curves.Count == 0 || !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1.0 / 256.0);

    public double GetExactLength() => _curves.Sum(c => c.Length);

    public void Flip()
    {
        var reversed = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
        _curves.Clear();
        _curves.AddRange(reversed);
    }

    public void Transform(Transform transform)
    {
        var moved = _curves.Select(c => c.CreateTransformed(transform)).ToList();
        _curves.Clear();
        _curves.AddRange(moved);
    }

    private List<XYZ> Polygon() => _curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();

    /// <summary>Newell's normal of the loop's points, scaled by twice its area.</summary>
    private XYZ AreaNormal()
    {
        var pts = Polygon();
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new XYZ(x, y, z);
    }

    public bool HasPlane()
    {
        var pts = Polygon();
        if (pts.Count < 3) return false;
        XYZ n = AreaNormal();
        if (n.IsZeroLength()) return false;
        n = n.Normalize();
        return pts.All(p => Math.Abs((p - pts[0]).DotProduct(n)) < 1e-6);
    }

    public Plane GetPlane()
    {
        if (!HasPlane()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The loop is not planar.");
        return Plane.CreateByNormalAndOrigin(AreaNormal().Normalize(), _curves[0].GetEndPoint(0));
    }

    public bool IsCounterclockwise(XYZ normal) => AreaNormal().DotProduct(normal) > 0;

    internal double Area => AreaNormal().GetLength() / 2;

    public IEnumerator<Curve> GetCurveLoopIterator() => _curves.GetEnumerator();

    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}
