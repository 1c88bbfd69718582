/*
 * Bundles small request objects for a Revit companion host, each built with its fields filled in
 * and then run against a Revit document or UI application. Two of them create elements: one draws
 * an interior elevation marker and views for each room, and the other places family instances from
 * the library. Both record every new element in an UndoLog and build their summary text from it.
 * Others match family symbols by normalised name, test plan levels, or measure points against a
 * wall face. The rest read the model into a TaskCompletionSource, set or check the selection,
 * start a tool animation, or collect wall side faces for a writer callback.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using PetCompanion.Core.Chat;
using Tortabex.Animation;
using Tortabex.Pet.ToolSettings;


namespace Tortabex.Pet;

internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis,
    ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings,
    ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution, ICompanionSelection,
    ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio,
    ICompanionSettingsCatalogue, ICompanionToolInputs, ICompanionToolFaceInputs,
    ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
{
    private sealed partial class ElevationMarkerJob
    {
        /// <summary>
        /// Each row names a room, the plan view to host its elevations, and the base name for those
        /// views; the ids are looked up with Document.GetElement, so they are unique ids.
        /// </summary>
        public List<(string roomUid, string viewUid, string name)> rows;
        /// <summary>
        /// View family type id passed to CreateElevationMarker, together with scale.
        /// </summary>
        public ElementId vftId;
        public int scale;

        /// <summary>
        /// Rows whose room or plan can't be found, or whose room has no bounding box, are counted
        /// as skipped. So is any row whose marker or elevation creation throws. The views already
        /// created for that row stay in the log.
        /// </summary>
        internal string DrawElevationMarkers(Document d, UndoLog log)
        {
            // About 0.98 ft in Revit's internal feet; it pads the crop box on every side and
            // extends the far clip.
            double margin = UnitUtils.ConvertToInternalUnits(0.3, UnitTypeId.Meters);
            // Existing view names, compared without case, so new names can be made unique without
            // Revit rejecting them; names given in this run are added too.
            var names = new HashSet<string>(
                new FilteredElementCollector(d).OfClass(typeof(View))
                    .Cast<View>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            int skipped = 0;
            foreach (var (roomUid, viewUid, name) in rows)
            {
                if (d.GetElement(roomUid) is not Room room || d.GetElement(viewUid) is not ViewPlan plan)
                { skipped++; continue; }
                var b = room.get_BoundingBox(null);
                if (b is null) { skipped++; continue; }

                // Only the z of this point is used. A room without a location point falls back to
                // its bounding-box centre.
                var inPlan = (room.Location as LocationPoint)?.Point ?? (b.Min + b.Max) / 2;
                // The marker sits at the room centre in plan; the room's own z
                // keeps the elevation's crop box on the room rather than an
                // arbitrary height above it.
                var pt = new XYZ((b.Min.X + b.Max.X) / 2, (b.Min.Y + b.Max.Y) / 2, inPlan.Z);

                ElevationMarker marker;
                try
                {
                    marker = ElevationMarker.CreateElevationMarker(d, vftId, pt, scale);
                    log.Added(marker);

                    // All eight corners of the room's bounding box (2 x 2 x 2), later mapped into
                    // each elevation's frame.
                    var locCorners = new[] { b.Min.X, b.Max.X }.SelectMany(x =>
                        new[] { b.Min.Y, b.Max.Y }.SelectMany(y =>
                            new[] { b.Min.Z, b.Max.Z }.Select(z => new XYZ(x, y, z))));
                    var corners = locCorners.ToList();

                    // A marker has at most four sides to look from; unavailable indices are
                    // skipped rather than treated as failures.
                    for (int i = 0; i < Math.Min(4, marker.MaximumViewCount); i++)
                    {
                        if (!marker.IsAvailableIndex(i)) continue;
                        var view = marker.CreateElevation(d, plan.Id, i);
                        log.Added(view);

                        // The name says which side it looks at.
                        string baseName = name + " - " + Facing(-view.ViewDirection);
                        // The first clash tries suffix 2, then 3, and so on. For example, "Office
                        // - North" taken gives "Office - North2".
                        string unique = baseName; int seq = 2;
                        while (names.Contains(unique))
                        { unique = $"{name} - {Facing(-view.ViewDirection)}{seq}"; seq++; }
                        // If Revit still rejects the name, the view keeps its generated name and
                        // the set stays unchanged.
                        try { view.Name = unique; names.Add(unique); } catch { /* generated name may collide */ }

                        try
                        {
                            // The crop box is in the view's own frame; the size
                            // must be measured along the VIEW's axes. Sizing a
                            // north–south elevation of a 50 m office building in
                            // world X makes it 50 m wide and 3 m deep.
                            var act = view.CropBox;
                            // Mapping the corners by the inverse transform gives coordinates along
                            // the view's own X, Y and depth axes. If the corners span -5..5 in
                            // view X, the crop becomes about -5.98..5.98 after the margin.
                            var toView = act.Transform.Inverse;
                            var cv = corners.Select(toView.OfPoint).ToList();
                            view.CropBoxActive = true;
                            view.CropBox = new BoundingBoxXYZ
                            {
                                Transform = act.Transform,
                                Min = new XYZ(cv.Min(p => p.X) - margin, cv.Min(p => p.Y) - margin, act.Min.Z),
                                Max = new XYZ(cv.Max(p => p.X) + margin, cv.Max(p => p.Y) + margin, act.Max.Z),
                            };

                            // Far clip just past the room's own depth.
                            double depth = cv.Max(p => Math.Abs(p.Z));
                            // The far-clipping parameter is switched on before its offset is set;
                            // a missing parameter is skipped by the null-conditional.
                            view.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING)?.Set(2);
                            view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)?.Set(depth + margin);
                        }
                        catch (Exception ex) { PetLog($"  سेット crop on {name} failed: {ex.Message}"); }
                    }
                }
                catch (Exception ex) { skipped++; PetLog($"  elevation for {name} failed: {ex.Message}"); }
            }
            // Counts only logged elements that are views, so markers are left out; the room count
            // is the number of rows less those skipped.
            int created = log.Created.Count(uid => d.GetElement(uid) is View);
            return $"Added {created} interior elevations, {rows.Count - skipped} rooms."
                + (skipped > 0 ? $" {skipped} rooms were skipped." : "");
        }
    }

    /// <summary>
    /// want is compared against Norm output, so it must already be in the same normalised form.
    /// </summary>
    private sealed class FamilyNameMatch
    {
        public string want = null!;

        /// <summary>
        /// Matches either "family type" or the type name alone.
        /// </summary>
        internal bool IsExact(FamilySymbol s) =>
            Norm(s.FamilyName + " " + s.Name) == want || Norm(s.Name) == want;

        internal bool ContainsName(FamilySymbol s) =>
            Norm(s.FamilyName + " " + s.Name).Contains(want);

        /// <summary>
        /// Every space-separated word of want must appear somewhere in the family, type and
        /// category text. A missing category adds nothing, and an empty word from doubled spaces
        /// matches anything.
        /// </summary>
        internal bool HasAllWords(FamilySymbol s) =>
            want.Split(' ').All(w =>
                Norm(s.FamilyName + " " + s.Name + " " + s.Category?.Name).Contains(w));
    }

    private sealed class LibraryPlacement
    {
        public ElementId symbolId = null!;
        /// <summary>
        /// Each point carries a host element id, the insertion point and a level id.
        /// </summary>
        public List<(string Host, XYZ at, string Level)> points = null!;
        public bool hosted;
        public bool flip;
        public string what = null!;

        /// <summary>
        /// A symbol must be active before instances of it can be placed, hence the activation and
        /// regeneration first. Each point is tried on its own; failures are counted and only the
        /// first message is kept.
        /// </summary>
        internal string PlaceFromLibrary(Document d, UndoLog log)
        {
            var symbol = (FamilySymbol)d.GetElement(symbolId);
            if (!symbol.IsActive) { symbol.Activate(); d.Regenerate(); }

            int failed = 0; string? first = null;
            foreach (var (hostUid, at, levelUid) in points)
            {
                try
                {
                    var level = (Level)d.GetElement(levelUid);
                    var host = d.GetElement(hostUid);

                    // hosted chooses the overload that attaches the instance to the host.
                    // Otherwise it stands on the level alone, and a wall host only guides
                    // BesideWall.
                    var inst = hosted
                        ? d.Create.NewFamilyInstance(at, symbol, host, level, StructuralType.NonStructural)
                        : d.Create.NewFamilyInstance(at, symbol, level, StructuralType.NonStructural);
                    log.Added(inst);

                    if (!hosted && host is Wall plain)
                        BesideWall(d, inst, plain, at, flip);
                }
                catch (Exception ex) { failed++; if (first is null) first = ex.Message; }
            }

            // When nothing was created at all, the first error becomes the thrown error instead of
            // a zero-count summary.
            if (log.Created.Count == 0 && first is not null)
                throw new InvalidOperationException(first);
            return $"Placed {log.Created.Count} {what} from the library."
                + (failed > 0 ? $" {failed} could not be placed ({first})." : "");
        }
    }

    private sealed class RoomLevelFilter
    {
        public Room? room;
        /// <summary>
        /// room must be assigned before this is used as a filter.
        /// </summary>
        internal bool IsOnRoomLevel(ViewPlan p) => p.GenLevel.Id == room!.LevelId;
    }

    private sealed class WallFaceProbe
    {
        public BoundingBoxXYZ box = null!;
        public XYZ at = null!;
        public XYZ normal = null!;

        /// <summary>
        /// Yields two points at the given x, one at each Y extent of box, both at the height of at.
        /// </summary>
        internal IEnumerable<XYZ> CornersAt(double x) =>
            new[] { box.Min.Y, box.Max.Y }.Select(y => new XYZ(x, y, at.Z));

        /// <summary>
        /// Signed distance of c from at along normal. With at at the origin, normal (0,1,0) and c
        /// (3,2,0), the result is 2; the sign tells which side of the face c lies on.
        /// </summary>
        internal double Offset(XYZ c) => (c - at).DotProduct(normal);
    }

    /// <summary>
    /// Carries a model read into a TaskCompletionSource so the caller can await its result.
    /// </summary>
    private sealed class HostRead<T>
    {
        public CancellationToken token;
        public TaskCompletionSource<T> result = null!;
        public Func<UIApplication, T> read = null!;
        public bool preserveErrors;

        /// <summary>
        /// A cancelled request returns without touching result. TrySet calls mean a result already
        /// completed elsewhere is left as it was.
        /// </summary>
        internal void Run(UIApplication app)
        {
            if (token.IsCancellationRequested) return;
            try { result.TrySetResult(read(app)); }
            catch (Exception ex)
            {
                // Only an InvalidOperationException with preserveErrors set keeps its own message.
                // Every other failure becomes the same generic read error.
                result.TrySetException(preserveErrors && ex is InvalidOperationException
                    ? ex
                    : new InvalidOperationException("Revit could not read the model."));
            }
        }
    }

    private sealed class SelectionRequest
    {
        public string documentId = null!;
        public IReadOnlyList<string> elementIds = null!;
        public CancellationToken cancel;

        /// <summary>
        /// Checks run in order: an open document, the same document as requested, and then the
        /// limit. Any failure returns an empty selection with a reason.
        /// </summary>
        internal SelectionChange Apply(UIApplication app)
        {
            var ui = app.ActiveUIDocument;
            if (ui is null)
                return new SelectionChange(false, Array.Empty<string>(), "No Revit document is open.");
            if (DocumentId(ui.Document) != documentId)
                return new SelectionChange(false, Array.Empty<string>(), "The active Revit document has changed.");
            // The 500 limit counts the raw list before duplicates are removed.
            if (elementIds.Count > 500)
                return new SelectionChange(false, Array.Empty<string>(), "At most 500 elements can be selected at once.");

            var ids = new List<ElementId>();
            // Duplicates are dropped; for example, "12", "12", "40" gives two ids. One unparsable,
            // non-positive or absent id rejects the whole request before the selection changes.
            foreach (var text in elementIds.Distinct())
            {
                if (!long.TryParse(text, out long value) || value <= 0
                    || ui.Document.GetElement(new ElementId(value)) is null)
                    return new SelectionChange(false, Array.Empty<string>(), "One of the elements is not in this document.");
                ids.Add(new ElementId(value));
            }

            // Cancellation is checked last before the selection changes, so a cancelled request
            // leaves it untouched.
            cancel.ThrowIfCancellationRequested();
            ui.Selection.SetElementIds(ids);
            var now = ui.Selection.GetElementIds();
            // The selection is read back and compared as a set, so order doesn't matter; the
            // returned ids are what Revit actually selected.
            bool exact = new HashSet<ElementId>(now).SetEquals(ids);
            string[] selected = now.Select(i => i.Value.ToString(CultureInfo.InvariantCulture)).ToArray();
            string message = exact
                ? $"Selected {now.Count} elements in Revit."
                : "Revit did not select exactly the requested elements.";
            return new SelectionChange(exact, selected, message);
        }
    }

    private sealed class AnimationRequest
    {
        public Task<string>? played;

        /// <summary>
        /// Refuses with a reason if the window is hidden, the runner is busy or reports a blocker,
        /// or there is no animate button. A disabled but visible button also refuses.
        /// </summary>
        internal string Start(ToolBinder binder, Window window)
        {
            if (!window.IsVisible)
                return "The tool window is not open.";
            if (binder.Runner?.Busy?.Invoke() ?? false)
                return "The tool is busy.";
            string? blocker = binder.Runner?.Blocker?.Invoke();
            if (!string.IsNullOrWhiteSpace(blocker))
                return blocker;

            var button = FindAnimateButton(window);
            if (button is null)
                return "This tool has no animation.";
            if (!button.IsEnabled && button.IsVisible)
                return "The animation can't be started right now.";

            // The auto-play request is made before the click is raised, and its task is kept in
            // played for the caller.
            played = AnimationFramework.RequestAutoPlay();
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            return "Animation started.";
        }
    }

    private sealed class FacePick
    {
        public CancellationToken cancel;
        public string side = null!;
        public Func<UIApplication, IReadOnlyList<Reference>, CapabilityResult> writer = null!;

        /// <summary>
        /// Needs 1 to 100 selected elements, all of them walls. Each wall contributes its exterior
        /// or interior side faces, and the total must not exceed 400 before writer runs.
        /// </summary>
        internal CapabilityResult Pick(UIApplication app)
        {
            var ui = app.ActiveUIDocument;
            if (ui is null)
                return CapabilityResult.Fail("No Revit document is open.");

            var ids = ui.Selection.GetElementIds();
            if (ids.Count == 0 || ids.Count > 100)
                return CapabilityResult.Fail("Select between 1 and 100 walls first.");

            var walls = ids.Select(id => ui.Document.GetElement(id)).OfType<Wall>().ToArray();
            if (walls.Length != ids.Count)
                return CapabilityResult.Fail("Only walls can be selected for this.");

            var faces = new List<Reference>();
            int exterior = 0, interior = 0;
            foreach (var wall in walls)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    // For "facing", ExteriorFacesView chooses per wall. Any other value picks
                    // exterior only when it is "exterior", so anything else means interior.
                    bool outside = side == "facing" ? ExteriorFacesView(ui, wall) : side == "exterior";
                    if (outside) exterior++; else interior++;

                    var refs = HostObjectUtils.GetSideFaces(wall,
                        outside ? ShellLayerType.Exterior : ShellLayerType.Interior);
                    // One wall without side faces fails the whole pick.
                    if (refs.Count == 0)
                        return CapabilityResult.Fail("A selected wall has no side face.");
                    faces.AddRange(refs);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    return CapabilityResult.Fail("The faces of a selected wall can't be read.");
                }
            }

            if (faces.Count > 400)
                return CapabilityResult.Fail("Too many faces; select fewer walls.");

            var result = writer(app, faces);
            // Only the "facing" mode appends which side was used, and only when writer succeeded.
            if (side != "facing" || result.Failed)
                return result;

            // For example, two walls read as exterior and one as interior gives "a mix of exterior
            // and interior faces".
            string which = exterior > 0 && interior > 0 ? "a mix of exterior and interior faces"
                : exterior > 0 ? "the exterior faces"
                : "the interior faces";
            return result with { Message = result.Message + " Used " + which + "." };
        }
    }

    private sealed partial class ContextPick
    {
        /// <summary>
        /// Reads the candidate context elements for the tool from the application.
        /// </summary>
        public Func<UIApplication, IEnumerable<Element>> contextReader = null!;
        public Element[] picked = null!;
        public string toolId = null!;
    }

} // PetHostInspection
