using System.Security.Cryptography;
using System.Text;

namespace Tortabex;

/// <summary>
/// A field the selection can filter on. <see cref="Label"/> is what the user
/// sees and starts out as the field's name; <see cref="Option"/> is the
/// distinguishing text the field is offered under.
/// </summary>
internal sealed partial record SelectionField(
    string Key, string Name, string Source, bool OnType, FilterKind Kind,
    long Id = 0, Guid Shared = default, string Spec = "", string Owner = "")
{
    internal static readonly SelectionField NameField = new("name", "Name", "", false, FilterKind.Text);
    internal static readonly SelectionField CategoryField = new("category", "Category", "", false, FilterKind.Text);

    /// <summary>
    /// Hex of a SHA-256 over the key, so always 64 uppercase characters, whatever the key's length.
    /// </summary>
    internal string Fingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Key)));

    /// <summary>Starts an encoded value list (the JSON envelope); an opaque token, its own name.</summary>
    internal const string Json = nameof(Json);

    /// <summary>Stands between a field's label and its fingerprint in <see cref="Option"/>.</summary>
    internal const string FingerprintSeparator = "\n";

    internal string Option { get; set; }

    internal string Label { get; set; } = Name;

    public override string ToString() => Label;

    /// <summary>
    /// Finds the field a caller means: by key or option first, by a trailing
    /// fingerprint when the value carries one, and otherwise by a unique name
    /// or, failing that, a unique label (both case-insensitive).
    /// </summary>
    internal static SelectionField Resolve(IReadOnlyList<SelectionField> choices, string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        // Exact, case-sensitive match on key or option; more than one match throws rather than
        // picking one.
        var field = choices.SingleOrDefault(f => f.Key == value || f.Option == value);
        var hash = value.LastIndexOf(FingerprintSeparator, StringComparison.Ordinal);
        // 65 characters from the separator on: 64 for the fingerprint, one for the separator. Only
        // then is the tail treated as a fingerprint.
        if (hash >= 0 && value.Length - hash == 65)
            return choices.SingleOrDefault(f => f.Option?.EndsWith(value.Substring(hash), StringComparison.Ordinal) ?? false);
        if (field is null)
        {
            var byName = choices.Where(f => string.Equals(f.Name, value, StringComparison.OrdinalIgnoreCase)).ToList();
            // Two fields sharing a name make the value ambiguous, so the label fallback is
            // skipped.
            if (byName.Count > 1) return null;
            var byLabel = choices.Where(f => string.Equals(f.Label, value, StringComparison.OrdinalIgnoreCase)).ToList();
            // A label counts only when exactly one field carries it.
            field = byName.SingleOrDefault() ?? (byLabel.Count == 1 ? byLabel[0] : null);
        }
        return field;
    }
}
