// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>An element that only holds entities.</summary>
public class DataStorage : Element
{
    private DataStorage(Document document) : base(document) { }

    public static DataStorage Create(Document document) => new DataStorage(document);
}
