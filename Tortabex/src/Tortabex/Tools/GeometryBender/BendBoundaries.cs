namespace Tortabex.Tools.GeometryBender;

/// <summary>The wall boundary labels a picked wall-edge path carries (BendPathReference.WallBoundary).</summary>
internal static class BendBoundaries
{
    internal const string Top = "top";
    internal const string Bottom = "bottom";
    internal const string Center = "center";
}
