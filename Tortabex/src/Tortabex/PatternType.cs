namespace Tortabex
{
    /// <summary>The cell shape of a surface (curved wall) pattern.</summary>
    public enum PatternType
    {
        Rectangular,
        Hexagonal,
        Circular,
        Triangular,
        FilletRectangle,
        RoundedRhombus,
        StarBurst,
        Parallelogram,
        Voronoi
    }
}
