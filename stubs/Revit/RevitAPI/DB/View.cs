// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A view of the model.</summary>
public class View : Element
{
    protected View(Document document) : base(document) { }

    public bool IsTemplate { get; set; }
    public ViewType ViewType { get; protected set; }
}
