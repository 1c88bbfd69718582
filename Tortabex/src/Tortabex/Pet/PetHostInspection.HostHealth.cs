/*
 * Runs a fixed sequence of six health probes over the active Revit model on the host's executor,
 * covering file size and save state, warnings, unused elements, CAD imports and links, in-place
 * families, and rooms. Each probe writes a JSON summary into a shared result object under its area
 * key, and may append severity-tagged entries to a shared findings array through a local helper.
 * Probes run in order and share one stopwatch, so the time spent by the first two decides whether
 * the unused-element scan runs at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet
{
  internal sealed partial class PetHostInspection : ICompanionHostInspection
  {
    public Task<ToolResult> HostHealthAsync(string input, CancellationToken cancel) =>
      _executor.RunAsync(() =>
      {
        // With no active document this throws before any probe runs, so neither the results nor
        // the findings are built.
        var doc = _uiApp.ActiveUIDocument?.Document
          ?? throw new InvalidOperationException("Open a project first.");
        var findings = new JsonArray();
        var result = new JsonObject();
        // Every probe funnels its flagged issues through this helper, so all findings share the
        // same area, severity and finding shape whichever probe raised them.
        void Add(string area, string severity, string text)
        {
          findings.Add(new JsonObject { ["area"] = area, ["severity"] = severity, ["finding"] = text });
        }
        // Best-effort probe: one failing domain never sinks the whole sweep nor leaks an exception.
        void Probe(string name, Func<JsonNode> read)
        {
          // Cancellation is checked before each probe and is let through the filter below, so a
          // cancel stops the sweep instead of being recorded as a probe error.
          cancel.ThrowIfCancellationRequested();
          // If a probe throws after calling Add, the findings it already added stay in the array,
          // while its result slot holds only the exception type name.
          try { result[name] = read(); }
          catch (Exception ex) when (ex is not OperationCanceledException)
          { result[name] = new JsonObject { ["error"] = ex.GetType().Name }; }
        }
        // The Stopwatch bounds the unused-element scan on a large model.
        var clock = Stopwatch.StartNew();

        // Probe 1 - file size, sync state, baseline edits (no collector scan).
        Probe(AI.ProjectAudit.AreaFile, () =>
        {
          long? sizeBytes = null;
          try
          {
            if (!string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName))
            {
              sizeBytes = new FileInfo(doc.PathName).Length;
            }
          }
          catch
          {
            // Size is best-effort; an unsynced/foreign path stays null.
          }
          // 1048576 is 1024 × 1024 bytes. For example, 209715200 bytes gives 200 MB, which lands
          // in the review branch unless it also exceeds MaxCompared.
          double? sizeMB = sizeBytes is long bytes ? bytes / 1048576d : null;
          // The MaxCompared test comes first, so a size above both thresholds is reported only
          // once, as bad.
          if (sizeMB is double mb && mb > MaxCompared)
          {
            Add(AI.ProjectAudit.AreaFile, AI.ProjectAudit.SeverityBad, $"Model is {mb:0.#} MB - large enough to slow every sync and regeneration.");
          }
          else if (sizeMB is > 150)
          {
            Add(AI.ProjectAudit.AreaFile, AI.ProjectAudit.SeverityReview, $"Model is {sizeMB:0.#} MB; watch purges and CAD imports as it grows.");
          }
          if (doc.IsModified)
          {
            Add(AI.ProjectAudit.AreaFile, AI.ProjectAudit.SeverityAdvice, "Unsaved changes; several checks compare against the last save.");
          }
          return new JsonObject
          {
            ["sizeMB"] = sizeMB is double m ? Math.Round(m, 1) : null,
            ["savedToDisk"] = !string.IsNullOrEmpty(doc.PathName),
            ["workshared"] = doc.IsWorkshared,
            ["unsavedChanges"] = doc.IsModified,
          };
        });

        // Probe 2 - warnings.
        Probe(AI.ProjectAudit.AreaWarnings, () =>
        {
          IList<FailureMessage> warnings = doc.GetWarnings();
          // Groups are keyed on the exact description text and ordered largest first, so the
          // twelve entries taken below are the most frequent warnings.
          var warningGroups = warnings.GroupBy(w => w.GetDescriptionText()).OrderByDescending(g => g.Count()).ToList();
          // Thresholds are exclusive: 501 or more is bad, 101 to 500 is review, and 100 or fewer
          // adds nothing.
          if (warnings.Count > 500)
          {
            Add(AI.ProjectAudit.AreaWarnings, AI.ProjectAudit.SeverityBad, $"{warnings.Count} warnings - high counts mean slower, flakier behaviour.");
          }
          else if (warnings.Count > 100)
          {
            Add(AI.ProjectAudit.AreaWarnings, AI.ProjectAudit.SeverityReview, $"{warnings.Count} warnings - high counts mean slower, flakier behaviour.");
          }
          return new JsonObject
          {
            ["total"] = warnings.Count,
            ["groups"] = warningGroups.Count,
            ["topGroups"] = new JsonArray(warningGroups.Take(12).Select(g => (JsonNode)new JsonObject
            {
              ["text"] = g.Key,
              ["count"] = g.Count(),
              ["severity"] = g.First().GetSeverity().ToString(),
              ["elementIds"] = new JsonArray(g.SelectMany(w => w.GetFailingElements()).Take(3).Select(id => (JsonNode)id.Value.ToString(CultureInfo.InvariantCulture)).ToArray()),
            }).ToArray()),
          };
        });

        // Probe 3 - unused elements, cost-bounded.
        Probe(AI.ProjectAudit.AreaUnused, () =>
        {
          // Elapsed time covers probes 1 and 2. If grouping the warnings pushed the sweep past six
          // seconds, the costly scan is replaced by a skipped note.
          if (clock.Elapsed > TimeSpan.FromSeconds(6))
          {
            return new JsonObject { ["skipped"] = "model is large - unused-element scan skipped to stay responsive" };
          }
          ISet<ElementId> unused = doc.GetUnusedElements(new HashSet<ElementId>());
          // Ids that no longer resolve to an element are dropped, so the category counts can sum
          // to less than the unused count.
          var unusedByCategory = unused.Select(doc.GetElement).Where(e => e != null).GroupBy(e => e.Category?.Name ?? "(no category)").OrderByDescending(g => g.Count()).ToList();
          if (unused.Count > 200)
          {
            Add(AI.ProjectAudit.AreaUnused, AI.ProjectAudit.SeverityReview, $"{unused.Count} unplaced elements (loaded, not used) - a Compact + Save recovers the space.");
          }
          return new JsonObject { ["count"] = unused.Count, ["byCategory"] = new JsonArray(unusedByCategory.Take(10).Select(g => (JsonNode)new JsonObject { ["category"] = g.Key, ["count"] = g.Count() }).ToArray()) };
        });

        // Probe 4 - CAD imports + unloaded links.
        Probe(AI.ProjectAudit.AreaLinks, () =>
        {
          var imports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
          // Non-linked import instances count as imported CAD. Three of them give an advice
          // finding, and six or more give review.
          int dwgImports = imports.Count(i => !i.IsLinked);
          int linkedImports = imports.Count(i => i.IsLinked);
          var linkTypes = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().ToList();
          // The total counts link types, not placed link instances. Each type that is not loaded
          // is counted once.
          int unloadedLinks = linkTypes.Count(t => !RevitLinkType.IsLoaded(doc, t.Id));
          if (dwgImports > 0)
          {
            Add("imports", dwgImports > 5 ? AI.ProjectAudit.SeverityReview : AI.ProjectAudit.SeverityAdvice, $"{dwgImports} imported CAD (DWG/DXF) block(s) - bind or delete what you no longer need; they bloat the model.");
          }
          if (unloadedLinks > 0)
          {
            Add(AI.ProjectAudit.AreaLinks, AI.ProjectAudit.SeverityAdvice, $"{unloadedLinks} Revit link(s) unloaded.");
          }
          return new JsonObject { ["dwgImportCount"] = dwgImports, ["linkedImportCount"] = linkedImports, ["linkCount"] = linkTypes.Count, ["unloadedLinks"] = unloadedLinks };
        });

        // Probe 5 - in-place families.
        Probe(AI.ProjectAudit.AreaGovernance, () =>
        {
          // The null-conditional chain together with `== true` treats a missing symbol or family
          // as not in-place instead of throwing.
          var inPlace = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.Symbol?.Family?.IsInPlace == true).ToList();
          if (inPlace.Count > 10)
          {
            Add(AI.ProjectAudit.AreaGovernance, AI.ProjectAudit.SeverityReview, $"{inPlace.Count} in-place families - they cannot be updated or renamed on schedule; recreate as loadable families.");
          }
          var inPlaceByCategory = inPlace.GroupBy(f => f.Category?.Name ?? AI.ProjectAudit.NoCategoryName).OrderByDescending(g => g.Count()).ToList();
          return new JsonObject { ["count"] = inPlace.Count, ["byCategory"] = new JsonArray(inPlaceByCategory.Take(8).Select(g => (JsonNode)new JsonObject { ["category"] = g.Key, ["count"] = g.Count() }).ToArray()) };
        });

        // Probe 6 - rooms: unplaced (Location null), zero-area, duplicate numbers.
        Probe(AI.ProjectAudit.AreaRooms, () =>
        {
          var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>().ToList();
          int unplacedRooms = rooms.Count(r => r.Location is null);
          // Zero-area is counted only among placed rooms, so an unplaced room is never reported
          // twice.
          int zeroAreaRooms = rooms.Count(r => r.Location is not null && r.Area <= 0);
          // Unplaced rooms and blank numbers are excluded. Each number shared by two or more rooms
          // forms one group, so two rooms "101" and three rooms "102" give two groups.
          var roomDupes = rooms.Where(r => r.Location is not null && !string.IsNullOrWhiteSpace(r.Number))
            .GroupBy(r => r.Number).Where(g => g.Count() > 1).ToList();
          if (unplacedRooms > 0)
          {
            Add(AI.ProjectAudit.AreaRooms, AI.ProjectAudit.SeverityAdvice, $"{unplacedRooms} unplaced room(s) (no location) - place them or delete.");
          }
          if (zeroAreaRooms > 0)
          {
            Add(AI.ProjectAudit.AreaRooms, AI.ProjectAudit.SeverityReview, $"{zeroAreaRooms} placed room(s) with no area - check the boundary is closed inside walls.");
          }
          if (roomDupes.Count > 0)
          {
            // The message reports the number of duplicate groups, not the number of rooms
            // involved.
            Add(AI.ProjectAudit.AreaRooms, AI.ProjectAudit.SeverityReview, $"{roomDupes.Count} duplicate room number group(s) - schedules summing by number double-count.");
          }
          return new JsonObject { ["total"] = rooms.Count, ["unplaced"] = unplacedRooms, ["zeroArea"] = zeroAreaRooms, ["sampleDuplicateNumbers"] = new JsonArray(roomDupes.Take(8).Select(g => (JsonNode)new JsonObject { ["number"] = g.Key, ["count"] = g.Count() }).ToArray()) };
        });
      }, cancel);
  }
}
