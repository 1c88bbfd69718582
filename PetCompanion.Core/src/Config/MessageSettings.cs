/*
 * Init-only timing options for how long messages stay visible and how often they may recur.
 */
namespace PetCompanion.Core.Config;

public sealed record MessageSettings
{
    public TimeSpan DisplayDuration { get; init; } = TimeSpan.FromSeconds(4);
    public TimeSpan RepeatCooldown { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan GreetingInterval { get; init; } = TimeSpan.FromHours(2);
}
