namespace PetCompanion.Core.Motion;

/// <summary>Plays one <see cref="ActivityKind"/> from start to a safe resting pose. A pure clock —
/// no state machine, no input handling.
///
/// Settling is ALWAYS the last piece: <see cref="Finish"/> swaps the next piece forward rather
/// than stopping, so no input can strand a Pixy mid-pose or snap it upright.</summary>
public sealed partial class ActivityPlayer
{
    /// <summary>
    /// At receives elapsed seconds and the piece length, so a piece can map time onto a 0..1
    /// progress.
    /// </summary>
    private sealed record Piece(string Name, double Seconds, Func<double, double, RigFrame> At);

    private readonly List<Piece> _pieces = new();
    private int _index;
    private double _elapsed;
    private RigFrame? _blendFrom;
    private double _blendElapsed;

    /// <summary>Seconds spent blending from the frame on screen into a newly entered piece, so a
    /// handoff never reads as a cut.</summary>
    private static readonly double Blend = 0.35;

    /// <summary>Null while idle. Set only through <see cref="Start"/>.</summary>
    public ActivityKind? Kind { get; private set; }

    /// <summary>True from <see cref="Start"/> until the settling piece has played out.</summary>
    public bool IsActive => Kind is not null;

    /// <summary>True while the body is sitting down, seated or reading.</summary>
    public bool IsSitting =>
        IsActive && (_pieces[_index].Name == "sit-down" || _pieces[_index].Name == "sit" || _pieces[_index].Name == "read");

    /// <summary>The current frame, or null while idle.</summary>
    public RigFrame? Frame { get; private set; }

    /// <summary>
    /// Replaces whatever is playing. Seconds is the length of the middle piece only; sit-down,
    /// stand-up and settle add their own fixed times.
    /// </summary>
    public void Start(ActivityKind kind, double seconds)
    {
        // Handoff source. Every start path blends from what is on screen.
        var lead = Frame ?? RigFrame.Rest;
        _pieces.Clear();
        switch (kind)
        {
            case ActivityKind.Sit:
                // 0.90s sit-down; dividing by the piece length turns elapsed time into the 0..1
                // progress SitDown expects.
                _pieces.Add(new("sit-down", 0.90, (t, d) => RigActivities.SitDown(t / d)));
                _pieces.Add(new("sit", seconds, (t, _) => RigActivities.Sit(t)));
                _pieces.Add(StandUp());
                break;
            case ActivityKind.Read:
                _pieces.Add(new("sit-down", 0.90, (t, d) => RigActivities.SitDown(t / d)));
                _pieces.Add(new("read", seconds, (t, _) => RigActivities.Read(t)));
                _pieces.Add(StandUp());
                break;
            case ActivityKind.Stand:
                _pieces.Add(new("stand", seconds, (t, _) => RigActivities.Stand(t)));
                _pieces.Add(new("settle", 0.50, (_, _) => RigFrame.Rest));
                break;
            default:
                _pieces.Add(new("search", seconds, (t, _) => RigActivities.Search(t)));
                _pieces.Add(new("settle", 0.40, (_, _) => RigFrame.Rest));
                break;
        }
        // Blend and clock state reset after the pieces are built, so the first frame blends from
        // the old frame on screen.
        Kind = kind;
        _index = 0;
        _elapsed = 0;
        _blendFrom = lead;
        _blendElapsed = 0;
        Frame = Evaluate();
    }

    /// <summary>
    /// Plays SitDown in reverse over 0.8s, from seated (1) back to standing (0), so sitting and
    /// rising follow the same curve.
    /// </summary>
    private static Piece StandUp() => new("stand-up", 0.8, (t, d) => RigActivities.SitDown(1 - t / d));

    /// <summary>Ask the running activity to settle and end. It swaps the <b>next</b> piece in
    /// rather than stopping — a stand-up for a seated body, a short settle otherwise — so a pose
    /// can never be left behind mid-motion.</summary>
    public void Finish()
    {
        // While idle there is nothing to settle, and _pieces is empty.
        if (!IsActive)
        {
            return;
        }

        // Standing up and settling are already the end: let them run rather than stacking
        // another settle onto them.
        if (_pieces[_index].Name is "stand-up" or "settle")
        {
            return;
        }

        // Handoff from the frame on screen.
        var lead = Frame;
        // A body that is lowering, seated or reading must rise; anything else only needs the short
        // settle.
        Piece next = _pieces[_index].Name is "sit-down" or "sit" or "read"
            ? StandUp()
            : new("settle", 0.4, (_, _) => RigFrame.Rest);

        // Drops the current piece and everything after it, so next becomes the current piece at
        // the same index.
        _pieces.RemoveRange(_index, _pieces.Count - _index);
        _pieces.Add(next);
        _elapsed = 0;
        _blendFrom = lead;
        _blendElapsed = 0;
    }

    /// <summary>Drop back to the idle visual without settling. The host then plays an immediate
    /// resting pose itself.</summary>
    public void Cancel()
    {
        Kind = null;
        Frame = null;
        _pieces.Clear();
    }

    public void Advance(TimeSpan delta)
    {
        if (!IsActive)
        {
            return;
        }

        var seconds = Math.Max(0, delta.TotalSeconds);
        _elapsed += seconds;
        _blendElapsed += seconds;

        // A loop rather than an if, so one large delta can pass through several pieces.
        while (_elapsed >= _pieces[_index].Seconds)
        {
            // The last frame of the finished piece becomes the blend source, so the next piece
            // fades in from it.
            var finished = _pieces[_index].At(_pieces[_index].Seconds, _pieces[_index].Seconds);
            _elapsed -= _pieces[_index].Seconds;
            _index++;
            if (_index >= _pieces.Count)
            {
                // Running past the final piece ends the activity: Kind and Frame go back to null.
                Cancel();
                return;
            }

            _blendFrom = finished;
            // Leftover time carries into the next piece and its blend, so the handoff does not
            // depend on frame rate.
            _blendElapsed = _elapsed;
        }

        Frame = Evaluate();
    }

    private RigFrame Evaluate()
    {
        var piece = _pieces[_index];
        // Capped so a piece is never sampled beyond its end.
        var at = Math.Min(_elapsed, piece.Seconds);
        var frame = piece.At(at, piece.Seconds);

        if (_blendFrom is { } from && _blendElapsed < Blend)
        {
            return RigFrame.Lerp(from, frame, _blendElapsed / Blend);
        }

        // Once the blend window passes, the source is dropped so later frames skip the lerp.
        _blendFrom = null;
        return frame;
    }
}
