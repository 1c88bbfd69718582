// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>Where an element stands: a point or a curve.</summary>
public class Location : APIObject
{
    public virtual bool Move(XYZ translation) => false;
}
