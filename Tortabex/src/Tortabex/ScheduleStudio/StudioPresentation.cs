/*
 * Turns schedule rows into display output: raw values are scaled into the layout's units,
 * formatted, filtered, searched, grouped, sorted, then checked for validation messages and
 * totalled. Build drives the pipeline. It clones and normalizes the layout, then converts only the
 * fields that visible columns, filters, sort or group need, once per row through Display. Matches
 * and the search test those converted values, and an ordered sort by group label then sort key
 * follows. Validation and totals run last over the surviving rows. EligibleTotal judges raw source
 * values, while the totals add up converted ones.
 */
using System.Globalization;

namespace Tortabex.ScheduleStudio;

/// <summary>Converts raw values in the explicit field units, shapes, sorts and validates output rows.</summary>
internal static class StudioPresentation
{
    /// <summary>
    /// Angles always read "deg"; dimensionless fields get an empty unit, which Heading and the
    /// totals text render as no unit.
    /// </summary>
    public static string Unit(StudioField f, StudioLayout l) => f.Dimension switch
    {
        StudioDimension.Length => l.LengthUnit,
        StudioDimension.Area => l.AreaUnit,
        StudioDimension.Volume => l.VolumeUnit,
        StudioDimension.Angle => "deg",
        _ => ""
    };

    /// <summary>
    /// Multiplier from internal units to the layout unit, e.g. a length of 10 with "mm" gives 10 ×
    /// 304.8 = 3048, and π/4 radians gives 45 degrees. Unrecognized unit names give 1, so the value
    /// passes through unscaled.
    /// </summary>
    public static double Factor(StudioField f, StudioLayout l) => f.Dimension switch
    {
        // Revit's internal structure: feet decimal, square feet area, cubic feet
        // volume, and radians for measured angles.
        StudioDimension.Length => l.LengthUnit switch { "mm" => 304.8, "cm" => 30.48, "m" => 0.3048, "in" => 12, _ => 1 },
        StudioDimension.Area => l.AreaUnit switch { "m2" => 0.09290304, "cm2" => 929.0304, _ => 1 },
        StudioDimension.Volume => l.VolumeUnit switch { "m3" => 0.028316846592, "cm3" => 28316.846592, _ => 1 },
        StudioDimension.Angle => 180.0 / Math.PI,
        _ => 1
    };

    public static object? Display(object? raw, StudioField field, StudioLayout layout)
    {
        // Only doubles are scaled; ints, longs, strings and null are returned unchanged.
        if (raw is not double v) return raw;
        // A non-finite double becomes null, which Build later counts as a non-finite source value
        // for length, area and volume columns.
        if (!double.IsFinite(v)) return null;
        return v * Factor(field, layout);
    }

    /// <summary>
    /// Doubles get fixed-point formatting with Precision decimals in the current culture, e.g. 3048
    /// at precision 2 gives "3048.00" or "3048,00"; null gives "".
    /// </summary>
    public static string Text(object? value, StudioLayout layout)
        => value is double d
            ? d.ToString("F" + layout.Precision, CultureInfo.CurrentCulture)
            : Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";

    public static string Heading(StudioColumn column, StudioField field, StudioLayout layout)
    {
        var unit = Unit(field, layout);
        // Produces e.g. "Length (mm)", or the bare header when the unit is empty.
        return column.Header + (unit.Length == 0 ? "" : " (" + unit + ")");
    }

    public static bool Matches(object? value, StudioFilter filter)
    {
        // This text uses default double formatting, not Precision, so Empty, NotEmpty and Contains
        // see the unrounded value.
        var text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
        // Whitespace-only text counts as empty.
        if (filter.Operator == StudioFilterOperator.Empty) return string.IsNullOrWhiteSpace(text);
        if (filter.Operator == StudioFilterOperator.NotEmpty) return !string.IsNullOrWhiteSpace(text);
        if (filter.Operator == StudioFilterOperator.Contains)
            return text.IndexOf(filter.Value ?? "", StringComparison.CurrentCultureIgnoreCase) >= 0;

        if (value is double || value is int || value is long)
            // Use CurrentCulture like the rest of the filter UI so a German/French
            // user gets the same numbers they see on screen (comma decimals).
            // Fixed-point only: an AllowHexSpecifier parse would otherwise accept
            // "0x..." while double.ToString() never renders hex, so a hex filter
            // could never match anything.
            if (!double.TryParse(filter.Value,
                   NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                   NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                   NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                   CultureInfo.CurrentCulture, out var filterNumber) ||
                !double.IsFinite(filterNumber))
                return false;
            else
            {
                // Widens int and long to double so all numeric kinds compare against the parsed
                // filter number.
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return filter.Operator switch
                {
                    StudioFilterOperator.Equals => number == filterNumber,
                    StudioFilterOperator.NotEquals => number != filterNumber,
                    StudioFilterOperator.GreaterThan => number > filterNumber,
                    StudioFilterOperator.LessThan => number < filterNumber,
                    _ => false
                };
            }

        // Non-numeric values compare as case-insensitive culture text, so "10" sorts before "9"
        // and LessThan "9" matches "10".
        var cmp = string.Compare(text, filter.Value ?? "", StringComparison.CurrentCultureIgnoreCase);
        return filter.Operator switch
        {
            StudioFilterOperator.Equals => cmp == 0,
            StudioFilterOperator.NotEquals => cmp != 0,
            StudioFilterOperator.GreaterThan => cmp > 0,
            StudioFilterOperator.LessThan => cmp < 0,
            _ => false
        };
    }

    public static StudioOutput Build(StudioSchedule schedule, IReadOnlyList<StudioRow> source,
                                     IReadOnlyList<StudioField> fields,
                                     System.Threading.CancellationToken cancel = default)
    {
        // Cancellation is checked before work, per row, before sorting and per column, so a long
        // build can stop between steps.
        cancel.ThrowIfCancellationRequested();
        // Normalizing a clone leaves the schedule's own layout untouched; the clone becomes
        // output.Layout.
        var layout = schedule.Layout.Clone();
        layout.Normalize(fields);
        var columns = layout.Columns.Where(c => c.Visible).ToList();
        var needed = columns.Select(c => c.Key)
            .Concat(layout.Filters.Select(f => f.Key))
            .Concat(new[] { layout.SortKey, layout.GroupKey }).ToHashSet(StringComparer.Ordinal);
        // A key with no matching field gets no dictionary entry, so lookups of it later yield
        // null.
        var usedFields = fields.Where(f => needed.Contains(f.Key)).ToList();

        var rows = new List<StudioDisplayRow>();
        // A schedule without a Tool takes every row; otherwise only rows of the same Tool.
        foreach (var row in source.Where(r => schedule.Tool == null || r.Tool == schedule.Tool))
        {
            cancel.ThrowIfCancellationRequested();
            // Convert and format each field at most once per row: the interactive
            // view evaluates this on every filter and sort refresh.
            var values = usedFields.ToDictionary(f => f.Key, f => Display(row.Value(f.Key), f, layout));
            // Filters combine with AND; an empty filter list keeps the row.
            if (!layout.Filters.All(f => Matches(values.GetValueOrDefault(f.Key), f))) continue;
            // Search runs over the formatted text of visible columns only, so it matches what the
            // user sees, e.g. "3048.00".
            if (!string.IsNullOrWhiteSpace(layout.Search) &&
                !columns.Any(c => Text(values.GetValueOrDefault(c.Key), layout)
                    .IndexOf(layout.Search, StringComparison.CurrentCultureIgnoreCase) >= 0)) continue;
            // A blank group value is labelled "<empty>" so it still forms its own group.
            var group = string.IsNullOrEmpty(layout.GroupKey) ? ""
                : Text(values.GetValueOrDefault(layout.GroupKey), layout);
            rows.Add(new StudioDisplayRow
            {
                Source = row,
                Values = values,
                GroupLabel = !string.IsNullOrEmpty(layout.GroupKey) && group.Length == 0
                    ? "<empty>" : group
            });
        }
        cancel.ThrowIfCancellationRequested();
        // Rows are always ordered by group label first; with no GroupKey every label is "" and
        // this step is neutral. The group order is reversed only when sorting descending on the
        // group key itself.
        IOrderedEnumerable<StudioDisplayRow> ordered = !string.IsNullOrEmpty(layout.GroupKey)
            && layout.SortKey == layout.GroupKey && layout.Descending
            ? rows.OrderByDescending(r => r.GroupLabel, StringComparer.CurrentCultureIgnoreCase)
            : rows.OrderBy(r => r.GroupLabel, StringComparer.CurrentCultureIgnoreCase);
        // Within a group, rows go by the sort key through ValueComparer, or by ElementId when no
        // sort key is set.
        rows = (!string.IsNullOrEmpty(layout.SortKey)
            ? (layout.Descending
                ? ordered.ThenByDescending(r => r[layout.SortKey!], ValueComparer.Instance)
                : ordered.ThenBy(r => r[layout.SortKey!], ValueComparer.Instance))
            : ordered.ThenBy(r => r.Source.ElementId)).ToList();

        var output = new StudioOutput
        {
            Name = schedule.Name,
            Tool = schedule.Tool,
            Layout = layout,
            Fields = fields.ToList(),
            Rows = rows,
            Validation = new List<string>(),
            Totals = new List<string>()
        };
        // Validation messages count only the rows left after the Tool filter, the filters and the
        // search.
        if (columns.Count == 0) output.Validation.Add("No columns are visible.");
        if (rows.Count == 0) output.Validation.Add("The schedule contains no rows.");
        // Identical warning texts are merged into one message with their count, e.g. "3 elements "
        // followed by the text.
        foreach (var warnings in rows.SelectMany(r => r.Source.Warnings).GroupBy(w => w))
            output.Validation.Add($"{warnings.Count()} elements {warnings.Key}");
        // Mark and Room Number are checked whether or not those columns are visible.
        var missingMarks = rows.Count(r => string.IsNullOrWhiteSpace(r.Source.Text(StudioFields.Mark)));
        if (missingMarks > 0) output.Validation.Add($"{missingMarks} elements have no Mark.");
        var missingRooms = rows.Count(r => string.IsNullOrWhiteSpace(r.Source.Text(StudioFields.RoomNumber)));
        if (missingRooms > 0) output.Validation.Add($"{missingRooms} elements have no Room Number.");

        foreach (var column in columns)
        {
            cancel.ThrowIfCancellationRequested();
            // First throws when a visible column key has no matching field.
            var field = fields.First(f => f.Key == column.Key);
            if (field.Dimension is StudioDimension.Length or StudioDimension.Area or StudioDimension.Volume)
            {
                // Null here means a missing value or a non-finite double that Display turned into
                // null.
                var invalid = rows.Count(r => r[column.Key] == null);
                if (invalid > 0) output.Validation.Add($"{column.Header}: {invalid} non-finite source values.");
            }
            if (!layout.ShowTotals || !field.CanTotal) continue;
            // Counts rows that have a displayed value but fail EligibleTotal on their raw source
            // value.
            var malformed = rows.Count(r => r[column.Key] != null && !EligibleTotal(r.Source, field));
            if (malformed > 0) output.Validation.Add($"{column.Header}: {malformed} malformed or negative measures are excluded from totals.");
            // Totals are split per group label and, for slope fields, per side and kind joined by
            // a NUL character so distinct pairs cannot merge; other fields use "all", giving keys
            // like "Level 1 · all".
            foreach (var row in rows.Where(r => r[column.Key] is double || r[column.Key] is int || r[column.Key] is long)
                         .Where(r => EligibleTotal(r.Source, field))
                         .GroupBy(r => (string.IsNullOrEmpty(layout.GroupKey) ? "" : r.GroupLabel + " · ") +
                             (field.Key == StudioFields.FloorSlope || field.Key == StudioFields.WallSlope
                                 ? r.Source.Text(StudioFields.StructuralSlopeSide) + "\u0000" + r.Source.Text(StudioFields.StructuralSlopeKind)
                                 : "all")))
            {
                // The sum uses converted values; an overflowed or otherwise non-finite total is
                // dropped silently.
                var total = row.Sum(r => Convert.ToDouble(r[column.Key], CultureInfo.InvariantCulture));
                if (double.IsFinite(total))
                    output.Totals.Add($"{column.Header}: {Text(total, layout)} {Unit(field, layout)} {row.Key} (n={row.Count()})");
            }
        }
        return output;
    }

    /// <summary>
    /// Accepts only finite, non-negative numeric raw values. Slope fields also need a non-blank
    /// side other than "&lt;empty&gt;" and a kind of "true-pitch". For floor slopes, a kind that
    /// starts with "grade option" is accepted as well.
    /// </summary>
    public static bool EligibleTotal(StudioRow row, StudioField field)
    {
        var raw = row.Value(field.Key);
        if (raw is not double && raw is not int && raw is not long) return false;
        var value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        if (!double.IsFinite(value) || value < 0) return false;
        if (field.Key != StudioFields.FloorSlope && field.Key != StudioFields.WallSlope) return true;
        var kind = row.Text(StudioFields.StructuralSlopeKind);
        var side = row.Text(StudioFields.StructuralSlopeSide);
        if (string.IsNullOrWhiteSpace(side) || side == "<empty>") return false;
        return kind == "true-pitch" ||
            (field.Key == StudioFields.FloorSlope && kind.StartsWith("grade option", StringComparison.Ordinal));
    }

    /// <summary>
    /// Nulls sort after all values in ascending order and first when descending. If either side is
    /// a string, both compare as culture text, e.g. 2.5 against "abc" compares "2.5" with "abc".
    /// Otherwise both are compared as doubles.
    /// </summary>
    private sealed class ValueComparer : IComparer<object?>
    {
        public static readonly ValueComparer Instance = new();
        public int Compare(object? a, object? b)
        {
            if (a == null && b == null) return 0;
            if (a == null) return 1; if (b == null) return -1;
            if (a is string || b is string) return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
            return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
        }
    }
}
