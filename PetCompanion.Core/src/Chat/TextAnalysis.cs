/*
 * Reduces free text to comparable word stems. `Normalize` lower-cases the text, expands
 * contractions, strips accents and punctuation, and leaves single-space-separated words.
 * `ContentStems` splits that text, drops Lexicon stop words, and stems each remaining word with
 * `Stem`. Lexicon builds its synonym map with the same `Stem`, so its keys line up with these
 * stems. `ContainsPhrase` expects text already passed through `Normalize`.
 */
using System.Globalization;
using System.Text;

namespace PetCompanion.Core.Chat;

/// <summary>
/// Turning a question into something that can be weighed.
///
/// Comparison is done on stems ("scaled" and "scaling" are the same idea).
/// </summary>
public static class TextAnalysis
{
    /// <summary>Lower-cased, contractions expanded, accents removed, punctuation turned into spaces.</summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Curly apostrophes are replaced first so the contraction rules also catch them. "can't"
        // and "won't" must be handled before the general "n't" rule, which would otherwise give
        // "ca not" and "wo not".
        var lowered = text.ToLowerInvariant()
            .Replace('’', '\'')
            .Replace('‘', '\'')
            .Replace("can't", "can not")
            .Replace("cannot", "can not")
            .Replace("won't", "will not")
            .Replace("n't", " not")
            .Replace("'re", " are")
            .Replace("'m", " am")
            .Replace("'ve", " have")
            .Replace("'ll", " will")
            .Replace("'d", " would")
            .Replace("'s", "");

        var builder = new StringBuilder(lowered.Length);
        // FormD splits an accented letter into its base letter plus a combining mark, and skipping
        // the marks turns "é" into "e".
        var decomposed = lowered.Normalize(NormalizationForm.FormD);

        foreach (var ch in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);

            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Any remaining apostrophe, hyphen or other symbol becomes a space, so "x-ray" yields
            // two words.
            builder.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        }

        // Splitting and rejoining collapses runs of spaces and trims both ends; ContainsPhrase
        // relies on words being separated by exactly one space.
        return string.Join(' ', builder.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
    }

    public static string[] Words(string normalized) =>
        normalized.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A light stemmer. Enough to treat "scaled" and "scaling" as one idea
    /// without pulling in a full Porter implementation for words this short.
    /// </summary>
    public static string Stem(string word)
    {
        // Words of three letters or fewer are returned unchanged, so "ies", "ing" and "ed" never
        // strip a whole short word.
        if (word.Length <= 3)
        {
            return word;
        }

        // "copies" becomes "copy"; "ties" is only four letters, so it skips this rule and loses
        // just its "s" below.
        if (word.EndsWith("ies", System.StringComparison.Ordinal) && word.Length > 4)
        {
            return word[..^3] + "y";
        }

        // "cutting" gives "cutt", which Undouble trims to "cut"; "filling" gives "fill", kept
        // whole because "l" is exempt.
        if (word.EndsWith("ing", System.StringComparison.Ordinal) && word.Length > 5)
        {
            return Undouble(word[..^3]);
        }

        if (word.EndsWith("ed", System.StringComparison.Ordinal) && word.Length > 4)
        {
            return Undouble(word[..^2]);
        }

        // Only "-ses", "-xes", "-shes" and "-ches" lose "es" ("boxes" to "box"); other "-es" words
        // fall through and lose only the "s".
        if (word.EndsWith("es", System.StringComparison.Ordinal) && word.Length > 4)
        {
            if (word.EndsWith("ses", System.StringComparison.Ordinal) || word.EndsWith("xes", System.StringComparison.Ordinal)
                || word.EndsWith("shes", System.StringComparison.Ordinal) || word.EndsWith("ches", System.StringComparison.Ordinal))
            {
                return word[..^2];
            }
        }

        // Endings "ss" and "us" are left intact, so "glass" and "status" are not cut.
        if (word.EndsWith('s') && !word.EndsWith("ss", System.StringComparison.Ordinal)
            && !word.EndsWith("us", System.StringComparison.Ordinal))
        {
            return word[..^1];
        }

        return word;
    }

    private static string Undouble(string stem)
    {
        // A doubled final consonant is reduced to one unless it is a vowel, "l" or "s", and only
        // when more than three letters remain.
        if (stem.Length > 3 && stem[^1] == stem[^2] && !"aeiouls".Contains(stem[^1]))
        {
            return stem[..^1];
        }

        return stem;
    }

    public static List<string> ContentStems(string text)
    {
        List<string> stems = [];

        foreach (var word in Words(Normalize(text)))
        {
            if (Lexicon.IsStopWord(word))
            {
                continue;
            }

            var stem = Stem(word);

            // The stem is checked again because stemming can turn a kept word into a stop word, as
            // "likes" becomes "like"; single-letter stems are dropped.
            if (stem.Length >= 2 && !Lexicon.IsStopWord(stem))
            {
                stems.Add(stem);
            }
        }

        return stems;
    }

    /// <summary>
    /// True when <paramref name="phrase"/> appears in <paramref name="normalized"/> as a
    /// whole run of words — never matched inside a longer word.
    /// </summary>
    public static bool ContainsPhrase(string normalized, string phrase)
    {
        // An empty phrase, or text shorter than the phrase, can never match.
        if (phrase.Length == 0 || normalized.Length < phrase.Length)
        {
            return false;
        }

        int index = 0;

        while ((index = normalized.IndexOf(phrase, index, System.StringComparison.Ordinal)) >= 0)
        {
            // Since Normalize leaves single spaces between words, a space or either end of the
            // string marks a word boundary.
            bool boundaryBefore = index == 0 || normalized[index - 1] == ' ';
            int end = index + phrase.Length;
            bool boundaryAfter = end == normalized.Length || normalized[end] == ' ';

            if (boundaryBefore && boundaryAfter)
            {
                return true;
            }

            // After a match that fails the boundary check, the search resumes past its end.
            index = end;
        }

        return false;
    }
}
