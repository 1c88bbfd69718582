using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex;

/// <summary>
/// Direction values for <see cref="FinGeneratorOptions.Direction"/>. Direction names the run, the
/// way the fins follow one another; Run lays each fin along the face's horizontal run.
/// </summary>
internal static class FinDir
{
    public const string Run = FinGeneratorOptions.DirVertical;
}

/// <summary>
/// Everything one fin study needs: the painted surfaces, the fins' size and spacing along the run,
/// the height profile of the generating area, rotation, twist, size ramp, sway, relief, the sun,
/// the cage and the material. Lengths are in centimetres, angles in degrees.
/// </summary>
public sealed class FinGeneratorOptions
{
    /// <summary>The run goes up the face, so each fin lies across it.</summary>
    public const string DirVertical = "Vertical";
    /// <summary>The run goes along the face, so each fin stands up it (the default).</summary>
    public const string DirHorizontal = "Horizontal";

    /// <summary>At most this many fins are built on one surface.</summary>
    public const int MaxFinsPerFace = 2000;

    public List<FinGeneratorFaceSelection> Faces { get; set; } = new();
    public string Direction { get; set; } = DirHorizontal;

    public double PanelWidthCm { get; set; } = 30;
    public double PanelSpacingCm { get; set; } = 20;
    public double PanelDepthCm { get; set; } = 4;
    public double EdgeMarginCm { get; set; } = 10;
    /// <summary>Fins per surface the user allows; 0 means no limit of their own.</summary>
    public int Limit { get; set; }
    public int EffectiveLimit => Limit > 0 ? System.Math.Min(Limit, MaxFinsPerFace) : MaxFinsPerFace;

    /// <summary>The control handles describe the generating area; fins fill the rest of the height.</summary>
    public bool EnableHeight { get; set; }
    public bool GeneratingAreaBelow { get; set; }
    public List<FinGeneratorControlHandle> Handles { get; set; } = new()
    {
        new FinGeneratorControlHandle { Position = 0, Height = 0.5, IsEndpoint = true },
        new FinGeneratorControlHandle { Position = 1, Height = 0.5, IsEndpoint = true },
    };

    public bool EnableRotation { get; set; }
    public string RotationPreset { get; set; } = "Linear";
    public double RotationMaxAngleDeg { get; set; } = 45;
    public int Seed { get; set; } = 1;

    public bool EnableTwist { get; set; }
    public double TwistMaxAngleDeg { get; set; } = 45;
    public bool TwistClockwise { get; set; } = true;

    public bool EnableScale { get; set; }
    public double ScaleMin { get; set; } = 1;
    public double ScaleMax { get; set; } = 1;
    public bool ScaleAffectsWidth { get; set; }

    /// <summary>Sideways wave of each fin along its length; 0 keeps fins straight.</summary>
    public double SwayAmplitudeCm { get; set; }
    public double SwayWaves { get; set; } = 2;
    public double SwayPhaseShift { get; set; }

    /// <summary>Section style: Flat, Arch, Cupped or Teardrop.</summary>
    public string Profile { get; set; } = "Flat";
    public FinReliefSettings Relief { get; set; } = new();
    public FinSunSettings Sun { get; set; } = new();

    /// <summary>Grid the fins' sizes snap to; 0 is off.</summary>
    public double SnapCm { get; set; }

    public bool CageEnabled { get; set; }
    public string CageData { get; set; }

    public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

    /// <summary>A copy whose lists, relief and sun can change without touching this one.</summary>
    public FinGeneratorOptions Clone()
    {
        var copy = (FinGeneratorOptions)MemberwiseClone();
        copy.Faces = Faces?.ToList() ?? new();
        copy.Handles = Handles?.Select(h => new FinGeneratorControlHandle
        {
            Position = h.Position, Height = h.Height, Rotation = h.Rotation,
            Twist = h.Twist, Scale = h.Scale, IsEndpoint = h.IsEndpoint
        }).ToList() ?? new();
        copy.Relief = Relief?.Clone();
        copy.Sun = Sun?.Clone();
        return copy;
    }

    /// <summary>Checks stop at the first problem; message tells it, or is empty.</summary>
    public bool TryValidate(out string message)
    {
        if (Faces == null || Faces.Count == 0)
        {
            message = "Pick at least one painted surface.";
            return false;
        }
        double[] values = { PanelWidthCm, PanelSpacingCm, PanelDepthCm, EdgeMarginCm, RotationMaxAngleDeg,
            TwistMaxAngleDeg, ScaleMin, ScaleMax, SwayAmplitudeCm, SwayWaves, SwayPhaseShift, SnapCm };
        if (values.Any(v => !double.IsFinite(v)))
        {
            message = "Fin values must be finite numbers.";
            return false;
        }
        if (PanelWidthCm < 0.5 || PanelWidthCm > 500 || PanelDepthCm < 0.2 || PanelDepthCm > 200)
        {
            message = "Fin width must be 0.5–500 cm and fin depth 0.2–200 cm.";
            return false;
        }
        if (PanelSpacingCm < 0 || EdgeMarginCm < 0 || SwayAmplitudeCm < 0 || SnapCm < 0 || Limit < 0)
        {
            message = "Spacing, margin, sway, snap and limit cannot be negative.";
            return false;
        }
        if (EnableScale && (ScaleMin <= 0 || ScaleMax <= 0))
        {
            message = "Scale values must be greater than zero.";
            return false;
        }
        if (Sun?.Enabled == true && (!double.IsFinite(Sun.DesignHour) || !double.IsFinite(Sun.ViewPriority)
                                     || Sun.Month < 1 || Sun.Month > 12 || Sun.Day < 1 || Sun.Day > 31))
        {
            message = "The sun study needs a valid date and hour.";
            return false;
        }
        message = string.Empty;
        return true;
    }
}
