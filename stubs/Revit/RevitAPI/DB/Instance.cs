// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An element placed with its own transform (the base of family instances).</summary>
public abstract class Instance : Element
{
    protected Instance(Document document) : base(document) { }

    public abstract Transform GetTotalTransform();
}
