/*
 * Collects undo steps for presentation edits made to a Revit document, reverses them later, and
 * checks each step both before and after the reversal. Each step is a restore action paired with
 * two verification actions. Receipts can nest other receipts through Include, which also folds the
 * nested receipt's counters into the parent. Restore runs nested receipts first and then local
 * steps, newest first, and Verify afterwards checks only the steps whose restore returned
 * normally. CategoryFields gathers requested override values for one view category and stages them
 * on a settings object. Its Record method then confirms those values against the committed
 * overrides and registers a step that reverts only fields still holding their applied value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex;

internal sealed class PresentationRevert
{
    /// <summary>
    /// Steps in registration order. Restore walks them backwards and stores the indices that
    /// succeeded in restoredEdits, so positions must not shift once added.
    /// </summary>
    private readonly List<(
        Action<Document> restore,
        Action<Document> verifyApplied,
        Action<Document> verifyRestored,
        string? label)> edits = [];
    /// <summary>
    /// UniqueIds of views that received at least one applied property, filled by Record and merged
    /// in by Include.
    /// </summary>
    private readonly HashSet<string> changedViews = [];
    private readonly HashSet<string> unsupportedViews = [];
    private readonly HashSet<string> templates = [];
    /// <summary>
    /// Kept gathers messages for edits left in place and Restored the labels of reverted edits;
    /// Restore clears and rebuilds both.
    /// </summary>
    private readonly List<string> kept = [];
    private readonly List<string> restored = [];
    internal HashSet<string> ChangedViews => changedViews;
    internal HashSet<string> UnsupportedViews => unsupportedViews;
    /// <summary>
    /// Counted once per category by ReportUnavailable and summed from nested receipts by Include.
    /// </summary>
    internal int Skipped { get; set; }
    internal int AppliedProperties { get; private set; }
    internal int SkippedProperties { get; private set; }
    internal int CategoriesWithSkippedProperties { get; private set; }

    /// <summary>
    /// Thrown by a restore action to leave its edit in place: Restore catches it, stores the
    /// message in Kept and does not mark the edit restored, so Verify skips that edit's restored
    /// check.
    /// </summary>
    internal sealed class PreserveEdit(string reason) : Exception(reason);
    internal bool ProjectLines { get; set; }
    internal int VisualStyles { get; set; }
    internal int ViewSettings { get; set; }
    internal HashSet<string> Templates => templates;

    internal List<string> Kept => kept;

    /// <summary>
    /// Requests for one view category's override fields; a non-null unavailable reason turns every
    /// later Set into a skipped field.
    /// </summary>
    internal sealed class CategoryFields(string? unavailable = null)
    {
        private readonly List<Field> fields = [];

        /// <summary>
        /// For skipped fields only Name, Requested, Skip and Observe are set; Before, After and
        /// Restore stay null and are not reached, because Record only registers fields with Changed
        /// true, which skipped fields never have.
        /// </summary>
        private sealed record Field(
            string Name,
            string Requested,
            bool Changed,
            string? Skip,
            Func<OverrideGraphicSettings, (string Value, bool Preserved)> Observe,
            Func<OverrideGraphicSettings, bool> Before,
            Func<OverrideGraphicSettings, bool> After,
            Action<OverrideGraphicSettings> Restore);

        internal bool Changed => fields.Any(f => f.Changed);


        /// <summary>
        /// Text used in trace notes and in preserved-value comparisons: a valid color 255,0,128
        /// gives "#FF0080", an invalid color gives "unset".
        /// </summary>
        private static string Format<T>(T value) => value switch
        {
            null => "empty",
            Color color when !color.IsValid => "unset",
            Color color =>
                $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}",
            ElementId id => id.Value.ToString(),
            _ => value.ToString()!,
        };
        /// <summary>
        /// Records one field and stages the requested value on staged, comparing against original
        /// to decide whether it counts as a change.
        /// </summary>
        internal void Set<T>(
            OverrideGraphicSettings original,
            OverrideGraphicSettings staged,
            Func<OverrideGraphicSettings, T> get,
            Action<OverrideGraphicSettings, T> set,
            T next,
            Func<T, T, bool>? equal = null,
            string? skip = null,
            [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(get))] string property = null!)
        {
            // Takes the text after the last dot of the getter expression, so "o =>
            // o.ProjectionLineWeight" yields "ProjectionLineWeight".
            string name = property[(property.LastIndexOf('.') + 1)..];
            string requested = Format(next);
            // A category-wide unavailable reason overrides the per-field skip.
            skip = unavailable ?? skip;
            try
            {
                if (skip is not null)
                {
                    fields.Add(new(
                        name, requested, Changed: false, skip,
                        Observe: o => (Format(get(o)), false),
                        Before: null!, After: null!, Restore: null!));
                    return;
                }
                equal ??= EqualityComparer<T>.Default.Equals;
                // The pre-edit value is captured here from original, so the restore step later
                // writes it back regardless of what staged or the view hold by then.
                T before = get(original);
                fields.Add(new(
                    name, requested, Changed: !equal(before, next), Skip: null,
                    Observe: o => { T v = get(o); return (Format(v), equal(v, next)); },
                    Before: o => equal(get(o), before),
                    After: o => equal(get(o), next),
                    Restore: o => set(o, before)));
                // Writing only when the staged value differs leaves fields already at the
                // requested value untouched.
                if (!equal(get(staged), next)) set(staged, next);
            }
            catch (Exception ex)
            {
                // Wraps any getter or setter failure with the field name and requested value.
                throw new InvalidOperationException(
                    $"{name} requested {requested} failed: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// Used when the whole category cannot be edited: one note per field with the unavailable
        /// reason, and the category counts once as skipped.
        /// </summary>
        internal void ReportUnavailable(PresentationRevert receipt, string label, PresentationTrace trace)
        {
            foreach (Field field in fields)
                trace.Note($"{label}.{field.Name} requested {field.Requested} left {unavailable}");
            receipt.Skipped++;
            receipt.CategoriesWithSkippedProperties++;
            receipt.SkippedProperties += fields.Count;
        }
        /// <summary>
        /// Notes every field as left alone without touching any counter.
        /// </summary>
        internal void ReportRejected(string label, PresentationTrace trace, string reason)
        {
            foreach (Field field in fields)
                trace.Note($"{label}.{field.Name} requested {field.Requested} left " +
                    (field.Skip is null ? "unchanged: " + reason : "skipped: " + field.Skip));
        }
        // One scoped view commit for this category;
        // restored by value, preserving concurrent foreign fields.
        internal void Record(
            PresentationRevert receipt, View view,
            Category category, PresentationTrace trace)
        {
            // Reads the overrides back from the view, so each non-skipped field must already show
            // its requested value or the call throws. A skipped field whose observation fails is
            // noted as deferred instead of failing.
            string uid = view.UniqueId;
            ElementId categoryId = category.Id;
            string label = $"{view.Name} [{view.ViewType}] / {category.Name} (#{categoryId})";
            OverrideGraphicSettings current = view.GetCategoryOverrides(categoryId);
            try
            {
                foreach (Field field in fields)
                {
                    string slot = $"{label}.{field.Name} requested {field.Requested} observed ";
                    string value = "";
                    bool reached = false;
                    try { (value, reached) = field.Observe(current); }
                    catch (Exception ex)
                    {
                        if (field.Skip is not null)
                            value = $"deferred ({ex.Message})";
                        else throw new InvalidOperationException(
                            $"{slot}unavailable: {ex.Message}", ex);
                    }
                    string observed = slot + value;
                    if (field.Skip is not null)
                    {
                        trace.Note(observed + " left unchanged: " + field.Skip);
                        receipt.SkippedProperties++;
                    }
                    else
                    {
                        // Reached means the read value equals the request, so even a field with
                        // Changed false fails here if the view holds something else.
                        if (!reached) throw new InvalidOperationException(
                            observed + " rejected the request");
                        trace.Note(observed + (field.Changed ? " changed" : " unchanged"));
                    }
                }
                if (fields.Any(f => f.Skip is not null))
                    receipt.CategoriesWithSkippedProperties++;
                // Only changed fields are restorable; with none, no step is registered and the
                // view is not counted as changed.
                Field[] verified = [.. fields.Where(f => f.Changed)];
                if (verified.Length == 0) return;   // nothing applied: no restorable change
                receipt.AppliedProperties += verified.Length;
                receipt.ChangedViews.Add(uid);
                // Pattern ids as read now; the restore step compares them with later values to
                // notice a newer pattern change on either channel.
                ElementId surfacePattern = current.SurfaceForegroundPatternId;
                ElementId cutPattern = current.CutForegroundPatternId;
                // restoredFields and preservedValues are captured by the closures below: restore
                // rewrites them and verifyRestored reads what the latest restore decided.
                Field[] restoredFields = verified;
                Dictionary<Field, string> preservedValues = [];
                // True when field f belongs to the named pattern channel and that channel was
                // disturbed: its pattern id differs from the one recorded, or a verified field of
                // the same channel no longer holds its applied value. If the surface pattern color
                // changed later, the surface pattern id field is kept too, so a channel is
                // reverted whole or not at all.
                static bool Peer(string channel, ElementId before, ElementId now,
                    Field f, OverrideGraphicSettings current, Field[] verified) =>
                    f.Name.Contains(channel, StringComparison.Ordinal) && (
                        before != now || verified.Any(peer =>
                            peer.Name.Contains(channel, StringComparison.Ordinal) &&
                            !peer.After(current)));
                // Unlike the restore step, the verify steps report a missing view as an ordinary
                // failure.
                View Owner(Document doc) =>
                    doc.GetElement(uid) as View
                    ?? throw new InvalidOperationException($"{label} view missing");
                receipt.Add(doc =>
                {
                    // A deleted view or category raises PreserveEdit, so Restore logs the edit as
                    // kept rather than failing.
                    if (doc.GetElement(uid) is not View target ||
                        Category.GetCategory(doc, categoryId) is null)
                        throw new PreserveEdit($"{label} owner missing");
                    using OverrideGraphicSettings current = target.GetCategoryOverrides(categoryId);
                    // Cleared on each run so a repeated restore does not carry earlier preserved
                    // values.
                    preservedValues.Clear();
                    restoredFields = [.. verified.Where(f => f.After(current) &&
                        !Peer("SurfaceForegroundPattern", surfacePattern,
                              current.SurfaceForegroundPatternId,
                              f, current, verified) &&
                        !Peer("CutForegroundPattern", cutPattern,
                              current.CutForegroundPatternId,
                              f, current, verified))];
                    // Left-out fields keep their newer value; its formatted text is stored so
                    // verifyRestored can confirm the revert did not alter it.
                    foreach (Field stale in verified.Except(restoredFields))
                    {
                        preservedValues[stale] = stale.Observe(current).Value;
                        receipt.Kept.Add($"{label}.{stale.Name} preserved newer {preservedValues[stale]} after confined revert");
                    }
                    foreach (Field field in restoredFields)
                        receipt.Restored.Add($"{label}.{field.Name}");
                    // Skips the view write when every field was preserved.
                    if (restoredFields.Length == 0) return;
                    foreach (Field field in restoredFields) field.Restore(current);
                    target.SetCategoryOverrides(categoryId, current);
                }, doc =>
                {
                    using OverrideGraphicSettings current = Owner(doc).GetCategoryOverrides(categoryId);
                    // Every changed field must still hold its applied value before any revert.
                    foreach (Field field in verified)
                    {
                        if (!field.After(current))
                            throw new InvalidOperationException(
                                $"{label}.{field.Name} remained {field.Observe(current).Value} after confined revert");
                    }
                }, doc =>
                {
                    using OverrideGraphicSettings current = Owner(doc).GetCategoryOverrides(categoryId);
                    foreach (var preserved in preservedValues)
                    {
                        // Compares formatted text, so two colors with the same RGB count as the
                        // same value.
                        if (preserved.Key.Observe(current).Value != preserved.Value)
                            throw new InvalidOperationException(
                                $"{label} lost the preserved value of {preserved.Key.Name}");
                    }
                    // Reverted fields must be back at their pre-edit value.
                    foreach (Field field in restoredFields)
                    {
                        if (!field.Before(current))
                            throw new InvalidOperationException(
                                $"{label}.{field.Name} remained {field.Observe(current).Value} after confined revert");
                    }
                });
            }
            finally { current?.Dispose(); }
        }
    }
    internal List<string> Restored => restored;
    private readonly HashSet<int> restoredEdits = [];

    private readonly List<PresentationRevert> units = [];
    /// <summary>
    /// Total steps including those of nested receipts, counted recursively.
    /// </summary>
    internal int Count => edits.Count + units.Sum(r => r.Count);

    /// <summary>
    /// Merges the unit's sets and counters immediately; Kept entries are copied at this moment,
    /// while the unit's Restored entries are only gathered during Restore.
    /// </summary>
    internal void Include(PresentationRevert unit)
    {
        units.Add(unit);
        ChangedViews.UnionWith(unit.ChangedViews);
        Templates.UnionWith(unit.Templates);
        kept.AddRange(unit.Kept);
        ProjectLines |= unit.ProjectLines;
        VisualStyles += unit.VisualStyles;
        ViewSettings += unit.ViewSettings;
        AppliedProperties += unit.AppliedProperties;
        CategoriesWithSkippedProperties += unit.CategoriesWithSkippedProperties;
        SkippedProperties += unit.SkippedProperties;
        Skipped += unit.Skipped;
    }
    internal void Add(Action<Document> restore,
        Action<Document> verifyApplied, Action<Document> verifyRestored, string? label = null)
        => edits.Add((restore, verifyApplied, verifyRestored, label));

    /// <summary>
    /// Nested units are checked first. With restored false every step's applied check runs; with
    /// restored true, only steps whose restore returned normally in the last Restore are checked.
    /// </summary>
    internal void Verify(Document doc, bool restored = false)
    {
        foreach (PresentationRevert unit in units)
            unit.Verify(doc, restored);
        for (int i = 0; i < edits.Count; i++)
        {
            if (!restored) edits[i].verifyApplied(doc);
            else if (restoredEdits.Contains(i)) edits[i].verifyRestored(doc);
        }
    }
    /// <summary>
    /// Nested units run first, last-included first, then local steps newest first. Any exception
    /// other than PreserveEdit stops the walk and propagates.
    /// </summary>
    internal void Restore(Document doc)
    {
        restoredEdits.Clear();
        Kept.Clear();
        Restored.Clear();
        foreach (PresentationRevert unit in units.AsEnumerable().Reverse())
        {
            unit.Restore(doc);
            Kept.AddRange(unit.Kept);
            Restored.AddRange(unit.Restored);
        }
        for (int i = edits.Count - 1; i >= 0; i--)
        {
            try
            {
                edits[i].restore(doc);
                restoredEdits.Add(i);
                if (edits[i].label is { } label) Restored.Add(label);
            }
            catch (PreserveEdit ex) { Kept.Add(ex.Message); }
        }
    }

    /// <summary>
    /// Treats null and invalid colors as equal to each other and to nothing else; valid colors
    /// match on red, green and blue, so (10,20,30) equals another (10,20,30).
    /// </summary>
    internal static bool SameColor(Color? a, Color? b) =>
        (a is null || !a.IsValid)
            ? (b is null || !b.IsValid)
            : (b is not null && b.IsValid && a.Red == b.Red &&
               a.Green == b.Green && a.Blue == b.Blue);
}
