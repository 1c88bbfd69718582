// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>Graphic overrides for a category or element in a view; each setter returns this settings object.</summary>
public class OverrideGraphicSettings : APIObject
{
    public OverrideGraphicSettings() { }

    public OverrideGraphicSettings(OverrideGraphicSettings other) => Copy(other, this);

    public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
    public int ProjectionLineWeight { get; private set; } = -1;
    public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
    public int CutLineWeight { get; private set; } = -1;
    public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
    public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public bool IsCutForegroundPatternVisible { get; private set; } = true;
    public int Transparency { get; private set; }
    public bool Halftone { get; private set; }
    public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;

    public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
    public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
    public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = weight; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
    public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
    public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
    public OverrideGraphicSettings SetDetailLevel(ViewDetailLevel detailLevel) { DetailLevel = detailLevel; return this; }

    private static void Copy(OverrideGraphicSettings from, OverrideGraphicSettings to)
    {
        to.ProjectionLineColor = from.ProjectionLineColor;
        to.ProjectionLineWeight = from.ProjectionLineWeight;
        to.CutLineColor = from.CutLineColor;
        to.CutLineWeight = from.CutLineWeight;
        to.SurfaceForegroundPatternColor = from.SurfaceForegroundPatternColor;
        to.SurfaceForegroundPatternId = from.SurfaceForegroundPatternId;
        to.IsSurfaceForegroundPatternVisible = from.IsSurfaceForegroundPatternVisible;
        to.CutForegroundPatternColor = from.CutForegroundPatternColor;
        to.CutForegroundPatternId = from.CutForegroundPatternId;
        to.IsCutForegroundPatternVisible = from.IsCutForegroundPatternVisible;
        to.Transparency = from.Transparency;
        to.Halftone = from.Halftone;
        to.DetailLevel = from.DetailLevel;
    }
}
