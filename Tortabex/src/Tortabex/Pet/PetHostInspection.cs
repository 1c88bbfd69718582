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
            // The Studio's own companion run: the prepared token must still name the open
            // schedule it was prepared for, or nothing is made.
            var run = await ReadAsync(app => ScheduleStudio.StudioHost.RunCompanion(app, plan, cancel), cancel, preserveErrors: true).ConfigureAwait(false);
            return await run.ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) { return new CapabilityResult("cancelled", ex.Message); }
        catch (Exception ex) { return CapabilityResult.Fail(ex.Message); }
    }

    public async Task<IReadOnlyList<string>> RunnableToolsAsync(CancellationToken cancel)
    {
        // Execution availability is a Revit UI fact. Reuse the existing UI-thread bridge instead of a second bridge.
        var raw = await RibbonLicenseState.InspectAppliedStateAsync(cancel).ConfigureAwait(false);
        // Any one enabled ribbon observation makes the open tools runnable; none yields an
        // empty list.
        return raw.Any(observation => observation.Enabled) ? ToolSettings.PixyToolSettings.OpenToolIds() : Array.Empty<string>();
    }

    // A missing wall selection is handled by picking from the model before the plan is built.
    public Task<ExecutionPlan> PlanAsync(string toolId, IReadOnlyDictionary<string, string> values, CancellationToken cancel)
        => ApplyOpenToolValuesAsync(toolId, values, cancel);


    public Task<PetCompanion.Core.Chat.ExecutionReport> RunAsync(string planId, CancellationToken cancel)
        => Tortabex.Pet.Execution.PixyExecution.RunAsync(planId, cancel, null);
    public Task<PetCompanion.Core.Chat.ExecutionReport> RunWithProgressAsync(string planId, IProgress<string> progress, CancellationToken cancel)
        => Tortabex.Pet.Execution.PixyExecution.RunAsync(planId, cancel, progress);
    public Task<PetCompanion.Core.Chat.RevertReport> RevertAsync(string runId, CancellationToken cancel)
        => Tortabex.Pet.Execution.PixyExecution.RevertAsync(runId, cancel);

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

    // Invalid clicks are refused. This deliberately manipulates Revit selection only; model content is owned by the approval host.
    public Task<SelectionChange> SetSelectionAsync(string documentId, IReadOnlyList<string> elementIds, CancellationToken cancel)
        => ReadAsync(new SelectionRequest { documentId = documentId, elementIds = elementIds, cancel = cancel }.Apply, cancel);

    public Task<AccessInspection> ReadAccessAsync(CancellationToken cancel)
        => ReadAsync(
            app => new AccessInspection(DateTimeOffset.UtcNow, app.ActiveUIDocument != null,
                RibbonLicenseState.InspectAppliedState().Concat(DalvaLia.Core.AiSuiteRibbonState.InspectAppliedState()).ToArray()),
            cancel);
    public IReadOnlyList<string> AnimatableTools =>
        new[] { ToolSettings.FinToolSettings.Schema.ToolId, ToolSettings.ImageToBlocksToolSettings.Schema.ToolId, ToolSettings.KineticToolSettings.Schema.ToolId };
    /// Presses a tool's own live-preview button on its UI thread, exactly as though dragging
    /// its slider — the tool's native animation, not a fabricated one. Async so the play's
    /// one-second pacing between clips is awaited, not a frozen sleep.
    public async Task<CapabilityResult> AnimateAsync(string toolId, CancellationToken cancel)
    {
        if (!AnimatableTools.Contains(toolId))
            return CapabilityResult.Fail("This window takes no animation demo.");
        try
        {
            // The button is pressed on the tool window's own thread; the reply waits for the
            // played clip so it can say the animation has finished.
            var request = new AnimationRequest();
            var started = await ToolSettings.PixyToolSettings.OnOpenTool(toolId, request.Start).ConfigureAwait(false);
            if (started is null) return CapabilityResult.Fail("The tool window is not open.");
            if (request.played is null) return CapabilityResult.Fail(started);
            var outcome = await request.played.WaitAsync(cancel).ConfigureAwait(false);
            return new CapabilityResult("completed", outcome ?? started, true);
        }
        catch (OperationCanceledException ex) { return new CapabilityResult("cancelled", ex.Message); }
        catch (Exception ex) { return CapabilityResult.Fail(ex.Message); }
    }

    private static Button? FindAnimateButton(DependencyObject root)
        => FindAnimateButton(root, visibleOnly: true) ?? FindAnimateButton(root, visibleOnly: false);

    private static Button? FindAnimateButton(DependencyObject? root, bool visibleOnly)
    {
        if (root == null) return null;
        // A button counts only when its Tag is an Action and its automation name equals the
        // preview name.
        if (root is Button b && b.Tag is Action && System.Windows.Automation.AutomationProperties.GetName(b) == Tortabex.Animation.AnimationPlayer.AnimateHeading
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
        [ToolSettings.KineticToolSettings.Schema.ToolId, ToolSettings.PatternToolSettings.Schema.ToolId];

    /// The interior or exterior set, picked in the open tool's own 3-D view and fed to its
    /// preview. Only the tools that take face inputs accept this; asking it of any other tool
    /// is refused rather than guessed.
    public async Task<CapabilityResult> SelectWallFacesAsync(string toolId, string side, CancellationToken cancel)
    {
        // Only the tools listed in FaceInputTools are accepted; any other id is refused before
        // Revit is touched.
        if (!FaceInputTools.Contains(toolId))
            return CapabilityResult.Fail("That function has no interior / exterior choice.");
        try
        {
            // The open tool builds the face writer; the faces are read from the selected walls on
            // the Revit thread and handed to it.
            var writer = await ToolSettings.PixyToolSettings.OnOpenTool(toolId, (binder, _) => binder.FaceWriter).ConfigureAwait(false);
            if (writer is null) return CapabilityResult.Fail("The open tool did not grant a preview control.");
            return await ReadAsync(new FacePick { cancel = cancel, side = side, writer = writer }.Pick, cancel).ConfigureAwait(false);
        }
        catch (Exception ex) { return CapabilityResult.Fail(ex.Message); }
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

    /// The elements the open tool works on — what its window picked, or the context it reads
    /// from the model — as evidence rows read on the Revit thread.
    public Task<CapabilityResult> ReadToolInputsAsync(string toolId, CancellationToken cancel)
        => AnimateCurrentOpenToolRunAsync(toolId, cancel);

    // The selected wall reduced to enough for Pet to answer a question that never needed its
    // attention: what it is made of, and whether it is a wall at all.
    public Task<SelectionInspection> ReadSelectionAsync(bool parameters, CancellationToken cancel)
        => ReadAsync(new SelectionReader { parameters = parameters }.Read, cancel);

    // The targeted successor to ReadSelectionAsync: the element a model-data question is about
    // reads the element itself, whether or not anything is selected, and never changes the
    // selection — so asking about one element cannot erase the one Pixy's own tools are aimed
    // at. An id that does not resolve is reported as such, not guessed around.
    public Task<SelectionInspection> ReadSelectedElementAsync(string? elementId, CancellationToken cancel)
        => ReadAsync(new ElementReader { elementId = elementId }.Read, cancel);

    // The open document's model categories with their counts, over the whole model or the active
    // view — what a question about the model's size or makeup needs, and nothing about any
    // element, so the selection is never asked about.
    public Task<ProjectInventory> ReadProjectAsync(string? scope, CancellationToken cancel)
        => ReadAsync(new InventoryReader { scope = scope, cancel = cancel }.Read, cancel, preserveErrors: true);

    // The measured takeoff of the selection: each element's length, area, volume and thickness,
    // read from the element itself, never from a count.
    public Task<QuantityInspection> ReadQuantitiesAsync(CancellationToken cancel)
        => ReadAsync(new QuantityReader { cancel = cancel }.Read, cancel);

    // One parameter across the selected elements — reading only, on the Revit thread that owns
    // the model.
    public Task<ParameterAcrossSelection> ReadParameterAsync(string name, CancellationToken cancel)
        => ReadAsync(new ParameterReader { name = name }.Read, cancel);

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
        => ReadAsync(app => Query(app, query, cancel), cancel, preserveErrors: true);

    public Task<JsonNode> CheckModelHealthAsync(CancellationToken cancel)
        => ReadAsync(app => Health(app, cancel), cancel, preserveErrors: true);
}
