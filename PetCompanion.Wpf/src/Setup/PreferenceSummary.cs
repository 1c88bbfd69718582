using System.Text.RegularExpressions;
using PetCompanion.Core.Config;

namespace PetCompanion.Wpf.Setup;

/// <summary>One line of the settings summary: what a behaviour is, and how it is set.</summary>
public sealed record SummaryLine(string Title, string Text);

/// <summary>
/// The current preferences in plain English, one line per behaviour, read from the preferences
/// alone – so first run and the settings screen describe a choice in the same words.
/// </summary>
public static class PreferenceSummary
{
    public static IReadOnlyList<SummaryLine> Describe(PetPreferences preferences) => new[]
    {
        new SummaryLine("Name", preferences.DisplayName),
        new SummaryLine("Starts", Words(preferences.Startup)),
        new SummaryLine("Finding a tool", Words(preferences.Navigation)),
        new SummaryLine("Guidance", Words(preferences.Guidance)),
        new SummaryLine("When opened", Words(preferences.FirstOpen)),
        new SummaryLine("Speech", Words(preferences.Speech)),
        new SummaryLine("At rest", Words(preferences.Idle)),
    };

    /// <summary>The same lines as "Title: text", one to a line.</summary>
    public static string ToPlainText(PetPreferences preferences) =>
        string.Join(Environment.NewLine, Describe(preferences).Select(line => $"{line.Title}: {line.Text}"));

    /// <summary>An option's name as words: WalkToTool reads "Walk to tool".</summary>
    private static string Words(Enum value)
    {
        var words = Regex.Replace(value.ToString(), "(?<=[a-z0-9])(?=[A-Z])", " ").ToLowerInvariant();
        return words.Length == 0 ? words : char.ToUpperInvariant(words[0]) + words[1..];
    }
}
