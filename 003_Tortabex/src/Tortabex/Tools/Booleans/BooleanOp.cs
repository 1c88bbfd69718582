namespace Tortabex.Tools.Booleans
{
    /// <summary>
    /// The operation one Boolean run performs, in the order of the tool's operation list.
    /// </summary>
    public enum BooleanOp
    {
        Union,
        Difference,
        Intersect,
        Split,
        CutByLines
    }

    /// <summary>
    /// How deep a cut by lines reaches: measured through the picked targets, or the fixed depth.
    /// </summary>
    public enum CutDepthMode
    {
        ToNearestWall,
        Fixed
    }
}
