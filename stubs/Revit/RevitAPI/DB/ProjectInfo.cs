// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The project's information element.</summary>
public class ProjectInfo : Element
{
    public ProjectInfo(Document document) : base(document) { }

    public string BuildingName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
}
