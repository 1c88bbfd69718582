/*
 * Turns a Revit selection snapshot into a chat answer. `WantsParameters` decides from the
 * question's wording whether parameter values are wanted. `Compose` then picks one sentence for
 * each failure or empty case, or describes what is selected. With that flag, it adds parameter
 * sections trimmed to a limit and an "element-parameters" button filtered through the caller's
 * availability check.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

/// <summary>
/// Reads what an element in the selection holds.
///
/// Answers in sentences — what it saw, how many there are, and the instance and type
/// parameters with their values.
/// </summary>
public static class SelectionAnswers
{
    // How many parameters to show without being asked for "everything". A reply that is
    // mostly a wall of Mark/Width/Height is not an answer, it is a dump.
    public const int InlineParameters = 12;

    /// <summary>Did the question come with the element's own values attached?</summary>
    public static bool WantsParameters(string question) =>
        Regex.IsMatch(
            ConversationState.Normalize(question),
            @"\b(parameters?|properties|values?|data|details|type|instance|dimensions?|size|width|height|material)\b",
            RegexOptions.IgnoreCase);

    public static ChatReply Compose(
        SelectionInspection? snapshot,
        bool parameters,
        System.Func<CompanionAction, bool> available,
        CompanionReference reference,
        bool full = false)
    {
        List<string> buttons = [];
        string text;

        // A null snapshot means the selection could not be read at all, so the reply asks the user
        // to clear any running command and retry.
        if (snapshot is null)
        {
            text = "I couldn't read the selection just now. Finish or cancel any Revit command that's running, then ask again.";
        }
        else if (snapshot.Unavailable is not null)
        {
            // Only an Unavailable reason mentioning "document" is read as "no project open"; any
            // other reason gets the same retry message as a null snapshot.
            text = snapshot.Unavailable.Contains("document", System.StringComparison.OrdinalIgnoreCase)
                ? "There's no project open in Revit, so there's nothing selected to read."
                : "I couldn't read the selection just now. Finish or cancel any Revit command that's running, then ask again.";
        }
        else if (snapshot.Count == 0)
        {
            text = "Nothing is selected in Revit. Select the element in the view, then ask me again.";
        }
        else
        {
            // Elements sharing category, family and type form one group, and the group count picks
            // the wording below: one group gives "all X", several give one bullet per group.
            var groups = snapshot.Elements
                .GroupBy(e => (e.Category, e.Family, e.Type))
                .ToArray();
            List<string> lines = [];

            if (snapshot.Count == 1)
            {
                var e = snapshot.Elements[0];
                lines.Add($"You've selected one **{e.Category}**: {Describe(e)} (ID {e.Id}).");
            }
            else if (groups.Length == 1)
            {
                lines.Add($"You've selected {snapshot.Count} **{groups[0].Key.Category}** elements, all {Describe(groups[0].First())}.");
            }
            else
            {
                lines.Add($"You've selected {snapshot.Count} elements:");
                lines.AddRange(groups.Select(g =>
                    $"• {g.Count()} × {g.Key.Category}: {Describe(g.First())}"));
            }

            // Count is the full selection size, while Elements may hold only a leading part of it,
            // so the reply says how many were actually read.
            if (snapshot.Count > snapshot.Elements.Count)
            {
                lines.Add($"(I read the first {snapshot.Elements.Count}.)");
            }

            if (parameters)
            {
                // With full set, up to 200 values per section are listed instead of the inline 12.
                int limit = full ? 200 : InlineParameters;
                var first = snapshot.Elements[0];

                // Instance and type values are both shown only for a single element whose
                // parameters were included; for several elements only the first element's type
                // parameters are shown, since instance values vary per element.
                if (snapshot.ParametersIncluded && snapshot.Count == 1)
                {
                    lines.Add(Section("Instance parameters", first.InstanceParameters, limit));
                    lines.Add(Section("Type parameters", first.TypeParameters, limit));
                }
                else if (snapshot.ParametersIncluded && first.TypeParameters.Count > 0)
                {
                    lines.Add(Section("Type parameters they share", first.TypeParameters, limit));
                    lines.Add("Each one's own instance values (like its offset or mark) differ, so select just one to see those.");
                }
                else
                {
                    lines.Add("They're different types, so there's no single set of parameters to show. Select one element to see all of its values.");
                }

                // The "element-parameters" button is offered only in the trimmed reply, not when
                // the full listing was asked for.
                if (!full)
                {
                    buttons.Add("element-parameters");
                }
            }

            text = string.Join("\n\n", lines.Where(l => l.Length > 0));
        }

        // Each button id is resolved to an action, null results are dropped by OfType, and the
        // caller's predicate removes actions not available right now.
        var actions = buttons
            .Select(id => CompanionActions.Resolve(id, string.Empty, reference))
            .OfType<CompanionAction>()
            .Where(available)
            .ToArray();

        return new ChatReply { Kind = ChatReplyKind.Answer, Text = text }.WithButtons(actions);
    }

    // "Family : Type" when both are known, otherwise whichever one is, then the element's name.
    private static string Describe(SelectedElement e)
    {
        bool family = Known(e.Family);
        bool type = Known(e.Type);

        if (family && type)
        {
            return e.Family + " : " + e.Type;
        }
        if (type)
        {
            return e.Type;
        }
        if (family)
        {
            return e.Family;
        }

        // With neither family nor type known, the element's name is used, and if that is also
        // unknown a fixed phrase stands in.
        return Known(e.Name) ? e.Name : "an element without a type name";
    }

    /// <summary>
    /// Values beginning "(not available" are placeholders, so they count as unknown just like null
    /// or blank text.
    /// </summary>
    private static bool Known(string value) =>
        !string.IsNullOrWhiteSpace(value) && !value.StartsWith("(not available", System.StringComparison.Ordinal);

    private static string Section(string title, IReadOnlyList<ElementParameter> values, int limit)
    {
        // Parameters are dropped when their value is unknown or "(unset)", or their name starts
        // with "(unreadable", so only real values are counted and listed.
        var set = values.Where(p => Known(p.Value) && p.Value != "(unset)" && !p.Name.StartsWith("(unreadable", System.StringComparison.Ordinal)).ToArray();

        if (set.Length == 0)
        {
            return $"**{title}:** none with a value.";
        }

        var shown = set.Take(limit)
            .Select(p => $"• {p.Name}: {p.Value}")
            .ToArray();

        // For example, 30 values with a limit of 12 show 12 bullets and report 18 more; with 5
        // values, hidden is 0 and no trailer is added.
        int hidden = set.Length - System.Math.Min(set.Length, limit);
        string more = hidden > 0 ? $"\n…and {hidden} more with a value. View Element Parameters lists them all." : string.Empty;

        return $"**{title}:**\n" + string.Join("\n", shown) + more;
    }
}
