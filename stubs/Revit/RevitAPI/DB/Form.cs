// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A massing form.</summary>
public class GenericForm : Element
{
    protected GenericForm(Document document) : base(document) { }
}

/// <summary>A massing form made from profiles.</summary>
public class Form : GenericForm
{
    public Form(Document document) : base(document) { }
}
