// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>Passes elements that hold an entity of one schema.</summary>
public class ExtensibleStorageFilter : ElementFilter
{
    private readonly System.Guid _schemaGuid;

    public ExtensibleStorageFilter(System.Guid schemaGuid) { _schemaGuid = schemaGuid; }

    protected override bool Test(Element element) => element != null && element.GetEntitySchemaGuids().Contains(_schemaGuid);
}
