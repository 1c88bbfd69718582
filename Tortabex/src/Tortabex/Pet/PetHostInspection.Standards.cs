/*
 * Runs a standards review of the active Revit model and finds and parses exported CSV files.
 * Standards checks views, sheets and rooms, then parameter rules from the request, then an
 * optional intersection rule. Each check that finds anything adds a titled entry to the findings
 * array of the returned JSON. FindCsv searches a fixed set of folders for a CSV that matches a
 * requested path or name. ReadCsv splits that file into trimmed rows, and SameValue compares a
 * displayed value with a CSV cell, accepting numbers that differ only in formatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Tortabex.Pet
{
    internal sealed partial class PetHostInspection :
        ICompanionHostInspection, ICompanionProjectAnalysis,
        ICompanionProjectInventory, ICompanionToolLifecycle,
        ICompanionToolSettings, ICompanionSettingsHistory,
        ICompanionActivity, ICompanionExecution, ICompanionSelection,
        ICompanionExecutionAvailability, ICompanionExecutionProgress,
        ICompanionScheduleStudio, ICompanionSettingsCatalogue,
        ICompanionToolInputs, ICompanionToolFaceInputs,
        ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit,
        ICompanionViewImage
    {
        /// <summary>
        /// The request object may carry "rules", "countCategory" and "hostCategory". Without an
        /// active document the method returns Unavailable and runs none of the checks.
        /// </summary>
        private static JsonNode Standards(UIApplication app, JsonObject r, System.Threading.CancellationToken cancel)
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null) return Unavailable("No Revit document is loaded.");
            var findings = new JsonArray();

            // A finding is added only when count is positive. Samples are capped at 12 while count
            // keeps the full total, so 30 copied views give count 30 with 12 names.
            void section(string title, int count, IEnumerable<string> lines)
            {
                if (count <= 0) return;
                findings.Add(new JsonObject { ["title"] = title, ["count"] = count, ["samples"] = new JsonArray(lines.Take(12).Select(x => (JsonNode?)x).ToArray()) });
            }

            // Templates are skipped. A name matches if it contains "Working" (case-sensitive),
            // ends with " copy", or is exactly "Copy" followed by digits, such as "Copy 3".
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate)
                .Where(v => v.Name.Contains("Working") || v.Name.EndsWith(" copy") || Regex.IsMatch(v.Name, @"^Copy \d+$")).ToList();
            section("Probable working or copied views", views.Count, views.Select(v => v.Name));

            var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            var untitled = sheets.Where(s => s.Name is "" or "Untitled" || s.Name.StartsWith("Untitled")).ToList();
            section("Untitled or blank sheets", untitled.Count, untitled.Select(s => s.SheetNumber));
            // Each sample shows the sheet number and name, so a sheet can be found even when its
            // name is blank.
            var empty = sheets.Where(s => s.GetAllPlacedViews().Count == 0).ToList();
            section("Sheets with no placed views", empty.Count, empty.Select(s => s.SheetNumber + " — " + s.Name));

            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>().ToList();
            // A room counts as placed when its Location is non-null. Placed rooms with an area of
            // zero or less are reported here, and unplaced ones in the next check.
            var unmarked = rooms.Where(x => x.Location != null && x.Area <= 0).ToList();
            section("Placed rooms with zero area", unmarked.Count, unmarked.Select(RoomLabel));
            var unplaced = rooms.Where(x => x.Location == null).ToList();
            section("Unplaced rooms", unplaced.Count, unplaced.Select(RoomLabel));

            var rules = r["rules"] as JsonArray;
            // Each object in "rules" supplies a category and a parameter name. Entries that are
            // not objects are ignored.
            var configured = rules?.OfType<JsonObject>().Select(x => (Str(x["category"]), Str(x["parameter"]))).ToList();
            // These four category and parameter pairs are used when "rules" is absent or yields no
            // objects.
            if (configured == null || configured.Count == 0) configured = new() { (nameof(BuiltInCategory.OST_Areas), "Name"), (nameof(BuiltInCategory.OST_Areas), "Number"), (nameof(BuiltInCategory.OST_Rooms), "Name"), (nameof(BuiltInCategory.OST_MEPSpaces), "Name") };
            foreach (var (categoryName, parameter) in configured)
            {
                cancel.ThrowIfCancellationRequested();
                // A category name that cannot be resolved skips its rule without producing a
                // finding.
                var category = FindCategory(doc, categoryName);
                if (category == null) continue;
                // Unplaced rooms are excluded because the unplaced-rooms check already reports
                // them. An element is counted when the parameter is absent or its string value is
                // blank.
                var missing = new FilteredElementCollector(doc).OfCategoryId(category.Id).WhereElementIsNotElementType().ToElements()
                    .Where(e => e is not Room room || room.Location != null)
                    .Where(e => { var p = e.LookupParameter(parameter); return p == null || string.IsNullOrWhiteSpace(p.AsString()); }).ToList();
                section(category.Name + " missing " + parameter, missing.Count, missing.Select(e => e.Name + " ⟨" + Id(e) + "⟩"));
            }

            var pickupCategory = Str(r["countCategory"]);
            var hostCategory = Str(r["hostCategory"]);
            // The pickup rule runs only when both category names are non-empty and both resolve to
            // categories.
            if (pickupCategory.Length > 0 && hostCategory.Length > 0)
            {
                var source = FindCategory(doc, pickupCategory); var host = FindCategory(doc, hostCategory);
                if (source != null && host != null)
                {
                    var detail = new List<string>();
                    // Host ids are collected once and reused as the candidate set for every source
                    // element.
                    var hosts = new FilteredElementCollector(doc).OfCategoryId(host.Id).WhereElementIsNotElementType().ToElementIds();
                    var inspected = 0;
                    foreach (var item in new FilteredElementCollector(doc).OfCategoryId(source.Id).WhereElementIsNotElementType().ToElements())
                    {
                        cancel.ThrowIfCancellationRequested();
                        // At most 400 source elements are inspected, and the 401st ends the loop.
                        if (++inspected > 400) break;
                        // With no host elements there is nothing to pair, so the loop stops.
                        if (hosts.Count == 0) break;
                        // Each host whose geometry intersects the source element adds one line.
                        // The source itself is excluded, which matters when both categories are
                        // the same.
                        foreach (var hostElement in new FilteredElementCollector(doc, hosts).WherePasses(new ElementIntersectsElementFilter(item)).ToElements().Where(e => e.Id != item.Id))
                            detail.Add(item.Name + " ⟨" + Id(item) + "⟩ -> " + hostElement.Name + " ⟨" + Id(hostElement) + "⟩");
                        // The cap is checked only after all hits of an element are added, so 199
                        // lines plus an element with 5 hosts gives 204 before stopping.
                        if (detail.Count > 200) break;
                    }
                    // The count is the number of intersecting pairs, not the number of source
                    // elements.
                    section("Pickup rule: " + source.Name + " pickup without " + host.Name, detail.Count, detail);
                }
            }
            // The summary mentions the pickup rule whenever countCategory is non-empty, whether or
            // not that rule ran.
            return new JsonObject { ["schema"] = "tortabex.host.standards.v1", ["source"] = "revit.standards", ["title"] = doc.Title, ["documentId"] = DocumentId(doc), ["findings"] = findings, ["summary"] = "Standards review covered built-in hygiene checks" + (pickupCategory.Length > 0 ? " and the configured pickup rule" : "") + "." };
        }

        private static string ExportRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Tortabex Exports");

        private static string FindCsv(Document doc, string asked)
        {
            // Surrounding whitespace and double quotes are removed, so a pasted quoted path still
            // matches.
            asked = (asked ?? "").Trim().Trim('"');

            // The roots are searched in this order: the model's own export folder, the export
            // root, Documents, then Downloads.
            var roots = new List<string> { Path.Combine(ExportRoot, Safe(doc.Title)), ExportRoot, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
            var files = new List<FileInfo>();
            foreach (var root in roots.Where(Directory.Exists))
            {
                // Only roots under ExportRoot are searched recursively; Documents and Downloads
                // are searched at top level only.
                var option = root.StartsWith(ExportRoot, StringComparison.OrdinalIgnoreCase) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // A folder that cannot be listed is skipped without error.
                try { files.AddRange(new DirectoryInfo(root).GetFiles("*.csv", option)); } catch { }
            }
            // The model folder lies inside ExportRoot and is found twice, so duplicate paths are
            // removed case-insensitively.
            files = files.GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            // A rooted path is returned only if it is one of the discovered files. Otherwise
            // matching falls through to the file name.
            if (asked.Length > 0 && Path.IsPathRooted(asked))
            {
                var full = Path.GetFullPath(asked);
                var exact = files.FirstOrDefault(f => string.Equals(f.FullName, full, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact.FullName;
            }
            // An empty request returns the most recently written CSV under the model's own folder.
            if (asked.Length == 0)
            {
                var own = Path.Combine(ExportRoot, Safe(doc.Title));
                return files.Where(f => f.FullName.StartsWith(own, StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName
                    ?? throw new CapabilityBlockedException("No matching CSV has been exported for this model.");
            }
            // Exact normalized names and names containing the request are combined, then ordered
            // by length. The shortest file name wins, so with "rooms", "Rooms.csv" beats "Rooms
            // Schedule.csv".
            var want = Norm(Path.GetFileNameWithoutExtension(asked));
            var found = files.Where(f => Norm(f.Name) == want || Norm(f.Name) == want + "csv")
                .Concat(files.Where(f => Norm(Path.GetFileNameWithoutExtension(f.Name)).Contains(want))).OrderBy(f => f.Name.Length).FirstOrDefault();
            return found?.FullName ?? throw new CapabilityBlockedException("No CSV named “" + asked + "” was found in the audited export folders.");
        }

        private static List<List<string>> ReadCsv(string path)
        {
            string text;
            // Only IOException becomes a locked-file message; other read errors propagate.
            try { text = File.ReadAllText(path, System.Text.Encoding.UTF8); } catch (IOException) { throw new CapabilityBlockedException(Path.GetFileName(path) + " is open or locked."); }
            var first = text.Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? "";
            // The delimiter is guessed from the first non-blank line: semicolon if it has more
            // semicolons than commas, else tab if it has more tabs than commas, else comma.
            // "a;b;c" picks ';'.
            char delimiter = first.Count(c => c == ';') > first.Count(c => c == ',') ? ';' : first.Count(c => c == '\t') > first.Count(c => c == ',') ? '\t' : ',';
            var rows = new List<List<string>>(); var row = new List<string>(); var value = new System.Text.StringBuilder(); bool quoted = false;
            // In a single pass, text inside quotes, including delimiters and line breaks, becomes
            // part of the value. Outside quotes, a delimiter ends a cell and a line break ends a
            // row, with CRLF treated as one break.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // A doubled quote inside a quoted value yields one literal quote character.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; }
                    else if (c == '"') quoted = false; else value.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == delimiter) { row.Add(value.ToString().Trim()); value.Clear(); }
                else if (c is '\n' or '\r') { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; row.Add(value.ToString().Trim()); value.Clear(); rows.Add(row); row = new(); }
                else value.Append(c);
            }
            // This saves the last cell and row when the text does not end with a line break.
            if (value.Length > 0 || row.Count > 0) { row.Add(value.ToString().Trim()); rows.Add(row); }
            // Rows whose cells are all empty, such as blank lines, are dropped.
            return rows.Where(r => r.Any(x => x.Length > 0)).ToList();
        }

        private static bool SameValue(string shown, string cell)
        {
            shown = (shown ?? "").Trim(); cell = (cell ?? "").Trim();
            if (string.Equals(shown, cell, StringComparison.OrdinalIgnoreCase)) return true;
            // If text equality fails, both sides are compared as numbers, and units must match
            // only when both sides have one. So "12.5 m" equals "12.50" but not "12.5 ft".
            var (a, au) = SplitNumber(shown); var (c, bu) = SplitNumber(cell);
            return a.HasValue && c.HasValue && Math.Abs(a.Value - c.Value) < 0.000001 && (au == null || bu == null || au == bu);
        }
    }
}
