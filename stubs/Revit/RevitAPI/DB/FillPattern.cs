// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A fill pattern: its name, target and whether it is solid fill.</summary>
public class FillPattern : APIObject
{
    public FillPattern(string name, FillPatternTarget target, bool isSolidFill)
    {
        Name = name;
        Target = target;
        IsSolidFill = isSolidFill;
    }

    public string Name { get; }
    public FillPatternTarget Target { get; }
    public bool IsSolidFill { get; }
}
