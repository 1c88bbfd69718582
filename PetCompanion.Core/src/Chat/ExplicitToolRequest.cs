using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

// Detects a request that clearly asks Pixy to DO something through a tool —
// generate / create, apply a recommended value, or close the window.
// Quoting or negating cases fall through so the assistant can still explain.
internal static class ExplicitToolRequest
{
    /// <summary>
    /// Any discussing, quoting or negating word, in English or Arabic, vetoes a tool request
    /// anywhere in the text, so "why not generate" never triggers.
    /// </summary>
    private static bool DiscussesOrNegates(string text) =>
        Regex.IsMatch(text,
            @"\b(don'?t|do not|not|never|without|avoid|instead|why|how|explain|describe|example|meaning|quote|if|whether)\b|لا |مش |متعمل|متنفذ|متطبق|متقفل|بدون|من غير|ازاي|إزاي|كيف|اشرح|يعني|مثال|لو ",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns "generation", "apply_recommended", or an empty string when no explicit tool request
    /// is found.
    /// </summary>
    internal static string Goal(string question)
    {
        var q = question.Trim();
        if (DiscussesOrNegates(q)) return "";
        // Anchored at the start, so the verb must lead the request, optionally after polite or
        // wanting words.
        if (Regex.IsMatch(q,
                @"^(?:(?:please|now)\s+)?(?:(?:i (?:want|would like) to|wanna|can you|could you)\s+)?(?:generate|create)\b|^(?:(?:عاوز|عايز|أريد|اريد)\s+)?(?:اعمل|انشئ|أنشئ|ولد|ولّد|نفذ|نفّذ)\s", RegexOptions.IgnoreCase))
            return "generation";
        // "suggest … and apply" counts only when applying is asked in the same sentence.
        if (Regex.IsMatch(q,
                @"^(?:please\s+)?(?:apply|fill in|put (?:it|them|these|those) in)\b|^(?:suggest|recommend)\b.+\band\s+(?:apply|fill)\b|^(?:طبق|طبّق|تطبيق)\b|^(?:اقترح|رشح).+(?:وطبق|وطبّق)",
                RegexOptions.IgnoreCase))
            return "apply_recommended";
        return "";
    }

    /// <summary>
    /// Returns the window name to close (empty for "it", "tool" or "window") with its language, or
    /// null when this is no plain close command.
    /// </summary>
    internal static (string Text, string Language)? CloseWindow(string question)
    {
        // Normalize before matching, so the anchored patterns below see clean text.
        var q = ConversationRouting.Normalize(question);
        if (DiscussesOrNegates(q)) return null;
        var english = Regex.Match(q, @"^(?:please\s+)?close(?:\s+(.+?))?(?:\s+please)?$", RegexOptions.IgnoreCase);
        if (english.Success)
        {
            var rest = english.Groups[1].Value.Trim();
            // Refuse compound requests or targets beyond a tool window, such as closing Revit or
            // the project.
            if (Regex.IsMatch(rest, @"\b(and|then|after|before|all|revit|chat|project|document)\b", RegexOptions.IgnoreCase))
                return null;
            if (Regex.IsMatch(rest, @"^(?:(?:the|this|that|current)\s+)?(?:it|tool|window|tool window)$", RegexOptions.IgnoreCase))
                rest = "";
            else if (rest.StartsWith("the ", StringComparison.OrdinalIgnoreCase)) rest = rest[4..];
            return (rest, "en");
        }
        // The Arabic form accepts only a bare verb, an attached pronoun or the words for tool or
        // window, so the name is always empty.
        return Regex.Match(q, @"^(?:من فضلك\s+)?(?:اقفل|أقفل|اغلق|أغلق)(?:ها|ه|\s+(الأداة|الاداة|الاداه|الأداه|النافذة|النافذه))?$").Success
            ? ("", "ar")
            : null;
    }
}
