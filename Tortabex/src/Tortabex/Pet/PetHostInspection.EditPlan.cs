/*
 * Plans a "place along host" edit and holds the shared pieces edits rely on. PlanPlaceAlong reads
 * a JSON request, resolves a family type and computes every placement point up front. It returns a
 * summary plus an EditPlan whose Apply closure holds only ids and UniqueIds, so it can create the
 * instances later against whichever Document it is given. Condition and Targets describe and
 * filter a scope, WarningSwallower moves transaction warnings into an UndoLog, and UndoLog
 * captures old parameter values and type ids as restore closures keyed by UniqueId.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using PetCompanion.Core.Chat;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Tortabex.Pet;

/// <summary>The Pet chat provider for grounded inspection of the active Revit model.</summary>
internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis, ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution, ICompanionSelection, ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs, ICompanionToolFaceInputs, ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
{
    /// <summary>
    /// <c>pixy_place_along_host</c> — from the piped selection: place family instances
    /// at even spacing along each selected element's location curve, centred so both
    /// ends keep equal margins; a positive <c>count</c> places that many per host
    /// instead. Each point sits on the host's own level, else on <c>host_level</c>,
    /// else on the document's lowest level.
    /// </summary>
    private static (string Summary, EditPlan Plan) PlanPlaceAlong(Document doc, Targets t, JsonObject r)
    {
        string symbolRef = Str(r["symbol"]);
        // A missing or empty "symbol" blocks before any lookup in the document.
        if (symbolRef.Length == 0) throw new CapabilityBlockedException("pixy_place_along_host needs \"symbol\"; piped selections from Revit include a placeable family type in families[].");
        FamilySymbol symbol = FindSymbol(doc, symbolRef)
            ?? throw new CapabilityBlockedException("no family named '" + symbolRef + "' — use pixy_type_match to find the exact name.");
        FamilyPlacementType placement = symbol.Family.FamilyPlacementType;
        // Only the two one-level placement types pass; any other FamilyPlacementType is blocked
        // here.
        if (placement != FamilyPlacementType.OneLevelBasedHosted && placement != FamilyPlacementType.OneLevelBased)
            throw new CapabilityBlockedException(symbol.FamilyName + " declares adaptive placement, which requires four reference points and is outside host-along placement.");
        bool hosted = placement == FamilyPlacementType.OneLevelBasedHosted;

        // Elements located by a point rather than a curve are dropped without error; only a
        // selection with no curves at all blocks.
        List<Element> curved = t.Elements
            .Where(e => e.Location is LocationCurve)
            .ToList();
        if (curved.Count == 0) throw new CapabilityBlockedException("the piped selection holds nothing with an editable line to place along.");

        int? count = Int(r["count"]);
        // Spacing is compared with the curve length and later converted from internal units for
        // the summary, so from here on it is treated as internal feet.
        double spacing = Meters(r["spacing_m"], 0);
        // A positive count wins over spacing; spacing is only consulted when count is absent or
        // not positive.
        if (count is not > 0 && spacing <= 0) throw new CapabilityBlockedException("provide \"spacing_m\" or \"count\".");

        // Any other or missing "flip" value leaves facing as placed.
        bool flip = Norm(Str(r["flip"])) is "1" or "0.5" or "inward" or "-" or "-x" or "flip";
        // Levels are sorted by elevation, so FirstOrDefault below yields the lowest level.
        List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        List<(string Element, XYZ Point, string Level)> points = new();
        foreach (Element host in curved)
        {
            Curve c = ((LocationCurve)host.Location).Curve;
            double len = c.Length;
            List<double> fractions = new();
            // Count mode puts points at segment midpoints, e.g. count 4 gives 0.125, 0.375, 0.625,
            // 0.875. Spacing mode fits n = floor(len/spacing) points and centres them. For len 10
            // and spacing 3, n is 3 and the first offset is (10-6)/2 = 2, giving points at 2, 5
            // and 8 (fractions 0.2, 0.5, 0.8) with 2 ft margins. A host shorter than the spacing
            // gets n = 0 and no points.
            if (count is > 0) for (int i = 0; i < count.Value; i++) fractions.Add((i + 0.5) / count.Value);
            else for (int n = (int)Math.Floor(len / spacing), i = 0; i < n; i++)
                     fractions.Add((((len - (n - 1) * spacing) / 2) + i * spacing) / len);

            // The host's own level is tried first, then the request's host_level by name, then the
            // lowest level in the document.
            Level base_ = (doc.GetElement(LevelOf(host)) as Level)
                          ?? (Str(r["host_level"]) is { Length: > 0 } l ? FindLevel(doc, l) : null)
                          ?? levels.FirstOrDefault();
            // With no level found at all, the host contributes no points rather than failing.
            if (base_ == null) continue;
            // Fractions at exactly 0 or 1 are discarded, so no instance sits on a curve endpoint.
            foreach (double f in fractions.Where(f => f > 0 && f < 1))
            {
                // The fraction is passed as a normalised curve parameter, 0 at the start and 1 at
                // the end.
                XYZ p = c.Evaluate(f, true);
                // The curve's Z is dropped in favour of the level elevation. Host and level are
                // stored as UniqueIds so Apply can re-fetch them from its own document.
                points.Add((host.UniqueId, new XYZ(p.X, p.Y, base_.Elevation), base_.UniqueId));
            }
        }
        // These limits are checked only after all points are computed, so the reported total
        // covers every host.
        if (points.Count == 0) throw new CapabilityBlockedException("the selected host is too short to split even once at that spacing.");
        if (points.Count > 500) throw new CapabilityBlockedException("that spacing makes " + points.Count + " placements (500 per call) — place ONE example first, or widen the spacing.");
        // A wall-hosted family needs every curved element to be a wall, since each point is later
        // hosted on its own element.
        if (placement == FamilyPlacementType.OneLevelBasedHosted
            && curved.Any(p => p is not Wall))
            throw new CapabilityBlockedException(symbol.FamilyName + " is a wall-hosted family; select walls only, or choose a level-based generic point model.");

        // Only the id and text are captured for the closure, not the FamilySymbol object itself.
        ElementId symbolId = symbol.Id;
        string what = symbol.FamilyName + " - " + symbol.Name;
        // The spacing is converted back to metres for display, at up to three decimals.
        string spaced = count is > 0
            ? ", " + count.Value + " per host"
            : $", every {Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(spacing, UnitTypeId.Meters):0.###} m";
        string summary = "Will place " + points.Count + " × " + what + " along " + curved.Count + " "
            + (curved.All(h => h is Wall) ? "piped host(s)" : "piped element(s)") + spaced
            + (hosted ? ", hosted by each wall" : curved.Any(h => h is Wall) ? ", " + (flip ? "inward" : "outward") + " facing" : "") + ".";

        EditPlan plan = new()
        {
            Title = "Place " + points.Count + " " + symbol.Name,
            Size = points.Count,
            Apply = (d, log) =>
            {
                // The symbol is looked up again in the document passed to Apply and activated if
                // needed before any instance is created from it.
                FamilySymbol placing = (FamilySymbol)d.GetElement(symbolId);
                if (!placing.IsActive) placing.Activate();
                foreach (var (uid, p, lid) in points)
                {
                    Level level = (Level)d.GetElement(lid);
                    Element host = d.GetElement(uid);
                    // The hosted overload passes the host element so each instance attaches to its
                    // wall; otherwise the instance sits on the level alone.
                    FamilyInstance placed = hosted
                        ? d.Create.NewFamilyInstance(p, placing, host, level, StructuralType.NonStructural)
                        : d.Create.NewFamilyInstance(p, placing, level, StructuralType.NonStructural);
                    // Flipping is skipped silently for instances that report they cannot flip.
                    if (flip && placed.CanFlipFacing) placed.flipFacing();
                    log.Added(placed);
                }
                return what + ", placed at " + points.Count + (hosted ? " hosted point(s)" : " point(s)") + ".";
            }
        };
        return (summary, plan);
    }

    private static readonly object DocumentGate = new();
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> DocumentSessions =
        new(StringComparer.Ordinal);
    private static readonly TimeSpan AnalysisBudget = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan QueryBudget = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Matches when text contains w, or a crude singular of w: "ies" words lose their last two
    /// letters and "s" words their last one. For example, "doors" matches text containing "door".
    /// Because &amp;&amp; binds tighter than ||, the two endings are separate alternatives. All
    /// checks are case-sensitive substring tests.
    /// </summary>
    internal static bool MatchesWord(string text, string w)
    {
        if (text.Contains(w)) return true;
        return w.Length > 3 && w.EndsWith("ies") && text.Contains(w[..^2])
               || w.Length > 2 && w.EndsWith('s') && text.Contains(w[..^1]);
    }

    /// <summary>A length in internal feet, written in metres.</summary>
    internal static string FormatMeters(double ft) =>
        Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters).ToString("0.##", CultureInfo.InvariantCulture) + " m";

    /// <summary>A room's number, name and id on one line.</summary>
    internal static string RoomLabel(Room x) =>
        $"{x.Number} {x.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()} (id {Id(x)})".Trim();

    /// <summary>A length in internal feet, written in metres.</summary>
    internal static string FormatLength(double ft) =>
        Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters).ToString("0.##", CultureInfo.InvariantCulture) + " m";

    /// <summary>One staged scope condition — a parameter, a comparison, a value.</summary>
    private sealed record Condition(string Parameter, string Op, string Value)
    {
        /// <summary>Whether the element satisfies the condition. An unknown operator
        /// is treated as an equality test.</summary>
        public bool Holds(Element e, Document doc)
        {
            Parameter? p = FindParameter(e, doc, Parameter);
            string? shown = Display(p, doc);
            // A parameter that exists but displays only whitespace counts as absent, just like a
            // missing one.
            bool absent = p == null || string.IsNullOrWhiteSpace(shown);
            switch (Op)
            {
                case "has_no_value" or "is_empty":
                    return absent;
                case "has_a_value" or "has_value" or "exists":
                    return !absent;
            }
            // Without a parameter, only does_not_equal holds; contains, numeric and equality tests
            // all return false.
            if (p == null) return Op == "does_not_equal"; // absent case
            // A null display makes the comparison null, which is neither >= 0 nor < 0, so both
            // contains tests then return false.
            if (Op == "contains") return shown?.IndexOf(Value, StringComparison.OrdinalIgnoreCase) >= 0;
            if (Op == "does_not_contain") return shown?.IndexOf(Value, StringComparison.OrdinalIgnoreCase) < 0;

            // For numeric operators, an unparseable value or an unfitting unit makes order null,
            // and the test fails.
            bool numeric = Op is "is_greater_than" or "is_less_than" or "is_at_least"
                or "is_at_most" or "gte" or "lte";
            int? order = Compare(p, shown, Value);
            if (numeric)
                return order is int o && Op switch
                {
                    "is_greater_than" => o > 0,
                    "is_less_than" => o < 0,
                    "is_at_least" or "gte" => o >= 0,
                    _ => o <= 0
                };
            // Equality holds on matching trimmed text or on numeric order 0. For example, a value
            // "3 m" equals a length parameter displayed in millimetres because both convert to the
            // same internal feet.
            bool equal = string.Equals(shown?.Trim(), Value.Trim(), StringComparison.OrdinalIgnoreCase)
                         || order == 0;
            return Op == "does_not_equal" ? !equal : equal;
        }

        /// <summary>Orders the parameter against the value: doubles with a unit compare in
        /// internal units, integers as stored, anything else by its displayed number;
        /// null when the value holds no number or its unit doesn't fit.</summary>
        private static int? Compare(Parameter p, string? shown, string value)
        {
            // Without a number in the value, no ordering is possible and callers fall back to text
            // equality.
            var (number, unit) = SplitNumber(value);
            if (number == null) return null;
            // Only a double parameter with a unit on the value is compared in internal units, with
            // a 1e-6 tolerance. A unitless value against a double falls through to its displayed
            // number.
            if (p.StorageType == StorageType.Double && unit != null)
            {
                double left = p.AsDouble();
                double right;
                try { right = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(number.Value, unit); }
                catch { return null; } // the value's unit doesn't fit this parameter
                return Math.Abs(left - right) < 1e-6 ? 0 : left.CompareTo(right);
            }
            double y;
            // Integers compare by their stored value; other storage types use the first number
            // parsed from the displayed text.
            if (p.StorageType == StorageType.Integer) y = p.AsInteger();
            else if (SplitNumber(shown).Item1 is double disp) y = disp;
            else return null;
            return Math.Abs(y - number.Value) < 1e-9 ? 0 : y.CompareTo(number.Value);
        }
    }

    /// <summary>
    /// Holds a target scope, its filters, the matched Elements and scan state. Describe renders it
    /// for replies and reads Level whenever Levels holds more than one id, so Level must be set in
    /// that case.
    /// </summary>
    private sealed class Targets
    {
        public Category? Category;
        public Level? Level;
        public List<Condition> Conditions = new();
        public string Name = "";
        public List<Element> Elements = new();
        public bool Incomplete;
        public bool FromSelection;
        public HashSet<ElementId>? Levels;
        public string Near = "";
        public double Within;
        public int Scanned;
        public JsonObject? Error;

        public string Describe() => FromSelection
            ? "the " + Elements.Count + " elements piped from the active Revit selection"
            : (Category?.Name ?? "Elements")
                + (Levels?.Count > 1 ? " on " + Levels.Count + " levels like " + Level!.Name
                    : Level != null ? " on " + Level.Name : "")
                + string.Concat(Conditions.Select(c => (", " + c.Parameter + " " + c.Op.Replace('_', ' ') + " " + c.Value).TrimEnd()))
                + (Name.Length > 0 ? " named like \"" + Name.Replace("_", " ") + "\"" : "")
                + (Near.Length > 0 ? " within " + $"{Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(Within, UnitTypeId.Meters):0.#} m of \"" + Near + "\"" : "");
    }

    #region Edit preview — the write-gate gut step

    /// <summary>A previewed edit, held until the user confirms it.</summary>
    private sealed class EditPlan
    {
        /// <summary>
        /// Id and Doc are not set here; Id is filled before the plan is stored under that key.
        /// </summary>
        public string Id = null!;
        public string Title = null!;
        public Document? Doc;
        /// <summary>Apply step: performs the change on the live document, returning
        /// the one-line result for the reply card.</summary>
        public Func<Document, UndoLog, string> Apply = null!;
        /// <summary>
        /// The timestamp is taken in UTC when the plan object is constructed.
        /// </summary>
        public DateTime Created = DateTime.UtcNow;
        /// <summary>How many elements the plan touches (for the reply card).</summary>
        public int Size;
    }

    /// <summary>
    /// Pending plans are keyed by Id with case-sensitive matching; EditGate is the lock object
    /// meant for access to this shared static dictionary.
    /// </summary>
    private static readonly Dictionary<string, EditPlan> EditPlans = new(StringComparer.Ordinal);
    private static readonly object EditGate = new();

    /// <summary>The action vocabulary of an edit batch.</summary>
    private static readonly string[] EditActionNames =
    {
        "set_parameter", "rename_type", "mark_room", "place_tag", "recolour_view",
        "set_view_setting", "set_limit_offset", "position_crop", "reorder_browser",
        "group_views", "duplicate_view", "rename_menu", "place_point", "set_view_template",
        "set_element_color", "unhide_category", "create_sheet", "place_viewport",
        "draw_sketch", "render_model", "place_along_host", "create_group",
        "copy_view_settings", "align_tags"
    };

    /// <summary>A fixed categorical palette of fifteen distinct colours.</summary>
    private static readonly Color[] Palette =
    {
        new(230, 25, 75), new(60, 180, 75), new(0, 130, 200), new(245, 130, 48),
        new(145, 30, 180), new(70, 240, 240), new(240, 50, 230), new(210, 245, 60),
        new(250, 190, 212), new(0, 128, 128), new(170, 110, 40), new(128, 0, 0),
        new(128, 128, 0), new(0, 0, 128), new(128, 128, 128)
    };

    /// <summary>Fills an empty field from the first of its aliases that holds a value.</summary>
    private static void SetAliasedField(string field, string[] aliases, JsonObject r)
    {
        // A field that already holds a non-empty string or any array, even an empty one, is left
        // as it is.
        if (Str(r[field]).Length > 0 || r[field] is JsonArray) return;
        foreach (string alias in aliases)
        {
            JsonNode? node = r[alias];
            // Null nodes and empty non-array nodes are skipped; an empty array alias is still
            // copied.
            if (node is null || Str(node).Length == 0 && node is not JsonArray) continue;
            // The node is cloned because a System.Text.Json node can belong to only one parent.
            r[field] = node.DeepClone();
            return;
        }
    }

    /// <summary>Moves warnings raised while an edit is applied into the undo log and
    /// deletes them from the transaction.</summary>
    private sealed class WarningSwallower : IFailuresPreprocessor
    {
        private readonly UndoLog _log;

        public WarningSwallower(UndoLog log)
        {
            _log = log;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            foreach (FailureMessageAccessor message in failures.GetFailureMessages())
            {
                // Only warnings are recorded and deleted. Errors are left in the accessor, and
                // Continue lets normal failure handling deal with them.
                if (message.GetSeverity() == FailureSeverity.Warning)
                {
                    _log.Warnings.Add(message.GetDescriptionText());
                    failures.DeleteWarning(message);
                }
            }
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>Records how to restore what an applied edit changed.</summary>
    private sealed partial class UndoLog
    {
        public int Changed;

        public void Parameter(Element e, Parameter p)
        {
            string uid = e.UniqueId;
            var key = ParameterKey(p);
            // The old value is boxed by storage type, with an ElementId kept as its long Value.
            // The restore switch can then tell the four kinds apart, and any other storage type
            // restores to false.
            object? old = p.StorageType switch
            {
                StorageType.String => p.AsString() ?? "",
                StorageType.Integer => p.AsInteger(),
                StorageType.Double => p.AsDouble(),
                StorageType.ElementId => p.AsElementId().Value,
                _ => null
            };
            Changed++;
            // The restore closure re-fetches the element by UniqueId and the parameter by
            // ParameterKey in the document it is given. It returns false when either is gone or
            // the parameter has become read-only.
            _restore.Add(d =>
            {
                Parameter? q = d.GetElement(uid)?.Parameters.Cast<Parameter>().FirstOrDefault(x => ParameterKey(x) == key);
                if (q == null || q.IsReadOnly) return false;
                return old switch
                {
                    string s => q.Set(s),
                    int i => q.Set(i),
                    double v => q.Set(v),
                    long id => q.Set(new ElementId(id)),
                    _ => false
                };
            });
        }

        public void Type(Element e)
        {
            string uid = e.UniqueId;
            // The previous type id is saved as a long so the restore closure can rebuild an
            // ElementId in any document.
            long old = e.GetTypeId().Value;
            Changed++;
            _restore.Add(d =>
            {
                Element? x = d.GetElement(uid);
                // An element deleted since the edit cannot be restored and reports false.
                if (x == null) return false;
                x.ChangeTypeId(new ElementId(old));
                return true;
            });
        }
    }

    #endregion
}
