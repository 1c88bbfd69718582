namespace PetCompanion.Core.Config;

/// <summary>
/// Amplitude 2.0 over a 3.2 s Period gives a slow float of two DIPs.
/// </summary>
public sealed record IdleMotionSettings
{
    /// <summary>Peak vertical travel of the breathing float in DIPs.</summary>
    public double Amplitude { get; init; } = 2.0;

    /// <summary>Time of one full up and down breath cycle.</summary>
    public TimeSpan Period { get; init; } = TimeSpan.FromSeconds(3.2);
}
