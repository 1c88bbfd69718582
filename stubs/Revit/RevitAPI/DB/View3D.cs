// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A 3D view: its orientation, section box and projection.</summary>
public class View3D : View
{
    private BoundingBoxXYZ _sectionBox;

    internal View3D(Document document) : base(document)
    {
        ViewType = ViewType.ThreeD;
    }

    public bool IsPerspective { get; internal set; }
    public bool IsSectionBoxActive { get; set; }
    private ViewOrientation3D Orientation { get; set; } = new ViewOrientation3D(new XYZ(-1, -1, 1), new XYZ(-1, -1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());

    /// <summary>An isometric 3D view of the given view type.</summary>
    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a 3D view family type.");
        return new View3D(document) { Name = "{3D}" };
    }

    public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
    {
        var view = CreateIsometric(document, viewFamilyTypeId);
        view.IsPerspective = true;
        return view;
    }

    public ViewOrientation3D GetOrientation() => Orientation;

    public void SetOrientation(ViewOrientation3D orientation) => Orientation = orientation;

    public BoundingBoxXYZ GetSectionBox() => _sectionBox ?? new BoundingBoxXYZ();

    public void SetSectionBox(BoundingBoxXYZ box)
    {
        _sectionBox = box;
        IsSectionBoxActive = true;
    }
}
