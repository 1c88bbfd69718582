/*
 * Decides whether a chat reply counts as approval: any question mark rejects it, the lowercased
 * letter-and-digit words are then compared with fixed phrases, and a two-word reply ending in
 * "run" also passes as a near-spelling.
 */
using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

internal static class ApprovalText
{
    private static string[] Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).ToArray();

    public static bool Approves(string text)
    {
        if (text.IndexOfAny(['?', '؟']) >= 0) return false;
        var phrase = string.Join(" ", Words(text));
        if (phrase is "yes" or "نعم" or "confirm" or "approve" or "yes run" or "approved" or "approuvé" or "aprobado" or "aprovado" or
            "approve and run" or "approved run" or "approve run" or "run this plan" or "موافق" or "أوافق" or "اوافق" or "نفذ الخطة" or "genehmigt" or "approvato")
            return true;
        var words = Words(text);
        if (words.Length != 2 || words[1] != "run") return false;
        // Runs of a repeated character shrink to one, so "approoved" becomes "aproved" and matches
        // exactly.
        var collapsed = Regex.Replace(words[0], "(.)\\1+", "$1");
        return OneEdit(collapsed, "aproved") || OneEdit(collapsed, "aprove");
    }

    private static bool OneEdit(string value, string expected)
    {
        if (value == expected) return true;
        if (value.Length == expected.Length) return value.Zip(expected).Count(p => p.First != p.Second) == 1;
        var (longer, shorter) = value.Length > expected.Length ? (value, expected) : (expected, value);
        // The lengths must differ by exactly one, and dropping some letter of the longer string
        // must give the shorter; for example, "aproved" minus "e" gives "aprovd".
        return longer.Length == shorter.Length + 1 && Enumerable.Range(0, longer.Length).Any(i => longer.Remove(i, 1) == shorter);
    }

    public static bool NeedsClarification(string text)
    {
        var words = Words(text);
        // True for at most four words where any word starts with "approv" or "approav".
        return words is { Length: <= 4 } && words.Any(w => w.StartsWith("approv", StringComparison.Ordinal) || w.StartsWith("approav", StringComparison.Ordinal));
    }
}
