/*
 * Builds or updates native schedule views from a list of studio schedule models, all inside one
 * transaction. Make finds each existing view by a stored key (a fixed piece, the session prefix
 * and the schedule key), or creates a uniquely named view when none matches. It then passes the
 * view to Configure, which rebuilds fields, filters, sort and group levels and totals, and returns
 * the layout it actually applied. Make rebuilds the presentation from that accepted layout and
 * requires the elements shown in the view to match it exactly. Any exception rolls back every
 * schedule in the batch, while options Configure cannot apply become notices.
 */
using Autodesk.Revit.DB;
using Tortabex.ScheduleStudio;

namespace Tortabex.Bim;

/// <summary>Creates only managed database schedules.</summary>
internal static class TortabexScheduleManager
{
    /// <summary>
    /// Returns the names of the created or updated views plus Configure's notices; either all
    /// schedules are saved or none are.
    /// </summary>
    public static StudioNativeResult Make(Document doc, StudioSession session, IReadOnlyList<StudioSchedule> schedules)
    {
        // Family and read-only documents are rejected before a transaction is opened.
        if (doc.IsFamilyDocument || doc.IsReadOnly) throw new InvalidOperationException(bva.epy.BHR());
        var result = new StudioNativeResult();
        using var transaction = new Transaction(doc, bva.epy.BHr());
        transaction.Start();
        try
        {
            foreach (StudioSchedule schedule in schedules)
                {
                    // Only non-template schedules whose stored key equals this composed key are
                    // reused, so rerunning a session updates the same view instead of adding
                    // another.
                    string key = bva.epy.BHS() + session.Prefix + schedule.Key;
                    ViewSchedule view = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(v => !v.IsTemplate && ZalnoNiaStorage.ReadKey(v, ZalnoNiaStorage.ScheduleSchema) == key);
                    if (view == null)
                    {
                        // InvalidElementId as the category gives a multi-category schedule.
                        view = ViewSchedule.CreateSchedule(doc, ElementId.InvalidElementId);
                        // The name is set only on creation, so a reused view keeps its existing
                        // name even if schedule.Name changed.
                        view.Name = UniqueName(doc, schedule.Name);
                    }
                    StudioOutput output = StudioPresentation.Build(schedule, session.Rows, session.Fields);
                    // Only validation messages starting with one particular prefix abort the
                    // batch; all messages are joined into the exception text.
                    if (output.Validation.Any(v => v.StartsWith(bva.epy.bNb()))) throw new InvalidOperationException(string.Join(bva.epy.bA(), output.Validation));
                    // Configure may drop filters and the search text, so the returned layout, not
                    // output.Layout, is what gets verified below.
                    StudioLayout accepted = Configure(doc, view, session, schedule, output, result.Notices);
                    // The key is written inside the transaction, so a rollback discards it along
                    // with the view changes.
                    ZalnoNiaStorage.WriteKey(view, ZalnoNiaStorage.ScheduleSchema, key);
                    // Regeneration lets the view-scoped collector below see the new fields and
                    // filters.
                    doc.Regenerate();
                    // Prove the saved native schedule displays exactly the sessioned target set.
                    List<StudioDisplayRow> actual = StudioPresentation.Build(
                        new StudioSchedule { Name = schedule.Name, Tool = schedule.Tool, Layout = accepted },
                        session.Rows, session.Fields).Rows;
                    // Only Name, Tool and Layout are copied into the rebuilt schedule; the row set
                    // is reduced to ordinal unique ids, so row order and duplicates do not matter.
                    var expected = actual.Select(r => r.Source.UniqueId).ToHashSet(StringComparer.Ordinal);
                    // Element types and elements without a category are left out before the two
                    // sets are compared.
                    var displayed = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements()
                        .Where(e => e.Category != null).Select(e => e.UniqueId).ToHashSet(StringComparer.Ordinal);
                    // A mismatch on any schedule throws, and the catch below also rolls back the
                    // schedules already processed.
                    if (!displayed.SetEquals(expected)) throw new InvalidOperationException(bva.epy.BHs() + schedule.Name + bva.epy.BHT());
                    result.Created.Add(view.Name);
                }
                // A commit that does not report Committed throws; the transaction is then no
                // longer Started, so the catch only rethrows.
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(bva.epy.BHt());
            }
            catch
            {
                // RollBack is attempted only while the transaction is still Started, as it is
                // after exceptions raised inside the loop.
                if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                throw;
            }
        return result;
    }

    /// <summary>
    /// Fields are added lazily and hidden by default; only resolved visible columns are unhidden,
    /// so fields added only for filters, sorts or the tool key stay out of view.
    /// </summary>
    private static StudioLayout Configure(Document doc, ViewSchedule view, StudioSession session, StudioSchedule schedule, StudioOutput output, List<string> notices)
    {
        // Cloning keeps the removal of filters and the search text off output.Layout.
        StudioLayout layout = output.Layout.Clone();
        ScheduleDefinition definition = view.Definition;
        definition.ClearFilters();
        definition.ClearSortGroupFields();
        // The field order is copied with ToList before fields are removed from the definition.
        foreach (ScheduleFieldId id in definition.GetFieldOrder().ToList()) definition.RemoveField(id);
        IList<SchedulableField> available = definition.GetSchedulableFields();
        var added = new Dictionary<string, ScheduleField>(StringComparer.Ordinal);
        HashSet<string> sortKeys;
        // A shared-parameter Guid takes precedence over BuiltInId. The resolved id must match a
        // schedulable field's ParameterId, and each key is added at most once through the cache. A
        // missing field returns null, or throws when required.
        ScheduleField? get(string key, bool required = false)
        {
            if (added.TryGetValue(key, out ScheduleField found)) return found;
            StudioField? model = session.Fields.FirstOrDefault(f => f.Key == key);
            ElementId? id = model?.ParameterGuid is Guid guid
                ? SharedParameterElement.Lookup(doc, guid)?.Id
                : model?.BuiltInId is long built ? new ElementId(built) : null;
            SchedulableField? schedulable = id is null ? null : available.FirstOrDefault(f => f.ParameterId == id);
            if (schedulable is null)
            {
                if (required) throw new InvalidOperationException(bva.epy.bNU() + key + bva.epy.bNu());
                return null;
            }
            ScheduleField nativeField = definition.AddField(schedulable);
            nativeField.IsHidden = true;
            added[key] = nativeField;
            return nativeField;
        }
        void notice(string text) => notices.Add(schedule.Name + bva.epy.di() + text);
        // Returns true when the key is placed now or was already placed, and false for an empty
        // key, an unresolved field, the four-level cap or a rejected sort field; each false case
        // except the empty key adds a notice.
        bool sort(string key, bool descending, bool group, bool footer = false)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (sortKeys.Contains(key)) return true;   // one placement for a shared key
            ScheduleField field = get(key);
            if (field is null || definition.GetSortGroupFieldCount() >= 4)
            {
                notice(bva.epy.bNV() + key + bva.epy.bNv());
                return false;
            }
            try
            {
                definition.AddSortGroupField(new ScheduleSortGroupField(field.FieldId, descending ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending)
                {
                    ShowHeader = group,
                    ShowFooter = footer,
                    ShowFooterTitle = footer,
                    ShowFooterCount = footer
                });
                sortKeys.Add(key);
                return true;
            }
            catch (Exception ex)
            {
                notice(bva.epy.bNV() + key + bva.epy.BHX() + ex.Message);
                return false;
            }
        }
        foreach (StudioColumn column in layout.Columns.Where(c => c.Visible))
        {
            ScheduleField? field = get(column.Key);
            if (field is null)
            {
                notice(bva.epy.BHU() + column.Header + bva.epy.BHu());
                continue;
            }
            field.IsHidden = false;
            field.ColumnHeading = column.Header;
            // The width is scaled by 1/1152, so a column width of 576 becomes 0.5.
            field.GridColumnWidth = column.Width / 1152d;
            // get returns a field only when a session field has this key, so First finds a match
            // here.
            StudioField model = session.Fields.First(f => f.Key == column.Key);
            // Only measured dimensions get explicit formatting; Accuracy is 10^-Precision, so a
            // precision of 2 gives 0.01.
            if (model.Dimension is StudioDimension.Length or StudioDimension.Area or StudioDimension.Volume or StudioDimension.Angle)
            {
                var options = new FormatOptions(Unit(model, layout))
                {
                    UseDefault = false,
                    Accuracy = Math.Pow(10, -layout.Precision)
                };
                field.SetFormatOptions(options);
            }
        }
        // Only visible columns have been added so far, so this throws when none of them resolved.
        if (!added.Values.Any(f => !f.IsHidden)) throw new InvalidOperationException(bva.epy.BHV());

        // The required tool field's BeginsWith filter on the session prefix limits rows to this
        // session's elements; a non-null Tool adds an Equal filter on a second required field.
        ScheduleField toolField = get(bva.epy.BDC(), true)!;
        definition.AddFilter(new ScheduleFilter(toolField.FieldId, ScheduleFilterType.BeginsWith, session.Prefix));
        if (schedule.Tool != null) definition.AddFilter(new ScheduleFilter(get(bva.epy.BbH(), true)!.FieldId, ScheduleFilterType.Equal, schedule.Tool));
        // The search text has no native equivalent, so it is reported and cleared, and the
        // verification rebuild does not apply it.
        if (!string.IsNullOrWhiteSpace(layout.Search))
        {
            notice(bva.epy.BHv());
            layout.Search = bva.epy.cD();
        }
        // Iterating over a copy allows removal. The cap of eight counts the tool filters already
        // added, and a rejected filter is removed from the layout so verification matches the
        // view.
        foreach (StudioFilter filter in layout.Filters.ToList())
        {
            ScheduleField? field = get(filter.Key);
            if (field is null || definition.GetFilterCount() >= 8)
            {
                notice(bva.epy.BHW() + filter.Key + bva.epy.BHw());
                layout.Filters.Remove(filter);
                continue;
            }
            StudioField model = session.Fields.First(f => f.Key == filter.Key);
            // Exceptions from NativeFilter, including parse and overflow failures, become notices
            // and drop the filter.
            try { definition.AddFilter(NativeFilter(field, model, filter, layout)); }
            catch (Exception ex) { notice(bva.epy.BHW() + filter.Key + bva.epy.BHX() + ex.Message); layout.Filters.Remove(filter); }
        }

        // A grouped preset suppresses the grand total and sorts on two levels.
        sortKeys = new();
        var totalFields = output.Fields.Where(f => f.CanTotal && layout.Columns.Any(c => c.Visible && c.Key == f.Key)).ToList();
        // A grouped preset needs totals turned on and a visible totalable column with either of
        // two particular keys.
        bool groupedPreset = layout.ShowTotals && totalFields.Any(f => f.Key == bva.epy.Bcy() || f.Key == bva.epy.BcZ());
        // The group level is sorted descending only when it is also the sort key; when the keys
        // are equal, the later sort call returns true without adding a level.
        sort(layout.GroupKey, layout.GroupKey == layout.SortKey && layout.Descending, true, layout.ShowTotals && !groupedPreset);
        bool inheritedFooterAccepted = true;
        if (groupedPreset)
            inheritedFooterAccepted = sort(bva.epy.BDq(), false, true) & sort(bva.epy.BDr(), false, true, true);
        sort(layout.SortKey, layout.Descending, false);
        // The tool field is a last tiebreaker, added only while fewer than four levels exist,
        // which avoids a cap notice.
        if (definition.GetSortGroupFieldCount() < 4) sort(bva.epy.BDC(), false, false);
        // Itemizing keeps one row per element even when grouping is present.
        definition.IsItemized = true;
        // A grand total needs totals on, no grouped preset, and at least one visible totalable
        // column.
        definition.ShowGrandTotal = layout.ShowTotals && !groupedPreset && totalFields.Count > 0;
        if (definition.ShowGrandTotal)
        {
            definition.ShowGrandTotalTitle = true;
            definition.ShowGrandTotalCount = true;
        }
        // A field gets Totals display only if its native field can total, its preset footer was
        // accepted, and every row with a value passes EligibleTotal; otherwise a notice is added.
        if (layout.ShowTotals)
        {
            foreach (StudioField field in totalFields)
            {
                ScheduleField? id = get(field.Key);
                if (id is null || !id.CanTotal())
                    notice(bva.epy.BHx() + field.Header + bva.epy.BHY());
                else if (!inheritedFooterAccepted && (field.Key == bva.epy.Bcy() || field.Key == bva.epy.BcZ()))
                    notice(bva.epy.BHx() + field.Header + bva.epy.BHy());
                else if (output.Rows.Any(r => r[field.Key] != null && !StudioPresentation.EligibleTotal(r.Source, field))) notice(bva.epy.BHx() + field.Header + bva.epy.BHZ());
                else id.DisplayType = ScheduleFieldDisplayType.Totals;
            }
        }
        return layout;
    }

    private static ScheduleFilter NativeFilter(ScheduleField field, StudioField model, StudioFilter filter, StudioLayout layout)
    {
        ScheduleFilterType type = filter.Operator switch
        {
            StudioFilterOperator.Contains => ScheduleFilterType.Contains,
            StudioFilterOperator.Equals => ScheduleFilterType.Equal,
            StudioFilterOperator.NotEquals => ScheduleFilterType.NotEqual,
            StudioFilterOperator.GreaterThan => ScheduleFilterType.GreaterThan,
            StudioFilterOperator.LessThan => ScheduleFilterType.LessThan,
            StudioFilterOperator.Empty => ScheduleFilterType.HasNoValue,
            _ => ScheduleFilterType.HasValue
        };
        // The Empty and NotEmpty operators take no operand. Every unmapped operator becomes HasValue.
        if (filter.Operator is StudioFilterOperator.Empty or StudioFilterOperator.NotEmpty)
            return new ScheduleFilter(field.FieldId, type);
        // Fields whose parameter Guid equals the Material parameter's Guid are rejected for
        // operand filters.
        if (model.ParameterGuid == ZalnoNiaParameters.Material.Guid)
            throw new InvalidOperationException(bva.epy.BHz());
        if (model.Dimension == StudioDimension.Text)
                return new ScheduleFilter(field.FieldId, type, filter.Value ?? bva.epy.cD());
            if (filter.Operator == StudioFilterOperator.Contains)
                throw new InvalidOperationException(bva.epy.BhA());
            // Parsing uses the current culture with thousands separators and exponents; NaN and
            // infinities are rejected.
            if (!double.TryParse(filter.Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out double internalValue)
                || !double.IsFinite(internalValue))
                throw new InvalidOperationException(bva.epy.Bha());
            if (model.BuiltInId == -1002100L)
                return new ScheduleFilter(field.FieldId, type, new ElementId(checked((long)internalValue)));
            if (model.Dimension == StudioDimension.Integer)
            {
                // "3" gives 3, while "3.5" throws; the checked cast throws beyond int range.
                if (internalValue != Math.Truncate(internalValue)) throw new InvalidOperationException(bva.epy.BhB());
                return new ScheduleFilter(field.FieldId, type, checked((int)internalValue));
            }
            // The value is divided by the field's display factor, so a factor of 1000 turns 2500
            // into 2.5.
            return new ScheduleFilter(field.FieldId, type, internalValue / StudioPresentation.Factor(model, layout));
        }

    /// <summary>
    /// Unrecognized unit strings fall back to feet, square feet or cubic feet; any other dimension
    /// maps to degrees, which the caller reaches only for Angle.
    /// </summary>
    private static ForgeTypeId Unit(StudioField f, StudioLayout l)
    {
        return f.Dimension switch
        {
            StudioDimension.Length => l.LengthUnit switch
            {
                var u when u == bva.epy.aDv() => UnitTypeId.Millimeters,
                var u when u == bva.epy.Pk() => UnitTypeId.Centimeters,
                var u when u == bva.epy.aDW() => UnitTypeId.Meters,
                var u when u == bva.epy.aDX() => UnitTypeId.Inches,
                _ => UnitTypeId.Feet
            },
            StudioDimension.Area => l.AreaUnit switch
            {
                var u when u == bva.epy.aDy() => UnitTypeId.SquareMeters,
                var u when u == bva.epy.aDx() => UnitTypeId.SquareMillimeters,
                _ => UnitTypeId.SquareFeet
            },
            StudioDimension.Volume => l.VolumeUnit switch
            {
                var u when u == bva.epy.adB() => UnitTypeId.CubicMeters,
                var u when u == bva.epy.adA() => UnitTypeId.CubicMillimeters,
                _ => UnitTypeId.CubicFeet
            },
            _ => UnitTypeId.Degrees
        };
    }

    /// <summary>
    /// Names are compared case-insensitively against all schedules, templates included; the counter
    /// starts at 2 between two fixed strings and stops at the first unused candidate.
    /// </summary>
    private static string UniqueName(Document doc, string name)
    {
        var names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(name)) return name;
        for (int n = 2; ; n++)
        {
            string candidate = name + bva.epy.hS() + n + bva.epy.GL();
            if (!names.Contains(candidate)) return candidate;
        }
    }
}
