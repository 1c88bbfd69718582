using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

// Purchase / plan-selection intent, separated from licensing FACTS.
// Used by (a) product-detail questions on the offline lane so "what's in Creator?" answers even
// without a model, and (b) resolving a mentioned product into a checkout BUTTON. Patterns-only:
// no facts, ids, or copy here beyond the product identifiers the catalog already owns.
public static class PurchaseIntent
{
    /// <summary>
    /// Every pattern is matched case-insensitively, so callers need not lowercase first; Product
    /// still normalizes because its patterns assume that form.
    /// </summary>
    private static bool Has(string q, string pattern) => Regex.IsMatch(q, pattern, RegexOptions.IgnoreCase);

    // Wants to BUY / pay: explicit verb, or bare "I want it/this".
    public static bool WantsToBuy(string q) =>
        Has(q, @"\b(buy|purchase|subscribe|subscription|checkout|check out|order|pay for|sign up|upgrade to|get (the|a|an)?\s*(plan|bundle|pack)|give me (the|a)?\s*(link|checkout|button|action))\b" +
               @"|اشتر|اشترك|شراء")
        || Has(q, @"^\s*(i\s+)?(want|need|take|i'll take)\s+(it|that|this|that one|this one)\s*[.!]*\s*$");       // "I want it" alone = buy what we discussed

    // A message that is just a plan name ("creator", "ultimate solo") and nothing else.
    public static bool IsBareProduct(string q) =>
        q.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 4 &&
        !Has(q, @"\b(what|how|which|why|where|when|tell|explain|include|includes|included|does|is|are|open|use)\b|\?");

    /// <summary>
    /// Either ProductId is set with empty Choices, or Family is set with its three tier ids in
    /// Choices.
    /// </summary>
    public sealed record Match(string? ProductId, string? Family, IReadOnlyList<string> Choices);

    // A product mentioned in the text -> the exact SKU if named (a family plus a tier counts as named),
    // else the family's Solo/Team/Enterprise choices. Unknown/future ids are simply not matched (never invented).
    public static Match? Product(string text)
    {
        // The tier is read before any product check, but only the family branch uses it; a tier
        // word never changes a named single product.
        var n = ConversationState.Normalize(text);
        var tier = Has(n, @"\bsolo\b|\bsingle\b|\b1 (user|seat)\b") ? "solo"
                 : Has(n, @"\bteam\b") ? "team"
                 : Has(n, @"\benterprise\b") ? "enterprise" : null;
        var toolkit = Has(n, @"\btoolkit\b|\bcomplete\b|with (the )?modeling");
        // Order decides ties: "creator starter" resolves to starter-pack because the starter check
        // runs first.
        if (Has(n, @"\bstarter\b|\b300\b.*\bpixels?\b|\bpixel pack\b|\btop.?up\b")) return Exact("starter-pack");
        // A toolkit word picks the toolkit SKU, so "creator complete" gives creator-toolkit.
        if (Has(n, @"\bcreator\b"))  return Exact(toolkit ? "creator-toolkit" : "creator");
        if (Has(n, @"\bstudio\b"))   return Exact(toolkit ? "studio-toolkit" : "studio");
        if (Has(n, @"\binfinite\b")) return Exact("infinite");

        // Modify and generate need a qualifier such as bundle or tools, so the bare verb in
        // "modify my pet" is not read as a plan.
        var family = Has(n, @"\bultimate\b") ? "ultimate"
                   : Has(n, @"\bmodify\b.*\b(bundle|panel|tools?|license|licence)\b|\b(bundle|panel)\b.*\bmodify\b") ? "modify"
                   : Has(n, @"\bgenerate\b.*\b(bundle|panel|tools?|license|licence)\b") ? "generate"
                   : Has(n, @"\bmodell?ing tools\b") ? "modeling" : null;
        // No family means no match; callers get null rather than a guessed SKU.
        if (family is null) return null;
        if (tier is not null) return Exact(family + "-" + tier);
        // "ultimate" with no tier gives ultimate-solo, ultimate-team, ultimate-enterprise.
        return new Match(null, family, new[] { "solo", "team", "enterprise" }.Select(t => family + "-" + t).ToArray());
    }

    private static Match Exact(string id) => new(id, null, Array.Empty<string>());

    public static string? FamilyOf(string id)
    {
        // Only the text before the first hyphen counts: "modify-team" gives "modify", while
        // "creator-toolkit" gives null.
        var f = id.Split('-')[0];
        return f is "modify" or "generate" or "ultimate" or "modeling" ? f : null;
    }
}
