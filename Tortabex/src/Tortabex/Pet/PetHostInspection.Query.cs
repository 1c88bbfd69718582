/*
 * Answers one read-only query about the active Revit model. Elements come from `Select` (after an
 * optional `Ranking` rewrite of the query) and may be measured by length, area or volume. They can
 * be grouped by a parameter or a keyword, sorted, and returned as a JSON summary with a capped
 * element list. The helpers below do the supporting work: they resolve parameter names loosely,
 * turn parameter values into display text, and convert Revit internal quantities to metric. They
 * also derive type, family and level names, which the listing and the grouping both use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.MEP;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using PetCompanion.Core.Chat;
using System.Windows;

namespace Tortabex.Pet;

/// <summary>Revit host bridge for model inspection.</summary>
internal sealed partial class PetHostInspection : ICompanionHostInspection,
    ICompanionProjectAnalysis, ICompanionProjectInventory, ICompanionToolLifecycle,
    ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity,
    ICompanionExecution, ICompanionSelection, ICompanionExecutionAvailability, ICompanionExecutionProgress,
    ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs,
    ICompanionToolFaceInputs, ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit,
    ICompanionViewImage
{
    /// <summary>
    /// Reads the keys `rank_by`, `rank_this_view`, `rank_other_views`, `measure`, `group_by`,
    /// `list` and `limit` from `q`. Any error node from `Select` is returned unchanged instead of a
    /// result.
    /// </summary>
    private static JsonNode Query(
        UIApplication app, JsonObject q, CancellationToken cancel)
    {
        Document doc = app.ActiveUIDocument?.Document;
        if (doc == null) return Unavailable(CompanionChatModels.NoOpenRevitProject);
        // When any ranking key holds text, `q` is replaced by what `Ranking` returns before
        // selection. So `Select` and the later read of `rank_by` both see the rewritten query.
        if (Str(q["rank_by"]).Length + Str(q["rank_this_view"]).Length
            + Str(q["rank_other_views"]).Length > 0) q = Ranking(q, null);
        Targets sel = Select(app.ActiveUIDocument, q, cancel);
        if (sel.Error != null) return sel.Error;
        string measure = Str(q["measure"]).ToLowerInvariant();
        // An empty or unknown measure becomes `count`. Then `v` stays 0 for every element, and no
        // total, unit or without-count is reported.
        if (measure != "length" && measure != "area" && measure != "volume") measure = "count";
        string groupBy = Str(q["group_by"]);
        bool list = Bool(q["list"]) == true;
        string rank = Str(q["rank_by"]).ToLowerInvariant();
        // `highest` and `lowest` are cleared, which means no sorting and no `ranked` field. Any
        // other unrecognised word stays in `rank`: it sorts nothing but still raises the list cap
        // and is reported as `ranked`.
        if (rank == "highest" || rank == "lowest")
            rank = "";
        int limit = Int(q["limit"]) ?? 25;
        // Defaults to 25 and is clamped to 1..25, so 0 becomes 1 and 100 becomes 25.
        limit = Math.Clamp(limit, 1, 25);

        Dictionary<string, (int n, double v)> groups = new(StringComparer.OrdinalIgnoreCase);
        int noMeasure = 0;
        double total = 0;
        var scored = new List<(Element e, double v)>();
        foreach (Element e in sel.Elements)
        {
            double v = 0;
            if (measure != "count")
            {
                // An element with no readable quantity adds 1 to `noMeasure` and 0 to the total.
                // It stays in `scored` with value 0, so it sorts as zero.
                double? measured = Measure(e, measure);
                if (measured == null) noMeasure++;
                else v = measured.Value;
                total += v;
            }
            if (groupBy.Length > 0)
            {
                string key = GroupKey(e, doc, groupBy);
                // The dictionary compares keys ignoring case, so "Level 1" and "level 1" share one
                // entry. Each entry holds its count and its summed measure.
                groups[key] = groups.TryGetValue(key, out var a)
                    ? (a.n + 1, a.v + v) : (1, v);
            }
            scored.Add((e, v));
        }
        if (rank == "largest" || rank == "desc" || rank == "descending" || rank == "top")
            scored = scored.OrderByDescending(r => r.v).ToList();
        else if (rank == "smallest" || rank == "asc" || rank == "ascending")
            scored = scored.OrderBy(r => r.v).ToList();

        var elements = new JsonArray();
        // Without `list` or a rank at most 10 elements are listed: a limit of 25 gives 10, a limit
        // of 4 gives 4. With either, up to the full limit is listed.
        foreach (var (e, v) in scored.Take(list || rank.Length > 0
            ? limit : Math.Min(limit, 10)))
        {
            var o = new JsonObject
            {
                ["id"] = e.Id.Value.ToString(CultureInfo.InvariantCulture),
                ["name"] = e.Name,
                ["type"] = TypeName(e, doc),
                ["level"] = LevelName(e, doc)
            };
            if (e is Room room)
            {
                o["number"] = room.Number;
                // For rooms, the Room Name parameter replaces the element name, falling back to
                // the element name when that parameter is null.
                o["name"] = e.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? e.Name;
            }
            if (measure != "count") o[measure + "_" + Unit(measure)] = Round(v);
            // Each filter condition's parameter is echoed on the element so the reader can check
            // why it matched. A placeholder is used when the parameter is missing or has no value.
            foreach (Condition c in sel.Conditions)
            {
                Parameter p = FindParameter(e, doc, c.Parameter);
                if (p == null) { o[c.Parameter] = CompanionChatModels.NotSetPlaceholder; continue; }
                o[c.Parameter] = Display(p, doc) ?? CompanionChatModels.NotSetPlaceholder;
            }
            // `grouped_by` is added only when the grouping name is not already a key. An example
            // is grouping by a parameter that a filter condition has already echoed.
            if (groupBy.Length > 0 && !o.ContainsKey(groupBy))
                o["grouped_by"] = GroupKey(e, doc, groupBy);
            elements.Add(o);
        }
        var res = new JsonObject
        {
            ["source"] = CompanionChatModels.ReadOnlyInspectionSource,
            ["scope"] = CompanionChatModels.ScopeVisibleModel,
            ["document"] = doc.Title,
            ["view_id"] = DocumentId(doc),
            ["category"] = sel.FromSelection ? CompanionChatModels.ScopeSelectedElements
                : sel.Category?.Name ?? CompanionChatModels.ScopeElements,
            ["level"] = sel.Levels?.Count > 1 ? sel.Levels.Count
                + CompanionChatModels.ScopeLevelsSuffix + sel.Level?.Name : sel.Level?.Name,
            ["filters"] = new JsonArray(sel.Conditions.Select(c => (JsonNode)new JsonObject
            {
                ["param"] = c.Parameter, ["op"] = c.Op, ["val"] = c.Value }).ToArray()),
            ["requested_category"] = sel.Name.Length > 0 ? sel.Name : null,
            ["total_matches"] = sel.Elements.Count,
            ["scanned"] = sel.Scanned,
            ["incomplete"] = sel.Incomplete,
            ["measure"] = measure
        };
        if (rank.Length > 0) res["ranked"] = rank;
        if (measure != "count")
        {
            res["total"] = Round(total);
            res["unit"] = Unit(measure);
            res["without_" + measure] = noMeasure;
        }
        if (groupBy.Length > 0)
        {
            res["group_by"] = groupBy;
            res["group_count"] = groups.Count;
            // Only the 30 groups with the highest counts are sent, while `group_count` still
            // reports every group.
            res["groups"] = new JsonArray(groups.OrderByDescending(g => g.Value.n).Take(30).Select(g =>
            {
                var go = new JsonObject { ["name"] = g.Key, ["count"] = g.Value.n };
                if (measure != "count") go[measure + "_" + Unit(measure)] = Round(g.Value.v);
                return (JsonNode)go;
            }).ToArray());
        }
        res["elements"] = elements;
        // Appends a partial-scan note when the selection is incomplete. It also appends a
        // listed-first note when the list was cut, e.g. "Listed first 10 of 42 matches."
        res["conclusion"] = CompanionChatModels.ConclusionComplete
            + (sel.Incomplete ? CompanionChatModels.ConclusionPartialLimited : "")
            + (elements.Count < sel.Elements.Count
                ? $" Listed first {elements.Count} of {sel.Elements.Count} matches." : "");
        return res;
    }

    /// <summary>Splits "12 ft", ' 900 mm', 3.5 into a number and a Revit unit. Text without
    /// a known unit gives no unit.</summary>
    private static (double? Number, ForgeTypeId? Unit) SplitNumber(string text)
    {
        text = (text ?? "").Trim();
        int i = 0;
        // Takes the leading run of digits, dots, commas and signs, so no space is needed before
        // the unit: "900mm" gives 900 and "mm". Text that starts with a letter gives no number.
        while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'
            || text[i] == ',' || text[i] == '-' || text[i] == '+')) i++;
        if (i == 0) return (null, null);
        // Commas become dots before parsing, so "1,5 m" reads as 1.5 metres. A run that does not
        // parse, such as "1.2.3" or "--", gives no number.
        if (!double.TryParse(text[..i].Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return (null, null);
        string u = text[i..].Trim().ToLowerInvariant();
        ForgeTypeId unit = u switch
        {
            "m" => UnitTypeId.Meters,
            "cm" => UnitTypeId.Centimeters,
            "mm" => UnitTypeId.Millimeters,
            "ft" or "feet" or "'" => UnitTypeId.Feet,
            "in" or "inch" or "inches" or "\"" => UnitTypeId.Inches,
            "m2" or "m²" or "sqm" => UnitTypeId.SquareMeters,
            "ft2" or "ft²" or "sqft" => UnitTypeId.SquareFeet,
            "m3" or "m³" => UnitTypeId.CubicMeters,
            "ft3" or "ft³" => UnitTypeId.CubicFeet,
            "deg" or "°" or "degrees" => UnitTypeId.Degrees,
            _ => null
        };
        // The number is returned even when the remaining text names no known unit, e.g. "3.5" or
        // "12 yd" give a number with a null unit.
        return (d, unit);
    }

    /// <summary>Resolves a name to a parameter: the exact name on the element, then on its
    /// type, then a case-insensitive name on the element, then a loose match on the words
    /// of the name, on the element first and its type after.</summary>
    private static Parameter FindParameter(Element e, Document doc, string name)
    {
        if (e.LookupParameter(name) is Parameter p) return p;
        Element type = doc.GetElement(e.GetTypeId());
        if (type?.LookupParameter(name) is Parameter typed) return typed;
        // This case-insensitive pass looks only at the element's own parameters, not at its
        // type's.
        foreach (Parameter q in e.Parameters)
            if (string.Equals(q.Definition?.Name, name, StringComparison.OrdinalIgnoreCase))
                return q;
        var words = Norm(name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // `Norm` decides the words; a name that yields no words finds no parameter at all.
        if (words.Length == 0) return null;
        Parameter Match(Element on)
        {
            if (on == null) return null;
            string want = string.Join(" ", words);
            Parameter best = null;
            int bestScore = -1;
            foreach (Parameter q in on.Parameters)
            {
                string dn = q.Definition?.Name;
                if (dn == null) continue;
                string have = Norm(dn);
                int score;
                // A normalised name that matches exactly, or matches once spaces are removed, wins
                // at once and ends the search.
                if (have == want || have.Replace(" ", "") == want.Replace(" ", "")) return q;
                // Because && binds tighter than ||, the length check applies only when the wanted
                // name contains the parameter name. A short parameter name like "id" inside a
                // longer request is skipped; a parameter name containing the whole request scores
                // 50 at any length.
                if (have.Contains(want) || want.Contains(have) && have.Length >= 4) score = 50;
                else if (words.All(w => have.Contains(w))) score = 10 * words.Length;
                else continue;
                // The comparison is strict, so on a tied score the first parameter found is kept.
                if (score > bestScore) { best = q; bestScore = score; }
            }
            return best;
        }
        // The type's parameters are searched only when the element itself has no loose match.
        return Match(e) ?? Match(doc.GetElement(e.GetTypeId()));
    }

    /// <summary>Names of the parameters that hold a value on an element and its type, sorted.</summary>
    private static IEnumerable<string> ParameterNames(Element e, Document doc) =>
        e.Parameters.Cast<Parameter>().Concat(doc.GetElement(e.GetTypeId())
            ?.Parameters.Cast<Parameter>() ?? Enumerable.Empty<Parameter>())
            .Where(p => p.Definition != null && p.HasValue).Select(p => p.Definition.Name)
            .Distinct().OrderBy(n => n);

    /// <summary>Parameter as displayable text: element references by name, other values in the
    /// project format (what the user sees) with the raw number as fallback.</summary>
    private static string Display(Parameter p, Document doc)
    {
        if (p == null || !p.HasValue) return null;
        switch (p.StorageType)
        {
            case StorageType.String:
                return p.AsString();
            case StorageType.ElementId:
                ElementId id = p.AsElementId();
                // An unset reference gives null. A reference to an element that cannot be found
                // falls back to Revit's value string.
                return id == ElementId.InvalidElementId ? null : doc.GetElement(id)?.Name ?? p.AsValueString();
            default:
                // The raw fallback for a double is in Revit internal units, not in the project's
                // display units.
                return p.AsValueString() ?? (p.StorageType == StorageType.Integer
                    ? p.AsInteger().ToString(CultureInfo.InvariantCulture)
                    : p.AsDouble().ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Geometry via Revit's own BuiltInParameters (ft³/ft² internally), converted to metric units.</summary>
    private static double? Measure(Element e, string measure)
    {
        // Candidates are tried in order and the first double with a value wins. For length, the
        // curve length is preferred over the framing cut length.
        BuiltInParameter[] candidates = measure == "volume"
            ? new[] { BuiltInParameter.HOST_VOLUME_COMPUTED, BuiltInParameter.ROOM_VOLUME }
            : measure == "area"
                ? new[] { BuiltInParameter.HOST_AREA_COMPUTED, BuiltInParameter.ROOM_AREA }
                : new[] { BuiltInParameter.CURVE_ELEM_LENGTH, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH };
        ForgeTypeId u = measure == "volume" ? UnitTypeId.CubicMeters
            : measure == "area" ? UnitTypeId.SquareMeters : UnitTypeId.Meters;
        foreach (BuiltInParameter bip in candidates)
        {
            Parameter p = e.get_Parameter(bip);
            if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), u);
        }
        return null;
    }

    private static string Unit(string measure) => measure switch
    { "length" => CompanionChatModels.UnitMetres, "area" => "m2",
        "volume" => "m3", _ => "" };
    /// <summary>
    /// Values of 100 or more keep one decimal and smaller ones keep two, e.g. 123.456 gives 123.5
    /// and 0.929 gives 0.93.
    /// </summary>
    private static double Round(double v) => Math.Round(v, v >= 100 ? 1 : 2);

    private static string GroupKey(Element e, Document doc, string groupBy)
    {
        string key = Norm(groupBy);
        // The words type, family, level and category take fixed paths. Any other name is first
        // read as a parameter.
        if (key == "type") return TypeName(e, doc);
        if (key == "family") return ((doc.GetElement(e.GetTypeId()) as ElementType)
            ?.FamilyName) ?? CompanionChatModels.NotSetPlaceholder;
        if (key == "level") return LevelName(e, doc);
        if (key == "category") return e.Category?.Name ?? "-";
        string named = Display(FindParameter(e, doc, groupBy), doc);
        if (named != null && named.Length > 0) return named;
        // When the parameter gives no text, the keywords inside the name choose the path. "wall
        // type" groups by type name, "base level" or "floor" by level, and "story" only as the
        // whole name.
        if (key.EndsWith("type") && !key.Contains("family") && !key.Contains("level")) return TypeName(e, doc);
        if (key.Contains("family")) return ((doc.GetElement(e.GetTypeId()) as ElementType)?.FamilyName) ?? CompanionChatModels.NotSetPlaceholder;
        if (key.Contains("level") || key.Contains("storey") || key.Contains("floor") || key == "story")
            return LevelName(e, doc);
        return CompanionChatModels.NotSetPlaceholder;
    }

    private static string TypeName(Element e, Document doc)
    {
        // An element without an element type is named by itself; a type whose family name is empty
        // is shown by its own name alone.
        if (!(doc.GetElement(e.GetTypeId()) is ElementType t)) return e.Name;
        // Produces "Family: Type", joining the family and type names with a colon.
        return string.IsNullOrEmpty(t.FamilyName) ? t.Name : t.FamilyName + ": " + t.Name;
    }

    private static string LevelName(Element e, Document doc) =>
        doc.GetElement(LevelOf(e))?.Name ?? CompanionChatModels.ScopeLevelPending;

    /// <summary>
    /// The element's level: its own level id, else the level parameter it carries (a wall's base
    /// constraint, a family's level, a schedule level). Invalid when it has none.
    /// </summary>
    private static ElementId LevelOf(Element e)
    {
        if (e.LevelId != null && e.LevelId != ElementId.InvalidElementId) return e.LevelId;
        // The parameters are tried in this order. The first that stores a valid element id is
        // returned without checking that the id refers to a level.
        foreach (var bip in new[] { BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.FAMILY_LEVEL_PARAM,
            BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.LEVEL_PARAM })
            if (e.get_Parameter(bip) is { StorageType: StorageType.ElementId } p && p.AsElementId() is { } id && id != ElementId.InvalidElementId)
                return id;
        return ElementId.InvalidElementId;
    }
}
