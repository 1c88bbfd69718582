// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>What geometry to hand out.</summary>
public class Options : APIObject
{
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    public View View { get; set; }
}
