/*
 * Plans and applies bulk edits in a Revit project: PlanEdit takes a loose JSON request, normalises
 * key names through EditAliases and either dispatches a project-wide action directly or first
 * resolves an element selection and then builds an action-specific plan. PrepareEditAsync and
 * RunEditAsync hand the work to ReadAsync, and a plan stored in EditPlans is looked up by id under
 * EditGate when it is run. The helpers find a parameter by built-in id, shared GUID or name, pick
 * a writable instance or type parameter, and turn user text into a stored value according to the
 * parameter's storage type.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet
{
    internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis, ICompanionProjectInventory,
        ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution,
        ICompanionSelection, ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio,
        ICompanionSettingsCatalogue, ICompanionToolInputs, ICompanionToolFaceInputs, ICompanionToolAnimation,
        ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
    {
        /// <summary>
        /// Unions the boxes of all elements into one box, or returns null when none of them has a
        /// box; for example, boxes from (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,4) give (0,-1,0)-(3,1,4).
        /// </summary>
        private static BoundingBoxXYZ Bounds(IEnumerable<Element> elements, View view)
        {
            XYZ min = null, max = null;
            foreach (var e in elements)
            {
                // The model-space box is tried first, and the view-specific box is used only when
                // an element has no model box; elements with neither are skipped.
                var b = e.get_BoundingBox(null) ?? e.get_BoundingBox(view);
                if (b == null) continue;
                min = min == null ? b.Min : new XYZ(Math.Min(min.X, b.Min.X), Math.Min(min.Y, b.Min.Y), Math.Min(min.Z, b.Min.Z));
                max = max == null ? b.Max : new XYZ(Math.Max(max.X, b.Max.X), Math.Max(max.Y, b.Max.Y), Math.Max(max.Z, b.Max.Z));
            }
            return min == null ? null : new BoundingBoxXYZ { Min = min, Max = max };
        }

        /// <summary>
        /// The request is wrapped in BeginEditWork and its Prepare step runs through ReadAsync with
        /// the caller's cancellation token.
        /// </summary>
        public Task<CapabilityPreparation> PrepareEditAsync(JsonObject request, CancellationToken cancel) =>
            ReadAsync(new BeginEditWork { request = request, cancel = cancel }.Prepare, cancel, 60);

        public Task<CapabilityResult> RunEditAsync(string planId, CancellationToken cancel)
        {
            EditPlan plan;
            lock (EditGate)
            {
                // Removing the plan under the lock makes each plan usable once: a second run with
                // the same id, or a run with a null id (looked up as ""), fails with the "no
                // longer available" message.
                if (!EditPlans.Remove(planId ?? "", out plan)) return Task.FromResult(Failed("that plan is no longer available"));
            }
            return ReadAsync(new ApplyEditWork { plan = plan }.Apply, cancel, MaxCompared);
        }

        /// <summary>
        /// Builds an identity for a parameter that FindByKey can use on other elements; -1 stands
        /// for "not built-in", the GUID is set only for shared parameters, and the definition name
        /// falls back to "".
        /// </summary>
        private static (BuiltInParameter, Guid?, string) ParameterKey(Parameter p)
        {
            var internalDefinition = p.Definition as InternalDefinition;
            var builtIn = internalDefinition != null ? (long)internalDefinition.BuiltInParameter : -1L;
            Guid? shared = p.IsShared ? p.GUID : null;
            return ((BuiltInParameter)builtIn, shared, p.Definition?.Name ?? "");
        }

        private static Parameter FindByKey(Element e, (BuiltInParameter builtIn, Guid? guid, string name) key)
        {
            // Lookup goes built-in id first, then shared GUID, and only then the name, which can
            // match a different parameter with the same name.
            if ((long)key.builtIn != -1L) return e.get_Parameter(key.builtIn);
            return key.guid is Guid g ? e.get_Parameter(g) : e.LookupParameter(key.name);
        }

        /// <summary>
        /// Trims the text and converts it by storage type; on failure it returns false and, where
        /// it can, sets problem to a phrase saying what input was expected. When p.Set itself
        /// returns false, problem stays null.
        /// </summary>
        private static bool SetFromText(Document doc, Parameter p, string text, out string problem)
        {
            problem = null;
            text = (text ?? "").Trim();
            switch (p.StorageType)
            {
                case StorageType.String: return p.Set(text);
                case StorageType.Integer:
                    // Yes/No parameters are stored as integers, so they are checked before the
                    // plain integer parse; "Yes" stores 1, "off" stores 0, and "maybe" fails.
                    if (p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                    {
                        var t = text.ToLowerInvariant();
                        if (t == "true" || t == "yes" || t == "y" || t == "on") return p.Set(1);
                        if (t == "false" || t == "no" || t == "n" || t == "off") return p.Set(0);
                        problem = "one of yes/no, true/false or on/off"; return false;
                    }
                    // The parse is invariant-culture and integer-only, so "12" stores 12, while
                    // "12.5" and "1,000" fail.
                    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return p.Set(n);
                    problem = "a whole number"; return false;
                case StorageType.Double:
                    // When SplitNumber finds both a number and a unit, the value is converted to
                    // Revit's internal units here; otherwise SetValueString lets Revit parse the
                    // text in the project's display units.
                    var (number, unit) = SplitNumber(text);
                    if (number is double v && unit != null)
                    {
                        // ConvertToInternalUnits throws when the unit does not fit, and that case
                        // is reported as a length-unit problem.
                        try { return p.Set(UnitUtils.ConvertToInternalUnits(v, unit)); }
                        catch { problem = "a number with a length unit (mm, m, ft, in)"; return false; }
                    }
                    if (p.SetValueString(text)) return true;
                    problem = "a number with units (e.g. 100 mm)"; return false;
                case StorageType.ElementId:
                    // Names are matched case-insensitively against levels first and then every
                    // element type, so a level wins over a type with the same name, and the first
                    // match is the one used.
                    var target = new FilteredElementCollector(doc).WhereElementIsNotElementType().OfClass(typeof(Level)).Cast<Element>()
                        .Concat(new FilteredElementCollector(doc).WhereElementIsElementType())
                        .FirstOrDefault(e => string.Equals(e.Name, text, StringComparison.OrdinalIgnoreCase));
                    if (target != null) return p.Set(target.Id);
                    problem = "the name of an element that exists in this project"; return false;
                // This branch covers StorageType.None, which holds no value that can be set.
                default: problem = "that is read-only in Revit"; return false;
            }
        }

        /// <summary>Writes text into the parameter by its storage type; false with Revit's refusal otherwise.</summary>
        private static bool TrySetStored(Parameter p, string value, out string refusal)
        {
            // On success refusal becomes "", and on a failure with no reason given it becomes a
            // generic message, so it is never null afterwards.
            var ok = SetFromText(p.Element.Document, p, value, out refusal);
            refusal ??= ok ? "" : "Revit refused the value";
            return ok;
        }

        /// <summary>Null when the value was written, else why not.</summary>
        private static string WriteValue(Parameter p, Document doc, string value)
            => SetFromText(doc, p, value, out var problem) ? null : problem ?? "Revit refused the value";

        /// <summary>The planned elements found again by UniqueId, each with its writable parameter.</summary>
        private static List<(Element e, Parameter p)> Restore(Document doc, IEnumerable<string> uids, string name)
            => uids.Select(doc.GetElement).Where(e => e != null)
                .Select(e => (e, p: Writable(e, doc, name, out bool onType)))
                .Where(x => x.p != null && !x.p.IsReadOnly).ToList();

        /// <summary>
        /// Null or empty display text is shown as "(empty)" so that plan summaries never print a
        /// blank value.
        /// </summary>
        private static string Shown(Parameter p, Document doc)
        {
            var s = Display(p, doc);
            return s == null || s.Length == 0 ? "(empty)" : s;
        }

        public IReadOnlyList<string> EditActions => EditActionNames;

        /// <summary>
        /// Returns the plan's description text together with the plan. Problems are raised as
        /// CapabilityBlockedException with a message meant for the user.
        /// </summary>
        private static (string Text, EditPlan Plan) PlanEdit(UIDocument ui, JsonObject r, CancellationToken cancel)
        {
            var doc = ui.Document;
            r = EditAliases(r);
            var action = Str(r["action"]).ToLowerInvariant();
            if (action == "last_added")
            {
                // "last_added" is rewritten into a copy_to_levels request scoped to the recently
                // added elements that still exist, and the phrase describing them is kept as
                // scope_phrase.
                var (phrase, ids) = PetAlerts.LastAdded(doc);
                var escalated = ids.Select(doc.GetElement).Where(e => e != null).Select(e => (JsonNode)(long)e.Id.Value).ToArray();
                if (escalated.Length == 0) throw new CapabilityBlockedException("nothing added recently was found in this project");
                r["ids"] = new JsonArray(escalated);
                r["action"] = action = "copy_to_levels";
                r["scope_phrase"] = phrase;
            }
            // These actions work on the whole project, so they skip the element selection below.
            switch (action)
            {
                case "create_sheets": return PlanSheets(doc, r);
                case "sheets_for_views": return PlanSheetsForViews(doc, r);
                case "create_plans": return PlanFloorPlans(doc, r);
                case "tag_untagged": return PlanTags(doc, r);
                case "create_levels": return PlanLevels(doc, r);
                case "place_rooms": return PlanRooms(doc, r);
                case "views_template": return PlanTemplate(doc, r);
                case "clear_colors": return PlanClearColors(doc);
                case "import_csv": return PlanImportCsv(doc, r);
                case "create_grids": return PlanGrids(doc, r);
            }
            // The filter_* keys are renamed to parameter/operator/value for Select, which keeps
            // the edit's own parameter and value out of the selection filter.
            var flat = new JsonObject
            {
                ["by"] = r["by"]?.DeepClone(),
                ["where"] = r["where"]?.DeepClone(),
                ["category"] = r["category"]?.DeepClone(),
                ["family"] = r["family"]?.DeepClone(),
                ["type"] = r["type"]?.DeepClone(),
                ["all"] = r["all"]?.DeepClone(),
                ["level"] = r["level"]?.DeepClone(),
                ["ids"] = r["ids"]?.DeepClone(),
                ["parameter"] = r["filter_parameter"]?.DeepClone(),
                ["operator"] = r["filter_operator"]?.DeepClone(),
                ["value"] = r["filter_value"]?.DeepClone(),
            };
            // One of by, all=true or ids is required, so an unscoped request can never touch every
            // element by accident.
            if (Str(flat["by"]).Length == 0 && Bool(flat["all"]) != true && flat["ids"] == null)
                throw new CapabilityBlockedException("say which elements to change: a category or family (by), all, or element ids");
            var picked = Select(ui, flat, cancel);
            // The message comes from the error's "message", then its "error", then a generic text
            // with its "status".
            if (picked.Error != null)
                throw new CapabilityBlockedException(Str(picked.Error["message"]) is { Length: > 0 } serverMessage
                    ? serverMessage
                    : Str(picked.Error["error"]) is { Length: > 0 } message
                        ? message
                        : "the selection could not be read (" + Str(picked.Error["status"]) + ")");
            // A selection that was only partly checked is refused so that an edit is never planned
            // against an incomplete set.
            if (picked.Incomplete) throw new CapabilityBlockedException("the selection is too large to check completely; narrow it down first");
            if (picked.Elements.Count == 0) throw new CapabilityBlockedException("nothing matched " + picked.Describe() + ".");
            // renumber and type_numbers share PlanNumbers, and the two room actions share
            // PlanFromRooms, with a flag telling which variant was requested.
            return action switch
            {
                "set_parameter" => PlanSet(doc, picked, r),
                "copy_parameter" => PlanCopy(doc, picked, r),
                "calculate_formula" => PlanFormula(doc, picked, r),
                "text_case" => PlanCase(doc, picked, r),
                "renumber" or "type_numbers" => PlanNumbers(doc, picked, r, action == "type_numbers"),
                "change_type" => PlanType(doc, picked, r),
                "color_by_parameter" => PlanColors(doc, picked, r),
                "copy_to_levels" => PlanCopyToLevels(doc, picked, r),
                "from_room_to_tags" or "from_room_to_spaces" => PlanFromRooms(doc, picked, r, action == "from_room_to_spaces"),
                "room_elevations" => PlanRoomElevations(doc, picked, r),
                "place_along" => PlanPlaceAlong(doc, picked, r),
                _ => throw new CapabilityBlockedException("unknown edit action; use one of: " +
                    string.Join(", ", EditActionNames) + "."),
            };
        }

        private static JsonObject EditAliases(JsonObject r)
        {
            // Works on a deep copy so the caller's request is left unchanged.
            r = (JsonObject)r.DeepClone();
            // A copies an alias only when the target key is absent. The check happens once before
            // the loop, so when several aliases are present the last one in the list wins.
            void A(string target, params string[] aliases)
            {
                if (r[target] is null) foreach (var alias in aliases) if (r[alias] is not null) r[target] = r[alias]!.DeepClone();
            }
            A("action", "op", "operation", "mode", "edit", "edit_action");
            A("parameter", "param", "name", "parameter_name", "property", "field", "target_parameter", "destination_parameter");
            A("value", "text", "new_value", "replacement");
            A("to", "target", "destination", "to_param", "to_parameter", "write", "write_param", "write_parameter", "into", "output_parameter", "set_parameter");
            A("ids", "element_ids", "element_id", "id");
            A("prefix", "number_prefix", "mark_prefix");
            A("start", "start_at", "first_number", "from_number");
            A("step", "increment", "step_size", "number_step");
            A("formula", "expression", "calculation", "equation", "math");
            A("from", "source_parameter", "source");
            A("where", "filter", "condition", "when", "if");
            A("category", "categories", "cat", "element_category", "of_category");
            // The room actions with no scope default to by = "view"; other actions stay unscoped
            // and are rejected later in PlanEdit.
            var unscoped = Str(r["by"]).Length == 0 && Bool(r["all"]) != true && r["ids"] == null;
            if (unscoped)
            {
                var requested = Str(r["action"]).ToLowerInvariant();
                unscoped = requested == "from_room_to_tags" || requested == "from_room_to_spaces" || requested == "room_elevations";
            }
            if (unscoped) r["by"] = "view";
            // place_along with no ids is widened to all elements, and any "by" is dropped.
            if (Str(r["action"]).ToLowerInvariant() == "place_along" && r["ids"] is null)
            { r["all"] = true; r.Remove("by"); }
            A("level", "levels", "target_level", "to_level", "on_level", "base_level", "host_level");
            A("type", "type_name", "exact_type", "family_type", "element_type");
            A("family", "family_name", "families", "from_family", "of_family", "family_symbol");
            A("offset", "offset_mm", "elevation_offset", "distance", "height_offset");
            A("formula", "formula_text", "expression_text", "calc", "compute", "calculate", "math_expression", "equation_text");
            // As a last resort, the first key whose name contains "formula" and has a non-empty
            // value supplies the formula.
            if (Str(r["formula"]).Length == 0)
            {
                var text = r.FirstOrDefault(p => p.Key.Contains("formula", StringComparison.OrdinalIgnoreCase) && Str(p.Value).Length > 0);
                if (text.Key != null) r["formula"] = text.Value!.DeepClone();
            }
            // A true flag under any key mentioning "elevation" (other than "by") makes "Elevation"
            // the source parameter.
            if (Str(r["from"]).Length == 0)
                if (r.Any(p => p.Key.Contains("elevation", StringComparison.OrdinalIgnoreCase) && p.Key != "by" && Bool(p.Value) == true))
                    r["from"] = "Elevation";
            A("grid", "grid_line", "along_grid");
            A("spacing", "gap", "interval");
            A("count", "copies", "number_of_copies", "quantity");
            // A set_parameter whose value names a case becomes text_case; for example, a value
            // that reduces to "allcaps" after Norm and space removal gives case "upper" and drops
            // the value.
            if (Str(r["action"]).ToLowerInvariant() == "set_parameter")
            {
                var alias = Norm(Str(r["value"])).Replace(" ", "");
                string? action = alias == "uppercase" || alias == "upper" || alias == "allcaps" || alias == "caps" ? "upper"
                    : alias == "lowercase" || alias == "lower" ? "lower"
                    : alias == "titlecase" || alias == "title" ? "title" : null;
                if (action != null) { r["action"] = "text_case"; r["case"] = action; r.Remove("value"); }
            }
            return r;
        }

        /// <summary>
        /// Lists at most six bullet lines, and count is the real total; with count 10 the text
        /// shows six lines and then "… and 4 more".
        /// </summary>
        private static string Sample(IEnumerable<string> lines, int count)
        {
            var shown = lines.Take(6).ToList();
            var listed = string.Join("\n", shown.Select(l => "  • " + l));
            return listed + (count <= shown.Count ? "" : $"\n  … and {count - shown.Count} more");
        }

        /// <summary>
        /// The instance parameter is preferred; only when it is missing or read-only is
        /// FindParameter tried, and onType reports whether the writable parameter found belongs to
        /// the element's type. Null means nothing writable exists.
        /// </summary>
        private static Parameter Writable(Element e, Document doc, string name, out bool onType)
        {
            var p = e.LookupParameter(name);
            onType = false;
            if (p == null || p.IsReadOnly)
            {
                var found = FindParameter(e, doc, name);
                if (found != null && !found.IsReadOnly)
                {
                    p = found;
                    onType = found.Element is ElementType;
                }
            }
            return p != null && !p.IsReadOnly ? p : null;
        }
    }
}
