// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation;

/// <summary>Creates the application-level objects the add-in asks for.</summary>
public class Application
{
    public CategorySet NewCategorySet() => new CategorySet();

    public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
}
