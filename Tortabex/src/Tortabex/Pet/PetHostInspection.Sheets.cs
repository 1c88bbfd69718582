using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet
{
    internal sealed partial class PetHostInspection
    {
        // Views matching the cited kind (type "" = every printable view) and an optional
        // exact name / comma-list of names (match ""); deterministic order.
        static List<View> MatchViews(Document doc, JsonObject r)
        {
            var type = Norm(Str(r["type"]));
            var match = Norm(Str(r["match"]));
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted && !(v is ViewSheet) && !(v is ViewSchedule)).ToList();
            if (type.Length > 0)
            {
                ViewType? kind =
                    type.Contains("ceiling") ? ViewType.CeilingPlan :
                    type.Contains("floor") ? ViewType.FloorPlan :
                    type.Contains("section") ? ViewType.Section :
                    type.Contains("elevation") ? ViewType.Elevation :
                    (type.Contains("3d") || type.Contains("three")) ? ViewType.ThreeD :
                    type.Contains("draft") ? ViewType.DraftingView :
                    (type.Contains("legend")) ? ViewType.Legend :
                    (ViewType?)null;
                views = views.Where(v => kind.HasValue ? v.ViewType == kind.Value : Norm(v.ViewType.ToString()).Contains(type)).ToList();
            }
            // "all" and "*" mean no name filter, the same as an empty match.
            if (match.Length > 0 && match != "all" && match != "*")
            {
                // The raw text is split before normalising, so commas, semicolons or newlines
                // separate exact view names; a name that itself contains a comma can never match.
                var names = Str(r["match"]).Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Norm).Where(n => n.Length > 0).ToList();
                views = views.Where(v => names.Contains(Norm(v.Name))).ToList();
            }
            // Ordered by view kind, then level elevation (views without a level count as 0), then
            // name, so sheet numbers are assigned in a stable, predictable sequence.
            return views.OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.GenLevel?.Elevation ?? 0.0).ThenBy(v => v.Name).ToList();
        }

        static (string, EditPlan) PlanTemplate(Document doc, JsonObject r)
        {
            var asked = Str(r["template"]);
            var templates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
            if (Norm(asked).Length == 0)
                throw new CapabilityBlockedException("That change names which view template to apply, and this project has these view templates: " +
                    string.Join(", ", templates.Select(v => v.Name).Take(30)) + ". Name one.");
            // An exact normalised name wins; only if none matches is the first template whose name
            // contains the request used, so a short request can pick an unexpected template.
            var template = templates.FirstOrDefault(v => Norm(v.Name) == Norm(asked))
                ?? templates.FirstOrDefault(v => Norm(v.Name).Contains(Norm(asked)));
            if (template == null)
                throw new CapabilityBlockedException("No view template named " + asked + ". This project's view templates: " +
                    string.Join(", ", templates.Select(v => v.Name).Take(30)) + ".");
            var views = MatchViews(doc, r).Where(v => !v.IsTemplate).ToList();
            if (views.Count == 0)
                throw new CapabilityBlockedException("No views match what was cited to apply " + template.Name + " to.");
            var uids = views.Select(v => v.UniqueId).ToList();
            var templateId = template.Id;
            string summary = "Apply view template \"" + template.Name + "\" to " + views.Count + " view(s): " +
                Sample(views.Select(v => v.ViewType.ToString() + ": " + v.Name), views.Count);
            return (summary, new EditPlan
            {
                Title = "Apply " + template.Name,
                Apply = (d, undo) =>
                {
                    int done = 0, skipped = 0;
                    foreach (var uid in uids)
                    {
                        var v = d.GetElement(uid) as View;
                        // A view deleted or turned into a template since planning is counted as
                        // skipped rather than failing the whole batch.
                        if (v == null || v.IsTemplate) { skipped++; continue; }
                        // The old template id, possibly invalid for none, is kept so undo restores
                        // the view's previous state.
                        var before = v.ViewTemplateId;
                        v.ViewTemplateId = templateId;
                        undo?.Record(() =>
                        {
                            if (d.GetElement(uid) is View vv) vv.ViewTemplateId = before;
                        });
                        done++;
                    }
                    return "applied " + template.Name + " to " + done + " view(s)" + (skipped > 0 ? " (" + skipped + " no longer present)" : "");
                },
            });
        }

        // The title block to use for a new sheet: the named family, else the
        // first title block type in the project. Invalid = none available.
        static ElementId TitleBlock(Document doc, string asked)
        {
            var types = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<ElementType>().ToList();
            if (types.Count == 0) return ElementId.InvalidElementId;
            // Matching tries the type name, then "family type", then family name alone; with no
            // request or no match the first title block type found is used.
            var pick = asked.Length > 0
                ? types.FirstOrDefault(t => Norm(t.Name) == Norm(asked) || Norm(t.FamilyName + " " + t.Name).Contains(Norm(asked)) || Norm(t.FamilyName).Contains(Norm(asked)))
                : null;
            return (pick ?? types[0]).Id;
        }

        static (string, EditPlan) PlanSheets(Document doc, JsonObject r)
        {
            var existing = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => s.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var sheets = new List<(string Number, string Name)>();
            if (r["sheets"] is JsonArray arr)
                foreach (var node in arr)
                {
                    string number, name;
                    if (node is JsonObject o) { number = Str(o["number"]); name = Str(o["name"]); }
                    else
                    {
                        // "A101 - Title" style entries.
                        var s = Str(node);
                        // A bare entry is split at its first space or tab (or its first dash when
                        // it has neither), so "A101 - Title" gives number "A101" and name "Title";
                        // an entry starting with one of those characters keeps the whole text as
                        // the number.
                        var cut = s.IndexOfAny(new[] { ' ', '\t' });
                        if (cut < 0) cut = s.IndexOf('-');
                        number = cut > 0 ? s.Substring(0, cut).Trim() : s;
                        name = cut > 0 ? s.Substring(cut).Trim(new[] { ' ', '-', '\t' }) : "Untitled";
                    }
                    if (number.Length > 0) sheets.Add((number, name.Length > 0 ? name : "Untitled"));
                }
            if (sheets.Count == 0)
            {
                // Count + series + first number form.
                var count = Int(r["count"]);
                // A null, zero or negative count leaves the list empty and falls through to the
                // error below.
                if (count is > 0)
                {
                    var prefix = Str(r["prefix"]); if (prefix.Length == 0) prefix = "A-";
                    var first = Int(r["first"]) ?? 101;
                    // At most 100 sheets come from the count form; n advances past numbers already
                    // used, so prefix "A-", first 101 with A-102 existing gives,
                    //
                    for (int i = 0, n = first; i < Math.Min(count.Value, 100); i++, n++)
                    {
                        while (existing.Contains(prefix + n)) n++;
                        sheets.Add((prefix + n, Str(r["name"]) is var nm && nm.Length > 0 ? nm : "Untitled"));
                    }
                }
            }
            if (sheets.Count == 0)
                throw new CapabilityBlockedException("Say what sheets to create - a list of numbers and names, or a count with a prefix and first number.");
            // Duplicates against existing sheets can only come from an explicit list, since the
            // count form already skips taken numbers; duplicates inside the list itself are not
            // checked here.
            var taken = sheets.Where(s => existing.Contains(s.Number)).Select(s => s.Number).ToList();
            if (taken.Count > 0)
                throw new CapabilityBlockedException("Sheet numbers " + string.Join(", ", taken) +
                    " already exist in this project - change the numbers or use a different prefix and first number.");
            var block = TitleBlock(doc, Str(r["titleBlock"]));
            var blockName = block == ElementId.InvalidElementId ? "no title block (sheets start empty for the title block to be supplied later)"
                : ((ElementType)doc.GetElement(block)).FamilyName + ": " + doc.GetElement(block).Name;
            string summary = "Create " + sheets.Count + " sheet(s) with " + blockName + ": " +
                Sample(sheets.Select(s => s.Number + " " + s.Name), sheets.Count);
            return (summary, new EditPlan
            {
                Title = "Create " + sheets.Count + " sheet(s)",
                Apply = (d, undo) =>
                {
                    int made = 0;
                    foreach (var s in sheets)
                    {
                        if (Norm(s.Number).Length == 0) continue;
                        // Both branches pass the same id; with InvalidElementId the sheet is
                        // created without a title block.
                        var sheet = block != ElementId.InvalidElementId ? ViewSheet.Create(d, block) : ViewSheet.Create(d, ElementId.InvalidElementId);
                        sheet.SheetNumber = s.Number;
                        sheet.Name = s.Name;
                        var id = sheet.Id;
                        // Errors from the delete are swallowed so one missing sheet does not stop
                        // the rest of the undo.
                        undo?.Record(() => { try { d.Delete(id); } catch { } });
                        made++;
                    }
                    // Take(made) lists the first entries, which lines up with the created sheets
                    // only because no entry is skipped after planning.
                    return "created " + made + " sheet(s): " + string.Join(", ", sheets.Take(made).Select(s => s.Number + " " + s.Name));
                },
            });
        }

        // One sheet per cited view at a series of numbers, each with a viewport
        // centred on the sheet - the "put every floor plan on its own sheet" composite.
        static (string, EditPlan) PlanSheetsForViews(Document doc, JsonObject r)
        {
            var viewIds = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Select(v => v.ViewId).ToHashSet();
            // Any "3" in the type, as in "3d", switches to 3D views only.
            bool threeD = Str(r["type"]).Contains("3");
            // Views already shown in some viewport are left out, because Revit places these
            // views on at most one sheet.
            var views = MatchViews(doc, r).Where(v => threeD ? (v is View3D && !viewIds.Contains(v.Id)) : !viewIds.Contains(v.Id) && !(v is View3D)).ToList();
            if (views.Count == 0)
                throw new CapabilityBlockedException("No views match what you cited to put on sheets. Name the kind - e.g. \"one sheet per floor plan\".");
            // Over 60 matches is rejected outright rather than truncated, so the user narrows the
            // request.
            const int MaxSheets = 60;
            if (views.Count > MaxSheets)
                throw new CapabilityBlockedException("This project has " + views.Count + " matching views - that is too many sheets to create at once; narrow the match (one level, one bay, or an exact list of view names).");
            var existing = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => s.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var prefix = Str(r["prefix"]); if (prefix.Length == 0) prefix = "A-";
            int first = Int(r["first"]) ?? 101;
            var rows = new List<(string ViewUid, string Number, string Name)>();
            int n = first;
            foreach (var v in views)
            {
                while (existing.Contains(prefix + n)) n++;
                rows.Add((v.UniqueId, prefix + n, v.Name));
                // Each assigned number is added to the set so later views in the loop cannot reuse
                // it.
                existing.Add(prefix + n);
                n++;
            }
            var block = TitleBlock(doc, Str(r["titleBlock"]));
            string summary = "Create " + rows.Count + " sheets, each with a viewport of its matching view: " +
                Sample(rows.Select(x => x.Number + " " + x.Name), rows.Count);
            return (summary, new EditPlan
            {
                Title = "Create " + rows.Count + " sheet(s)",
                Apply = (d, undo) =>
                {
                    int made = 0;
                    foreach (var row in rows)
                    {
                        var view = d.GetElement(row.ViewUid) as View;
                        // A view removed since planning is skipped without creating its sheet, so
                        // the names in the result string can shift against the sheets actually
                        // made.
                        if (view == null) continue;
                        var sheet = block != ElementId.InvalidElementId ? ViewSheet.Create(d, block) : ViewSheet.Create(d, ElementId.InvalidElementId);
                        sheet.SheetNumber = row.Number;
                        sheet.Name = row.Name;
                        // Centre of the sheet; fall back to a fixed point near the sheet middle.
                        XYZ centre;
                        var outline = sheet.Outline;
                        if (outline != null)
                        {
                            // The sheet outline is in sheet UV coordinates; its midpoint becomes
                            // the viewport centre with Z set to 0.
                            var mid = (outline.Min + outline.Max) / 2.0;
                            centre = new XYZ(mid.U, mid.V, 0.0);
                        }
                        else
                        {
                            centre = new XYZ(0.5, 0.4, 0.0);
                        }
                        var vp = Viewport.Create(d, sheet.Id, view.Id, centre);
                        var sid = sheet.Id;
                        var vpid = vp.Id;
                        // The viewport is deleted before its sheet; if the first delete throws,
                        // the sheet is left in place.
                        undo?.Record(() => { try { d.Delete(vpid); d.Delete(sid); } catch { } });
                        made++;
                    }
                    return "created " + made + " sheet(s) with viewports: " + string.Join(", ", rows.Take(made).Select(x => x.Number + " " + x.Name));
                },
            });
        }
    }
}
