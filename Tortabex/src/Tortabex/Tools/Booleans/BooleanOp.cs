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
}
