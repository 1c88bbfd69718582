// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>The geometry objects of an element.</summary>
public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;

    internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

    public int Count => _objects.Count;

    public GeometryElement GetTransformed(Transform transform) => new GeometryElement(_objects.Select(o => Transformed(o, transform)));

    internal static GeometryObject Transformed(GeometryObject o, Transform transform) => o switch
    {
        Solid s => s.Transformed(transform),
        Curve c => c.CreateTransformed(transform),
        Mesh m => m.get_Transformed(transform),
        GeometryInstance g => g.Transformed(transform),
        _ => o,
    };

    public BoundingBoxXYZ GetBoundingBox()
    {
        var points = new List<XYZ>();
        foreach (var o in _objects)
        {
            switch (o)
            {
                case Solid s when s.GetBoundingBox() is { } box: points.Add(box.Min); points.Add(box.Max); break;
                case Curve c: points.AddRange(c.Tessellate()); break;
                case Mesh m: points.AddRange(m.Vertices); break;
                case GeometryInstance g when g.GetInstanceGeometry().GetBoundingBox() is { } box: points.Add(box.Min); points.Add(box.Max); break;
            }
        }
        if (points.Count == 0) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
        };
    }

    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
