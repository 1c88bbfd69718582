namespace PetCompanion.Core.Motion;

/// <summary>
/// A preset's whole look at a moment: how it is turned, where it is, and how big it is.
/// </summary>
/// <param name="Tilt">Which way it is turned, in degrees.</param>
/// <param name="X">Which way it has stepped across its own ground.</param>
/// <param name="Y">How far down it has dipped — a nod.</param>
/// <param name="ScaleX">How wide it is standing, where 1 is where it rests.</param>
/// <param name="ScaleY">How tall it is standing, where 1 is where it rests.</param>
public readonly record struct MotionFrame(double Tilt, double X, double Y, double ScaleX, double ScaleY)
{
    /// <summary>
    /// Not turned, nothing stepped and nothing done to its size — the frame for when no
    /// gesture is running.
    /// </summary>
    public static readonly MotionFrame Rest = new(0, 0, 0, 1, 1);

    /// <summary>This frame with <paramref name="other"/> done on top of it.</summary>
    public MotionFrame Then(MotionFrame other) => new(
        Tilt + other.Tilt, X + other.X, Y + other.Y, ScaleX * other.ScaleX, ScaleY * other.ScaleY);
}

/// <summary>
/// The posture to be in from a moment in a gesture onward.
/// </summary>
/// <param name="At">Where in the gesture this posture starts, in seconds.</param>
/// <param name="Pose">Which of the pet's frames to hold from <paramref name="At"/>.</param>
public readonly record struct ExpressionCue(double At, string Pose);

/// <summary>
/// A gesture the pet makes on its own, as the renderer is asked for it: how long it is,
/// where the body is at every moment of it, and which posture holds when.
/// </summary>
/// <param name="name">What the gesture is called.</param>
/// <param name="duration">How long the gesture lasts.</param>
/// <param name="body">Where the body is <i>fraction</i> of the way through.</param>
/// <param name="faces">When each posture is to hold, in the order the gesture reaches them.</param>
/// <remarks>
/// The body is a delegate rather than a list of frames so that it can be asked for any
/// fraction of the way through, not only the ones a list happens to hold.
/// </remarks>
public sealed class Gesture(
    string name,
    TimeSpan duration,
    Func<double, MotionFrame> body,
    params ExpressionCue[] faces)
{
    /// <summary>What the gesture is called.</summary>
    public string Name { get; } = name;

    /// <summary>How long the gesture lasts.</summary>
    public TimeSpan Duration { get; } = duration;

    /// <summary>Where the body is <i>fraction</i> of the way through: 0 at the start, 1 at the end.</summary>
    public Func<double, MotionFrame> Body { get; } = body;

    /// <summary>When each posture is to hold, in the order the gesture reaches them.</summary>
    public IReadOnlyList<ExpressionCue> Faces { get; } = faces;

    /// <summary>
    /// Which posture is to be holding <paramref name="t"/> seconds in, or <see langword="null"/>
    /// before the first cue.
    /// </summary>
    public string? FaceAt(double t)
    {
        // Stays null when there are no cues or the first cue is later than t.
        string? posture = null;
        foreach (var cue in Faces)
        {
            // Relies on the cues being in ascending At order; the first later cue stops the scan,
            // so an out-of-order cue behind it is never reached.
            if (cue.At > t) break;
            // A cue at exactly t already holds, and of several cues at the same time the last one
            // listed wins.
            posture = cue.Pose;
        }
        return posture;
    }
}
