// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Solid copies and splits, computed from the solid's faces.</summary>
public static class SolidUtils
{
    public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);

    public static Solid Clone(Solid solid) => solid.Transformed(Transform.Identity);

    /// <summary>The solid's face groups that share no edge, each as a solid of its own.</summary>
    public static IList<Solid> SplitVolumes(Solid solid)
    {
        var faces = solid.Faces.Items.ToList();
        var parent = Enumerable.Range(0, faces.Count).ToArray();
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        foreach (Edge edge in solid.Edges)
        {
            var a = edge.GetFace(0);
            var b = edge.GetFace(1);
            if (a == null || b == null) continue;
            parent[Find(faces.IndexOf(a))] = Find(faces.IndexOf(b));
        }
        return Enumerable.Range(0, faces.Count).GroupBy(Find)
            .Select(g => new Solid(g.Select(i => faces[i].Transformed(Transform.Identity)))).ToList();
    }
}
