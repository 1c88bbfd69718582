namespace Tortabex.PatternLab;

/// <summary>
/// How a custom tile gets its size: the typed width and height, or the boundary picked in Revit.
/// </summary>
public enum TileSizing
{
    Manual,
    Boundary
}
