namespace Tortabex.Tools.Filler;

/// <summary>How the Filler lays copies, in the order of its pattern list: a grid, staggered rows, or scattered.</summary>
public enum FillPattern
{
    Grid,
    Staggered,
    Scatter
}
