namespace Tortabex.PatternLab;

/// <summary>
/// The "Depth of cut" variants: a flat cut and two soft styles.
/// </summary>
public static class DepthStyles
{
    public const string Flat = "Flat cut";
    public const string Relief = "Soft relief";
    public const string Screen = "Soft screen";
    /// <summary>The chamfered (wood) style: the only one whose gap box is live; not offered in All.</summary>
    public const string Chamfer = "Chamfer";
    public static readonly string[] All = { Flat, Relief, Screen };
    /// <summary>
    /// Flat cut is the only style that is not soft; any other string counts as neither soft style.
    /// </summary>
    public static bool IsSoft(string s) => s == Relief || s == Screen;
}

/// <summary>Soft-relief engine settings, including the optional tiled relief.</summary>
public sealed class ReliefSettings
{
    public bool Screen;
    public int Flutes;
    public double Depth = 0.33;
    public double Round = 0.15;
    public double Base = 0.05;
    public double Gap = 0.25;
    public int MaxPoints = 250000;

    public int FlatBlock = 16;

    // ── tiled relief ──
    /// <summary>Tile width; 0 = not tiled.</summary>
    public double TileW;
    /// <summary>Tile height; 0 = not tiled.</summary>
    public double TileH;
    public double FluteWidth = 0.05;
    /// <summary>Joint between tiles; 0 = not tiled.</summary>
    public double Joint = 0.03;

    /// <summary>
    /// Tiling needs a width, a height and a joint all above zero; one zero turns it off.
    /// </summary>
    public bool Tiled => TileW > 0 && TileH > 0 && Joint > 0;

    /// <summary>The tile a plan point belongs to.</summary>
    public (int Col, int Row) TileOf(double x, double y)
        => Tiled ? ((int)Math.Floor(x / TileW), (int)Math.Floor(y / TileH)) : (0, 0);
}
