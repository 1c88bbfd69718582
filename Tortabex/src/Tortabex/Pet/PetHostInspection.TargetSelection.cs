/*
 * Turns a read-only JSON query into a Targets result: the elements to act on, plus scan statistics
 * or a JSON error object that tells the caller how to retry. Select runs the steps in order:
 * explicit ids, then the current selection, then category resolution, level, parameter conditions,
 * name terms and proximity. Each early step can return at once with an error. The main scan walks
 * a FilteredElementCollector under a count limit and a time budget. NearBoxes, Gap and SearchText
 * supply the proximity test and the text that name terms match against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading;
using System.Runtime.InteropServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using PetCompanion.Core.Chat;
using WinForms = System.Windows.Forms;

namespace Tortabex.Pet {
    internal sealed partial class PetHostInspection {
        // A read-only model query is compiled into a target selection here. It
        // scans through Revit's filtered collector and matches known actual values; it never
        // creates an element filter from model text and it never mutates the document.
        static Targets Select(UIDocument ui, JsonObject q, CancellationToken cancel) {
            Document doc = ui.Document;
            var t = new Targets();
            // An explicit selection is a complete target. Do NOT then apply the category/
            // level/name filters.
            JsonNode idsN = q["ids"];
            // Ids take priority over every other field; when they are present, none of the
            // category, level, condition or name filters apply.
            if (idsN != null) {
                // Accept a JSON array (["275770","248375"]), a single number, or a
                // comma/space-separated string (the model sends the array as a literal string).
                var ids = (idsN is JsonArray ja
                    ? ja.Select(n => Str(n))
                    : Str(idsN).Split(',', ' ', ';')).Select(x => {
                    long v;
                    // Tokens that do not parse, and empty tokens from repeated separators, become
                    // 0 and are dropped by the filter below. For example, "275770, abc" yields
                    // only 275770.
                    return long.TryParse(x.Trim(), out v) ? v : 0L;
                }).Where(v => v > 0).ToList();
                // If no valid id remains, the query falls through to the selection and filter
                // steps instead of failing.
                if (ids.Count > 0) {
                    t.FromSelection = true;
                    // Ids with no matching element are dropped silently; the error is raised only
                    // when none of them resolve.
                    t.Elements = ids.Select(id => doc.GetElement(new ElementId(id))).Where(e => e != null).ToList();
                    if (t.Elements.Count == 0) t.Error =
                            new JsonObject { ["error"] = "elements_not_found", ["action"] = "select" };
                    return t;
                }
            }
            if (Bool(q["selected"]) == true) {
                t.FromSelection = true;
                t.Elements = ui.Selection.GetElementIds().Select(doc.GetElement).Where(e => e != null).ToList();
                if (t.Elements.Count == 0) t.Error =
                        new JsonObject { ["error"] = "elements_not_found", ["action"] = "select" };
                return t;
            }

            // A link synonym given as the category is searched as a name instead,
            // unless the query already carries a name.
            bool categoryFallback = false;
            string catIn = Str(q["category"]);
            string catWant = Norm(catIn);
            // The query is cloned before the name is written, so the caller's JsonObject is left
            // unchanged. "revit link" and "revit links" both map to "revit link", "linked
            // instance" maps to "RVTLinkInst", and "link" maps to "revit links".
            if (catWant == "linked instance" || catWant == "revit link" || catWant == "revit links" || catWant == "link") {
                if (Str(q["name"]).Length == 0) {
                    q = (JsonObject)q.DeepClone(); q["name"] = catWant.StartsWith("revit link") ? "revit link" : (catWant.StartsWith("linked inst") ? "RVTLinkInst" : "revit links");
                    catIn = ""; categoryFallback = true;
                }
            }
            t.Category = FindCategory(doc, catIn);
            // An unresolved category with no name becomes a name search over all model elements.
            // Otherwise, an unresolved category ends the query here with up to 40 present category
            // names.
            if (t.Category == null && Norm(catIn).Length > 0 && Str(q["name"]).Length == 0) {
                q = (JsonObject)q.DeepClone(); q["name"] = catIn; categoryFallback = true;
            } else if (t.Category == null && !categoryFallback) {
                t.Error = new JsonObject { ["error"] = "category_not_found", ["requested"] = catIn,
                    ["available"] = new JsonArray(PresentCategories(doc, cancel)
                        .Take(40).Select(n => (JsonNode)n).ToArray()),
                    ["action"] = "retry_with_listed_name" };
                return t;
            }
            string lvlIn = Str(q["level"]);
            string lvlWant = Norm(lvlIn);
            // These level words are treated as "no level filter".
            if (lvlWant == "roof" || lvlWant == "ground" || lvlWant == "none" || lvlWant == "all") lvlIn = "";
            if (lvlIn.Length > 0) {
                Level exact = FindLevel(doc, lvlIn);
                // FindLevel may resolve to a level whose name differs from the request. If more
                // than one level carries exactly the requested normalized name, all of them are
                // kept in Levels, and the scan tests against that set instead of the single Level.
                if (exact != null && Norm(exact.Name) != Norm(lvlIn)) {
                    string want = Norm(lvlIn);
                    var phaseLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .Where(l => Norm(l.Name) == want).ToList();
                    if (phaseLevels.Count > 1) t.Levels = new HashSet<ElementId>(phaseLevels.Select(l => l.Id));
                }
            }
            if (lvlIn.Length > 0) {
                t.Level = FindLevel(doc, lvlIn);
                if (t.Level == null) {
                    t.Error = new JsonObject { ["error"] = "level_not_found", ["requested"] = lvlIn,
                        ["available"] = new JsonArray(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                            .OrderBy(l => l.Elevation).Select(l => (JsonNode)l.Name).ToArray()) };
                    return t;
                }
            }
            JsonArray condsJ = q["conditions"] as JsonArray;
            // Array conditions are capped at 6, and those with an empty parameter are discarded.
            // The inline parameter/op/value triple is appended after the cap, so up to 7 can
            // apply.
            var conds = (condsJ == null ? null : condsJ.OfType<JsonObject>().Select(c => new Condition(
                    Str(c["parameter"]), Str(c["op"]).ToLowerInvariant(), Str(c["value"])))
                .Where(c => c.Parameter.Length > 0).Take(6).ToList()) ?? new List<Condition>();
            string inlineParam = Str(q["parameter"]);
            if (inlineParam != null && inlineParam.Length > 0) {
                conds.Add(new Condition(inlineParam, (Str(q["op"]) is var o && o.Length > 0 ? o : "").ToLowerInvariant(), Str(q["value"])));
            }
            t.Conditions = conds.Select(c => {
                string v = c.Value.TrimStart();
                // An operator written at the start of the value overrides an empty, "exists" or
                // "contains" op. The two-character forms are listed before "<", ">" and "=" so
                // they win. For example, op "" with value ">= 3" becomes op "ge" with value "3".
                foreach (var (p, o) in new[] { ("<=", "le"), (">=", "ge"), ("==", "eq"), ("=", "eq"),
                                               ("<", "lt"), (">", "gt"), ("~", "contains") }) {
                    if (v.StartsWith(p, StringComparison.Ordinal) && (c.Op is "" or "exists" or "contains")) {
                        return c with { Op = o, Value = v.Substring(p.Length).Trim() };
                    }
                }
                // With no op given, a non-empty value means "contains" and an empty value means
                // "exists". Distinct removes duplicate conditions, which the ToDictionary of
                // per-condition counts below would otherwise reject as duplicate keys.
                return c with { Op = c.Op.Length > 0 ? c.Op : c.Value.Length > 0 ? "contains" : "exists" };
            }).Distinct().ToList();
            t.Name = Str(q["name"]);
            // "|" or ";" separate alternative names, and each alternative is split into words. An
            // element matches if every word of any one alternative matches.
            var terms = System.Text.RegularExpressions.Regex.Split(t.Name, @"[|;]")
                .Select(a => Norm(a).Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                .Where(a => a.Length > 0).ToList();
            t.Near = Str(q["near"]);
            List<BoundingBoxXYZ> nearBoxes = null;
            if (t.Near.Length > 0) {
                // The default radius is 5 m, converted to Revit internal units.
                t.Within = Meters(q["within"], UnitUtils.ConvertToInternalUnits(5, UnitTypeId.Meters));
                nearBoxes = NearBoxes(doc, t.Near, cancel);
                if (nearBoxes.Count == 0) { t.Error = new JsonObject { ["error"] = "elements_not_found", ["action"] = "list_elements_or_space_first (" + t.Near + ")" }; return t; }
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Counts, per condition, how many scanned elements carry the parameter at all. A
            // condition that no element carries is reported as unknown_parameter.
            var found = t.Conditions.ToDictionary(c => c, _ => 0);
            Element first = null;
            using var collector = categoryFallback
                ? new FilteredElementCollector(doc).WhereElementIsNotElementType()
                : new FilteredElementCollector(doc).OfCategoryId(t.Category.Id).WhereElementIsNotElementType();
            using var iter = collector.GetEnumerator();
            while (iter.MoveNext()) {
                var e = iter.Current;
                cancel.ThrowIfCancellationRequested();
                // Scanned is incremented before the test, so it can overshoot QueryLimit by one;
                // it is clamped after the loop. Hitting the limit or the time budget marks the
                // result Incomplete instead of failing.
                if (++t.Scanned > QueryLimit || sw.Elapsed > QueryBudget) { t.Incomplete = true; break; }
                // Without a category, only non-view-specific elements of model categories are
                // considered.
                if (categoryFallback && (e.Category == null || e.Category.CategoryType != CategoryType.Model || e.ViewSpecific)) continue;
                if (t.Levels != null ? !t.Levels.Contains(LevelOf(e)) : t.Level != null && LevelOf(e) != t.Level.Id) continue;
                // The first element to pass the level filter supplies the parameter list for an
                // unknown_parameter error.
                if (first == null) first = e;
                // Parameter presence is counted before the conditions filter, so a misspelled
                // parameter is still detected when nothing matches.
                foreach (var c in t.Conditions) if (FindParameter(e, doc, c.Parameter) != null) found[c]++;
                if (!t.Conditions.All(c => c.Holds(e, doc))) continue;
                if (terms.Count > 0) {
                    string text = Norm(SearchText(e, doc));
                    // A word of the element text satisfies a query word when it begins with it.
                    // The regex also accepts plural or verb endings, or trailing letters after a
                    // digit. For example, "door" accepts "doors", and "l2" accepts "l2a".
                    if (!terms.Any(a => a.All(w => text.Split(' ').Any(p => p.StartsWith(w) || System.Text.RegularExpressions.Regex.IsMatch(p, @"^" + System.Text.RegularExpressions.Regex.Escape(w) + (char.IsDigit(w.Last()) ? "[a-z]*$" : @"(?:s|es|ed|ing|ings)?$")))))) continue;
                }
                if (nearBoxes != null) {
                    // Reject targets whose bounding box lies farther than the requested
                    // distance from every near box.
                    var box = e.get_BoundingBox(null); if (box == null) continue;
                    if (!nearBoxes.Any(nb => Gap(box, nb) <= t.Within)) continue;
                }
                t.Elements.Add(e);
            }
            t.Scanned = Math.Min(t.Scanned, QueryLimit);
            // A name search that stood in for a category and found nothing is reported as a
            // category miss, not as an empty result.
            if (categoryFallback && t.Elements.Count == 0 && t.Error == null) {
                t.Error = new JsonObject { ["error"] = "category_not_found", ["requested"] = catIn,
                    ["available"] = new JsonArray(PresentCategories(doc, cancel).Take(40).Select(n => (JsonNode)n).ToArray()),
                    ["action"] = "retry_with_listed_name or omit_category when '" + catIn + "' is unclear" };
            }
            if (categoryFallback && t.Elements.Count > 0) {
                // If every hit shares one category (possibly null), that category is adopted.
                // Mixed categories leave Category null, which also skips the parameter check
                // below.
                var counts = t.Elements.GroupBy(e => e.Category?.Name).ToList();
                if (counts.Count == 1) t.Category = t.Elements[0].Category;
            }
            if (first != null && t.Category != null) {
                // Only the first condition that no scanned element carried is reported.
                var missing = t.Conditions.FirstOrDefault(c => found[c] == 0);
                if (missing != null) t.Error = new JsonObject { ["error"] = "unknown_parameter",
                    ["category"] = t.Category.Name,
                    ["requested"] = missing.Parameter,
                    ["available"] = new JsonArray(ParameterNames(first, doc).Take(50).Select(n => (JsonNode)n).ToArray()),
                    ["action"] = $"Category '{t.Category.Name}' has no parameter '{missing.Parameter}'; use a listed parameter name" };
            }
            return t;
        }

        static List<BoundingBoxXYZ> NearBoxes(Document doc, string near, CancellationToken cancel) {
            // Room bounding boxes are tried first, matching rooms whose search text contains every
            // query word as a substring. Other model elements are used only when no room matches.
            string[] words = Norm(near).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().Where(e => words.All(w => Norm(SearchText(e, doc)).Contains(w)))
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            if (rooms.Count > 0) return rooms;
            var boxes = new List<BoundingBoxXYZ>(); int scan = 0;
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType()) {
                cancel.ThrowIfCancellationRequested();
                if (++scan > QueryLimit) break;
                // The fallback search stops after QueryLimit elements or 200 boxes, whichever
                // comes first.
                if (boxes.Count >= 200) break;
                if (e.Category != null && e.Category.CategoryType == CategoryType.Model && !e.ViewSpecific && words.All(w => Norm(SearchText(e, doc)).Contains(w))) { var b = e.get_BoundingBox(null); if (b != null) boxes.Add(b); }
            }
            return boxes;
        }

        // Axis-aligned minimum distance between two bounding boxes.
        static double Gap(BoundingBoxXYZ a, BoundingBoxXYZ b) {
            // Per-axis separation is 0 when the intervals overlap. For example, [0,2] and [5,6]
            // give max(0, max(0-6, 5-2)) = 3.
            double Axis(double aMin, double aMax, double bMin, double bMax) =>
                Math.Max(0, Math.Max(aMin - bMax, bMin - aMax));
            double dx = Axis(a.Min.X, a.Max.X, b.Min.X, b.Max.X);
            double dy = Axis(a.Min.Y, a.Max.Y, b.Min.Y, b.Max.Y);
            double dz = Axis(a.Min.Z, a.Max.Z, b.Min.Z, b.Max.Z);
            // The per-axis gaps combine as a Euclidean distance. For example, dx = 3, dy = 4 and
            // dz = 0 give 5; overlapping boxes give 0.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        static string SearchText(Element e, Document doc) {
            // Joins the element name, type name, mark, room name, room number and comments with
            // spaces, skipping null or empty values. Name terms and near words are matched against
            // this text after Norm.
            return string.Join(" ", new[] { e.Name, TypeName(e, doc),
                e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                e.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
                e.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString(),
                e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() }.Where(s => !string.IsNullOrEmpty(s)));
        }

    }
}
