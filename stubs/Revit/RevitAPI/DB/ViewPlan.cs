// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A plan view of one level.</summary>
public class ViewPlan : View
{
    internal ViewPlan(Document document, Level level, ViewType viewType) : base(document)
    {
        GenLevel = level;
        ViewType = viewType;
        Name = level?.Name ?? string.Empty;
    }

    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view family type.");
        var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        var viewType = type.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan;
        return new ViewPlan(document, level, viewType);
    }
}
