// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A floor: its sketch loops at its level, thickened downward by its type's thickness.</summary>
public class Floor : Element
{
    internal Floor(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool structural, BuiltInCategory category) : base(document)
    {
        var type = document.GetElement(floorTypeId) as FloorType;
        var level = document.GetElement(levelId) as Level;
        FloorType = type;
        LevelId = levelId;
        Category = Category.GetCategory(document, category);
        ChangeTypeId(floorTypeId);
        var sketch = new Sketch(document, SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level?.Elevation ?? 0))));
        SketchId = sketch.Id;
        new Parameter(this, new InternalDefinition("Level", SpecTypeId.Reference.Material, BuiltInParameter.LEVEL_PARAM), StorageType.ElementId).Hold(levelId);
        new Parameter(this, new InternalDefinition("Height Offset From Level", SpecTypeId.Length, category == BuiltInCategory.OST_Ceilings ? BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM : BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM), StorageType.Double).Hold(0.0);
        new Parameter(this, new InternalDefinition("Structural", SpecTypeId.Boolean.YesNo, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL), StorageType.Integer).Hold(structural ? 1 : 0);
        double thickness = type?.Thickness ?? 0;
        if (thickness > 0)
        {
            var top = profile.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(new XYZ(0, 0, (level?.Elevation ?? 0) - thickness)))).ToList();
            Geometry = new GeometryElement(new[] { GeometryCreationUtilities.CreateExtrusionGeometry(top, XYZ.BasisZ, thickness) });
        }
    }

    public FloorType FloorType { get; }
    public ElementId SketchId { get; }

    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
        Create(document, profile, floorTypeId, levelId, false, null, 0);

    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
    {
        if (!document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Creating an element needs an open transaction.");
        if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen()))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed loops.");
        return new Floor(document, profile, floorTypeId, levelId, isStructural, BuiltInCategory.OST_Floors);
    }
}
