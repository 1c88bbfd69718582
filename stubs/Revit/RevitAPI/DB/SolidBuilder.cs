// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Builds polyhedral solids from rings of points (the tessellated profile loops): caps at the
/// ends and flat quads (or two triangles where a quad is not flat) between consecutive rings,
/// every face facing outward.
/// </summary>
internal static class SolidBuilder
{
    internal static List<XYZ> Ring(CurveLoop loop) =>
        loop.SelectMany(c => { var pts = c.Tessellate(); return pts.Take(pts.Count - 1); }).ToList();

    internal static XYZ AreaNormal(IList<XYZ> pts)
    {
        XYZ n = XYZ.Zero;
        for (int i = 0; i < pts.Count; i++) n += pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
        return n;
    }

    internal static XYZ Centroid(IList<XYZ> pts) => pts.Aggregate(XYZ.Zero, (a, p) => a + p) / pts.Count;

    /// <summary>Points resampled to <paramref name="count"/> by arc length.</summary>
    internal static List<XYZ> Resample(List<XYZ> ring, int count)
    {
        if (ring.Count == count) return ring;
        var closed = ring.Concat(new[] { ring[0] }).ToList();
        var lengths = new List<double> { 0 };
        for (int i = 1; i < closed.Count; i++) lengths.Add(lengths[i - 1] + closed[i].DistanceTo(closed[i - 1]));
        double total = lengths[lengths.Count - 1];
        var result = new List<XYZ>();
        for (int k = 0; k < count; k++)
        {
            double s = total * k / count;
            int i = 1;
            while (i < lengths.Count - 1 && lengths[i] < s) i++;
            double t = (s - lengths[i - 1]) / Math.Max(1e-12, lengths[i] - lengths[i - 1]);
            result.Add(closed[i - 1] + (closed[i] - closed[i - 1]) * t);
        }
        return result;
    }

    internal static PlanarFace Flat(IList<IList<XYZ>> loops, XYZ outward, ElementId materialId)
    {
        XYZ n = outward.Normalize();
        // The outer loop turns counterclockwise about the outward normal, holes clockwise, so
        // neighbouring faces run their shared sides in opposite directions.
        loops = loops.Select((l, k) =>
        {
            var copy = l.ToList();
            if ((AreaNormal(copy).DotProduct(n) > 0) != (k == 0)) copy.Reverse();
            return (IList<XYZ>)copy;
        }).ToList();
        var outer = loops[0];
        XYZ x = (outer[1] - outer[0]).Normalize();
        x = (x - n * x.DotProduct(n)).Normalize();
        var curveLoops = loops.Select(l => CurveLoop.Create(l.Select((p, i) => (Curve)Line.CreateBound(p, l[(i + 1) % l.Count])).ToList()));
        return new PlanarFace(outer[0], x, n.CrossProduct(x), curveLoops) { MaterialElementId = materialId };
    }

    /// <summary>A solid through the given stations; each station holds the rings of one profile (outer first).</summary>
    internal static Solid Loft(IList<List<List<XYZ>>> stations, bool capEnds, ElementId materialId) =>
        Loft(stations, capEnds, materialId, Centroid(stations[stations.Count - 1][0]) - Centroid(stations[0][0]));

    /// <summary>As above, the rings' turn taken about <paramref name="direction"/> (the way the profile travels).</summary>
    internal static Solid Loft(IList<List<List<XYZ>>> stations, bool capEnds, ElementId materialId, XYZ direction)
    {
        if (stations.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("At least two profiles are needed.");
        if (direction != null && direction.IsZeroLength()) direction = AreaNormal(stations[0][0]);
        // Outer rings turn counterclockwise about the loft direction, holes clockwise (rings
        // given without a direction are already so).
        var oriented = stations.Select(rings => rings.Select((r, k) =>
        {
            if (direction == null) return new List<XYZ>(r);
            bool ccw = AreaNormal(r).DotProduct(direction) > 0;
            bool wantCcw = k == 0;
            var copy = new List<XYZ>(r);
            if (ccw != wantCcw) copy.Reverse();
            return copy;
        }).ToList()).ToList();
        int ringCount = oriented[0].Count;
        for (int k = 0; k < ringCount; k++)
        {
            int count = oriented.Max(s => s[k].Count);
            foreach (var s in oriented) s[k] = Resample(s[k], count);
        }
        var faces = new List<Face>();
        direction ??= Centroid(stations[1][0]) - Centroid(stations[0][0]);
        if (capEnds)
        {
            var first = oriented[0].Select(r => (IList<XYZ>)r).ToList();
            var last = oriented[oriented.Count - 1].Select(r => (IList<XYZ>)r).ToList();
            faces.Add(Flat(first, AreaNormal(first[0]).Negate(), materialId));
            faces.Add(Flat(last, AreaNormal(last[0]), materialId));
        }
        for (int s = 0; s + 1 < oriented.Count; s++)
            for (int k = 0; k < ringCount; k++)
            {
                var a = oriented[s][k];
                var b = oriented[s + 1][k];
                for (int i = 0; i < a.Count; i++)
                {
                    int j = (i + 1) % a.Count;
                    var quad = new List<XYZ> { a[i], a[j], b[j], b[i] };
                    XYZ n = AreaNormal(quad);
                    if (n.IsZeroLength()) continue;
                    bool flat = quad.All(p => Math.Abs((p - quad[0]).DotProduct(n.Normalize())) < 1e-9);
                    if (flat) faces.Add(Flat(new List<IList<XYZ>> { quad }, n, materialId));
                    else
                    {
                        var t1 = new List<XYZ> { a[i], a[j], b[j] };
                        var t2 = new List<XYZ> { a[i], b[j], b[i] };
                        if (!AreaNormal(t1).IsZeroLength()) faces.Add(Flat(new List<IList<XYZ>> { t1 }, AreaNormal(t1), materialId));
                        if (!AreaNormal(t2).IsZeroLength()) faces.Add(Flat(new List<IList<XYZ>> { t2 }, AreaNormal(t2), materialId));
                    }
                }
            }
        return new Solid(faces);
    }
}
