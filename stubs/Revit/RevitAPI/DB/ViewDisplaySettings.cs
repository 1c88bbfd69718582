// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A view's model display settings.</summary>
public class ViewDisplayModel : APIObject
{
    public bool SmoothEdges { get; set; }
    public bool EnableSilhouettes { get; set; }
    public ElementId SilhouetteEdgesGStyleId { get; set; } = ElementId.InvalidElementId;
    public int Transparency { get; set; }
    public ShowHiddenLinesValues ShowHiddenLines { get; set; } = ShowHiddenLinesValues.ByDiscipline;

    internal ViewDisplayModel Copy() => (ViewDisplayModel)MemberwiseClone();
}

/// <summary>A view's sketchy-line settings.</summary>
public class ViewDisplaySketchyLines : APIObject
{
    public bool EnableSketchyLines { get; set; }
    public int Jitter { get; set; }
    public int Extension { get; set; }

    internal ViewDisplaySketchyLines Copy() => (ViewDisplaySketchyLines)MemberwiseClone();
}

/// <summary>A view's depth-cueing settings.</summary>
public class ViewDisplayDepthCueing : APIObject
{
    public bool EnableDepthCueing { get; set; }
    public int StartPercentage { get; set; }
    public int EndPercentage { get; set; } = 100;
    public int FadeTo { get; set; } = 100;

    internal ViewDisplayDepthCueing Copy() => (ViewDisplayDepthCueing)MemberwiseClone();
}

public enum ShowHiddenLinesValues
{
    None,
    ByDiscipline,
    All,
}
