// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

public interface IDuplicateTypeNamesHandler
{
    DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
}

/// <summary>The type names that clash while copying.</summary>
public class DuplicateTypeNamesHandlerArgs
{
    private readonly System.Collections.Generic.ICollection<ElementId> _ids;

    public DuplicateTypeNamesHandlerArgs(Document document, System.Collections.Generic.ICollection<ElementId> typeIds)
    {
        Document = document;
        _ids = typeIds;
    }

    public Document Document { get; }
    public System.Collections.Generic.ICollection<ElementId> GetTypeIds() => new System.Collections.Generic.List<ElementId>(_ids);
}
