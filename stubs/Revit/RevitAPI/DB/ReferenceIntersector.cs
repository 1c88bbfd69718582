// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Casts rays through the elements a 3D view shows, against their held faces' triangles.</summary>
public class ReferenceIntersector : APIObject
{
    private readonly ElementFilter _filter;
    private readonly View3D _view;

    public ReferenceIntersector(View3D view) : this(null, FindReferenceTarget.Face, view) { }

    public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view)
    {
        _filter = filter;
        TargetType = targetType;
        _view = view;
    }

    public FindReferenceTarget TargetType { get; set; }
    public bool FindReferencesInRevitLinks { get; set; } = true;

    public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
    {
        XYZ dir = direction.Normalize();
        var hits = new List<ReferenceWithContext>();
        foreach (var element in new FilteredElementCollector(_view.Document, _view.Id).WhereElementIsNotElementType())
        {
            if (_filter != null && !_filter.PassesElement(element)) continue;
            foreach (var solid in (element.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>()).OfType<Solid>())
                foreach (Face face in solid.Faces)
                {
                    var mesh = face.Triangulate();
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        var t = mesh.get_Triangle(i);
                        double? d = Ray(origin, dir, t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2));
                        if (d is double distance)
                        {
                            var reference = TargetType == FindReferenceTarget.Element ? new Reference(element) : new Reference(element.Id, face);
                            reference.GlobalPoint = origin + dir * distance;
                            hits.Add(new ReferenceWithContext(reference, distance));
                            break;
                        }
                    }
                }
        }
        return hits.OrderBy(h => h.Proximity).ToList();
    }

    public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => Find(origin, direction).FirstOrDefault();

    private static double? Ray(XYZ origin, XYZ dir, XYZ a, XYZ b, XYZ c)
    {
        XYZ e1 = b - a, e2 = c - a, h = dir.CrossProduct(e2);
        double det = e1.DotProduct(h);
        if (System.Math.Abs(det) < 1e-15) return null;
        XYZ s = origin - a;
        double u = s.DotProduct(h) / det;
        if (u < 0 || u > 1) return null;
        XYZ q = s.CrossProduct(e1);
        double v = dir.DotProduct(q) / det;
        if (v < 0 || u + v > 1) return null;
        double t = e2.DotProduct(q) / det;
        return t > 1e-9 ? t : null;
    }
}

/// <summary>A ray hit: the reference and its distance from the ray's origin.</summary>
public class ReferenceWithContext : APIObject
{
    private readonly Reference _reference;

    internal ReferenceWithContext(Reference reference, double proximity)
    {
        _reference = reference;
        Proximity = proximity;
    }

    public double Proximity { get; }
    public Reference GetReference() => _reference;
    public Transform GetInstanceTransform() => Transform.Identity;
}
