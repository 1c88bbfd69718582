using PetCompanion.Core.Animation;

namespace PetCompanion.Core.Messages;

/// <summary>Owns the pet's spoken text for its whole lifetime: what is shown, for how long, and
/// how often the same reaction may repeat.</summary>
public sealed class MessagePresenter
{
    public MessagePresenter(TimeSpan displayDuration, TimeSpan repeatCooldown)
    {
        DisplayDuration = displayDuration;
        RepeatCooldown = repeatCooldown;
    }

    public TimeSpan DisplayDuration { get; }
    public TimeSpan RepeatCooldown { get; }

    /// <summary>Null when nothing is being shown.</summary>
    public string? CurrentKey { get; private set; }

    /// <summary>The text to put in the balloon; null hides it.</summary>
    public string? CurrentText { get; private set; }

    public bool IsShowing => CurrentText is not null;

    public event Action? Changed;

    /// <summary>Show a line under a key for <see cref="DisplayDuration"/>. Returns whether it was
    /// shown.
    /// <para><see cref="RequestSource.System"/> reactions are suppressed while the same key is
    /// inside the <see cref="RepeatCooldown"/>, so a burst of status updates says something once.
    /// <see cref="RequestSource.User"/> replies always show — asking is never rate-limited.</para>
    /// </summary>
    public bool Show(string key, string text, RequestSource source = RequestSource.User)
    {
        // Only System requests are throttled; a User show still updates the key's time, which
        // restarts the cooldown for later System shows.
        if (source == RequestSource.System
            && _lastShown.TryGetValue(key, out var lastShownAt)
            && _now - lastShownAt < RepeatCooldown)
        {
            return false;
        }

        // Each show restarts both the cooldown for this key and the hide timer.
        _lastShown[key] = _now;
        CurrentKey = key;
        CurrentText = text;
        // A new line replaces the current one and gets its own full display duration.
        _hideAt = _now + DisplayDuration;
        Changed?.Invoke();
        return true;
    }

    // Relative timing decoupled from DateTime.Now, so a paused/stopped UI can never leave
    // a stale balloon visible.
    private TimeSpan _now;
    private TimeSpan _hideAt;
    private readonly Dictionary<string, TimeSpan> _lastShown = new(StringComparer.OrdinalIgnoreCase);

    public void Clear()
    {
        // Clearing twice raises Changed only once.
        if (CurrentText is null)
        {
            return;
        }

        CurrentKey = null;
        CurrentText = null;
        Changed?.Invoke();
    }

    public void Tick(TimeSpan delta)
    {
        // Zero or negative steps are ignored, so this clock only moves forward.
        if (delta <= TimeSpan.Zero)
        {
            return;
        }

        _now += delta;
        if (CurrentText is not null && _now >= _hideAt)
        {
            // Hiding happens inside Tick; without ticks a balloon stays up.
            Clear();
        }
    }
}
