// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The document's settings: its categories.</summary>
public class DocumentSettings : APIObject
{
    internal DocumentSettings(Document document)
    {
        Categories = new Categories(document);
    }

    public Categories Categories { get; }
}
