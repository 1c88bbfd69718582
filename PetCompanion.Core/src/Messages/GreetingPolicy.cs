namespace PetCompanion.Core.Messages;

/// <summary>Decides whether a greeting may appear: at most once per
/// <see cref="MinimumInterval"/>, so repeated triggers do not become a burst of greetings.</summary>
public sealed class GreetingPolicy
{
    public GreetingPolicy(TimeSpan minimumInterval) => MinimumInterval = minimumInterval;

    public TimeSpan MinimumInterval { get; }

    private DateTimeOffset? _lastGreeting;

    /// <summary>
    /// The first call always passes; after that the interval is inclusive, so exactly
    /// MinimumInterval later is allowed.
    /// </summary>
    public bool ShouldGreet(DateTimeOffset now) =>
        _lastGreeting is not { } last || now - last >= MinimumInterval;

    /// <summary>
    /// Only this call starts the interval; ShouldGreet alone never records a greeting.
    /// </summary>
    public void MarkGreeted(DateTimeOffset now) => _lastGreeting = now;
}
