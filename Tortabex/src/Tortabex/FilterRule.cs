using System.Globalization;
using System.Text.RegularExpressions;

namespace Tortabex;

/// <summary>
/// A unit of measure, with its offset and scale against internal units.
/// </summary>
internal sealed record FilterUnit(string Label, double Zero, double Scale, string[] Aliases)
{
    /// <summary>
    /// Converts a value expressed in this unit into internal units.
    /// </summary>
    /// <param name="value">Value in this unit.</param>
    /// <returns>The value in internal (reference-unit) terms.</returns>
    internal double ToInternal(double value) => Zero + (value * Scale);

    /// <summary>
    /// Converts an internal value into this unit.
    /// </summary>
    /// <param name="value">The value in internal units.</param>
    /// <returns>The value expressed in this unit.</returns>
    internal double FromInternal(double value) => (value - Zero) / Scale;

    /// <inheritdoc />
    public override string ToString() => Label;
}

/// <summary>
/// A single filter predicate, the parsed form of a query term.
/// </summary>
/// <remarks>
/// Equality applies to every catalogue; containment and the affixes apply to text only;
/// the comparators and ranges are numeric-only, and numeric input may carry a unit suffix.
/// </remarks>
internal sealed record FilterRule(
    FilterOp Op,
    string Operand,
    bool Sensitive,
    double Low = 0,
    double High = 0)
{
    /// <summary>
    /// Operator prefixes, tried in order and matched ignoring case. An expression without a
    /// prefix is an exact match.
    /// </summary>
    static readonly (string Prefix, FilterOp Op)[] Prefixes =
    [
        (">=", FilterOp.AtLeast),
        ("<=", FilterOp.AtMost),
        ("!=", FilterOp.NotEquals),
        ("≥≤", FilterOp.Between),
        ("≥", FilterOp.AtLeast),
        ("≤", FilterOp.AtMost),
        ("><", FilterOp.Greater),
        ("<>", FilterOp.Greater),
        ("≺", FilterOp.Less),
        ("≻", FilterOp.Greater),
        ("<=>", FilterOp.Less),
        ("<>>", FilterOp.Less),
        ("≈=", FilterOp.EqualsValue),
        ("~=", FilterOp.EqualsValue),
        ("<=>=", FilterOp.AtLeast),
        ("<>=", FilterOp.AtLeast),
        (">=<", FilterOp.AtMost),
        (">=>", FilterOp.AtMost),
        ("!><", FilterOp.NotEquals),
        ("!<>", FilterOp.NotEquals),
        ("≠", FilterOp.NotEquals),
        (">", FilterOp.Greater),
        ("<", FilterOp.Less),
        ("=", FilterOp.EqualsValue),
    ];

    /// <summary>
    /// Display labels for the operators.
    /// </summary>
    internal static readonly (FilterOp Op, string Label)[] Labels =
    [
        (FilterOp.Listed, "∈"),
        (FilterOp.EqualsValue, "="),
        (FilterOp.NotEquals, "≠"),
        (FilterOp.Contains, "∋"),
        (FilterOp.DoesNotContain, "∌"),
        (FilterOp.StartsWith, "^…"),
        (FilterOp.EndsWith, "…$"),
        (FilterOp.Greater, ">"),
        (FilterOp.AtLeast, "≥"),
        (FilterOp.Less, "<"),
        (FilterOp.AtMost, "≤"),
        (FilterOp.Between, "<>"),
        (FilterOp.Empty, "∅"),
        (FilterOp.NotEmpty, "∄"),
    ];

    /// <summary>
    /// Number, with a point or comma decimal, plus an optional unit suffix; tolerant of
    /// leading slashes.
    /// </summary>
    static readonly Regex Quantity = new(
        @"^/*(-?\d+(?:[.,]\d+)?)\s*([a-zA-Z][a-zA-Z0-9²³_]*(?:\s*/\s*[a-zA-Z][a-zA-Z0-9²³_]*)?)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Reports whether the operator is defined for the catalogue's value kind. Containment and
    /// the affixes apply to text only; the comparators and ranges to numeric catalogues only;
    /// every other operator applies to all kinds.
    /// </summary>
    /// <param name="kind">The catalogue's value kind.</param>
    /// <param name="op">The operator.</param>
    /// <returns><see langword="true"/> when the operator applies to the kind.</returns>
    internal static bool Allows(FilterKind kind, FilterOp op)
    {
        return op switch
        {
            FilterOp.Contains or FilterOp.DoesNotContain or FilterOp.StartsWith or FilterOp.EndsWith =>
                kind == FilterKind.Text,
            FilterOp.Greater or FilterOp.AtLeast or FilterOp.Less or FilterOp.AtMost or FilterOp.Between =>
                kind is FilterKind.Integer or FilterKind.Number,
            _ => true,
        };
    }

    /// <summary>
    /// Splits an operator prefix off an expression. No prefix means an exact match.
    /// </summary>
    /// <param name="text">The term text.</param>
    /// <returns>The operator and the text following it.</returns>
    internal static (FilterOp Op, string Remainder) SplitExpression(string text)
    {
        text = text.Trim();
        foreach (var (prefix, op) in Prefixes)
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // The first prefix that matches wins, so a longer prefix must come before any
                // shorter one it begins with; ">=" is listed ahead of ">", for instance. The
                // remainder is trimmed so that ">= 5" and ">=5" parse alike.
                return (op, text[prefix.Length..].TrimStart());
            }
        }

        // Text with no recognised prefix is an exact match on the whole trimmed text.
        return (FilterOp.EqualsValue, text);
    }

    /// <summary>
    /// Builds a rule from an operator and its expression. Text keeps the expression as given;
    /// a reference takes an integer key; numeric catalogues take a number with an optional unit
    /// suffix — two for a range, where a bare bound takes the other's unit. An operator that
    /// does not apply to the kind is rejected.
    /// </summary>
    /// <param name="kind">The catalogue's value kind.</param>
    /// <param name="op">The operator.</param>
    /// <param name="input">The expression following it.</param>
    /// <param name="sensitive">Whether the comparison matches case.</param>
    /// <param name="units">The catalogue's units, base first.</param>
    /// <param name="selected">The catalogue's active unit, for suffix-less input.</param>
    /// <returns>The rule.</returns>
    /// <exception cref="FormatException">The expression is not valid for the operator.</exception>
    internal static FilterRule Create(FilterKind kind, FilterOp op, string input, bool sensitive, IReadOnlyList<FilterUnit> units, FilterUnit selected)
    {
        // A null expression is treated as empty, so operators that take no value still succeed and
        // the rest are rejected below.
        input ??= string.Empty;
        // An operator/catalogue combination without sense here — an affix against a number, a
        // comparator against text — fails the same way as malformed input.
        if (!Allows(kind, op))
        {
            throw new FormatException("The comparison does not apply to this strip.");
        }

        if (op is FilterOp.Listed or FilterOp.Empty or FilterOp.NotEmpty)
        {
            // These operators ignore the operand and the bounds, so the rule carries an empty
            // operand and zero bounds.
            return new FilterRule(op, string.Empty, false);
        }

        // An expression-taking operator with nothing to compare is a malformed filter.
        if (input.Length == 0)
        {
            throw new FormatException("Enter a value after the operator.");
        }

        if (kind == FilterKind.Text)
        {
            return new FilterRule(op, input, sensitive);
        }

        // A reference key is an opaque integer; no unit applies, so it stays in textual form.
        if (kind == FilterKind.Reference)
        {
            if (!long.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var key))
            {
                throw new FormatException("A reference value is an integer key.");
            }

            // The key is stored as FilterValue.Integer's Raw form, so that Matches compares it
            // ordinally against values in the same representation.
            return new FilterRule(op, FilterValue.Integer(key).Raw, false);
        }

        // A range's bounds are split on "<=>" or "<>>", ignoring case; "2 m <=> 5 m" gives "2 m"
        // and "5 m". Any other operator keeps the whole input as a single piece.
        var pieces = op == FilterOp.Between ? Regex.Split(input.Trim(), @"\s*<[=>]>\s*", RegexOptions.IgnoreCase) : [input];
        if (op == FilterOp.Between && pieces.Length != 2)
        {
            throw new FormatException("A between comparison takes a lower and an upper bound.");
        }

        var numbers = new List<(double Value, FilterUnit? Unit)>();
        foreach (var piece in pieces)
        {
            var match = Quantity.Match(piece);
            // A decimal comma is turned into a point, so "2,5" parses as 2.5. A number that parses
            // to infinity is rejected.
            if (!match.Success || !double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
            {
                throw new FormatException("Enter a number, optionally with a unit.");
            }

            var suffix = match.Groups[2].Value;
            FilterUnit? unit = null;
            if (suffix.Length > 0)
            {
                // Prefer aliases that match the suffix's exact case, else any case; the matches
                // must all convert alike.
                var sameDimension = units.Where(u => u.Aliases.Contains(suffix, StringComparer.Ordinal)).ToList();
                // An exact-case alias takes precedence, so a case-insensitive match is tried only
                // when no alias matches the suffix's case exactly.
                var candidates = sameDimension.Count > 0 ? sameDimension : units.Where(u => u.Aliases.Contains(suffix, StringComparer.OrdinalIgnoreCase)).ToList();
                // Two units share a dimension here when their Zero and Scale are equal. A suffix
                // that resolves to several such pairs cannot be converted unambiguously, so it is
                // refused rather than resolved by picking the first.
                var dimensions = candidates.Select(u => (u.Zero, u.Scale)).Distinct().Count();
                if (dimensions > 1)
                {
                    throw new FormatException($"The unit is ambiguous between dimensions for this strip: {suffix}");
                }

                unit = candidates.FirstOrDefault();
            }

            if (suffix.Length > 0 && unit is null)
            {
                throw new FormatException($"Not a unit that applies to this strip: {suffix}");
            }

            numbers.Add((number, unit));
        }

        // A bound without a unit takes the other bound's unit in a range, else the active unit.
        double ConvertAt(int index)
        {
            var (value, unit) = numbers[index];
            // In "2 <=> 5 ft" the bare 2 is read in feet. If neither bound names a unit, both use
            // the active unit.
            unit ??= numbers.Count == 2 ? numbers[1 - index].Unit ?? selected : selected;
            // When no unit resolves, including a null active unit, the number is used as typed.
            var converted = unit?.ToInternal(value) ?? value;
            // A finite input can still overflow during scaling, so the result is checked again
            // after conversion.
            if (!double.IsFinite(converted))
            {
                throw new FormatException("The value is out of range.");
            }

            return converted;
        }

        // A single value sets both bounds to the same number, so the comparators only need Low.
        double low = ConvertAt(0), high = numbers.Count == 2 ? ConvertAt(1) : low;

        // The bounds are ordered here, so "5 <=> 2" and "2 <=> 5" give the same range. The
        // original input is kept as the operand.
        return new FilterRule(op, input, false, Math.Min(low, high), Math.Max(low, high));
    }

    /// <summary>
    /// Reports whether a value satisfies the rule.
    /// </summary>
    /// <param name="kind">The catalogue's value kind.</param>
    /// <param name="v">The value.</param>
    /// <returns><see langword="true"/> on a match.</returns>
    internal bool Matches(FilterKind kind, FilterValue v)
    {
        // Floating-point tolerance that scales with the magnitudes compared: a typed 300 must
        // equal a stored 299.99999999999994 ft converted through its metric unit, while small
        // numbers keep their exactness.
        int Compare(double x, double y) => Math.Abs(x - y) <= Math.Max(1e-10, Math.Abs(y) * 1e-13) ? 0 : x.CompareTo(y);

        // Empty and NotEmpty are the only operators that can match an empty value.
        if (Op == FilterOp.Empty)
        {
            return v.Empty;
        }

        if (Op == FilterOp.NotEmpty)
        {
            return !v.Empty;
        }

        // An empty value fails every other operator, NotEquals included. Listed never matches
        // through this method.
        if (v.Empty || Op == FilterOp.Listed)
        {
            return false;
        }

        // Text — and reference keys, which are opaque — match by their representation.
        if (kind is FilterKind.Text or FilterKind.Reference)
        {
            // Reference keys always compare ordinally, so the case setting applies to text only.
            var comparison = Sensitive || kind == FilterKind.Reference ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return Op switch
            {
                FilterOp.EqualsValue => string.Equals(v.Raw, Operand, comparison),
                FilterOp.NotEquals => !string.Equals(v.Raw, Operand, comparison),
                FilterOp.Contains => v.Raw.Contains(Operand, comparison),
                FilterOp.DoesNotContain => !v.Raw.Contains(Operand, comparison),
                FilterOp.StartsWith => v.Raw.StartsWith(Operand, comparison),
                FilterOp.EndsWith => v.Raw.EndsWith(Operand, comparison),
                _ => false,
            };
        }

        // A numeric value's Raw is parsed with the invariant culture and then compared in internal
        // units against Low and High.
        var number = double.Parse(v.Raw, CultureInfo.InvariantCulture);
        // Compare treats values as equal within max(1e-10, |y|·1e-13). At y = 300 the tolerance is
        // 1e-10; at y = 1e6 it is 1e-7.
        var comparedLow = Compare(number, Low);
        return Op switch
        {
            FilterOp.EqualsValue => comparedLow == 0,
            FilterOp.NotEquals => comparedLow != 0,
            FilterOp.Greater => comparedLow > 0,
            FilterOp.AtLeast => comparedLow >= 0,
            FilterOp.Less => comparedLow < 0,
            FilterOp.AtMost => comparedLow <= 0,
            FilterOp.Between => comparedLow >= 0 && Compare(number, High) <= 0,
            _ => false,
        };
    }
}
