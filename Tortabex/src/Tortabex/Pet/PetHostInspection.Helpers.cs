/*
 * Resolves user-typed category and level names against a Revit document, takes bounded read-only
 * tallies of the model, converts loosely typed JSON arguments, and changes the active Revit view.
 * Name matching goes through Norm, so FindCategory and FindLevel compare lowercased,
 * punctuation-free, singularised strings in tiers that run from exact to looser. Health builds one
 * JSON report from a series of looks, and a look is skipped once 12 seconds have passed.
 * NavigateAsync runs its work through ReadAsync. It picks a target from the shape of the request's
 * "location" object and calls Navigation. It can then resize and reposition a matching window
 * before returning a Done result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet
{
    /// <summary>
    /// Pixi's live-Revit capabilities:
    ///  • read-only Revit looks (Model Health);
    ///  • pet.navigate — change the active Revit view.
    /// Every Revit read/act runs through InRevitAsync, bounded by a deadline.
    /// </summary>
    internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis, ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution, ICompanionSelection, ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs, ICompanionToolFaceInputs, ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
    {
        // ---- Category / level resolution (shared by models/tools) ----

        private static Autodesk.Revit.DB.Category FindCategory(Autodesk.Revit.DB.Document doc, string asked)
        {
            // Text that is null or only punctuation normalises to empty, and returning null here
            // stops an empty prefix or substring from matching every category.
            var want = Norm(asked);
            if (want.Length == 0) return null;
            // The categories are collected into a list once, so the four lookup tiers below do not
            // walk Revit's category set again.
            var cats = doc.Settings.Categories.Cast<Autodesk.Revit.DB.Category>().ToList();
            // The prefix and contains tiers search only this subset, so a category of any other
            // type can win only on an exact match.
            var model = cats.Where(c => c.CategoryType is Autodesk.Revit.DB.CategoryType.Model or Autodesk.Revit.DB.CategoryType.Annotation).ToList();
            // The tiers run in order and the first non-null result wins. For example, "light"
            // fails both exact tiers, but "lighting fixture".StartsWith("light") succeeds, so
            // whichever lighting category comes first in enumeration order is returned.
            return model.FirstOrDefault(c => Norm(c.Name) == want)                         // model/annotation category, exact
                ?? cats.FirstOrDefault(c => Norm(c.Name) == want)                         // any category, exact
                ?? model.FirstOrDefault(c => Norm(c.Name).StartsWith(want, StringComparison.Ordinal))  // model/annotation category, prefix ("walls"→"Walls")
                ?? model.FirstOrDefault(c => Norm(c.Name).Contains(want, StringComparison.Ordinal));   // model/annotation category, contains ("door"→"Doors")
        }

        private static Autodesk.Revit.DB.Level FindLevel(Autodesk.Revit.DB.Document doc, string asked)
        {
            // Unlike FindCategory, empty input is not rejected here: every name contains "", so
            // the contains tier returns the first collected level.
            var want = Norm(asked);
            // The list is built once because up to three passes are made over it.
            var levels = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level))
                .Cast<Autodesk.Revit.DB.Level>().ToList();
            // The last tier compares only the first word. For example, "Level 2 North" becomes
            // "level 2 north", which misses the exact and contains tiers, and then matches the
            // first level whose name starts with "level".
            return levels.FirstOrDefault(l => Norm(l.Name) == want)
                ?? levels.FirstOrDefault(l => Norm(l.Name).Contains(want, StringComparison.Ordinal))
                ?? levels.FirstOrDefault(l => Norm(l.Name).StartsWith(want.Split(' ')[0], StringComparison.Ordinal));
        }
        private static string Norm(string s)
        {
            // The text is lowercased invariantly, and only letters, digits and spaces are kept.
            // Other characters are dropped without leaving a gap, so "Level-01" becomes "level01".
            s = new string((s ?? "").ToLowerInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == ' ').ToArray()).Trim();
            // Empty entries are removed, so runs of spaces collapse to one. Each word is then
            // singularised: "categories" becomes "category", while "ties" is too short to change;
            // "benches" becomes "bench"; "walls" becomes "wall"; and "glass" and "bus" stay as
            // they are.
            return string.Join(" ", s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w =>
                w.EndsWith("ies") && w.Length > 4 ? w[..^3] + "y"
                : w.EndsWith("ches") || w.EndsWith("shes") ? w[..^2]
                : (w.EndsWith("s") && w.Length > 3 && !w.EndsWith("ss") ? w[..^1] : w)));
        }

        // ---- Read-only model look (shared; bounded, sampled) ----

        private static IEnumerable<string> PresentCategories(Autodesk.Revit.DB.Document doc, CancellationToken cancel)
        {
            // Counts are keyed by category name, using ordinal comparison.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int seen = 0;
            // Only instance elements that are not owned by a view are collected.
            foreach (Autodesk.Revit.DB.Element e in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .WhereElementIsNotElementType().WhereElementIsViewIndependent())
            {
                cancel.ThrowIfCancellationRequested();
                // Because seen is incremented before the test, exactly 20000 elements are
                // examined. In larger models the tally covers only the first 20000 in collector
                // order.
                if (++seen > 20000) break;
                // Elements with no category, or with a non-model category, are skipped by the
                // property pattern.
                if (e.Category is { CategoryType: Autodesk.Revit.DB.CategoryType.Model })
                    counts[e.Category.Name] = counts.TryGetValue(e.Category.Name, out var n) ? n + 1 : 1;
            }
            // Categories are ranked by count, highest first. The ordering runs only when the
            // caller enumerates the result, and ties follow the dictionary's enumeration order.
            return counts.OrderByDescending(p => p.Value).Select(p => p.Key);
        }

        // ---- Shared helpers ----

        private static string Str(JsonNode node)
            => node is not JsonValue v ? "" : v.TryGetValue<string>(out var s) ? s?.Trim() ?? "" : v.ToString();

        /// <summary>
        /// This is the one-shape "unavailable" finding that Health returns when there is nothing to
        /// inspect.
        /// </summary>
        private static JsonNode Unavailable(string why)
            => new JsonObject { ["finding"] = "unavailable", ["reason"] = why };

        /// <summary>The deterministic, read-only Model Health looks.</summary>
        private static JsonNode Health(UIApplication app, CancellationToken cancel)
        {
            // A null ActiveUIDocument and a missing document both lead to the unavailable result.
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null)
                return Unavailable("no active Revit model detected");

            // The clock starts before any look, so the 12-second budget covers the whole report.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var findings = new JsonArray();
            var result = new JsonObject
            {
                ["finding"] = "model_health",
                ["scope"] = "read_only",
                ["document"] = doc.Title,
                ["model"] = DocumentId(doc),
            };
            // The budget is checked only before a look starts, so a look that begins at 11.9
            // seconds runs to completion. Because elapsed time only grows, every later look is
            // also skipped and simply re-marks the report as truncated.
            void BudgetData(string name, Func<JsonNode> look)
            {
                // Truncation is recorded on the report, and the skipped look adds no entry to
                // findings.
                if (clock.Elapsed.TotalSeconds > 12d) { result["truncated"] = true; return; }
                cancel.ThrowIfCancellationRequested();
                findings.Add(new JsonObject { ["look"] = name, ["data"] = look() });
            }
            // Warnings are sampled rather than listed in full, to keep the report small on models
            // with thousands of warnings.
            BudgetData("warnings", () =>
            {
                var entries = new JsonArray();
                foreach (var warning in doc.GetWarnings())
                {
                    cancel.ThrowIfCancellationRequested();
                    entries.Add(new JsonObject
                    {
                        ["text"] = warning.GetDescriptionText(),
                        ["severity"] = warning.GetSeverity().ToString(),
                        ["elements"] = warning.GetFailingElements().Count,
                    });
                    // The break comes after the add, so the sample holds at most 50 entries.
                    if (entries.Count >= 50) break;
                }
                // The count comes from a fresh GetWarnings call, so it reports the full total even
                // when the sample stops at 50.
                return new JsonObject { ["count"] = doc.GetWarnings().Count, ["sample"] = entries };
            });
            // Each tally uses its own collector. The pipes_and_ducts figure is the sum of pipe and
            // duct curve counts.
            BudgetData("mep_systems", () => new JsonObject
            {
                ["air_terminals"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_DuctTerminal).WhereElementIsNotElementType().GetElementCount(),
                ["electrical_equipment"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType().GetElementCount(),
                ["mechanical_equipment"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType().GetElementCount(),
                ["plumbing_fixtures"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().GetElementCount(),
                ["sprinklers"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Sprinklers).WhereElementIsNotElementType().GetElementCount(),
                ["pipes_and_ducts"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType().GetElementCount()
                    + new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves).WhereElementIsNotElementType().GetElementCount(),
            });
            // Findings are attached after all looks have run, so a truncated report still carries
            // every look that finished.
            result["findings"] = findings;
            result["approximation"] = "Counts are fast category tallies, not engineering judgement; ask for a specific check to explain.";
            return result;
        }

        /// <summary>
        /// Six random bytes become twelve lowercase hex characters, so the id is the prefix
        /// followed by 12 characters.
        /// </summary>
        private static string NewId(string prefix)
        {
            var bytes = new byte[6];
            RandomNumberGenerator.Fill(bytes);
            return prefix + Convert.ToHexString(bytes).ToLowerInvariant();
        }

        // ---- Untyped-argument helpers (the model sends int/float/string loosely) ----

        private static int? Int(JsonNode node)
        {
            // Objects, arrays and null all yield null.
            if (node is not JsonValue v) return null;
            if (v.TryGetValue<int>(out var i)) return i;
            // Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4. NaN
            // and infinities fall through to the string parse.
            if (v.TryGetValue<double>(out var d) && double.IsFinite(d)) return (int)Math.Round(d);
            // Numeric text is parsed with the invariant culture, so "2.5" is read with a dot
            // regardless of the machine's locale.
            return double.TryParse(Str(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? (int)Math.Round(p) : null;
        }
        private static bool? Bool(JsonNode node)
        {
            // Only JSON values are considered; any other node gives null.
            if (node is not JsonValue v) return null;
            if (v.TryGetValue<bool>(out var b)) return b;
            // Str turns a JSON number into its text, so the number 1 becomes "1" and yields true.
            var s = Str(node).ToLowerInvariant();
            // Any text outside the six recognised words gives null rather than false.
            return s is "true" or "yes" or "1" ? true : s is "false" or "no" or "0" ? false : null;
        }

        /// <summary>
        /// The element id's long value is formatted with the invariant culture.
        /// </summary>
        private static string Id(Autodesk.Revit.DB.Element e) => e.Id.Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Success results are always tagged "revit" and marked successful. Buttons are optional.
        /// </summary>
        private static CapabilityResult Done(string message, JsonObject evidence, IReadOnlyList<CompanionAction> buttons = null)
            => new("revit", message, true, evidence, buttons);

        private static CapabilityResult Failed(string message)
            => CapabilityResult.Fail(message);

        public Task<CapabilityResult> NavigateAsync(JsonObject request, CancellationToken cancel)
        {
            return ReadAsync(app =>
            {
                // The shape of location decides which navigation branch runs in the switch below.
                var location = request["location"];
                double? zoom = null;
                var z = Str(request["zoom"]);
                // An absent or blank zoom leaves it null, text that does not parse becomes 1.0,
                // and "2" becomes 2. Later, null != 1.0 counts as true.
                if (z.Length > 0) zoom = double.TryParse(z, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 1.0;
                var pet = request["pet"];
                var manager = Win32.ControlManager;
                // The window manager is required before any Revit state is checked.
                if (manager is null) return Failed("I could not reach Revit's main Window control manager.");
                // Visible windows are listed from every process, not only Revit's.
                var windows = manager.GetWindows(filterByProcessId: false, filterByVisible: true);
                if (app.ActiveUIDocument is null)
                    return Failed("Open a Revit model first.");
                Win32.ControlWrapper button = null;
                // The loop keeps the first window whose content is a FrameworkElement and whose
                // finite size lies between 504 and 512 wide and between 84 and 292 tall. When the
                // pet has a non-blank id, windows titled "Pixy Pet…" are passed over.
                foreach (var window in windows)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (!string.IsNullOrWhiteSpace(pet?["id"]?.ToString())
                        && window.Title.StartsWith("Pixy Pet", StringComparison.Ordinal))
                        continue;
                    if (window.Content is System.Windows.FrameworkElement
                        && !double.IsNaN(window.Width) && !double.IsInfinity(window.Width) &&
                        !double.IsNaN(window.Height) && !double.IsInfinity(window.Height) &&
                        window.Width >= 504 && window.Width <= 512 && window.Height >= 84 &&
                        window.Height <= 292)
                    {
                        button = window;
                        break;
                    }
                }
                var saved = location;
                // A family document requires the pet object to carry a numeric target_size of 120
                // or less. For example, 96 passes, while 160 or a missing size returns a failure.
                if (app.ActiveUIDocument.Document.IsFamilyDocument
                    && (pet is not JsonObject presentation
                        || presentation["target_size"]?.AsValue().TryGetValue<double>(out var size) != true
                        || size > 120d))
                    return Failed("Restore the compact Pixy Pet before changing the Family Editor view.");
                // The first matching arm wins, in this order: zoom_to, another action, name,
                // level, target. The result is the phrase used in the message. These failures are
                // thrown instead of returned through Failed, so they leave the lambda as
                // exceptions.
                var changed = saved switch
                {
                    JsonObject o when Str(o["action"]).Equals("zoom_to", StringComparison.OrdinalIgnoreCase) =>
                        Navigation.ZoomToElement(app.ActiveUIDocument, o["element_id"] is JsonValue ? (long)o["element_id"] : throw new InvalidOperationException("The remembered view location is incomplete; undo the action and preview it again.")) ? "the element" :
                            throw new InvalidOperationException("The remembered view location is incomplete; undo the action and preview it again."),
                    JsonObject o when Str(o["action"]).Length > 0 =>
                        (o["level"]?.GetValue<string>().Length > 0
                            ? Navigation.Navigate(app.ActiveUIDocument, o["level"].GetValue<string>(), o["view_type"]?.GetValue<string>(), false)
                            : Navigation.ZoomToElement(app.ActiveUIDocument, o["element_id"] is JsonValue ? (long)o["element_id"] : throw new InvalidOperationException("The remembered view location is incomplete; undo the action and preview it again.")))
                            ? "the earlier view"
                            : throw new InvalidOperationException("The remembered view location is incomplete; undo the action and preview it again."),
                    JsonObject o when Str(o["name"]).Length > 0 =>
                        Navigation.Navigate(app.ActiveUIDocument, Str(o["name"]), Str(o["type"]), zoom != 1.0)
                            ? "the remembered view"
                            : throw new InvalidOperationException("The remembered view is gone. Undo this navigation and open that Family Editor panel directly."),
                    JsonObject o when Str(o["level"]).Length > 0 => Navigation.Navigate(app.ActiveUIDocument, Str(o["level"]), Str(o["view_type"]), false) ? "the level" :
                        throw new InvalidOperationException($"I could not find the remembered level, {o["level"]}. Undo the action and look again."),
                    JsonObject o when Str(o["target"]).Length > 0 =>
                        Navigation.ZoomToElement(app.ActiveUIDocument,
                            o["element_id"] is JsonValue ? (long)o["element_id"] : throw new InvalidOperationException("The remembered view target is incomplete. Undo the action and look again."))
                            ? o["target"].GetValue<string>()
                            : throw new InvalidOperationException($"I could not find the remembered view, {o["target"]}. Undo the action and look again."),
                    _ => throw new InvalidOperationException("The remembered view location is incomplete. Undo the action and preview it again.")
                };
                // The window is changed only when both a pet description and a matching window
                // exist.
                if (pet is not null && button is not null)
                {
                    var petWindow = (System.Windows.Window)button.WrappedElement;
                    petWindow.Title = pet["title"]?.GetValue<string>() ?? "Pixy Pet";
                    // The icon is read as base64 image data.
                    if (pet["icon"] is not null)
                    {
                        // The OnLoad cache option decodes the image during EndInit, so the stream
                        // can be disposed when this block ends. Freeze then makes the bitmap
                        // immutable.
                        using var stream = new MemoryStream(Convert.FromBase64String(pet["icon"]!.GetValue<string>()));
                        var image = new System.Windows.Media.Imaging.BitmapImage();
                        image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
                        ((System.Windows.Controls.Image)((System.Windows.Controls.Button)((System.Windows.Controls.Grid)petWindow.Content).FindName("Character")).Content).Source = image;
                    }
                    // The same value sets both width and height, so the window stays square.
                    var target = (double)pet["target_size"];
                    petWindow.Width = target; petWindow.Height = target; petWindow.UpdateLayout();
                    // The window is placed 28 from the right of the work area. With a right edge
                    // at 1920 and a target size of 96, Left becomes 1796.
                    petWindow.Left = SystemParameters.WorkArea.Right - target - 28;
                    // The window is placed 28 above the work area's bottom, but never less than 28
                    // below its top. With a bottom of 1040 and a height of 96, Top becomes 916.
                    petWindow.Top = Math.Max(SystemParameters.WorkArea.Top + 28, SystemParameters.WorkArea.Bottom - petWindow.ActualHeight - 28);
                    button.BringToTop();
                    // The evidence copies the action stamp and id from the pet. Object_id prefers
                    // location's id over its element_id, and target prefers name, then element_id,
                    // then id.
                    return Done($"Changed the Revit view to {changed}, restored Pixy Pet, and kept it above Revit.",
                        new JsonObject { ["changed_view"] = true, ["kind"] = "live_view",
                            ["action_stamp"] = pet?["action_stamp"]?.DeepClone(),
                            ["action_id"] = pet?["id"]?.DeepClone(),
                            ["pet_restored"] = true,
                            ["object_id"] = location is JsonObject l ? l["id"]?.DeepClone() ?? l["element_id"]?.DeepClone() : null,
                            ["target"] = location is JsonObject l2 ? (l2["name"] ?? l2["element_id"] ?? l2["id"])?.DeepClone() : zoom is null ? "Pixy" : "Revit view",
                            ["undo"] = true });
                }
                // This result carries the same evidence keys as the restored case, minus the
                // mention of the pet in the message.
                return Done($"Changed the Revit view to {changed}.",
                    new JsonObject { ["changed_view"] = true, ["kind"] = "live_view", ["undo"] = true,
                        ["action_stamp"] = pet?["action_stamp"]?.DeepClone(),
                        ["action_id"] = pet?["id"]?.DeepClone(),
                        ["pet_restored"] = true,
                        ["object_id"] = location is JsonObject loc ? loc["id"]?.DeepClone() ?? loc["element_id"]?.DeepClone() : null,
                        ["target"] = location is JsonObject loc2 ? (loc2["name"] ?? loc2["element_id"] ?? loc2["id"])?.DeepClone() : zoom is null ? "Pixy" : "Revit view" });
            }, cancel, 60);
        }
        /// <summary>
        /// Any failure inside logging is swallowed, so a log call cannot break its caller.
        /// </summary>
        private static void PetLog(string text) { try { PixyPetHost.Log.Warn("AppLog (40) ▸ " + text); } catch { } }
    }
}
