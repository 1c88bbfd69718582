// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A work plane in the model.</summary>
public class SketchPlane : Element
{
    private readonly Plane _plane;

    private SketchPlane(Document document, Plane plane) : base(document) { _plane = plane; }

    public Plane GetPlane() => _plane;

    public static SketchPlane Create(Document document, Plane plane) => new SketchPlane(document, plane);

    public static SketchPlane Create(Document document, ElementId levelId)
    {
        var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        return new SketchPlane(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation))) { LevelId = levelId };
    }
}
