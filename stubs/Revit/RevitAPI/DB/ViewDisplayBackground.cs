// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A 3D view's background: colour, gradient or image.</summary>
public class ViewDisplayBackground : APIObject
{
    private ViewDisplayBackground(ViewDisplayBackgroundType type) { Type = type; }

    public ViewDisplayBackgroundType Type { get; }
    public Color BackgroundColor { get; private set; }
    public Color SkyColor { get; private set; }
    public Color HorizonColor { get; private set; }
    public Color GroundColor { get; private set; }
    public string ImagePath { get; private set; }
    public ViewDisplayBackgroundImageFlags ImageFlags { get; set; }
    public double HorizontalImageOffset { get; set; }
    public double VerticalImageOffset { get; set; }
    public double HorizontalImageScale { get; set; } = 1;
    public double VerticalImageScale { get; set; } = 1;

    public static ViewDisplayBackground CreateGradient(Color skyColor, Color horizonColor, Color groundColor) =>
        new ViewDisplayBackground(ViewDisplayBackgroundType.Gradient) { SkyColor = skyColor, HorizonColor = horizonColor, GroundColor = groundColor };

    public static ViewDisplayBackground CreateSkyColors(Color skyColor, Color horizonColor, Color groundColor) =>
        new ViewDisplayBackground(ViewDisplayBackgroundType.Sky) { SkyColor = skyColor, HorizonColor = horizonColor, GroundColor = groundColor };
}

public enum ViewDisplayBackgroundImageFlags
{
    Original,
    FitToView,
    Stretch,
}
