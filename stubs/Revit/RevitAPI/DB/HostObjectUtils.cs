// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>References to the faces of a host element's held geometry.</summary>
public static class HostObjectUtils
{
    public static IList<Reference> GetTopFaces(Element hostObject) => Faces(hostObject, (f, _) => f.FaceNormal.Z > 0.5);

    public static IList<Reference> GetSideFaces(Element hostObject, ShellLayerType side)
    {
        XYZ outward = hostObject is Wall wall ? wall.Orientation : XYZ.BasisX;
        return Faces(hostObject, (f, _) => side == ShellLayerType.Exterior ? f.FaceNormal.DotProduct(outward) > 0.5 : f.FaceNormal.DotProduct(outward) < -0.5);
    }

    private static IList<Reference> Faces(Element host, System.Func<PlanarFace, Element, bool> keep) =>
        (host.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>()).OfType<Solid>()
            .SelectMany(s => s.Faces.Items.OfType<PlanarFace>())
            .Where(f => keep(f, host))
            .Select(f => new Reference(host.Id, f))
            .ToList();
}
