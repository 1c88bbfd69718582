// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A surface in model space.</summary>
public abstract class Surface : APIObject
{
}
