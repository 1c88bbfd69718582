// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The document's settings: its categories.</summary>
public class Settings : APIObject
{
    internal Settings(Document document)
    {
        Categories = new Categories(document);
    }

    public Categories Categories { get; }
}
