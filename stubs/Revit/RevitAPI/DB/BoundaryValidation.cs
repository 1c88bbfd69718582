// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Checks sketch boundaries: closed loops at one height whose sides cross neither themselves nor each other.</summary>
public static class BoundaryValidation
{
    public static bool IsValidHorizontalBoundary(IList<CurveLoop> curveLoops)
    {
        if (curveLoops == null || curveLoops.Count == 0 || curveLoops.Any(l => l == null || l.IsOpen())) return false;
        var rings = curveLoops.Select(SolidBuilder.Ring).ToList();
        if (rings.Any(r => r.Count < 3)) return false;
        double z = rings[0][0].Z;
        if (rings.SelectMany(r => r).Any(p => Math.Abs(p.Z - z) > 1e-6)) return false;
        var sides = new List<(int Ring, int Index, XYZ A, XYZ B)>();
        for (int r = 0; r < rings.Count; r++)
            for (int i = 0; i < rings[r].Count; i++)
                sides.Add((r, i, rings[r][i], rings[r][(i + 1) % rings[r].Count]));
        for (int m = 0; m < sides.Count; m++)
            for (int n = m + 1; n < sides.Count; n++)
            {
                var s = sides[m];
                var t = sides[n];
                int count = rings[s.Ring].Count;
                bool neighbours = s.Ring == t.Ring && (Math.Abs(s.Index - t.Index) == 1 || Math.Abs(s.Index - t.Index) == count - 1);
                if (!neighbours && Cross(s.A, s.B, t.A, t.B)) return false;
            }
        return true;
    }

    /// <summary>Whether two plan segments meet (touching counts).</summary>
    private static bool Cross(XYZ a, XYZ b, XYZ c, XYZ d)
    {
        double Orient(XYZ p, XYZ q, XYZ r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        bool On(XYZ p, XYZ q, XYZ r) => Math.Min(p.X, q.X) - 1e-9 <= r.X && r.X <= Math.Max(p.X, q.X) + 1e-9 && Math.Min(p.Y, q.Y) - 1e-9 <= r.Y && r.Y <= Math.Max(p.Y, q.Y) + 1e-9;
        double o1 = Orient(a, b, c), o2 = Orient(a, b, d), o3 = Orient(c, d, a), o4 = Orient(c, d, b);
        if (((o1 > 1e-12 && o2 < -1e-12) || (o1 < -1e-12 && o2 > 1e-12)) && ((o3 > 1e-12 && o4 < -1e-12) || (o3 < -1e-12 && o4 > 1e-12))) return true;
        return (Math.Abs(o1) <= 1e-12 && On(a, b, c)) || (Math.Abs(o2) <= 1e-12 && On(a, b, d)) || (Math.Abs(o3) <= 1e-12 && On(c, d, a)) || (Math.Abs(o4) <= 1e-12 && On(c, d, b));
    }
}
