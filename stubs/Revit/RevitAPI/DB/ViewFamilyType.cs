// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A view type of one view family.</summary>
public class ViewFamilyType : ElementType
{
    public ViewFamilyType(Document document, string name, ViewFamily viewFamily) : base(document)
    {
        Name = name;
        ViewFamily = viewFamily;
    }

    public ViewFamily ViewFamily { get; }
}
