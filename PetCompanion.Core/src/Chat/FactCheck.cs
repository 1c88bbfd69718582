using System.Globalization;
using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

// Keeps reworded AI answers honest. Two kinds of problems are caught here:
//
//   * MADE-UP NUMBERS — the wording contains a number that appears in neither the
//     question nor the facts behind the answer.
//   * FALSE CLAIMS — "I don't have access to…" although the facts are given, and
//     "I have opened / bought / paid for…", an action that was never taken.
public static class FactCheck
{
    /// <summary>
    /// Commas are stripped later, so "1,200" and "1200" compare equal.
    /// </summary>
    private static readonly Regex Number = new(@"\d[\d,]*(?:\.\d+)?");

    private static readonly Regex Denial = new(
        @"\b(i (do not|don't|cannot|can't|am unable to|am not able to) (have access|access|see|read|check|view)|(do not|don't) have (any )?(access|information))\b",
        RegexOptions.IgnoreCase);

    private static readonly Regex ClaimedAction = new(
        @"\bi(?:'ve| have)? (opened|bought|purchased|activated|cancell?ed|refunded|upgraded|changed|edited|added|deleted)\b",
        RegexOptions.IgnoreCase);

    // Accepts a reworded answer only if it is both honest about its eyes and grounded
    // in the facts the caller holds.
    public static bool Accepts(string wording, string facts, string question)
    {
        // Limit and order must match Why, which explains the same checks in the same sequence.
        if (string.IsNullOrWhiteSpace(wording) || wording.Length > 1600) return false;
        if (Denial.IsMatch(wording) || ClaimedAction.IsMatch(wording)) return false;

        var known = Numbers(facts + " " + question);
        // Numbers up to 10 pass without grounding, since counts like "two steps" or "3 options"
        // are ordinary wording; "12" not in the facts or question rejects the answer.
        return Numbers(wording).All(n => known.Contains(n) || (decimal.TryParse(n, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value <= 10));
    }

    // Explains why Accepts refuses the wording.
    public static string Why(string wording, string facts, string question)
    {
        if (string.IsNullOrWhiteSpace(wording)) return "it was empty.";
        if (wording.Length > 1600) return "it was too long; keep it short.";
        if (Denial.IsMatch(wording)) return "it said you can't see or access information that is right there in the facts.";
        if (ClaimedAction.IsMatch(wording)) return "it said you did something (opened, bought, changed…) that you can't do.";

        var known = Numbers(facts + " " + question);
        var invented = Numbers(wording).Where(n => !known.Contains(n) && !(decimal.TryParse(n, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value <= 10)).ToArray();
        // Reached only when Accepts would pass, so the message is generic.
        if (invented.Length == 0) return "it didn't match the facts.";
        return "it used numbers that are not in the facts: " + string.Join(", ", invented) + ".";
    }

    /// <summary>
    /// A trailing dot from sentence end is trimmed, so "5." matches "5"; "2.50" and "2.5" remain
    /// different strings.
    /// </summary>
    private static HashSet<string> Numbers(string text) =>
        Number.Matches(text).Select(m => m.Value.Replace(",", "").TrimEnd('.')).ToHashSet(StringComparer.Ordinal);
}
