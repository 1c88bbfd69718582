namespace PetCompanion.Core.Animation;

/// <summary>Plays one clip at a time; the renderer ticks it with elapsed wall-clock deltas.</summary>
public sealed class AnimationPlayer
{
    public AnimationClip? Clip { get; private set; }
    public TimeSpan Elapsed { get; private set; }
    public int FrameIndex { get; private set; }

    public bool IsPlaying => Clip is not null;

    /// <summary>False once a one-shot reaches its last frame; a looping clip always wants ticks.</summary>
    public bool NeedsTicks => Clip is { } clip && !clip.IsFinishedAt(Elapsed);

    public void Start(AnimationClip? clip)
    {
        Clip = clip;
        Elapsed = TimeSpan.Zero;
        FrameIndex = 0;
    }

    public void Stop() => Start(null);

    /// <returns>True when the visible frame changed.</returns>
    public bool Advance(TimeSpan delta)
    {
        // Zero or negative deltas and finished one-shots never change the frame.
        if (Clip is not { } clip || delta <= TimeSpan.Zero || !NeedsTicks)
        {
            return false;
        }

        Elapsed += delta;
        // Wrapping keeps Elapsed bounded while a loop runs for a long time; FrameAt also wraps, so
        // the frame shown stays the same.
        if (clip.Loop && Elapsed >= clip.CycleDuration)
        {
            // Keep only a single cycle's worth of elapsed time.
            Elapsed = TimeSpan.FromTicks(Elapsed.Ticks % clip.CycleDuration.Ticks);
        }

        var frame = clip.FrameAt(Elapsed);
        // The return value reports only a change of frame, so the renderer can skip redrawing the
        // same one.
        if (frame == FrameIndex)
        {
            return false;
        }

        FrameIndex = frame;
        return true;
    }
}
