using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// One straight move of the character from a point to another at a set speed, stepped by the
/// view-model's clock. The duration is the distance over the speed, kept between a minimum and a
/// maximum so a short hop is still seen and a long crossing does not drag on.
/// </summary>
public sealed class Glide
{
    private readonly ScreenPoint _from;
    private readonly ScreenPoint _to;
    private readonly TimeSpan _duration;
    private TimeSpan _elapsed;

    private Glide(ScreenPoint from, ScreenPoint to, TimeSpan duration)
    {
        _from = from;
        _to = to;
        _duration = duration;
    }

    public static Glide Create(ScreenPoint from, ScreenPoint to, double speedPerSecond, TimeSpan minDuration, TimeSpan maxDuration)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // A zero or broken speed takes the longest allowed time rather than dividing by it.
        var seconds = speedPerSecond > 0 && double.IsFinite(speedPerSecond) ? distance / speedPerSecond : maxDuration.TotalSeconds;
        var duration = TimeSpan.FromSeconds(Math.Clamp(seconds, minDuration.TotalSeconds, maxDuration.TotalSeconds));
        return new Glide(from, to, duration);
    }

    /// <summary>-1 heading left, 1 heading right, 0 straight up or down.</summary>
    public int Direction => Math.Sign(_to.X - _from.X);

    public bool IsComplete => _elapsed >= _duration;

    /// <summary>Moves the clock on and returns where the character now stands; the end point once complete.</summary>
    public ScreenPoint Advance(TimeSpan delta)
    {
        if (delta > TimeSpan.Zero) _elapsed += delta;
        if (IsComplete) return _to;
        var t = _elapsed.TotalSeconds / _duration.TotalSeconds;
        return new ScreenPoint(_from.X + (_to.X - _from.X) * t, _from.Y + (_to.Y - _from.Y) * t);
    }
}
