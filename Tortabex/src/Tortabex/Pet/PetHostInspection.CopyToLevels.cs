/*
 * Plans deferred model edits for a Revit companion and runs a few read-only jobs. Copying a
 * selection onto other levels, and making floors or ceilings from room boundaries, each return a
 * preview card text and an EditPlan whose Apply delegate does the writing later, on the document
 * it is given. Planning reads the current document, checks the request, and throws
 * CapabilityBlockedException when it cannot go ahead. Elements pass into Apply as UniqueIds and
 * are looked up again there, and Rehost and BuildLoops are helpers used inside those delegates.
 * The same part also saves the active view as a PNG in a temp folder, and hands schedule export
 * and standards checks to ReadAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet
{
    internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis,
        ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity,
        ICompanionExecution, ICompanionSelection, ICompanionExecutionAvailability, ICompanionExecutionProgress,
        ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs,
        ICompanionToolFaceInputs,
        ICompanionToolAnimation,
        ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
    {
        /// <summary>
        /// Copy the selected elements onto other levels as a deferred write: the selection must
        /// sit on exactly one source level, and each element is copied once per target level.
        /// </summary>
        /// <returns>
        /// The confirmation card text and the deferred write. "All" (or nothing asked) means
        /// every level except the source level; otherwise a comma- or semicolon-separated list
        /// of level names, matched with or without the "Level " prefix.
        /// </returns>
        private static (string Preview, EditPlan Plan) PlanCopyToLevels(Document doc, Targets t, JsonObject r)
        {
            // Levels are sorted by elevation, lowest first, so the "all" target list and the level
            // names in the no-match message run bottom to top.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            var asked = Str(r["match_levels"]);
            // Each selected element's level comes from LevelOf, and invalid ids are dropped before
            // Distinct. Three walls and a door on one level give a single id, and elements with no
            // level add nothing.
            var hostIds = t.Elements.Select(e => LevelOf(e))
                .Where(id => id != ElementId.InvalidElementId).Distinct().ToList();
            // Both zero ids (nothing in the selection has a level) and two or more ids block the
            // request, and the message carries the count.
            if (hostIds.Count != 1)
            {
                throw new CapabilityBlockedException("§9 not silently writing: " + hostIds.Count
                    + " source levels in the selection - select one household on one host level");
            }
            var source = (Level)doc.GetElement(hostIds[0]);
            List<Level> targets;
            // An empty request goes down the "all" branch, as does any of the listed words once
            // Norm has been applied.
            if (Norm(asked) is "" or "all" or "alles" or "every" or "alllevels" or "eachlevel" or "everylevels")
            {
                // "All": every level, bottom to top, minus the source host.
                targets = levels.Where(l => l.Id != source.Id).ToList();
            }
            else
            {
                // Example with levels "Level 1", "Level 2", "Level 3", source "Level 1", and the
                // request "2, Level 3;Roof". "2" matches "Level 2" through the prefix form, "Level
                // 3" matches as written, and "Roof" finds nothing, so its null is filtered out. A
                // named source level is removed too, and Distinct merges "2" with "Level 2". The
                // order follows the request, not elevation.
                targets = asked.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Select(n => levels.FirstOrDefault(l =>
                        string.Equals(l.Name.Trim(), n, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(l.Name.Trim(), "Level " + n, StringComparison.OrdinalIgnoreCase)))
                    .Where(l => l != null && l.Id != source.Id).Distinct().ToList();
            }
            // Reached when every name failed to match, or when the only level named was the
            // source.
            if (targets.Count == 0)
            {
                throw new CapabilityBlockedException("no target level matched (levels: "
                    + string.Join(", ", levels.Select(l => l.Name)) + ")");
            }
            // Checks the total copy count before any plan exists. For example, 40 elements onto 5
            // levels is 200 copies, compared against MaxAnalysed.
            if (t.Elements.Count * targets.Count > MaxAnalysed)
            {
                throw new CapabilityBlockedException("that extension would create too many elements"
                    + " - select a smaller area or fewer levels");
            }
            // Only UniqueId strings are captured by the Apply closure, which looks them up again
            // on its own document argument.
            var uids = t.Elements.Select(e => e.UniqueId).ToList();
            var targetIds = targets.Select(l => l.UniqueId).ToList();
            // The scope goes on the card: with a scope label the elements are counted by category,
            // otherwise the exact count precedes the description unless the user selected them.
            var asked_ = Str(r["match_levels"]);
            // With a non-empty request the card names it and counts the elements by category name,
            // using "other" when there is no category, for example "the 2 set: 5 elements (3
            // Walls, 2 Doors)". Without a request it uses Describe, with the count in front unless
            // the targets came from the selection.
            var what = asked_.Length > 0
                ? "the " + asked_ + " set: " + t.Elements.Count + " elements ("
                    + string.Join(", ", t.Elements.GroupBy(e => e.Category?.Name ?? "other")
                        .Select(g => g.Count() + " " + g.Key)) + ")"
                : (t.FromSelection ? t.Describe() : t.Elements.Count + " " + t.Describe());
            var preview = "Copy: " + what + " from " + source.Name + " to " + targets.Count + " level(s): "
                + string.Join(", ", targets.Select(l => l.Name)) + ". A grid column/footing with the same "
                + "grid/column set is skipped on each level and listed afterwards; nothing is written "
                + "until you approve; openings are not copied - say so.";
            // Size equals the product checked against MaxAnalysed above, so it is the number of
            // copy attempts.
            var plan = new EditPlan
            {
                Title = "Copy " + t.Elements.Count + " element(s) to " + targets.Count + " level(s)",
                Size = t.Elements.Count * targets.Count,
                Apply = (d, _) =>
                {
                    // made counts copies that succeeded. refused counts failures of type
                    // ArgumentException or InvalidOperationException that had no matching family
                    // on the level. skipped collects a text entry for each such match.
                    var made = 0; var refused = 0; var skipped = new List<string>();
                    foreach (var uid in uids)
                    {
                        // The original is looked up once per element and reused for every target
                        // level.
                        var original = d.GetElement(uid);
                        foreach (var lt in targetIds)
                        {
                            var level = (Level)d.GetElement(lt);
                            try
                            {
                                // The translation is along Z only: target elevation minus source
                                // elevation. A source at 0 and a target at 10 moves the copy up 10
                                // internal units, with X and Y unchanged.
                                var copyIds = ElementTransformUtils.CopyElements(d, new[] { original.Id },
                                    d, Transform.CreateTranslation(
                                    new XYZ(0, 0, level.Elevation - ((Level)doc.GetElement(source.UniqueId)).Elevation)),
                                    new CopyPasteOptions());
                                // A single id was copied, so the first returned id is taken as its
                                // copy.
                                var copy = d.GetElement(copyIds.First());
                                // Walls go through Rehost, which takes the target as base constraint,
                                // keeps the original's base offset and releases a top constraint.
                                // Otherwise Rehost is only used for elements that carry a host id.
                                if (copy.Category != null && copy.Category.Id.Value == (long)BuiltInCategory.OST_Walls)
                                {
                                    // made is counted whether or not Rehost found a parameter it
                                    // could write, because its bool result is not read here.
                                    Rehost(copy, original, level);
                                }
                                else if (copy.get_Parameter(BuiltInParameter.HOST_ID_PARAM) != null)
                                {
                                    // A rehostable element must land ON the target level, not
                                    // wherever its copied offset puts it on the source.
                                    Rehost(copy, original, level);
                                }
                                made++;
                            }
                            catch (Exception e)
                            {
                                // An instance of the same family already on this level is named
                                // rather than doubled.
                                var gs = original.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM)?.AsValueString()
                                    ?? "";
                                // A failed copy is treated as a duplicate when another
                                // FamilyInstance has a family name equal to the original's family
                                // parameter text and sits on the target level.
                                var name = original.Name ?? "";
                                var same = new FilteredElementCollector(d).OfClass(typeof(FamilyInstance))
                                    .Cast<FamilyInstance>()
                                    .Any(i => i.Id != original.Id && i.Symbol.FamilyName == gs
                                        && i.LevelId == level.Id);
                                if (same)
                                {
                                    // The entry combines the family text, the original's name and
                                    // the level name.
                                    skipped.Add("grid " + gs + " column " + name + " on " + level.Name);
                                }
                                else if (e is ArgumentException or InvalidOperationException)
                                {
                                    // Other failures of these two types are only counted, and the
                                    // loop goes on to the next level.
                                    refused++;
                                }
                                else
                                {
                                    // Any other exception leaves Apply, so the copies still left
                                    // in the loop are not attempted.
                                    throw;
                                }
                            }
                        }
                    }
                    // Example result: "extended 8 copies; skipped 1 duplicates: grid X column Y on
                    // Level 2 (2 stayed on their origin level)".
                    return "extended " + made + " copies" + (skipped.Count > 0
                            ? "; skipped " + skipped.Count + " duplicates: " + string.Join(", ", skipped)
                            : "")
                        + (refused > 0 ? " (" + refused + " stayed on their origin level)" : "");
                }
            };
            return (preview, plan);
        }

        /// <summary>
        /// Move a copied level-based element onto the target level, keeping the original's
        /// offset: walls (base constraint + base offset, a top constraint is released so the
        /// original's unconnected height is kept), floors (level + height offset), and families
        /// (level + host offset or elevation, or schedule level + elevation). Elements with no
        /// writable pair stay where they were put.
        /// </summary>
        private static bool Rehost(Element e, Element original, Level to)
        {
            // Any exception below falls into the empty catch and gives false. Parameters already
            // set before the throw keep their new values.
            try
            {
                if (e is Wall)
                {
                    // bc and bo are used without a null check, so a wall without them throws into
                    // the catch and the method returns false.
                    var bc = e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                    var bo = e.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                    var top = e.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    // Height and base offset come from the original, and each is 0 when its
                    // parameter is missing.
                    double height = original.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;
                    double off = original.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
                    // A top constraint would tie the copy to the source's top level: release it
                    // and keep the original's unconnected height.
                    if (top != null && top.AsElementId() != ElementId.InvalidElementId)
                    {
                        // The top constraint is released first, then the copy's unconnected height
                        // is set to the original's.
                        top.Set(ElementId.InvalidElementId);
                        e.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(height);
                    }
                    // Base constraint before base offset, so the wall ends on the target level at
                    // the original's offset.
                    bc.Set(to.Id);
                    bo.Set(off);
                    return true;
                }
                // Floors and level-based families: the named parameter pairs (level + its offset).
                var pairs = new[]
                {
                    (BuiltInParameter.LEVEL_PARAM, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM),
                    (BuiltInParameter.FAMILY_LEVEL_PARAM,
                        BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM),
                    (BuiltInParameter.FAMILY_LEVEL_PARAM,
                        BuiltInParameter.INSTANCE_ELEVATION_PARAM),
                    (BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
                        BuiltInParameter.INSTANCE_ELEVATION_PARAM),
                };
                // The first pair whose level and offset parameters both exist and are writable
                // wins. Floors use LEVEL_PARAM; families try host offset, then elevation, then
                // schedule level with elevation.
                foreach (var (lp, op) in pairs)
                {
                    var lev = e.get_Parameter(lp);
                    var off = e.get_Parameter(op);
                    if (lev != null && !lev.IsReadOnly && off != null && !off.IsReadOnly)
                    {
                        // The offset carried over is the original's value for the same parameter,
                        // or the copy's own value if the original lacks it.
                        double carry = original.get_Parameter(op)?.AsDouble() ?? off.AsDouble();
                        lev.Set(to.Id);
                        off.Set(carry);
                        return true;
                    }
                }
            }
            catch
            {
            }
            // Reached for non-wall elements with no writable pair, and after any caught exception.
            return false;
        }

        /// <summary>
        /// Floors (or ceilings) on the selected placed rooms, of the asked type or the model's
        /// default: the card names the rooms and nothing is written until approved.
        /// </summary>
        private static (string Preview, EditPlan Plan) PlanFromRooms(Document doc, Targets t, JsonObject r, bool ceilings)
        {
            var ids = t.Elements;
            // Only Room objects with positive area and a location count; any other selected
            // element is ignored.
            var rooms = ids.OfType<Autodesk.Revit.DB.Architecture.Room>().Where(x => x.Area > 0 && x.Location != null)
                .ToList();
            if (rooms.Count == 0)
            {
                throw new CapabilityBlockedException("Pixy: no placed rooms in the selection (or nothing active)");
            }
            // The type is matched by trimmed name, ignoring case, and the first match wins. A name
            // with no match blocks the request and lists up to 25 loaded type names.
            var asked = Str(r["match_type"]);
            var types = new FilteredElementCollector(doc).WhereElementIsElementType()
                .OfCategory(ceilings ? BuiltInCategory.OST_Ceilings : BuiltInCategory.OST_Floors)
                .Cast<ElementType>().ToList();
            var type = asked.Length > 0
                ? types.FirstOrDefault(x => string.Equals(x.Name.Trim(), asked, StringComparison.OrdinalIgnoreCase))
                : null;
            if (asked.Length > 0 && type == null)
            {
                throw new CapabilityBlockedException("no "
                    + (ceilings ? "ceiling" : "floor") + " type named '" + asked
                    + "' (loaded: " + string.Join(", ", types.Take(25).Select(x => x.Name)) + ")");
            }
            // Fallback order: the asked type, then the model default for the group, then the first
            // loaded type of the category, and otherwise the request is blocked.
            var typeId = type?.Id ?? doc.GetDefaultElementTypeId(ceilings
                ? ElementTypeGroup.CeilingType : ElementTypeGroup.FloorType);
            if (typeId == ElementId.InvalidElementId)
            {
                typeId = types.FirstOrDefault()?.Id
                    ?? throw new CapabilityBlockedException("no " + (ceilings ? "ceiling" : "floor")
                        + " type is loaded in the model");
            }
            // A ceiling sits at a height above its room's level: 2.7 m unless asked otherwise.
            var height = ceilings ? Meters(r["room_height"],
                UnitUtils.ConvertToInternalUnits(2.7, UnitTypeId.Meters)) : 0;
            var tName = doc.GetElement(typeId).Name;
            // Room UniqueIds are captured so Apply can look each room up again.
            var uids = rooms.Select(x => x.UniqueId).ToList();
            // Example card: "New ceilings of type X on 4 placed rooms, 2.7 m above the level: …",
            // with the height formatted to at most two decimals.
            var preview = "New " + (ceilings ? "ceiling" : "floor") + "s of type " + tName
                + " on " + rooms.Count + " placed rooms" + (ceilings
                ? ", " + UnitUtils.ConvertFromInternalUnits(height, UnitTypeId.Meters)
                    .ToString("0.##") + " m above the level"
                : "") + ": " + Sample(rooms.Select(rm => rm.Name), rooms.Count);
            // Size counts rooms, although one room can yield several loops and so several created
            // elements.
            var plan = new EditPlan
            {
                Title = (ceilings ? "Ceilings" : "Floors") + " on " + rooms.Count + " rooms",
                Size = rooms.Count,
                Apply = (d, _) =>
                {
                    int n = 0, refused = 0;
                    var skipped = new List<string>();
                    foreach (var uid in uids)
                    {
                        // A uid that no longer resolves to a Room is passed over without any entry
                        // in the result.
                        if (d.GetElement(uid) is not Autodesk.Revit.DB.Architecture.Room rm)
                        {
                            continue;
                        }
                        // Each closed boundary ring becomes its own single-loop list, so every
                        // ring is created as a separate element rather than as holes in one
                        // element.
                        var res = BuildLoops(rm.GetBoundarySegments(new SpatialElementBoundaryOptions()), ceilings);
                        foreach (var loop in res.Loops)
                        {
                            try
                            {
                                var curves = loop;
                                // The element is created on the room's own level with the chosen
                                // type.
                                Element made = ceilings
                                    ? Ceiling.Create(
                                        d, curves, typeId, rm.LevelId)
                                    : Floor.Create(d, curves, typeId, rm.LevelId);
                                // Floors carry a height of 0, and the null-conditional skips
                                // elements that have no ceiling-height parameter.
                                made.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(height);
                                n++;
                            }
                            catch (Exception e)
                            {
                                // The recorded message keeps only its first line.
                                refused++;
                                // Name the room and carry on: one failure never aborts the batch.
                                skipped.Add(rm.Name + ": " + e.GetType().Name
                                    + (e.Message.Length > 0 ? " - " + e.Message.Split('\n')[0] : ""));
                            }
                        }
                        // Dropped rings are reported after the room's loops have been tried.
                        if (res.UnclosedSegments > 0)
                        {
                            skipped.Add(rm.Name + ": " + res.UnclosedSegments + " boundary segment(s) dropped (unclosed or empty)");
                        }
                    }
                    // Example: "3 floors, skipped: Room A: ArgumentException - …; Room B: 2
                    // boundary segment(s) dropped (unclosed or empty)".
                    return n + (ceilings ? " ceilings" : " floors")
                        + (skipped.Count > 0 ? ", skipped: " + string.Join("; ", skipped) : "");
                }
            };
            return (preview, plan);
        }

        /// <summary>
        /// Saves the active view as a PNG through ReadAsync and returns the file path and a
        /// caption.
        /// </summary>
        public Task<CapabilityResult> CaptureActiveViewAsync(CancellationToken cancel)
        {
            return ReadAsync<CapabilityResult>(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                var view = doc?.ActiveView;
                if (doc == null || view == null)
                {
                    return Failed("no open view to capture");
                }
                // Schedules and the browser view types are refused before any export.
                if (view is ViewSchedule || view.ViewType == ViewType.ProjectBrowser
                    || view.ViewType == ViewType.SystemBrowser)
                {
                    return Failed("this view has no picture to capture - open a plan, section, elevation or 3D view");
                }
                var dir = Path.Combine(Path.GetTempPath(), "PixyViewCapture");
                Directory.CreateDirectory(dir);
                // Earlier captures are deleted as far as possible, and files that cannot be
                // deleted are left alone.
                foreach (var old in Directory.GetFiles(dir))
                {
                    try
                    {
                        File.Delete(old);
                    }
                    catch
                    {
                    }
                }
                var path = Path.Combine(dir, "view_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // The export fits the view horizontally at 1024 pixels and writes PNG for both
                // hidden-line/wireframe and shadowed views.
                var options = new ImageExportOptions
                {
                    ExportRange = ExportRange.CurrentView,
                    ZoomType = ZoomFitType.FitToPage,
                    FitDirection = FitDirectionType.Horizontal,
                    PixelSize = 1024,
                    ImageResolution = ImageResolution.DPI_150,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    FilePath = path
                };
                doc.ExportImage(options);
                // The image is found by listing the folder's PNGs, newest write time first, not by
                // reusing the given path.
                var image = Directory.GetFiles(dir, "*.png")
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
                if (image == null)
                {
                    return Failed("the view export wrote no image");
                }
                var text = "Captured the " + view.ViewType + " '" + view.Name + "' as an image.";
                var data = new JsonObject { ["path"] = image };
                data["caption"] = view.ViewType + " '" + view.Name + "'";
                return Done(text, data, null);
            }, cancel, 90);
        }

        /// <summary>
        /// Runs ScheduleExportJob.Run for the request through ReadAsync with the value 120.
        /// </summary>
        public Task<CapabilityResult> ExportAsync(JsonObject request, CancellationToken cancel)
        {
            return ReadAsync<CapabilityResult>(new ScheduleExportJob { request = request }.Run, cancel, 120);
        }

        /// <summary>
        /// A room's boundary as closed loops, one loop per boundary ring. A ring whose segments do
        /// not close (or that has none) is dropped and its segments counted as unclosed.
        /// </summary>
        private static (List<IList<CurveLoop>> Loops, int UnclosedSegments) BuildLoops(IList<IList<BoundarySegment>> rings, bool ceilings)
        {
            var loops = new List<IList<CurveLoop>>();
            var unclosed = 0;
            // A null ring list is treated as empty, which returns no loops and zero unclosed
            // segments.
            foreach (var ring in rings ?? new List<IList<BoundarySegment>>())
            {
                var loop = new CurveLoop();
                try
                {
                    // When Append throws, for example because curves do not join end to start, the
                    // ring's whole segment count is added to unclosed.
                    foreach (var segment in ring) loop.Append(segment.GetCurve());
                }
                catch { unclosed += ring.Count; continue; }
                // An empty ring adds 0, and an open loop adds its segment count; a four-segment
                // ring that fails to return to its start adds 4.
                if (ring.Count == 0 || loop.IsOpen()) { unclosed += ring.Count; continue; }
                loops.Add(new List<CurveLoop> { loop });
            }
            return (loops, unclosed);
        }

        /// <summary>
        /// A null name becomes "unnamed", each invalid file-name character becomes '_', and the
        /// result is trimmed, so "A/B " becomes "A_B".
        /// </summary>
        private static string Safe(string name)
        {
            return string.Concat((name ?? "unnamed")
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        }

        /// <summary>
        /// Runs Standards with the request and token through ReadAsync, passing true as the third
        /// argument.
        /// </summary>
        public Task<JsonNode> CheckStandardsAsync(JsonObject request, CancellationToken cancel)
        {
            return ReadAsync<JsonNode>(app => Standards(app, request, cancel), cancel, true);
        }
    }
}
