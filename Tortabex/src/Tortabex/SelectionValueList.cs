using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortabex;

/// <summary>
/// The transport for <c>set_selection</c>'s multi-value form, and its decoding.
/// Values travel as a JSON envelope tagged with the catalog field key, so a
/// value containing <c>;</c> or a newline is one value rather than two. The
/// legacy layouts remain accepted for callers built against them: pasted text
/// (one value per line), and <c>a;b</c> read as two exact values.
/// </summary>
internal static class SelectionValueList
{
    internal static HashSet<FilterValue> Decode(
        string text, string field,
        IReadOnlyList<(string Formatted, FilterValue Raw)> rows,
        IEnumerable<FilterValue> available,
        Func<string, IEnumerable<FilterValue>> legacy = null)
    {
        // A value that merely looks like the envelope but is an exact label
        // (a category named "1; 2", say) must stay selectable.
        if (text.StartsWith(SelectionField.Json, StringComparison.Ordinal))
        {
            Envelope env;
            try
            {
                env = JsonSerializer.Deserialize<Envelope>(text[SelectionField.Json.Length..]);
            }
            catch (JsonException) when (rows.Any(r => r.Formatted == text))
            {
                env = null;
            }
            catch (JsonException ex)
            {
                throw new FormatException(
                    "Values carrying the \"" + SelectionField.Json + "\" prefix must be encoded with"
                    + " SelectionValueList.Encode — and category or type names starting with"
                    + " \"" + SelectionField.Json + "\" cannot be typed by hand at all.", ex);
            }
            if (env is not null)
            {
                // An envelope built for another field is refused, so values never cross fields.
                if (env.Field != field)
                    throw new FormatException("The value list encodes a different field.");
                // Null values, or any value this field does not have, reject the whole list.
                if (env.Values is null || !env.Values.ToHashSet().IsSubsetOf(available))
                    throw new FormatException("The value list names values this field does not have.");
                return env.Values.ToHashSet();
            }
        }
        var terms = new HashSet<FilterValue>();
        // A single exact formatted label may itself contain separators, so try
        // the text whole before each segment.
        foreach (var t in rows.Any(r => r.Formatted == text) ? new[] { text } : text.Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var literal = t;
            var hits = rows.Where(r => r.Formatted == literal).ToList();
            if (hits.Count == 0)
                hits = rows.Where(r => string.Equals(r.Formatted, literal.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            var values = hits.Select(r => r.Raw).ToList();
            if (values.Count == 0 && legacy is not null)
                // A legacy parameter's value cannot be spelt as its display
                // label, so the old raw-text interpretation is the only way
                // such a list stays usable. More than one resolution is still
                // rejected below rather than guessed at.
                values = legacy(literal.Trim()).Take(2).ToList();
            // Zero or several matches both throw, naming the segment.
            if (values.Count != 1)
                throw new FormatException("Not exactly one value has the formatted text: " + literal);
            terms.Add(values[0]);
        }
        return terms;
    }

    /// <summary>
    /// Interprets a single legacy <c>set_selection</c> value the way the
    /// pre-summary code did.
    /// </summary>
    internal static IEnumerable<FilterValue> LegacyValues(
        string text, FilterKind kind, IEnumerable<FilterValue> raw,
        IReadOnlyList<FilterUnit> units, FilterUnit selected)
    {
        // Only a reference field maps "<No Value>" to the blank values.
        if (kind == FilterKind.Reference && text == "<No Value>")
            return raw.Where(v => v.Empty);
        // Text fields have no legacy reading beyond their labels.
        if (kind == FilterKind.Text) return [];
        var rule = FilterRule.Create(kind, FilterOp.EqualsValue, text, false, units, selected);
        return raw.Where(v => rule.Matches(kind, v));
    }

    internal static string Encode(string field, IEnumerable<FilterValue> values) =>
        (values.Any()
            ? SelectionField.Json + JsonSerializer.Serialize(new Envelope(field,
                [.. values.OrderBy(v => v.Empty).ThenBy(v => v.Raw, StringComparer.Ordinal)]))
            : "");

    private sealed record Envelope(string Field, FilterValue[] Values);
}
