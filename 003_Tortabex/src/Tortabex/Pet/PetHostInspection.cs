using System.Text.Json.Nodes;
using System.Globalization;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;
using BoundarySegment = Autodesk.Revit.DB.BoundarySegment;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet;

internal sealed partial class PetHostInspection
    : ICompanionHostInspection, ICompanionProjectAnalysis, ICompanionProjectInventory,
      ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory,
      ICompanionActivity, ICompanionExecution, ICompanionSelection,
      ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio,
      ICompanionSettingsCatalogue, ICompanionToolInputs, ICompanionToolFaceInputs,
      ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
{
    // Session scope: the plugin assembly is loaded once per session. Restarting Revit reloads the assembly and
    // deliberately starts over. Forget the session marker before Revit clears its document; the next document's
    // marker differs. Otherwise closing a renamed or moved document and creating another document at the same path
    // would reuse the old session.
    private static bool ClosingHooked;
    private const int MaxAnalysed = 2000;
    private const int MaxCompared = 300;
    private const int QueryLimit = 60000;
    public IReadOnlyList<string> SettingsTools => ToolSettings.ToolSchemas.All.Keys.OrderBy(id => id).ToArray();
    public IReadOnlyList<ToolLifecycleSnapshot> ReadToolLifecycles() => InteractiveToolLifecycle.Read();

    // Marker for this document in the current plugin session. A plugin restart reloads its statics and forgets all
    // sessions.
    private static string DocumentKey(Autodesk.Revit.DB.Document doc)
        => doc.CreationGUID.ToString("N") + "\u001f" + doc.PathName;

    private static string DocumentId(Autodesk.Revit.DB.Document doc)
    {
        // The closing handler removes entries under the same lock, so lookup and removal never
        // interleave.
        lock (DocumentGate)
        {
            // The closing handler is attached once per loaded assembly, and never again for later
            // documents, because one handler on the shared Application covers every document.
            if (!ClosingHooked)
            {
                // Forget the marker before Revit ends the document and reuses its memory.
                doc.Application.DocumentClosing += (_, args) => { lock (DocumentGate) DocumentSessions.Remove(DocumentKey(args.Document)); };
                ClosingHooked = true;
            }
            // The key joins the creation GUID and the path, so a saved copy or a moved file gets a
            // new key and with it a new session id.
            var key = DocumentKey(doc);
            // A missing key gets a fresh random id, so the same document asked twice in one
            // session returns the same id until it closes.
            if (!DocumentSessions.TryGetValue(key, out var id)) DocumentSessions[key] = id = Guid.NewGuid().ToString("N");
            return id;
        }
    }

    public Task<CapabilityResult> ReadScheduleStateAsync(CancellationToken cancel)
        => ReadAsync(app => ScheduleStudio.StudioHost.ReadCompanionState(app), cancel);
    public Task<CapabilityPreparation> PrepareScheduleAsync(CancellationToken cancel)
        => ReadAsync(app => ScheduleStudio.StudioHost.PrepareCompanion(app), cancel, preserveErrors: true);
    public async Task<CapabilityResult> MakeScheduleAsync(string plan, CancellationToken cancel)
    {
        try
        {
            var service = new ScheduleStudio.ApprovalService(new PetCompanion.Core.Ai.OpenAiCodexAuth());
            var run = await service.RebaseRunAsync(new PetCompanion.Core.Ai.LocalEasyIntegrationStore().AiJobsRoot, "CurrentThread", plan, cancel).ConfigureAwait(false);
            // The request token comes from the run's working file first, then the environment, and
            // falls back to an empty string.
            var request = new ScheduleStudio.ApprovalHost.ExecutionRequest(run.RunId, PetCompanion.Core.Xai.IntegrationRequestToken.ReadRequest(run.WorkingFilePath) ?? Environment.GetEnvironmentVariable("PIXY_INTEGRATION_TOKEN") ?? "");
            var result = await ScheduleStudio.StudioHost.ReadAsync(ui => ScheduleStudio.ApprovalHost.Execute(ui.Application, request)).ConfigureAwait(false);
            // A failed result is turned into an exception so it reaches the general handler and
            // its failure code.
            if (!result.Ok) throw new InvalidOperationException(result.Summary);
            return new CapabilityResult(result.Ok, result.Summary, result.Ok ? null : "make_schedule_failed");
        }
        catch (ScheduleStudio.ApprovalException ex) { return new CapabilityResult(false, ex.Message, ex.Code); }
        catch (OperationCanceledException ex) { return new CapabilityResult(false, ex.Message, "make_schedule_cancelled"); }
        catch (Exception ex) { return new CapabilityResult(false, ex.Message, "make_schedule_failed"); }
    }

    public async Task<IReadOnlyList<string>> RunnableToolsAsync(CancellationToken cancel)
    {
        // Execution availability is a Revit UI fact. Reuse the existing UI-thread bridge instead of a second bridge.
        var raw = await RibbonLicenseState.InspectAppliedStateAsync(cancel).ConfigureAwait(false);
        // Any one executable ribbon observation makes the shell tool runnable; none yields an
        // empty list.
        return raw.Any(observation => observation.Executable) ? [ToolSettings.PixyToolSettings.ShellId] : Array.Empty<string>();
    }

    public async Task<ExecutionPlan> PlanAsync(string toolId, IReadOnlyDictionary<string, string> values, CancellationToken cancel)
    {
        // Normal manual inputs can finish without Pet. A missing wall selection is handled by picking from the model.
        if (values.Count == 0)
            return Tortabex.Pet.Execution.PixyExecution.BeginAdjustment(toolId, values);
        // A non-null outcome means picking ran (or failed), and the plan returned carries that
        // summary with the wall-count code in place of a real adjustment.
        if (await PickSelectedWallsIfMissingAsync(toolId, cancel).ConfigureAwait(false) is { } outcome)
        {
            var category = BuiltInCategory.OST_Walls.ToString();
            return new ExecutionPlan(null, Tortabex.Pet.Execution.PixyExecution.WallCountCode, outcome.Summary,
                category, null, new[] { category }, null);
        }
        return Tortabex.Pet.Execution.PixyExecution.BeginAdjustment(toolId, values);
    }

    public Task<PetCompanion.Core.Chat.ExecutionReport> RunAsync(string planId, CancellationToken cancel)
        => Tortabex.Pet.Execution.PixyExecution.RunAsync(planId, cancel, null);
    public Task<PetCompanion.Core.Chat.ExecutionReport> RunWithProgressAsync(string planId, IProgress<string> progress, CancellationToken cancel)
        => Tortabex.Pet.Execution.PixyExecution.RunAsync(planId, cancel, progress);
    public Task<PetCompanion.Core.Chat.RevertReport> RevertAsync(string runId, CancellationToken cancel)
        => Tortabex.Pet.Execution.PixyExecution.RevertAsync(runId, cancel);

    public async Task<IReadOnlyList<ActivityEntry>> RecentAsync(int max, CancellationToken cancel)
        => (await PetHostActivity.Load(max, cancel).ConfigureAwait(false)).ToArray();

    public Task<IReadOnlyList<string>> OpenToolsAsync(CancellationToken cancel)
        => Task.FromResult(ToolSettings.PixyToolSettings.OpenToolIds());

    public void ClearSettingsHistory() => ToolSettings.PixyToolSettings.ClearHistory();
    public Task<ToolSettingsApplyResult> RestoreSettingsAsync(string toolId, CancellationToken cancel)
        => ToolSettings.PixyToolSettings.RestoreAsync(toolId, cancel);
    public Task<ToolSettingsView> ReadAsync(string toolId, CancellationToken cancel)
        => ToolSettings.PixyToolSettings.ReadAsync(toolId, cancel);
    public Task<ToolSettingsProposal> ProposeAsync(string toolId, IReadOnlyDictionary<string, string> values, CancellationToken cancel)
        => ToolSettings.PixyToolSettings.ProposeAsync(toolId, values, cancel);
    public Task<ToolSettingsApplyResult> ApplyAsync(string proposalId, CancellationToken cancel)
        => ToolSettings.PixyToolSettings.ApplyAsync(proposalId, cancel);

    public Task<SelectionChange> SetSelectionAsync(string documentId, IReadOnlyList<string> elementIds, CancellationToken cancel)
        => ReadAsync(app =>
        {
            cancel.ThrowIfCancellationRequested();
            var ui = app.ActiveUIDocument ?? throw new RevitReadException();
            var doc = ui.Document ?? throw new RevitReadException();
            // A caller holding an id from another or an earlier document is refused, so ids are
            // never applied to a model they did not come from.
            if (DocumentId(doc) != documentId) throw new RevitReadException();
            // Invalid clicks are ignored. This deliberately manipulates Revit selection only; model content is owned by the approval host.
            var ids = elementIds.Distinct(StringComparer.Ordinal).Where(text => long.TryParse(text, out _))
                .Select(text => new ElementId(long.Parse(text))).Where(id => doc.GetElement(id) != null).ToArray();
            var selection = ui.Selection;
            // Unparsable ids and ids not found in the document are dropped, so a list with only
            // bad ids clears the selection.
            if (ids.Length == 0) selection.SetElementIds([]);
            else if (selection.GetElementIds().Count != ids.Length || selection.GetElementIds().Any(id => !ids.Contains(id)))
                selection.SetElementIds(ids); // An identical selection burns no Revit undo step.
            return new SelectionChange(ids.Length, "model_selection");
        }, cancel);

    public Task<AccessInspection> ReadAccessAsync(CancellationToken cancel)
        => ReadAsync(
            app => new AccessInspection(DateTimeOffset.UtcNow, app.ActiveUIDocument != null,
                RibbonLicenseState.InspectAppliedState().Concat(DalvaLia.Core.AiSuiteRibbonState.InspectAppliedState()).ToArray()),
            cancel);
    public IReadOnlyList<string> AnimatableTools =>
        new[] { PetCompanion.Core.EasyTools.EasyToolContracts.AlignWalls, PetCompanion.Core.EasyTools.EasyToolContracts.AlignWallsToContext,
            PetCompanion.Core.EasyTools.EasyToolContracts.AlignWallsOnAxis, PetCompanion.Core.EasyTools.EasyToolContracts.AlignWallsOnAxisContext,
            PetCompanion.Core.EasyTools.EasyToolContracts.MakeWallsParallel, PetCompanion.Core.EasyTools.EasyToolContracts.MakeWallsParallelContext };
    /// Presses a tool's own live-preview button on its UI thread, exactly as though dragging
    /// its slider — the tool's native animation, not a fabricated one. Async so the play's
    /// one-second pacing between clips is awaited, not a frozen sleep.
    public async Task<CapabilityResult> AnimateAsync(string toolId, CancellationToken cancel)
    {
        try
        {
            // The outer await gets the dispatcher operation from the Revit thread; the inner await
            // waits for the click on the WPF dispatcher. With no dispatcher the result is a plain
            // false.
            var press = await (await ReadAsync(app => PetCompanion.Wpf.PetSession.DispatcherOrNull?.InvokeAsync(
                () =>
                {
                    var tool = PetCompanion.Core.EasyTools.EasyToolContracts.Find(toolId);
                    // With no main window handle or no known tool, no button is searched and the
                    // demo is reported as unavailable.
                    var button = app.MainWindowHandle != IntPtr.Zero && tool != null
                        ? FindAnimateButton(EasyToolContract.FindWindow(app.MainWindowHandle, tool)!) : null;
                    if (button == null) return false;
                    button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    return true;
                }).Task ?? Task.FromResult(false), cancel).ConfigureAwait(false)).ConfigureAwait(false);
            return new CapabilityResult(press, press ? "Playing the animation demo…" : "This window takes no animation demo.", press ? null : "no_animation");
        }
        catch (OperationCanceledException ex) { return new CapabilityResult(false, ex.Message, "animation_cancelled"); }
        catch (Exception ex) { return new CapabilityResult(false, ex.Message, "animation_failed"); }
    }

    private static Button? FindAnimateButton(DependencyObject root)
        => FindAnimateButton(root, visibleOnly: true) ?? FindAnimateButton(root, visibleOnly: false);

    private static Button? FindAnimateButton(DependencyObject? root, bool visibleOnly)
    {
        if (root == null) return null;
        // A button counts only when its Tag is an Action and its automation name equals the
        // preview name.
        if (root is Button b && b.Tag is Action && System.Windows.Automation.AutomationProperties.GetName(b) == PetCompanion.Core.EasyTools.EasyToolContracts.Preview
            && (b.IsVisible || !visibleOnly)) return b;
        // The logical tree is searched first and then the visual tree, since templated content may
        // appear only in the visual tree.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            if (FindAnimateButton(child, visibleOnly) is { } found) return found;
        // Only Visual and Visual3D nodes have visual children; for any other node the visual walk
        // is skipped because VisualTreeHelper would throw.
        var count = root is System.Windows.Media.Visual || root is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetChildrenCount(root) : 0;
        for (var i = 0; i < count; i++)
            if (FindAnimateButton(System.Windows.Media.VisualTreeHelper.GetChild(root, i), visibleOnly) is { } found) return found;
        return null;
    }

    public IReadOnlyList<string> FaceInputTools =>
        [PetCompanion.Core.EasyTools.EasyToolContracts.AlignWallsOnAxis, PetCompanion.Core.EasyTools.EasyToolContracts.AlignWalls,
            PetCompanion.Core.EasyTools.EasyToolContracts.AlignWallsToContext];

    /// The interior or exterior set, picked in the open tool's own 3-D view and fed to its
    /// gradient preview. Only the three functions with a face mode accept this; asking it of
    /// any other tool is refused rather than guessed.
    public async Task<CapabilityResult> SelectWallFacesAsync(string toolId, string side, CancellationToken cancel)
    {
        // Only the tools listed in FaceInputTools are accepted; any other id is refused before
        // Revit is touched.
        if (!FaceInputTools.Contains(toolId))
            return new CapabilityResult(false, "That function has no interior / exterior choice.", "function_refused");
        try
        {
            var doc = await ReadAsync(app => (ui: app.ActiveUIDocument, doc: app.ActiveUIDocument == null ? null : DocumentId(app.ActiveUIDocument.Document)), cancel).ConfigureAwait(false);
            // The UI document and its session id are read together on the Revit thread, so both
            // describe the same document.
            if (doc.ui is not { } ui || doc.doc is null)
                return new CapabilityResult(false, "Open Revit first.", "no_active_document");
            // Interior and exterior are different edges, so they need different reference trails;
            // and the LiveUpdate token lives only on the window Pet clicked for, so that window is
            // kept. Both are captured by the same bridge entry, and the token is read in the same
            // entry.
            const string selector = """
( (el) => { const tool = window.PetEasyTool; if (!tool || !el.closest('[aria-label="' + tool.ExactWindowName + '"]')) return false; el.removeAttribute('data-pet-face-request'); return el.getAttribute('aria-label') === tool.LiveUpdate && !el.disabled; } );
""";
            var (request, _) = await PetCompanion.Wpf.PetSession.InteractiveAutomationBridge!
                .BeginAutomationRequestAsync(toolId, fn => ReadAsync(fn, cancel), doc.doc,
                    PetCompanion.Core.EasyTools.EasyToolContracts.FaceModeFocus(side), selector, "Click", cancel).ConfigureAwait(false);
            // A request without a token means the tool window did not grant the control, so
            // nothing is completed.
            if (!request.TryGetValue("token", out var token))
                return new CapabilityResult(false, "The open tool did not grant a preview control.", "face_grant_refused");
            // The completion is started and not awaited; the reply only says the picking has
            // begun.
            _ = PetCompanion.Wpf.PetSession.InteractiveAutomationBridge?.CompleteAutomationAsync(token, true, new System.Text.Json.Nodes.JsonObject(), cancel);
            return new CapabilityResult(true, $"Picking the {side} faces in the tool's window.", "face_selection");
        }
        catch (Exception ex) { return new CapabilityResult(false, ex.Message, "face_selection_failed"); }
    }

    // True when the wall's exterior face is turned towards the viewer of the active view, or when that cannot be read.
    private static bool ExteriorFacesView(UIDocument ui, Wall wall)
    {
        try
        {
            var view = ui.ActiveView;
            var reference = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior).FirstOrDefault();
            // No active view, no exterior side face, or a non-face geometry counts as facing the
            // viewer, so the caller's check does not block.
            if (view == null || reference == null || wall.GetGeometryObjectFromReference(reference) is not Face face)
                return true;
            var box = face.GetBoundingBox();
            // The normal is taken at the centre of the face's UV box; for a curved face another
            // point could give another direction.
            var middle = new UV((box.Min.U + box.Max.U) / 2, (box.Min.V + box.Max.V) / 2);
            var normal = face.ComputeNormal(middle);
            var point = face.Evaluate(middle);
            // A perspective view uses the direction from the face point to the eye; any other view
            // uses its fixed view direction.
            var towardViewer = view is View3D { IsPerspective: true } view3D
                ? (view3D.GetOrientation().EyePosition - point).Normalize()
                : view.ViewDirection;
            // A zero dot product, meaning a face seen edge on, counts as facing the viewer.
            return normal.DotProduct(towardViewer) >= 0;
        }
        catch { return true; }
    }

    /// Picking the wall around which Revit will run the upcoming preview, shaped as Pet's
    /// own boundary. The wall, its type name, the chain thickness for the two context tools,
    /// and the measured gradient reference — a face picked in the 3-D view when that plane
    /// crosses the chain, otherwise the solved gradient plane itself.
    ///
    /// The face case must derive its spans from that same plane.
    public async Task<CapabilityResult> ReadToolInputsAsync(string toolId, CancellationToken cancel)
    {
        if (!FaceInputTools.Contains(toolId))
            return new CapabilityResult(false, "That function takes no wall or face input.", "function_refused");
        try
        {
            var doc = await ReadAsync(app => (ui: app.ActiveUIDocument, doc: app.ActiveUIDocument == null ? null : DocumentId(app.ActiveUIDocument.Document)), cancel).ConfigureAwait(false);
            if (doc.ui is not { } ui || doc.doc is null)
                return new CapabilityResult(false, "Open Revit first.", "no_active_document");
            const string selector = """
( (el) => window.PetEasyTool && !!el.closest('[aria-label="' + window.PetEasyTool.ExactWindowName + '"]') );
""";
            var (request, _) = await PetCompanion.Wpf.PetSession.InteractiveAutomationBridge!
                .BeginAutomationRequestAsync(toolId, toolCode => ReadAsync(app =>
                {
                    // The document is checked again inside the bridge callback because the user
                    // may have switched documents between the first read and this one.
                    if (app.ActiveUIDocument is not { } widUi || DocumentId(widUi.Document) != doc.doc)
                        throw new InvalidOperationException("The open document changed before Pet read the wall reference.");
                    // Only the first selected id is used, and it must resolve to a wall.
                    if (!PetCompanion.Core.EasyTools.EasyToolContracts.IsEasyTool(toolCode)
                        || !long.TryParse(widUi.GetSelectionIds().FirstOrDefault()?.Value.ToString(), out var wallId)
                        || widUi.Document.GetElement(new ElementId(wallId)) is not Wall tempWall)
                        throw new InvalidOperationException("Pick the wall around which Revit should run this preview.");
                    if (!ExteriorFacesView(widUi, tempWall))
                        throw new InvalidOperationException("Pick the other Revit view so Pet can read the exterior-face direction.");
                    // The view image is read and its result dropped.
                    _ = TryHostViewImage(widUi.Document, widUi.ActiveView, out _);
                    var sideCode = PetCompanion.Core.Chat.AlignWallsPlan.SideFromCode(toolCode);
                    if (sideCode == null) throw new InvalidOperationException("This tool is not part of Pet's Align and Parallel Walls selection.");
                    var sideLabel = sideCode == "context_exterior" ? "Exteriorfaces" : "Interiorfaces";
                    var name = tempWall.WallType is { } wt ? wt.Name?.Trim() : null;
                    var relationship = PetCompanion.Core.Chat.AlignWallsPlan.RelationshipFromCode(toolCode) ?? PetCompanion.Core.Chat.AlignWalls.Relationship.Same;
                    var width = (double?)null;
                    if (PetCompanion.Core.Chat.AlignWallsPlan.NeedsFaceChoice(toolCode))
                    {
                        var side = PetCompanion.Core.EasyTools.EasyToolContracts.ParseFaceMode(toolCode);
                        // The chain is the wall plus the walls joined at either end where joins
                        // are allowed, with duplicates removed by id.
                        var current = (WallUtils.IsWallJoinAllowedAtEnd(tempWall, 0) && tempWall.Location is LocationCurve startCurve ? startCurve.get_ElementsAtJoin(0).OfType<Wall>() : [])
                            .Concat(WallUtils.IsWallJoinAllowedAtEnd(tempWall, 1) && tempWall.Location is LocationCurve endCurve ? endCurve.get_ElementsAtJoin(1).OfType<Wall>() : [])
                            .Concat([tempWall]).DistinctBy(w => w.Id.Value).ToArray();
                        width = tempWall.Width;
                        // The direction is built from the angle to the Y axis, so (−sin, cos, 0)
                        // is a horizontal unit vector; a wall whose curve is not a line uses angle
                        // 0, giving (0, 1, 0).
                        var direction = new XYZ(-Math.Sin(tempWall.Location is LocationCurve { Curve: Line c } ? c.Direction.AngleTo(XYZ.BasisY) : 0), Math.Cos(tempWall.Location is LocationCurve { Curve: Line wallCurve } ? wallCurve.Direction.AngleTo(XYZ.BasisY) : 0), 0);
                        // Exterior mode flips the direction, so the plane built below faces the
                        // other side.
                        if (side == FaceMode.Exterior) direction = direction.Negate();
                        Line line = Line.CreateBound(XYZ.Zero, new XYZ(100, 0, 0));
                        Plane plane = Plane.CreateByOriginAndBasis(line.GetEndPoint(0), direction, new XYZ(0, 0, 1));
                        var (group, normalized) = ExecutionHost.SelectedExteriorFaceReference(widUi.Document, plane,
                            side == FaceMode.Exterior, WallSketchPlacement.Create(widUi.ActiveView, tempWall));
                        var context = AlignWallsPlan.SelectedContext(tempWall, current, group,
                            normalized, width.Value);
                        if (context.Kind == AlignWallsPlan.SelectionKind.GradientFace)
                            width = context.TotalThickness;
                        if (context.Kind == AlignWallsPlan.SelectionKind.GradientFace && context.Faces is { } chosenFace && sideCode != null
                            && PetCompanion.Wpf.PetSession.InteractiveAutomationBridge is { } bridge)
                        {
                            var geometry = widUi.Document.GetElement(chosenFace);
                            var face = geometry?.GetGeometryObjectFromReference(context.FaceReference);
                            double vertical, horizontal;
                            if (face is PlanarFace planarFace)
                            {
                                // Vertical is the absolute Z part of the face normal, passed
                                // through ToModelUnits with millimetres.
                                vertical = ToModelUnits(Math.Abs(planarFace.FaceNormal.Z), UnitTypeId.Millimeters);
                                // Horizontal is the length of the normal's XY part; for a unit
                                // normal, vertical and horizontal follow the sine and cosine of
                                // its tilt.
                                horizontal = Math.Sqrt(planarFace.FaceNormal.X * planarFace.FaceNormal.X + planarFace.FaceNormal.Y * planarFace.FaceNormal.Y);
                            }
                            else if (face is CylindricalFace cylindricalFace && cylindricalFace.get_IsCyclic(0))
                            {
                                var origin = cylindricalFace.Origin;
                                const double angularMillimetres = 1.0;
                                // The step scales the period by the preview step over a full turn
                                // of 2π, so each sample moves one preview step around the
                                // cylinder.
                                var step = cylindricalFace.get_Period(0) * ModelLimitationCatalogue.CylindricalGradientPreviewStepMillimetres / (2 * Math.PI);
                                var radius = 0.0;
                                for (var index = 0; index <= ModelLimitationCatalogue.MaxCylindricalGradientPreviewSamples; index++)
                                {
                                    var point = cylindricalFace.Evaluate(new UV(step * index, 0));
                                    radius = point.DistanceTo(origin);
                                    // Any sample that fails one of these checks refuses the whole
                                    // face; the loop runs MaxCylindricalGradientPreviewSamples + 1
                                    // times.
                                    if (Math.Abs(point.Z - origin.Z) < ModelLimitationCatalogue.CylindricalGradientMinimumArcMillimetres
                                        || point.DistanceTo(new XYZ(origin.X, origin.Y, point.Z)) > 0.25
                                        || Math.Abs((sideCode == "context_exterior" ? radius : -radius) - width.Value) >= ModelLimitationCatalogue.CylindricalFaceToleranceMillimetres
                                        || ToModelUnits(step, UnitTypeId.Millimeters) > angularMillimetres)
                                        return new CapabilityResult(false, ModelLimitationCatalogue.CylindricalInvalidSelectionMessage, ModelLimitationCatalogue.CylindricalInvalidSelectionCode);
                                }
                                // Horizontal is the other side of a right triangle with hypotenuse
                                // radius and one side width; for radius 5 and width 3 it gives 4.
                                vertical = 0; horizontal = Math.Sqrt(radius * radius - width.Value * width.Value);
                            }
                            else return new CapabilityResult(false, ModelLimitationCatalogue.CylindricalInvalidSelectionMessage, ModelLimitationCatalogue.CylindricalInvalidSelectionCode);
                            // Pet verifies that Revit remains within its two-millimetre minima before its geometric rule
                            // solves the slope.
                            var lateralLimit = Math.Max(0, horizontal - Math.Max(0.625, 1.2 * width.Value));
                            // The vertical room is vertical minus the larger of 2 and a quarter of
                            // the width, floored at zero; for vertical 5 and width 4 that is 5 − 2
                            // = 3.
                            var verticalLimit = Math.Max(0, vertical - Math.Max(2, 0.25 * width.Value));
                            var deficits = new List<string>();
                            // Each shortfall below 2 is reported with its missing amount; lateral
                            // room 1.5 reports "0.5 mm lateral".
                            if (lateralLimit < 2) deficits.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{2 - lateralLimit:0.#} mm lateral"));
                            if (verticalLimit < 2) deficits.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{2 - verticalLimit:0.#} mm vertical"));
                            if (deficits.Count > 0) return new CapabilityResult(false, $"Pick a wider gradient reference: {string.Join(" and ", deficits)} is missing.", "wall_gradient_too_narrow");
                        }
                    }
                    var kind = PetCompanion.Core.Chat.AlignWallsPlan.WallBoundaryKindCode(toolCode) ?? "align_walls";
                    // The natural-boundary flag holds only for the two non-context align tools; it
                    // picks "interior" versus "exterior" in the fallback code below.
                    var natural = toolCode is PetCompanion.Core.EasyTools.EasyToolContracts.AlignWalls or PetCompanion.Core.EasyTools.EasyToolContracts.AlignWallsOnAxis;
                    var summary = PetCompanion.Core.Chat.AlignWallsPlan.BoundarySummary(kind, name, width, sideLabel, natural, relationship);
                    if (!string.IsNullOrWhiteSpace(summary))
                        return new CapabilityResult(true, summary, $"boundary:{kind}:{width?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "root"}");
                    return new CapabilityResult(true, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Boundary is {sideLabel}."), $"boundary:natural_{(natural ? "interior" : "exterior")}");
                }, cancel), selector, "Click", cancel).ConfigureAwait(false);
            if (!request.TryGetValue("token", out var token))
                return new CapabilityResult(false, "The open tool did not grant a profile read.", "profile_grant_refused");
            _ = PetCompanion.Wpf.PetSession.InteractiveAutomationBridge?.CompleteAutomationAsync(token, true, new System.Text.Json.Nodes.JsonObject(), cancel);
            return new CapabilityResult(true, "Reading the chosen walls in the tool's window.", "profile_read");
        }
        catch (Exception ex) { return new CapabilityResult(false, ex.Message, "profile_read_failed"); }
    }

    // The selected wall reduced to enough for Pet to answer a question that never needed its
    // attention: what it is made of, and whether it is a wall at all.
    public Task<SelectionInspection> ReadSelectionAsync(bool parameters, CancellationToken cancel)
        => ReadAsync(app =>
        {
            if (app.ActiveUIDocument is not { } ui || ui.Document is not { } doc)
                return new SelectionInspection(false, false, null, null, null, [], "The element asked about is no longer selectable.");
            var ids = ui.GetSelectionIds();
            // Only a single selected element is described; none or several return a message, with
            // the second flag true for several.
            if (ids.Count != 1)
                return new SelectionInspection(true, ids.Count > 1, null, null, null, [],
                    ids.Count == 0 ? "Nothing is selected." : $"{ids.Count} items are selected.");
            var element = doc.GetElement(ids.First());
            if (element is null)
                return new SelectionInspection(true, false, null, null, null, [], "The element asked about is no longer selectable.");
            var truncated = false;
            return new SelectionInspection(
                true, false,
                Text(element.Category?.Name), Text(element.Name),
                element.GetTypeId() is { } id && doc.GetElement(id) is { } type ? Text(type.Name) : null,
                parameters ? Parameters(element, ref truncated) : [],
                null, doc.Title is { Length: > 0 } title ? title : null);
        }, cancel);

    // The targeted successor to ReadSelectionAsync: the element a model-data question is about
    // reads the element itself, whether or not anything is selected, and never changes the
    // selection — so asking about one element cannot erase the one Pixy's own tools are aimed
    // at. An id that does not resolve is reported as such, not guessed around.
    public Task<SelectionInspection> ReadSelectedElementAsync(string? elementId, CancellationToken cancel)
        => ReadAsync(app =>
        {
            if (app.ActiveUIDocument is not { } ui || ui.Document is not { } doc)
                return new SelectionInspection(false, false, null, null, null, [], "The element asked about is no longer selectable.");
            // An empty or non-numeric id is treated as nothing selected, not as an unknown
            // element.
            if (string.IsNullOrWhiteSpace(elementId) || !long.TryParse(elementId, out var number))
                return new SelectionInspection(true, false, null, null, null, [], "No element is selected.");
            if (doc.GetElement(new ElementId(number)) is not { } element)
                return new SelectionInspection(true, false, null, null, null, [], "The element asked about is no longer selectable.");
            var truncated = false;
            return new SelectionInspection(
                true, false,
                Text(element.Category?.Name), Text(element.Name),
                element.GetTypeId() is { } id && doc.GetElement(id) is { } type ? Text(type.Name) : null,
                Parameters(element, ref truncated), null, doc.Title is { Length: > 0 } title ? title : null);
        }, cancel);

    // The open document's categories with their counts — what a question about the model's size
    // or makeup needs, and nothing about any element, so the selection is never asked about.
    // `floors` and `rooms` answer summaries without reading any element one at a time. Neither
    // changes the inventory's shape, so a result never describes something it did not count.
    public Task<ProjectInventory> ReadProjectAsync(string? scope, CancellationToken cancel)
        => ReadAsync(app =>
        {
            cancel.ThrowIfCancellationRequested();
            if (app.ActiveUIDocument is not { } ui || ui.Document is not { } doc)
                return new ProjectInventory(false, [], 0, "The open document can no longer be read.");
            const long cap = 2000;
            // These two scopes return one category count from a collector and never walk elements.
            if (scope is "floors" or "rooms")
            {
                var rooms = scope == "rooms";
                var category = rooms ? BuiltInCategory.OST_Rooms : BuiltInCategory.OST_Floors;
                var count = new FilteredElementCollector(doc).OfCategory(category).GetElementCount();
                return new ProjectInventory(
                    true, new CategoryCount[] { new(rooms ? "Rooms" : "Floors", count) }, count, null, scope);
            }
            // A wall assembly is read as one: an inventory that counted its layers separately
            // would tell a user how many walls a model has with a number that is not one. The
            // grouped line follows the collector's own order, so counting changes nothing else.
            var categories = QuantityTakeoff.KindsIn(doc, cap, out var total)
                .Select(k => new CategoryCount(
                    k.Kind == ElementKind.Wall ? "Walls" : k.Kind == ElementKind.WallAssembly ? "Wall assemblies" : "Curtain walls", k.Count))
                .Concat(QuantityTakeoff.GenericWallsIn(doc, cap, out var generic).GroupBy(e => e.Name)
                    .Select(group => new CategoryCount(group.Key, group.LongCount())))
                .ToArray();
            // The total adds the grouped kinds and the generic walls; each count is limited by the
            // 2000 cap.
            return new ProjectInventory(true, categories, total + generic, null, scope);
        }, cancel);

    // The measured takeoff: how many walls the model holds, their total length and face area.
    // The numbers are read from the walls themselves, never from a count, and a wall whose
    // geometry cannot be read says so rather than adding zero — a silent zero would present a
    // thin answer as a complete one.
    public Task<QuantityInspection> ReadQuantitiesAsync(CancellationToken cancel)
        => ReadAsync(app =>
        {
            cancel.ThrowIfCancellationRequested();
            if (app.ActiveUIDocument is not { } ui || ui.Document is not { } doc)
                return new QuantityInspection(false, 0, 0, 0, 0, null);
            const long cap = 20_000_000;
            var sections = QuantityTakeoff.KindsIn(doc, cap, out _)
                .Select(k => (k.Kind, Items: new List<QuantityItem>(), Faulty: 0, Total: 0L, Length: 0.0, Area: 0.0))
                .ToArray();
            foreach (var candidate in new FilteredElementCollector(doc)
                .WherePasses(new LogicalOrFilter(new List<ElementFilter>
                {
                    new ElementCategoryFilter(BuiltInCategory.OST_Walls),
                    new ElementCategoryFilter(BuiltInCategory.OST_Ceilings),
                    new ElementCategoryFilter(BuiltInCategory.OST_Floors),
                    new ElementCategoryFilter(BuiltInCategory.OST_Roofs),
                    new ElementCategoryFilter(BuiltInCategory.OST_StackedWalls),
                    new ElementCategoryFilter(BuiltInCategory.OST_CurtainWallMullions),
                    new ElementCategoryFilter(BuiltInCategory.OST_CurtainWallPanels),
                }))
                .WhereElementIsNotElementType())
            {
                // Cancellation stops the loop and still returns the partial sums, not an
                // exception.
                if (cancel.IsCancellationRequested) break;
                var kind = QuantityTakeoff.Kind(candidate);
                // Elements whose kind is unknown or has no section are skipped and never counted
                // in any total.
                var index = !kind.HasValue ? -1 : Array.FindIndex(sections, s => s.Kind == kind.Value);
                if (index < 0) continue;
                var i = index;
                // Total is raised before measuring, so faulty elements still count towards Total
                // and Total − Faulty is the measured count.
                sections[i] = sections[i] with { Total = sections[i].Total + 1 };
                var metric = kind == ElementKind.Wall ? QuantityTakeoff.WallMetricsOf(candidate) : null;
                // The geometry route has no answer for every host the category admits, so the
                // category's own surfaces are tried before a measurement is refused: a host
                // that cannot be measured at all cost the whole section its result.
                var measure = metric?.Measurable == true ? metric : HostFaces.Measure(candidate);
                // An unmeasurable element, or one whose area is too large to count, adds to Faulty
                // and adds nothing to length or area.
                if (measure == null || QuantityTakeoff.AreaTooLargeToCount(measure))
                    sections[i] = sections[i] with { Faulty = sections[i].Faulty + 1 };
                else
                {
                    sections[i] = sections[i] with
                    {
                        Length = sections[i].Length + measure.Length * 0.3048,
                        Area = sections[i].Area + measure.Area * 0.09290304,
                    };
                    // At most 300 items are kept per section, but every measured element still
                    // adds to the sums.
                    if (sections[i].Items.Count < 300)
                        sections[i].Items.Add(new QuantityItem(candidate.Id.Value.ToString(CultureInfo.InvariantCulture),
                            metric?.Type ?? Text(candidate.Name),
                            (measure.Length * 0.3048), (measure.Area * 0.09290304)));
                }
                if (sections[i].Total > cap) break;
            }
            // Measured totals describe the walls they read — summing a wall that could not be read
            // would state a length the walls do not have.
            var measured = sections.Select(s => s.Total - s.Faulty).Sum();
            return new QuantityInspection(
                true, sections.Sum(s => s.Total), sections.Sum(s => s.Length), sections.Sum(s => s.Area), measured, null,
                sections.Select(s => new KindQuantities(s.Kind.ToString(), s.Total, s.Total - s.Faulty,
                    s.Length, s.Area, s.Items.OrderByDescending(w => w.Length).Take(60).ToArray())).ToArray());
        }, cancel);

    // One parameter across the open document's elements — reading only, on the Revit thread that
    // owns the model.
    public Task<ParameterAcrossSelection> ReadParameterAsync(string name, CancellationToken cancel)
        => ReadAsync(app => UnitsAlignment.Read(app.ActiveUIDocument, name), cancel);

    /// A wall's own thickness, read from the element or its type rather than inferred from its
    /// outline — a wall is not always a rectangle, so an outline answer would be a guess.
    private static double? Thickness(Element element, ElementType? type)
    {
        try
        {
            // A Wall returns its width directly; other elements try the width parameters on the
            // element and then on its type.
            if (element is Wall wall) return wall.Width;
            foreach (var e in new Element?[] { element, type })
            {
                if (e == null) continue;
                var p = e.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM)
                        ?? e.get_Parameter(BuiltInParameter.GENERIC_OVERALL_WIDTH)
                        ?? e.get_Parameter(BuiltInParameter.WALL_DEVICE_THICKNESS_PARAM);
                // Only a positive stored double counts; zero or a non-double falls through to the
                // next candidate.
                if (p is { HasValue: true, StorageType: StorageType.Double } && p.AsDouble() > 0) return p.AsDouble();
            }
        }
        catch { }
        return null;
    }

    private static double? Number(Element element, BuiltInParameter builtIn, string name)
    {
        try
        {
            var p = element.get_Parameter(builtIn) ?? element.LookupParameter(name);
            return p is { HasValue: true, StorageType: StorageType.Double } ? p.AsDouble() : null;
        }
        catch { return null; }
    }

    private static string Value(Parameter p, Document? doc)
    {
        if (!p.HasValue) return "No value";
        if (p.StorageType == StorageType.ElementId)
        {
            var id = p.AsElementId();
            // An invalid id shows "None"; a valid id shows the target's name, or the display
            // string if it has none.
            return id == ElementId.InvalidElementId ? "None" : Text(doc?.GetElement(id)?.Name ?? p.AsValueString());
        }
        // The display string can omit the unit, so a bare "25.4" read with no way to know it was metres
        // or centimetres — rather than the inch answer the user asked for. A length is spoken with its unit.
        var shown = WithUnits(p, doc, p.AsValueString());
        if (string.IsNullOrEmpty(shown))
            shown = p.StorageType == StorageType.String ? p.AsString() :
                p.StorageType == StorageType.Integer ? p.AsInteger().ToString(CultureInfo.InvariantCulture) :
                p.AsDouble().ToString("0.###", CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(shown) ? "No value" : Text(shown);
    }

    /// <summary>
    /// The number corrected by its unit in the project's own unit settings, where the display
    /// string named none. Only a measurable quantity is converted; anything else is left as shown.
    /// </summary>
    private static string WithUnits(Parameter p, Document? doc, string shown)
    {
        try
        {
            if (p.StorageType != StorageType.Double || doc is null) return shown;
            var type = p.Definition?.GetDataType();
            if (type is null || !UnitUtils.IsMeasurableSpec(type)) return shown;
            // The unit symbol is added so a length reads with its unit; an empty result keeps the
            // original display string.
            var formatted = UnitFormatUtils.Format(doc.GetUnits(), type, p.AsDouble(), false, new FormatValueOptions { AppendUnitSymbol = true });
            return string.IsNullOrWhiteSpace(formatted) ? shown : formatted;
        }
        catch { return shown; }
    }

    private static string Text(string? value) => string.IsNullOrWhiteSpace(value)
        ? "No value"
        : value.Length <= MaxCompared ? value : value[..MaxCompared] + "…";

    /// Parameters are read on Revit's own thread and sent as names, types and displayed values.
    /// Types and internal values are excluded; capped at two hundred because a model query is
    /// asking about what the element is, not auditing all of its metadata.
    private static IReadOnlyList<ElementParameter> Parameters(Element element, ref bool truncated)
    {
        var found = new List<ElementParameter>();
        var declared = 0;
        foreach (Parameter parameter in element.Parameters)
        {
            // The limit counts every declared parameter, skipped ones included, so fewer than 200
            // entries may be returned.
            if (++declared > 200) { truncated = true; break; }
            try
            {
                // A set ElementId parameter pointing to no element is left out entirely, not shown
                // as "None".
                if (parameter.HasValue && parameter.StorageType == StorageType.ElementId && parameter.AsElementId() == ElementId.InvalidElementId) continue;
                var shown = parameter.HasValue
                    ? parameter.StorageType == StorageType.ElementId ? element.Document.GetElement(parameter.AsElementId())?.Name ?? parameter.AsValueString()
                        : WithUnits(parameter, element.Document, parameter.AsValueString())
                    : "No value";
                // The display string can be empty although a value exists (booleans, colours, URLs carry none);
                // fall back to the stored value rather than calling a set parameter unset.
                if (string.IsNullOrEmpty(shown))
                    shown = parameter.StorageType switch
                    {
                        StorageType.String => parameter.AsString(),
                        StorageType.Integer => parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
                        StorageType.Double => parameter.AsDouble().ToString("0.###", CultureInfo.InvariantCulture) + " (internal units)",
                        StorageType.ElementId => parameter.AsElementId().Value.ToString(CultureInfo.InvariantCulture),
                        _ => "Not readable",
                    };
                // Truncated is set for long values; the flag is local to each caller and is not
                // part of the result.
                if (shown?.Length > MaxCompared) truncated = true;
                found.Add(new ElementParameter(Text(parameter.Definition?.Name), parameter.StorageType.ToString(), Text(shown)));
            }
            catch { found.Add(new ElementParameter("Not readable", "Unknown", "No value")); }
        }
        // Entries with the same name and value are collapsed, and the rest are sorted by name
        // ignoring case.
        return found.GroupBy(p => (p.Name, p.Value)).Select(g => g.First())
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public Task<JsonNode> QueryProjectAsync(JsonObject query, CancellationToken cancel)
        => ReadAsync(app => QueryProject(app, query, cancel), cancel, preserveErrors: true);

    public Task<JsonNode> CheckModelHealthAsync(CancellationToken cancel)
        => ReadAsync(app => CheckModelHealth(app, cancel), cancel, preserveErrors: true);
}
