namespace PetCompanion.Core.Chat;
using System.Text.RegularExpressions;

/// <summary>Formatting spec for the Ollama model. Deliberately provider-agnostic
/// and minimal — no license or sales text. Each original model ships its own
/// chat-template wrapping; this only normalises the content it produces.</summary>
public static class ResponseStyle
{
    /// <summary>
    /// Sent to the model as style guidance only. Clean and ForSpeech below still normalise whatever
    /// the model actually returns.
    /// </summary>
    public const string Instructions =
@"Answer the specific question first. Include only facts needed to answer it, not everything retrieved.
For a simple question use one or two short sentences. For a complex question give the shortest complete answer.
Use short paragraphs, bullets for items/comparisons, and numbered steps for instructions. Use **bold** sparingly for important values.
For an answer with several points, put each point on its own line and leave a blank line between paragraphs or sections.
Use a short bold label for each distinct topic in a longer answer. Keep paragraphs to two or three sentences; do not write a wall of text or repeat a heading on every sentence.
No tables, HTML or code fences. Use a short heading only when it helps. Do not force a closing summary.
Follow-ups address the NEW question; use the conversation's topic instead of repeating the last answer or asking an obvious clarification.
If genuinely ambiguous, ask one specific question. If the user says the answer is too long or irrelevant, briefly acknowledge what went wrong and answer the intended question directly.
Never append stock support, privacy, apology, warning or upgrade advice. Mention support only for a relevant unresolved issue or an explicit request.
Distinguish what a tool retrieved, what it did not retrieve, and what was not checked. A missing field in one source does not prove the information is inaccessible everywhere.
Do not infer account credits, payment, plan benefits or effective access from license records. State a relevant data limitation in one short sentence and give only the most relevant next step.";

    /// <summary>Normalise raw model text for screen display: strip chat-template
    /// tokens, leaked markdown heading markers, and other markup we don't show.
    /// Bold markers and better line breaks are deliberately preserved.</summary>
    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Line endings are normalised first, because the multiline patterns below anchor on "\n"
        // only.
        text = text.Replace("\r\n", "\n");
        // Model/MLX chat-template tokens that some quantisations still emit.
        text = Regex.Replace(text, @"<\|?[a-z_]+\|?>|<end_of_turn>|<start_of_turn>\w*", "",
            RegexOptions.IgnoreCase);
        // Markdown bold: display the emphasis rather than leaking raw markers.
        text = Regex.Replace(text, @"__(.+?)__", "**$1**");
        // Markdown heading markers ('## Title') to an emphasised line.
        text = Regex.Replace(text, @"(?m)^[ \t]{0,3}#{1,6}[ \t]+(.+?)[ \t]*#*[ \t]*$", "**$1**");
        // Inline code ticks: keep content, drop the backticks.
        text = Regex.Replace(text, @"`([^`]+)`", "$1");
        // Line-leading '*' bullets to the same rendered bullet as '-'.
        text = Regex.Replace(text, @"(?m)^[ \t]*[\*\-][ \t]+", "• ");
        // Model paragraph breaks are useful content, not noise: collapse only
        // pathological blank-line runs while preserving one blank line.
        text = Regex.Replace(text, @"\n{3,}", "\n\n");
        // Trimming removes the blank lines and spaces left at the ends when template tokens are
        // stripped.
        return text.Trim();
    }

    /// <summary>Speech-safe text: remove markdown emphasis delimiters and keep
    /// the visible text inside named links (no local or external reading that URL).</summary>
    public static string Plain(string text) =>
        Regex.Replace(text, @"\*\*([^*\r\n]+)\*\*", "$1");
    /// <summary>
    /// Emphasis is removed first, then each https link is reduced to its label, so a bold label
    /// inside a link is spoken as plain text. Non-https links are left unchanged.
    /// </summary>
    public static string ForSpeech(string text) =>
        Regex.Replace(Plain(text), @"\[([^\]\r\n]+)\]\(https://[^\s\)]+\)", "$1");

    /// <summary>True when the user is correcting the previous reply (too long /
    /// irrelevant) rather than asking a new question.</summary>
    public static bool IsCorrection(string q) => Regex.IsMatch(q,
        @"\b(too long|shorter|be brief|irrelevant|not what i asked|too much|stop repeating|contradictory|nonsense|bullshit|shit)\b|اختصر|طويل|غير متعلق|لا تكرر",
        RegexOptions.IgnoreCase);

    /// <summary>Short lead-in for a correction; specific complaints get a more
    /// direct acknowledgement than a generic "too long".</summary>
    public static string Acknowledge(string q, bool arabic) => Regex.IsMatch(q, "irrelevant|not what i asked|contradictory|nonsense|bullshit|shit|غير متعلق", RegexOptions.IgnoreCase)
        ? (arabic ? "لم أجب عن سؤالك. " : "I missed your question. ")
        : Regex.IsMatch(q, "stop repeating|لا تكرر", RegexOptions.IgnoreCase)
            ? (arabic ? "كررت الإجابة. " : "I repeated myself. ")
            : (arabic ? "أطلت الإجابة. " : "I included too much. ");
}
