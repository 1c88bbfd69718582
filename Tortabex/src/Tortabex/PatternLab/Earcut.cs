using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate.Polygon;

namespace Tortabex.PatternLab;

/// <summary>Triangulates an outline with holes (ear clipping, NetTopologySuite's PolygonTriangulator).</summary>
public static class Earcut
{
    /// <summary>
    /// Returns three vertex indices per triangle into <paramref name="vertices"/>; empty when the
    /// outline can't be triangulated.
    /// </summary>
    public static List<int> Triangulate(List<V2> outer, List<List<V2>> holes, out List<V2> vertices)
    {
        vertices = new List<V2>();
        var indices = new List<int>();
        if (outer == null || outer.Count < 3) return indices;
        var factory = GeometryFactory.Default;
        LinearRing Ring(List<V2> ring)
        {
            var coords = ring.Select(p => new Coordinate(p.X, p.Y)).ToList();
            if (!coords[0].Equals2D(coords[^1])) coords.Add(coords[0].Copy());
            return factory.CreateLinearRing(coords.ToArray());
        }
        var polygon = factory.CreatePolygon(Ring(outer),
            holes?.Where(h => h != null && h.Count >= 3).Select(Ring).ToArray() ?? new LinearRing[0]);
        var lookup = new Dictionary<(double, double), int>();
        foreach (var p in outer.Concat(holes?.Where(h => h != null).SelectMany(h => h) ?? Enumerable.Empty<V2>()))
            if (lookup.TryAdd((p.X, p.Y), vertices.Count)) vertices.Add(p);
        var triangles = PolygonTriangulator.Triangulate(polygon);
        for (int i = 0; i < triangles.NumGeometries; i++)
        {
            var c = triangles.GetGeometryN(i).Coordinates;
            for (int k = 0; k < 3; k++)
            {
                if (!lookup.TryGetValue((c[k].X, c[k].Y), out int index))
                {
                    index = vertices.Count;
                    lookup[(c[k].X, c[k].Y)] = index;
                    vertices.Add(new V2(c[k].X, c[k].Y));
                }
                indices.Add(index);
            }
        }
        return indices;
    }
}
