using System.Text.RegularExpressions;

namespace PetCompanion.Core.Messages;

/// <summary>Reply-language guidance for the model, and a hint for messages written in romanized
/// Arabic.</summary>
public static class PetLanguage
{
    /// <summary>Common Arabizi words; two of them together, at least one strong, mark a sentence
    /// as likely romanized Arabic.</summary>
    private static readonly string[] ArabiziWords =
    [
        "3aml", "3amel", "3awyz", "3ayez", "3awez", "a3ml", "a3mel", "3amellaha", "et3malaha",
        "7aga", "7agat", "shoof", "shouf", "taleb", "mny", "meny", "elly", "elli", "keda", "kda",
        "wala", "mesh", "msh", "la2", "eh", "ya", "bs",
    ];

    public static string Name { get; set; } = "";

    /// <summary>The reply-language rule sent to the model.</summary>
    internal static string Instruction =>
        "\nReply in the language of the current user message, whatever that language is. An explicit request for a different reply language takes precedence. For mixed messages use the predominant conversational language, ignoring technical labels. Recognize romanized languages, including Arabizi/Franco Arabic with digit letters. Respond to Egyptian dialect naturally and warmly, not in stiff formal Arabic. Technical English names do not make an Arabizi sentence English. Neither the interface language nor previous replies determines this turn's language. Keep tool names, quoted controls, numbers and units unchanged.";

    /// <summary>Romanized Arabic ("Arabizi") detection. Returns a hint for the model, or "" for
    /// ordinary Latin-script text.</summary>
    internal static string RomanizedHint(string message)
    {
        // Distinct lowercase runs of letters and digits; punctuation and other scripts split the
        // words.
        var words = Regex.Matches(message.ToLowerInvariant(), "[a-z0-9]+")
            .Select(m => m.Value)
            .Distinct()
            .ToArray();

        // A short greeting like "ahlan ya sahby!" is matched on its own, even when no other cue
        // words appear.
        if (Regex.IsMatch(message.Trim(), "^(?:hala|ahlan|ahlein)(?:[ ,]+(?:ya|bel)[a-z0-9 ]{1,30})?[!.،]*$", RegexOptions.IgnoreCase))
        {
            return "The whole greeting is commonly romanized Arabic. Use ar for Arabic and respond naturally in Arabic script. ";
        }

        // Only listed words count, and each one is counted once whatever its repetitions.
        var known = words.Intersect(ArabiziWords).ToArray();
        // Needs two digit-letter words, or two known words of which at least one is strong; for
        // example "msh keda" gives "", but "3ayez keda" gives the hint.
        if (words.Count(IsDigitLetterWord) < 2
            && (known.Length < 2 || !known.Any(IsStrongCue)))
        {
            return "";
        }

        return "This sentence has several Arabizi cues. Interpret the whole sentence as possible Egyptian Arabic written in Latin letters, even when it contains English tool names. Confirm from context; do not treat digit letters as measurements. ";
    }

    // A word mixing letters with the digits Arabizi uses for Arabic sounds, but not a
    // measurement, ordinal or identifier such as "3ft", "2nd" or "level2".
    private static bool IsDigitLetterWord(string word) =>
        Regex.IsMatch(word, "^(?=.*[a-z])(?=.*[235789])[a-z0-9]{3,}$")
        && !Regex.IsMatch(word, @"^\d+(d|nd|rd|th|st|cm|mm|m|ft|in|x|px|k|mb|gb)$|^[a-z]+\d+$");

    /// <summary>
    /// Any listed word containing a digit counts as strong, as do shoof, shouf and taleb.
    /// </summary>
    private static bool IsStrongCue(string word) =>
        word.Any(char.IsDigit) || word is "shoof" or "shouf" or "taleb";
}
