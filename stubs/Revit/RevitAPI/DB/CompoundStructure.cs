// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The layers of a host type; here only their total width (feet).</summary>
public class CompoundStructure : APIObject
{
    private readonly double _width;

    public CompoundStructure(double width) { _width = width; }

    public double GetWidth() => _width;
}
