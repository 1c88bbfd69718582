namespace Tortabex.Tools.GeometryBender;

/// <summary>
/// Stored reference to the element a bend path was picked from.
/// </summary>
internal sealed class BendPathReference
{
    /// <summary>
    /// Identifies the element the path was picked from.
    /// </summary>
    public string UniqueId { get; set; }

    public string StableEdge { get; set; }

    public string StableFace { get; set; }

    /// <summary>
    /// Set when the path is the base line of an exterior wall.
    /// </summary>
    public bool ExteriorWallBase { get; set; }

    public string WallBoundary { get; set; }
}
