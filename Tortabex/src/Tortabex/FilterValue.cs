using System.Globalization;

namespace Tortabex;

/// <summary>
/// A raw field value as compared by the selection filters, with a separate
/// marker for the blank value.
/// </summary>
internal readonly record struct FilterValue(string Raw, bool Empty = false)
{
    /// <summary>
    /// Empty marks the blank value, so it is kept apart from a real value whose text is "".
    /// </summary>
    internal static FilterValue Blank => new("", true);

    // Negative zero is folded into zero so both compare equal.
    internal static FilterValue Number(double n) =>
        new((n == 0d ? 0d : n).ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Invariant culture keeps the text identical on every machine, so values from different
    /// locales compare equal.
    /// </summary>
    internal static FilterValue Integer(long n) =>
        new(n.ToString(CultureInfo.InvariantCulture));
}
