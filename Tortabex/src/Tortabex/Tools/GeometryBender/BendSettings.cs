namespace Tortabex.Tools.GeometryBender;

/// <summary>
/// The bend controls of one run, saved with its recipe. The defaults leave the source unchanged in
/// size: the whole path, no scale, twist, rotation or offset, full intensity, Z up.
/// </summary>
public sealed class BendSettings
{
    /// <summary>Start of the used part of the path, as a fraction of its length.</summary>
    public double Start { get; set; }
    /// <summary>End of the used part of the path, as a fraction of its length.</summary>
    public double End { get; set; } = 1;
    public double LengthScale { get; set; } = 1;
    public double ScaleStart { get; set; } = 1;
    public double ScaleEnd { get; set; } = 1;
    public double TwistDegrees { get; set; }
    public double RotationDegrees { get; set; }
    /// <summary>Shift along the path, in model units.</summary>
    public double Along { get; set; }
    public double Horizontal { get; set; }
    public double Vertical { get; set; }
    /// <summary>Blend from the source (0) to the fully bent shape (1).</summary>
    public double Intensity { get; set; } = 1;
    public int Segments { get; set; } = 64;
    /// <summary>Up axis: 0 X, 1 Y, 2 Z.</summary>
    public int UpAxis { get; set; } = 2;
    public bool FitToPath { get; set; }
    public bool FixedOrientation { get; set; }
    public bool CompensateStretch { get; set; }
    public bool Independent { get; set; }
    public bool ReversePath { get; set; }
    public bool ReverseSource { get; set; }
}
