using System.Linq;
using System.Text.RegularExpressions;
namespace PetCompanion.Core.Chat;

/// <summary>Cleans model/tool text before it reaches the customer bubble.</summary>
public static class CustomerReply
{
    /// <summary>Strips internal plumbing, paths, endpoints and raw data from one piece of reply text.</summary>
    public static string Text(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Any line that looks like an exception message, a stack frame or a known plumbing failure
        // is replaced whole, so the customer never sees a partial error and a single failed step
        // still reads as one sentence.
        text = string.Join("\n", text.Split('\n').Select(line => Regex.IsMatch(line, @"\b(?:[\w.]+Exception)\s*:|^\s*at\s+[\w.]+\(|\b(?:no execution result|no callable chat adapter|not connected to chat|operation (?:was not|could not be) completed)\b", RegexOptions.IgnoreCase) ? "I couldn't confirm this step. Check the current tool or model before trying it again." : line));
        text = Regex.Replace(text, @"\\u([0-9A-Fa-f]{4})", m => { int code = System.Convert.ToInt32(m.Groups[1].Value, 16); return code < 32 ? "" : ((char)code).ToString(); });
        // An unclosed reasoning tag also matches up to the end of the text, so a truncated reply
        // cannot leak the rest of its reasoning.
        text = Regex.Replace(text, @"<(think|analysis|reasoning)>[\s\S]*?(</\1>|$)", "", RegexOptions.IgnoreCase);
        // A fenced block whose body is machine-shaped is a manifest, never a sentence. Prose
        // often precedes a genuine tool answer, so remove only the breaching fence.
        text = Regex.Replace(text, @"```(?:json)?\s*[\{\[][\s\S]*?```", "", RegexOptions.IgnoreCase);
        // Real provider runs sometimes put orchestration metadata on its own
        // lines instead of wrapping it in control tags; strip those lines too.
        var lines = text.Split('\n').Where(line => !Regex.IsMatch(line,
            @"loaded (sources|resources)|packaged documentation|knowledge loader paths|pet-assets|pet-(tools|features|guidance|troubleshooting)\.json|pixy-product-knowledge\.json|reviewed-local-source|\b(Sources:|Route=|answered_routes=)|\b(system prompt|system instructions|orchestration metadata)\s*:|^\s*(search_tools|search_product|tool_details|pixy_guide|inspect_access|inspect_selection|license_inventory|offer_action|checkout_options|revit_context|point_at_tool|start_tour)\s*\(|^\s*offer[ _]action\b",
            RegexOptions.IgnoreCase));
        // Line filtering must run before the path and address removals below, which can empty a
        // line without removing it.
        text = string.Join("\n", lines);
        text = Regex.Replace(text, @"/workspace/[^\r\n]*", "", RegexOptions.IgnoreCase);
        // An optional "website:", "server:" or "addin:" prefix, a ":line" or ":line-line" suffix
        // and surrounding parentheses go with the path, so "(server:a/b.cs:10-20)" leaves nothing
        // behind.
        text = Regex.Replace(text, @"\(?\b(?:(?:website|server|addin):)?[\w./-]+\.(?:cs|csproj|xaml|js|ts|py|sql)\b(?::\d+(?:-\d+)?)?\)?", "", RegexOptions.IgnoreCase);
        // Never echo a hosted service address into the customer bubble — answering "were
        // you on...?" with the server endpoint looked broken and exposed infrastructure.
        text = Regex.Replace(text, @"https?://[^\s)\]]*(?:onrender\.com|supabase\.co|workers\.dev|fal\.(?:ai|run)|openrouter\.ai)[^\s)\]]*", "", RegexOptions.IgnoreCase);
        // The lookbehind keeps "/api/" that follows a word or dot, such as a host name, and
        // removes only bare relative endpoints.
        text = Regex.Replace(text, @"(?<![\w.])/api/[\w/.-]+", "", RegexOptions.IgnoreCase);
        // Prefixed identifiers need at least ten characters after the underscore, so short words
        // like "pro_x" stay.
        text = Regex.Replace(text, @"\b(?:pri|pro|sub|ctm|txn)_[a-z0-9]{10,}\b", "", RegexOptions.IgnoreCase);
        // This runs after the URL removal, so a full address is dropped rather than turned into a
        // sentence fragment naming the service.
        text = Regex.Replace(text, @"\b(?:fal\.ai|fal\.run|openrouter(?:\.ai)?|hitem3d|tripo3d|replicate\.com)\b", "Pixy's AI service", RegexOptions.IgnoreCase);
        // A bare "<project>.onrender.com" or "<ref>.supabase.co" left after the scheme is
        // stripped is still our hosted endpoint — never let it reach the customer as text.
        text = Regex.Replace(text, @"\b[\w.-]*(?:onrender\.com|supabase\.co|workers\.dev)\b", "", RegexOptions.IgnoreCase);
        // Backticked internal tool names ("`command_catalog` tool, command and capability
        // details") read as plumbing; strip the fence so the bare label survives.
        text = Regex.Replace(text, @"`([\w.-]+)`", "$1");
        // The optional "the"/"my" and "tool"/"function"/"lookup" words are replaced along with the
        // name, so "the search_tools tool" becomes "a quick lookup" without doubled nouns.
        text = Regex.Replace(text, @"\b(?:the |my )?(?:search_tools|search_product|tool_details|pixy_guide|checkout_options|revit_context|inspect_access|inspect_selection|license_inventory|offer_action|point_at_tool|start_tour)(?: (?:tool|function|lookup))?\b", "a quick lookup", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\b(?:the )?(?:compare_parameter|Compare Parameter)(?: tool| command)?\b", "parameter comparison in this chat", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\b(?:selection_quantities|Selection Quantities)(?: tool| command)?\b", "reading selected-element quantities", RegexOptions.IgnoreCase);
        // "Inspect Selection" was handled internally but still surfaced as plumbing language.
        text = Regex.Replace(text, @"\bInspect Selection(?: tool| command)?\b", "reading the current selection", RegexOptions.IgnoreCase);
        // Catches "my lookup" phrasing left over from the replacement above or written by the
        // model.
        text = Regex.Replace(text, @"\b(?:the )?my lookup(?: tool| function)?\b", "a quick lookup", RegexOptions.IgnoreCase);
        // Removals above leave space before punctuation; "see   ." becomes "see.".
        text = Regex.Replace(text, @"(?<=\w)[ \t]+([.,;])(?=\s|$)", "$1");
        // A reply that still opens as a JSON object, or an array holding a quoted key, is treated
        // as raw data and dropped whole.
        if (text.TrimStart().StartsWith('{') || (text.TrimStart().StartsWith('[') && text.Contains("\":", System.StringComparison.Ordinal))) return "";
        return ResponseStyle.Clean(text);
    }

    /// <summary>
    /// Only customer-visible text fields are cleaned; action, status and source fields are copied
    /// unchanged so they keep driving behaviour. Steps that clean to empty are dropped.
    /// </summary>
    public static ChatReply Sanitize(ChatReply reply) => new()
    {
        Kind = reply.Kind,
        Text = Text(reply.Text),
        StepsTitle = Text(reply.StepsTitle),
        Steps = reply.Steps.Select(Text).Where(s => s.Length > 0).ToArray(),
        Footer = Text(reply.Footer),
        Tools = reply.Tools.Select(t => t with { Name = Text(t.Name), Where = Text(t.Where), Why = Text(t.Why) }).ToArray(),
        Suggestions = reply.Suggestions.Select(s => s with { Label = Text(s.Label), Utterance = Text(s.Utterance) }).ToArray(),
        ActionButtons = reply.ActionButtons,
        Action = reply.Action,
        Intent = reply.Intent,
        OperationFailed = reply.OperationFailed,
        ActionStatus = reply.ActionStatus,
        ActionVerified = reply.ActionVerified,
        Source = reply.Source,
        CloudPixels = reply.CloudPixels
    };
}
