// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The material and graphics style given to a created solid's faces.</summary>
public class SolidOptions : APIObject
{
    public SolidOptions(ElementId materialId, ElementId graphicsStyleId)
    {
        MaterialId = materialId;
        GraphicsStyleId = graphicsStyleId;
    }

    public ElementId MaterialId { get; set; }
    public ElementId GraphicsStyleId { get; set; }
}
