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
            // Both sides go through Norm, so plural and singular, case and punctuation never block
            // a match.
            var want = Norm(asked);
            // A blank or all-punctuation request matches nothing; without this guard, StartsWith
            // and Contains would accept an empty string and return the first category.
            if (want.Length == 0) return null;
            var cats = doc.Settings.Categories.Cast<Autodesk.Revit.DB.Category>().ToList();
            var model = cats.Where(c => c.CategoryType is Autodesk.Revit.DB.CategoryType.Model or Autodesk.Revit.DB.CategoryType.Annotation).ToList();
            // Order matters: exact matches beat partial ones, and model or annotation categories
            // win over internal ones with the same name. Only the exact test looks at every
            // category type.
            return model.FirstOrDefault(c => Norm(c.Name) == want)                         // model/annotation category, exact
                ?? cats.FirstOrDefault(c => Norm(c.Name) == want)                         // any category, exact
                ?? model.FirstOrDefault(c => Norm(c.Name).StartsWith(want, StringComparison.Ordinal))  // model/annotation category, prefix ("walls"→"Walls")
                ?? model.FirstOrDefault(c => Norm(c.Name).Contains(want, StringComparison.Ordinal));   // model/annotation category, contains ("door"→"Doors")
        }

        private static Autodesk.Revit.DB.Level FindLevel(Autodesk.Revit.DB.Document doc, string asked)
        {
            // There is no blank guard here, unlike FindCategory.
            var want = Norm(asked);
            var levels = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level))
                .Cast<Autodesk.Revit.DB.Level>().ToList();
            // Fallbacks run from exact, to contains, to a prefix on the first word alone. For
            // example "level 2 north" can still land on a level starting with "level".
            return levels.FirstOrDefault(l => Norm(l.Name) == want)
                ?? levels.FirstOrDefault(l => Norm(l.Name).Contains(want, StringComparison.Ordinal))
                ?? levels.FirstOrDefault(l => Norm(l.Name).StartsWith(want.Split(' ')[0], StringComparison.Ordinal));
        }
        private static string Norm(string s)
        {
            // Lowercases, keeps only letters, digits and spaces, collapses runs of spaces, then
            // singularises each word so loose names compare equal. For example "Pipe Accessories!"
            // becomes "pipe accessory", "Switches" becomes "switch" and "Walls" becomes "wall",
            // while "Glass" stays as it is. Words of three letters or fewer keep a trailing "s",
            // so "Bus" is unchanged.
            s = new string((s ?? "").ToLowerInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == ' ').ToArray()).Trim();
            return string.Join(" ", s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w =>
                w.EndsWith("ies") && w.Length > 4 ? w[..^3] + "y"
                : w.EndsWith("ches") || w.EndsWith("shes") ? w[..^2]
                : (w.EndsWith("s") && w.Length > 3 && !w.EndsWith("ss") ? w[..^1] : w)));
        }

        // ---- Read-only model look (shared; bounded, sampled) ----

        private static IEnumerable<string> PresentCategories(Autodesk.Revit.DB.Document doc, CancellationToken cancel)
        {
            // Counts are keyed by display name, so two categories sharing a name are tallied
            // together.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int seen = 0;
            foreach (Autodesk.Revit.DB.Element e in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .WhereElementIsNotElementType().WhereElementIsViewIndependent())
            {
                cancel.ThrowIfCancellationRequested();
                // Stops after 20000 instances so a large model stays bounded. Past that point the
                // ranking reflects only the elements scanned so far.
                if (++seen > 20000) break;
                if (e.Category is { CategoryType: Autodesk.Revit.DB.CategoryType.Model })
                    counts[e.Category.Name] = counts.TryGetValue(e.Category.Name, out var n) ? n + 1 : 1;
            }
            // Ranks by count, most common first. OrderByDescending is stable, so ties keep the
            // order in which each category was first seen.
            return counts.OrderByDescending(p => p.Value).Select(p => p.Key);
        }

        // ---- Shared helpers ----

        private static string Str(JsonNode node)
            => node is not JsonValue v ? "" : v.TryGetValue<string>(out var s) ? s?.Trim() ?? "" : v.ToString();

        /// <summary>
        /// This shape ("finding" plus "reason") is what callers get in place of a report when no
        /// model is open.
        /// </summary>
        private static JsonNode Unavailable(string why)
            => new JsonObject { ["finding"] = "unavailable", ["reason"] = why };

        /// <summary>The deterministic, read-only Model Health looks.</summary>
        private static JsonNode Health(UIApplication app, CancellationToken cancel)
        {
            // ActiveUIDocument is null when no project is open; that case is reported, not thrown.
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null)
                return Unavailable("no active Revit model detected");

            var clock = System.Diagnostics.Stopwatch.StartNew();
            var findings = new JsonArray();
            var result = new JsonObject
            {
                ["finding"] = "model_health",
                ["scope"] = "read_only",
                ["document"] = doc.Title,
                ["model"] = DocumentId(doc),
            };
            // The 12-second budget is checked only before a look starts. A look already running
            // finishes in full, and any later looks are skipped and marked "truncated".
            void BudgetData(string name, Func<JsonNode> look)
            {
                if (clock.Elapsed.TotalSeconds > 12d) { result["truncated"] = true; return; }
                // Cancellation is checked only after the budget test, so a look skipped for time
                // does not throw.
                cancel.ThrowIfCancellationRequested();
                findings.Add(new JsonObject { ["look"] = name, ["data"] = look() });
            }
            BudgetData("warnings", () =>
            {
                var entries = new JsonArray();
                // The sample stops at 50 entries, while "count" below reports the full number of
                // warnings.
                foreach (var warning in doc.GetWarnings())
                {
                    cancel.ThrowIfCancellationRequested();
                    entries.Add(new JsonObject
                    {
                        ["text"] = warning.GetDescriptionText(),
                        ["severity"] = warning.GetSeverity().ToString(),
                        ["elements"] = warning.GetFailingElements().Count,
                    });
                    if (entries.Count >= 50) break;
                }
                // GetWarnings is called a second time to get the total, because the loop above may
                // have stopped early.
                return new JsonObject { ["count"] = doc.GetWarnings().Count, ["sample"] = entries };
            });
            // These are instance counts only, with element types excluded. Pipes and ducts are
            // summed into one figure.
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
            result["findings"] = findings;
            // Tells the reader that these figures are tallies, not assessments.
            result["approximation"] = "Counts are fast category tallies, not engineering judgement; ask for a specific check to explain.";
            return result;
        }

        /// <summary>
        /// Six random bytes give twelve lowercase hex characters after the prefix, for example
        /// "act_" followed by 12 hex digits.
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
            if (node is not JsonValue v) return null;
            // Accepts ints, finite doubles and numeric strings. Math.Round uses banker's rounding,
            // so 2.5 becomes 2 and 3.5 becomes 4.
            if (v.TryGetValue<int>(out var i)) return i;
            // NaN and infinity skip this branch and fall through to the string parse below.
            if (v.TryGetValue<double>(out var d) && double.IsFinite(d)) return (int)Math.Round(d);
            return double.TryParse(Str(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? (int)Math.Round(p) : null;
        }
        private static bool? Bool(JsonNode node)
        {
            if (node is not JsonValue v) return null;
            if (v.TryGetValue<bool>(out var b)) return b;
            // Besides real booleans, accepts "true"/"yes"/"1" and "false"/"no"/"0" in any case.
            // Anything else gives null rather than false.
            var s = Str(node).ToLowerInvariant();
            return s is "true" or "yes" or "1" ? true : s is "false" or "no" or "0" ? false : null;
        }

        /// <summary>
        /// Invariant culture keeps the digits free of locale grouping characters.
        /// </summary>
        private static string Id(Autodesk.Revit.DB.Element e) => e.Id.Value.ToString(CultureInfo.InvariantCulture);

        private static CapabilityResult Done(string message, JsonObject evidence, IReadOnlyList<CompanionAction> buttons = null)
            => new("revit", message, true, evidence, buttons);

        private static CapabilityResult Failed(string message)
            => CapabilityResult.Fail(message);

        public Task<CapabilityResult> NavigateAsync(JsonObject request, CancellationToken cancel)
            => ReadAsync(app => Navigate(app, request, cancel), cancel, 60);
        /// <summary>
        /// Logging must never break the caller, so every exception is swallowed.
        /// </summary>
        private static void PetLog(string text) { try { PixyPetHost.Log.Warn("AppLog (40) ▸ " + text); } catch { } }
    }
}
