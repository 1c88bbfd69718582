/*
 * Picks a greeting from one of four time-of-day pools by the hour, then on Thursday afternoons
 * sometimes swaps it for a weekend line.
 */
namespace PetCompanion.Core.Help;

/// <summary>
/// Friendly Pixy greetings, picked by the time of day.
/// </summary>
public static class Greetings
{
    public static string For(DateTime now, Random random)
    {
        // Arms are tested in order, so the buckets are hours 0–4, 5–11, 12–16 and 17–23; for
        // example, hour 16 fails < 5 and < 12, then matches < 17.
        string[] lines = now.Hour switch
        {
            < 5 =>
            [
                "Still here at this hour? Respect. What do you need?",
                "It's late… let's finish this quickly. What's up?",
                "Night owl mode! How can I help?",
            ],
            < 12 =>
            [
                "Good morning! What are we building today?",
                "Morning! Coffee first, then Pixy. What do you need?",
                "Good morning! Ready when you are.",
            ],
            < 17 =>
            [
                "Good afternoon! What can I help with?",
                "Hey! What are we working on?",
                "Need a hand? Just ask.",
            ],
            _ =>
            [
                "Good evening! What can I help with?",
                "Evening shift! What do you need?",
                "Still designing? I'm here to help.",
            ],
        };

        string greeting = lines[random.Next(lines.Length)];
        // Thanks to short-circuiting, the second random draw happens only on Thursdays from 14:00
        // onward, and it swaps the greeting one time in three.
        if (now.DayOfWeek == DayOfWeek.Thursday && now.Hour >= 14 && random.Next(3) == 0)
        {
            greeting = "Weekend's almost here! What can I help with?";
        }

        return greeting;
    }
}
