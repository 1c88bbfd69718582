/*
 * Binds one theme dialog to one Revit document and runs every document read or write as a callback
 * on a shared modeless queue, where Revit's API may be used. Apply resolves the targets, meaning
 * the chosen views or the active view, with sheets expanded to their placed views. It resolves the
 * style into categories and rules, names the view templates a write would change and asks for
 * confirmation. It then writes each template-sharing unit in nested transaction groups and keeps
 * the merged receipt for Revert. Preview runs the same write inside a transaction group that is
 * always rolled back, and compares before and after captures. The fields selectedViews, lastApply
 * and displayedActiveId carry state from one queued call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex;

/// <summary>Owns one presentation dialog and serializes its Revit work through the shared queue.</summary>
internal sealed class PresentationSession
{
    /// <summary>
    /// The document this session serves. Each queued callback compares it with Revit's active
    /// document before acting, and view-change events from any other document only invalidate the
    /// dialog's target.
    /// </summary>
    private readonly Document owner;
    private readonly ThemeGeneratorWindow window;
    /// <summary>
    /// Null means the session follows the active view; otherwise it holds the UniqueIds chosen on
    /// the target page. Only the accept callback in ChooseTargets sets it.
    /// </summary>
    private List<string> selectedViews;
    /// <summary>
    /// The receipt of the latest Apply that changed at least one setting. A later Apply with
    /// changes replaces it, and a successful Revert clears it.
    /// </summary>
    private PresentationRevert lastApply;
    /// <summary>
    /// The UniqueId of the active view the scope label shows. Apply and Preview compare it with the
    /// current active view to decide whether to relabel the scope.
    /// </summary>
    private string displayedActiveId;
    /// <summary>
    /// Passed as the limit when Apply samples the target views whose renders it exports as
    /// baselines.
    /// </summary>
    private const int MaxRenderChecks = 6;

    /// <summary>
    /// A null active view leaves the stored id null and labels the scope with the generic "Active
    /// view" text.
    /// </summary>
    private void ShowActiveScope(Document doc)
    {
        displayedActiveId = doc.ActiveView?.UniqueId;
        window.SetScope(doc.ActiveView?.Name ?? "Active view", true);
    }

/// <summary>Begins one session between that dialog and that document.</summary>
/// <param name="window">The only dialog permitted to receive queued results.</param>
/// <param name="owner">Names the instance whose active document selects work, so another instance cannot borrow the queue and apply to this file.</param>
    internal PresentationSession(Document owner, ThemeGeneratorWindow window)
    {
        // The owner and the window are fixed for the session's lifetime; every later call checks
        // against this pair.
        this.owner = owner;
        this.window = window;
        // The scope label is filled at once from the owner's active view, before any queued work
        // runs.
        ShowActiveScope(owner);
    }

/// <summary>Reflects application context without converting idleness or unloading into a submitted change.</summary>
/// <param name="view">The active view supplied by Revit.</param>
    internal void ActiveViewChanged(View view)
    {
        // A dialog must not track a file another instance made current.
        // Treating that event as a command would select or preview the wrong document.
        if (!window.IsLoaded) return;
        // Sibling sessions share the one external event, but only the session
        // whose document raised the change may follow it.
        if (view == null || !owner.IsValidObject || !owner.Equals(view.Document))
        {
            // A null view, a closed owner or a view from another document all fall here, so the
            // dialog stops presenting a target it cannot reach.
            window.InvalidateTarget();
            return;
        }
        // With no explicit selection the scope follows the new active view; an explicit selection
        // keeps its label and only asks the window to refresh its target.
        if (selectedViews == null) ShowActiveScope(owner);
        else window.RefreshTarget();
    }

    /// <summary>
    /// Wraps a document action for the shared queue: it builds a trace, runs the action only while
    /// this window is current, reports failures, and always saves the trace. Pass unlock false when
    /// the caller never set the window busy. Pass a revision to tie a preview to the window's
    /// current preview, so that a superseded preview is dropped without touching the dialog.
    /// </summary>
    private void Queue(
        Action<UIApplication, Document, PresentationTrace> action,
        string operation,
        bool unlock = true,
        int? revision = null)
    {
        // One trace per queued operation. Notes collect during the run and are saved once in
        // Finish.
        var trace = new PresentationTrace(operation);
        // Set when the callback starts or when the queue refuses the work. Finish reads it to tell
        // whether the queue finished without ever running the callback.
        var entered = false;
        // A revoked dialog must ignore a stale callback without touching WPF
        // or clearing the editor that replaced it.
        bool Current() => window.IsLoaded && (revision is null || window.CurrentPreview(revision.Value));
        // The message is always traced, but the dialog is touched only when still current. A
        // non-preview failure also clears the comparison, and a preview failure is prefixed so the
        // user sees that the preview stopped.
        void Fail(string message)
        {
            trace.Note(message);
            if (!Current()) return;
            if (revision is null) window.ClearComparison();
            window.Report(revision is null ? message : $"Preview stopped: {message}");
        }
        // Handed to the queue as the completion step, and called directly after a refusal. The
        // trace is saved even when the window has gone stale; diagnostics and the busy state are
        // updated only for a current window.
        void Finish()
        {
            // Reaching Finish with entered still false means the queue completed without invoking
            // the callback, which is reported as a failure before the trace is saved.
            if (!entered) Fail("Pixy's external event stopped before Revit called this operation. Unload Pixy, restart Revit, and use the same installed Pixy build for discovery and this tool; check pixy-theme-generator.log for the paired discovery trace.");
            var diagnostics = trace.Save();
            if (!Current()) return;
            window.SetDiagnostics(diagnostics);
            if (unlock) window.SetBusy(false);
        }
        // Report the exact refusal and keep the trace tied to the session: a
        // disconnecting sibling or stopped external event must not trap the new editor.
        if (!ToolManager.TryQueueModeless(app =>
        {
            // Marked before the staleness test, so that a stale callback still counts as entered
            // and Finish adds no stopped-queue message.
            entered = true;
            if (!Current()) return;
            try
            {
                var activeDoc = app.ActiveUIDocument?.Document;
                // The active document can change between queuing and running, so identity is
                // checked again here and a mismatch aborts through the catch below.
                if (activeDoc == null || !owner.IsValidObject || !owner.Equals(activeDoc))
                    throw new InvalidOperationException("The active Revit document closed or changed while Pixy was waiting. Reopen Pixy for the selected document after the operation finishes.");
                trace.Note($"Active document: {activeDoc.Title}; active view: {activeDoc.ActiveView?.Name}");
                // Any exception from the action lands in the catch: the user sees only its
                // message, while the trace keeps the full exception text.
                action(app, activeDoc, trace);
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
                trace.Note(ex.ToString());
            }
        }, Finish, out var refusal))
        {
            // On refusal the callback never runs. entered is set so that Finish reports only the
            // queue's own reason, and then Finish runs synchronously.
            entered = true;
            Fail(refusal);
            Finish();
        }
    }

/// <summary>Opens the explicit target page without touching or blocking Revit.</summary>
    internal void ChooseTargets()
    {
        // The page reads the document's own views when Revit runs this operation.
        // Precomputing the list here would let a long-open dialog offer stale names.
        window.SetBusy(true);
        // The candidate list is built inside the callback from the owner's current views.
        // Templates and schedule, browser, report and internal view types are left out. Sheets are
        // kept, and other views only when they allow graphic overrides. Sheets are labelled
        // "number - name" with kind "sheet", other views use their ViewType name, and the list is
        // sorted by kind and then by name.
        Queue((_, doc, _) =>
        {
            var candidates = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType is not (ViewType.Undefined or ViewType.Schedule
                    or ViewType.ProjectBrowser or ViewType.Report or ViewType.SystemBrowser
                    or ViewType.ColumnSchedule or ViewType.PanelSchedule or ViewType.Internal)
                    && (v is ViewSheet || v.AreGraphicsOverridesAllowed()))
                .Select(v => new PresentationTarget(v.UniqueId, v is ViewSheet s
                    ? $"{s.SheetNumber} - {s.Name}" : v.Name,
                    v is ViewSheet ? "sheet" : v.ViewType.ToString()))
                .OrderBy(v => v.Kind).ThenBy(v => v.Name).ToList();
            // The picker receives the candidates together with the current selection, which is
            // null while the session follows the active view.
            var page = new PresentationTargetPicker(candidates, selectedViews);
            // The callback receives a nullable result; only an explicit true changes the
            // selection, and closing or cancelling leaves it as it was.
            PixyPageHost.ShowModal(window, page, "Target views", accepted =>
            {
                if (accepted != true) return;
                // A null Chosen list puts the session back into active-view mode, and the scope
                // label then reads "Active view".
                selectedViews = page.Chosen?.Select(v => v.Id).ToList();
                window.SetScope(selectedViews == null ? "Active view" : string.Join(", ", page.Chosen.Select(v => v.Name)), true);
                // On returning to active-view mode, a second queued call reads the active view
                // inside Revit's API context to relabel the scope. It passes unlock false because
                // it never set the window busy.
                if (selectedViews == null) Queue((_, activeDoc, _) => ShowActiveScope(activeDoc), "Rebind the displayed active view to the current document.", false);
            }, PixyPageFit.None);
        }, "Open the target selection page in the Pixy task pane.", unlock: true);
    }

    /// <summary>Resolves the chosen views, or the active view, into writable targets; a sheet stands for its placed views.</summary>
    private List<View> Targets(Document doc, PresentationTrace trace, out List<string> skipped)
    {
        // Keyed by ElementId, so a view reached twice counts once as a target. Examples are a view
        // chosen directly and also placed on a chosen sheet, or a view reached through two sheets.
        var result = new Dictionary<ElementId, View>();
        // A set, so the same reason reported through several sheets appears only once.
        var omissions = new HashSet<string>();
        void Include(View view, string label)
        {
            // Covers deleted ids (null view), templates and views without graphic overrides. The
            // label names the view, or the raw id when the view is missing.
            if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed())
            {
                omissions.Add(label + " cannot hold view-specific graphic overrides");
                return;
            }
            result[view.Id] = view;
        }
        // With no selection the only target is the active view, so this path needs a non-null
        // active view.
        var ids = selectedViews ?? new List<string> { doc.ActiveView.UniqueId };
        // Distinct drops repeated UniqueIds before lookup.
        foreach (var id in ids.Distinct())
        {
            // Lookup by UniqueId. A view deleted since it was chosen yields null, and Include
            // reports it under its id.
            var view = doc.GetElement(id) as View;
            trace.Note("Target: " + (view?.Name ?? id));
            // A sheet is never written itself; each view placed on it is included or skipped
            // instead, and a sheet with nothing placed is reported.
            if (view is ViewSheet sheet)
            {
                var placed = sheet.GetAllPlacedViews();
                if (placed.Count == 0) omissions.Add(sheet.SheetNumber + " has no placed views");
                foreach (var placedId in placed)
                {
                    var placedView = doc.GetElement(placedId) as View;
                    Include(placedView, placedView?.Name ?? placedId.ToString());
                }
                continue;
            }
            Include(view, view?.Name ?? id);
        }
        // The out list is a copy of the reasons, and Apply later appends further skip messages to
        // it.
        skipped = omissions.ToList();
        foreach (var omission in skipped)
            trace.Note("Skipped target: " + omission);
        // Sorted by ElementId value so writes and reports follow a stable order; for example, ids
        // 500 and 120 come out as 120, 500.
        return result.Values.OrderBy(v => v.Id.Value).ToList();
    }

    /// <summary>
    /// Raised when a transaction or group ended rolled back, or when rollback itself failed.
    /// Recoverable returns false for it anywhere in an exception chain, so the catch filters that
    /// depend on Recoverable never swallow it.
    /// </summary>
    private sealed class RollbackFailure(string message, Exception inner = null)
        : Exception(message, inner);

    /// <summary>
    /// Installed on every transaction by Start. It traces each failure message with its severity
    /// and lets warnings pass. When any message is an error or worse it asks to wait for user
    /// input, and the callers treat the resulting Pending commit status as edits that were
    /// discarded.
    /// </summary>
    private sealed class RollBackErrors(PresentationTrace trace) : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            var messages = failures.GetFailureMessages();
            foreach (var message in messages)
                trace.Note("Failure " + message.GetSeverity().ToString() + ": " + message.GetDescriptionText());
            // FailureSeverity orders Warning below Error, so this test covers Error and
            // DocumentCorruption.
            return messages.Any(m => m.GetSeverity() >= FailureSeverity.Error) ?
                FailureProcessingResult.WaitForUserInput : FailureProcessingResult.Continue;
        }
    }

    // The solid fill and the resolved categories that one style writes.
    private sealed record StylePlan(FillPatternElement Fill, List<(string Name, Category Category, PresentationRule Rule)> Categories);

    /// <summary>Finds the categories the style names and a solid drafting fill.</summary>
    private static StylePlan Resolve(Document doc, PresentationSettings style, PresentationTrace trace)
    {
        // The first fill pattern that is both solid and drafting-targeted, or null when the
        // document has none. Write throws on a null fill only where it actually needs to place a
        // solid fill.
        var fill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f =>
            {
                using var pattern = f.GetFillPattern();
                return pattern.IsSolidFill && pattern.Target == FillPatternTarget.Drafting;
            });
        // Assignments maps each role key to a list of category names. Every name becomes one entry
        // with its resolved category, which may be null, and the rule for that role and style,
        // which may also be null.
        var categories = style.Assignments.SelectMany(group => group.Value.Select(name =>
            (Name: name, Category: ThemeGeneratorCommand.ResolveCategory(doc, name),
                Rule: PresentationRule.ForStyle(group.Key, style.Name)))).ToList();
        // Two names that resolve to the same Revit category are refused before anything is
        // written; unresolved names are not compared. Example: one role's "Walls" and another
        // role's name that also resolves to the walls category make the whole style fail, with the
        // error naming the first entry.
        var duplicateId = categories.Where(c => c.Category is not null).GroupBy(c => c.Category.Id)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicateId is not null) throw new InvalidOperationException("More than one visual role resolves to the Revit category of " + duplicateId.First().Name);
        trace.Note($"Resolved presentation '{style.Name}': " + string.Join(", ", style.Colors.Select(Convert.ToHexString)));
        foreach (var group in style.Assignments)
            trace.Note($"{group.Key}: {string.Join(", ", group.Value)}");
        // Entries without a rule are dropped. Entries with an unresolved category stay, so Write
        // reports them as unavailable rather than silently ignoring them.
        return new StylePlan(fill, categories.Where(c => c.Rule is not null).ToList());
    }

    /// <summary>The template parameters that govern a view's visual style.</summary>
    internal static readonly BuiltInParameter[] VisualStyleParameters =
    [
        BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_MODEL,
        BuiltInParameter.MODEL_GRAPHICS_STYLE
    ];

    /// <summary>
    /// Returns the view's template when that template controls any of the given parameters, and the
    /// view itself otherwise. A view without a template gets null from the lookup and so owns its
    /// own settings.
    /// </summary>
    internal static View Owner(View view, params BuiltInParameter[] parameters)
    {
        var template = view.Document.GetElement(view.ViewTemplateId) as View;
        return template != null && parameters.Any(p => Controls(template, p)) ? template : view;
    }

    /// <summary>
    /// True only for plan, section and 3D views whose current style is wireframe, hidden line,
    /// rendering, realistic, realistic with edges or raytrace. Views already in shaded or
    /// flat-colour styles are left alone.
    /// </summary>
    private static bool SwitchesVisualStyle(View view) =>
        view is ViewPlan or ViewSection or View3D && view.DisplayStyle is
            DisplayStyle.Wireframe or DisplayStyle.HLR or DisplayStyle.Rendering or
            DisplayStyle.Realistic or DisplayStyle.RealisticWithEdges or DisplayStyle.Raytrace;

    /// <summary>Names the template parameter that governs a category's graphic overrides.</summary>
    internal static BuiltInParameter OverridesParameter(Category category) =>
        category?.CategoryType == CategoryType.Annotation
            ? BuiltInParameter.VIS_GRAPHICS_ANNOTATION
            : BuiltInParameter.VIS_GRAPHICS_MODEL;

    /// <summary>Whether a template controls, rather than merely lists, a parameter.</summary>
    internal static bool Controls(View template, BuiltInParameter parameter)
    {
        // A parameter counts only when the template lists it and does not exclude it as
        // non-controlled. A listed but non-controlled parameter leaves the value with each view.
        var id = new ElementId(parameter);
        return template.GetTemplateParameterIds().Contains(id)
            && !template.GetNonControlledTemplateParameterIds().Contains(id);
    }

    /// <summary>Names the templates that a write to these targets would change.</summary>
    private static List<View> TemplatesWritten(Document doc, IEnumerable<View> targets, PresentationSettings style, StylePlan plan)
    {
        // Predicts, before writing, the same ownership decisions Write makes, so that the
        // confirmation can name every template to be changed. It starts with each resolved
        // category's overrides parameter, and a look with a Batting value adds the model
        // parameter.
        var parameters = plan.Categories.Where(c => c.Category is not null)
            .Select(c => OverridesParameter(c.Category)).ToHashSet();
        if (style.Look?.Batting.HasValue == true) parameters.Add(BuiltInParameter.VIS_GRAPHICS_MODEL);
        // True when any model category's rule places a surface fill, which is what can make Write
        // switch a view's visual style.
        var surfaces = plan.Categories.Any(c => c.Category?.CategoryType == CategoryType.Model && c.Rule.Surface.HasValue);
        var templates = new Dictionary<ElementId, View>();
        foreach (var view in targets)
        {
            // Views without a template add nothing; only template owners are reported here.
            if (doc.GetElement(view.ViewTemplateId) is not View template) continue;
            // The three tests match Write's category overrides, its visual-style switch, and the
            // backdrop that 3D views take when a background or a look is requested.
            var written = parameters.Any(p => Controls(template, p))
                || surfaces && SwitchesVisualStyle(view) && VisualStyleParameters.Any(p => Controls(template, p))
                || (style.Background || style.Look is not null) && view is View3D
                    && Controls(template, BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_BACKGROUND);
            // Look parameter groups are consulted only when nothing else already marks the
            // template, and only for plan, section and 3D views.
            if (!written)
                written = style.Look is not null && (view is ViewPlan or ViewSection or View3D)
                    && PresentationLooks.AllGroups.SelectMany(g => g).Any(p => Controls(template, p));
            if (written) templates[template.Id] = template;
        }
        return templates.Values.ToList();
    }

    /// <summary>
    /// A view counts as changed when the receipt names it or its template, so the views governed by
    /// a written template count too.
    /// </summary>
    private static bool Changed(Document doc, View view, PresentationRevert receipt)
        => receipt.ChangedViews.Contains(view.UniqueId)
            || doc.GetElement(view.ViewTemplateId) is View template && receipt.ChangedViews.Contains(template.UniqueId);

    /// <summary>Whether an error leaves the document in a state that allows going on.</summary>
    internal static bool Recoverable(Exception ex)
    {
        // The whole inner chain is searched: a rollback, regeneration, out-of-memory or internal
        // failure at any depth makes the error unrecoverable. Otherwise only the outermost type
        // decides. Example: an InvalidOperationException wrapping a RollbackFailure gives false, a
        // plain ArgumentException gives true, and a NullReferenceException gives false.
        for (var inner = ex; inner != null; inner = inner.InnerException)
        {
            if (inner is RollbackFailure or Autodesk.Revit.Exceptions.RegenerationFailedException
                or OutOfMemoryException or Autodesk.Revit.Exceptions.InternalException)
                return false;
        }
        return ex is InvalidOperationException or ArgumentException or Autodesk.Revit.Exceptions.ApplicationException
            or IOException or UnauthorizedAccessException or NotSupportedException or FormatException;
    }

    /// <summary>Refuses a view that cannot hold view-specific graphic overrides.</summary>
    internal static void Validate(View view, bool background)
    {
        // The same three conditions that Targets uses to skip a view are raised here as an error,
        // with the view's name when there is one.
        if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed())
            throw new InvalidOperationException($"{(view != null ? view.Name : "Target")} is not a worksharing-editable view that can hold view-specific presentation settings.");
    }

    /// <summary>Writes one consistent theme to every target in one transaction and records each change in the receipt.</summary>
    private static int Write(Document doc, IEnumerable<View> views, PresentationSettings style,
        PresentationRevert receipt, PresentationTrace trace, StylePlan plan = null)
    {
        // Apply resolves the plan once and shares it across units; Preview passes none, so it is
        // resolved here.
        plan ??= Resolve(doc, style, trace);
        var fill = plan.Fill;
        var categories = plan.Categories;
        // Collects every available owner and category entry, changed or not, so their fields can
        // be recorded after the commit succeeds.
        var changed = new List<(View View, Category Category, PresentationRevert.CategoryFields Fields)>();
        // Each owner is written at most once per category, visual style, background, and look group.
        var categoryWrites = new HashSet<(ElementId ViewId, ElementId CategoryId)>();
        var visualStyles = new HashSet<ElementId>();
        var backgrounds = new HashSet<ElementId>();
        var lookWrites = new HashSet<(ElementId ViewId, string Group)>();
        // Each palette entry supplies its first three components as the red, green and blue of a
        // Revit colour. Rule and detail indices below select from this array.
        var colors = style.Colors.Select(c => new Autodesk.Revit.DB.Color(c[0], c[1], c[2])).ToArray();
        // Without a look, the backdrop uses the palette's second and third colors.
        var backdropColors = style.Look?.Background(colors) ?? (colors[1], colors[1], colors[2]);
        var visualStyleParameters = VisualStyleParameters;

        // One transaction covers every view in this call. Start attaches the failure preprocessor,
        // and disposal rolls the transaction back if it is still open when an exception leaves.
        using var t = new Transaction(doc, $"Pixy: apply {style.Name}");
        Start(t, trace);
        foreach (var view in views)
        {
            trace.Note($"Before colors in {view.Name} ({view.Id}): {view.ViewType}");
            // A templated view is accepted only when the template exists, is a template, and has
            // no template of its own; anything else aborts the whole transaction.
            if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                // A target backed by a non-template view cannot be safely modified here.
                if (doc.GetElement(view.ViewTemplateId) is not View template || !template.IsTemplate || template.ViewTemplateId != ElementId.InvalidElementId)
                    throw new InvalidOperationException(view.Name + " is backed by an unsupported view-template association.");
            }
            // The receipt count before this view, compared at the end to tell whether this view
            // added entries.
            var changedBefore = receipt.Count;
            var categoryWritten = false; var surfaceWritten = false;
            // Per-view cache of the owner for each overrides parameter, so Owner is evaluated at
            // most once for the model parameter and once for the annotation parameter.
            var ownedBy = new Dictionary<BuiltInParameter, View>();
            foreach (var (name, category, rule) in categories)
            {
                // A template that controls the category's overrides is written in place of the view.
                var owner = view;
                if (category is not null)
                {
                    var parameter = OverridesParameter(category);
                    // TryGetValue leaves owner null on a miss, so the owner is computed and cached
                    // in the same step.
                    if (!ownedBy.TryGetValue(parameter, out owner))
                        ownedBy[parameter] = owner = Owner(view, parameter);
                }
                // An owner already written for this category in this call is not written again.
                if (category is not null && categoryWrites.Contains((owner.Id, category.Id)))
                {
                    categoryWritten = true;
                    surfaceWritten |= category.CategoryType == CategoryType.Model && rule.Surface.HasValue;
                    continue;
                }
                // An unresolved category, or one the owner cannot override, leaves original and
                // updated null. Its fields then go to ReportUnavailable instead of a write.
                var unavailable = category == null ? "No Revit category is mapped to this role."
                    : !owner.IsCategoryOverridable(category.Id) ? "This Revit category has no view-specific graphic override parameter." : null;
                // Only writable categories are marked as written, so an owner whose categories
                // were all unavailable can end up reported as unsupported.
                if (unavailable == null) { categoryWritten = true; categoryWrites.Add((owner.Id, category.Id)); }
                // Names the template when it is written in place of the view; the same text
                // prefixes every error raised for this category.
                var context = (owner.Id == view.Id ? view.Name : owner.Name + " (view template of " + view.Name + ")")
                    + $" at {view.ViewType}, {name} ({category?.Id.ToString() ?? "unresolved"})";
                try
                {
                    surfaceWritten |= unavailable == null && category.CategoryType == CategoryType.Model && rule.Surface.HasValue;
                    // updated starts as a copy of the current overrides. Each Set below edits only
                    // the copy, and the copy is written back in a single SetCategoryOverrides
                    // call.
                    using var original = unavailable == null ? owner.GetCategoryOverrides(category.Id) : null;
                    using var updated = original is null ? null : new OverrideGraphicSettings(original);
                    // Categories without a section cut skip every cut-related field, while their
                    // projection and surface fields are still written.
                    var patternSkip = unavailable ?? (!category.IsCuttable ? "Revit defines this category without a section cut pattern." : null);
                    if (original is not null) trace.Note($"{context}: while the owner displays {view.DisplayStyle}, read surface foreground {original.SurfaceForegroundPatternId} and cut foreground {original.CutForegroundPatternId}");
                    var detail = style.Details.GetValueOrDefault(name);
                    var entry = new PresentationRevert.CategoryFields(unavailable);
                    // Each Set call receives, in order: the reading and writing of one field, the
                    // wanted value, a colour comparer or null, a skip reason (null when the field
                    // may be written), and the message for a failure.
                    entry.Set(original, updated, o => o.ProjectionLineColor, (o, v) => o.SetProjectionLineColor(v),
                        colors[rule.Ink], PresentationRevert.SameColor, null, $"{name} projection line color could not be changed");
                    // The cut line takes the rule's Cut colour when one is given, and otherwise
                    // the Ink colour.
                    entry.Set(original, updated, o => o.CutLineColor, (o, v) => o.SetCutLineColor(v),
                        colors[rule.Cut ?? rule.Ink], PresentationRevert.SameColor, patternSkip, $"{name} cut line color could not be changed");
                    var preserveHatch = detail?.PreserveHatch ?? false;
                    // A surface fill normally replaces both foreground patterns with the solid
                    // fill; preserveHatch keeps the existing patterns and only recolours them.
                    if (rule.Surface is { } fillIndex)
                    {
                        // A missing solid fill is fatal only for a writable category that would
                        // have to receive it.
                        if (unavailable == null && !preserveHatch && fill is null) throw new InvalidOperationException("This document has no material fill to use as a theme swatch.");
                        if (!preserveHatch)
                        {
                            entry.Set(original, updated, o => o.SurfaceForegroundPatternId, (o, v) => o.SetSurfaceForegroundPatternId(v),
                                fill?.Id, null, null, $"{name} surface material could not be changed");
                            entry.Set(original, updated, o => o.CutForegroundPatternId, (o, v) => o.SetCutForegroundPatternId(v),
                                fill?.Id, null, patternSkip, $"{name} cut material could not be changed");
                        }
                        // With preserveHatch, colouring is skipped when the existing pattern is
                        // unset or not drafting-targeted, using the reason from PatternSkipReason.
                        // For an unavailable category the ?? stops before original is read.
                        var surfaceSkip = unavailable ?? (preserveHatch ? PatternSkipReason(doc, original.SurfaceForegroundPatternId, "surface") : null);
                        var cutSkip = patternSkip ?? (preserveHatch ? PatternSkipReason(doc, original.CutForegroundPatternId, "section-cut") : null);
                        entry.Set(original, updated, o => o.SurfaceForegroundPatternColor, (o, v) => o.SetSurfaceForegroundPatternColor(v),
                            colors[fillIndex], PresentationRevert.SameColor, surfaceSkip, $"{name} surface color could not be changed");
                        // The cut pattern colour prefers the rule's Cut index and falls back to
                        // the surface fill index.
                        entry.Set(original, updated, o => o.CutForegroundPatternColor, (o, v) => o.SetCutForegroundPatternColor(v),
                            colors[rule.Cut ?? fillIndex], PresentationRevert.SameColor, cutSkip, $"{name} cut color could not be changed");
                        if (!preserveHatch)
                        {
                            entry.Set(original, updated, o => o.IsSurfaceForegroundPatternVisible, (o, v) => o.SetSurfaceForegroundPatternVisible(v),
                                true, null, null, $"{name} surface material visibility could not be changed");
                            entry.Set(original, updated, o => o.IsCutForegroundPatternVisible, (o, v) => o.SetCutForegroundPatternVisible(v),
                                true, null, patternSkip, $"{name} cut material visibility could not be changed");
                        }
                    }
                    else if (rule.Hatch is not null || rule.CutFill is not null)
                    {
                        // The hatch colour tints the surface pattern, and also tints the cut
                        // pattern unless the rule has a separate CutFill.
                        if (rule.Hatch is not null)
                        {
                            entry.Set(original, updated, o => o.SurfaceForegroundPatternColor, (o, v) => o.SetSurfaceForegroundPatternColor(v),
                                colors[rule.Hatch.Value], PresentationRevert.SameColor, null, $"{name} surface color could not be changed");
                            if (rule.CutFill is null) entry.Set(original, updated, o => o.CutForegroundPatternColor, (o, v) => o.SetCutForegroundPatternColor(v),
                                colors[rule.Hatch.Value], PresentationRevert.SameColor, patternSkip, $"{name} cut color could not be changed");
                        }
                        // With preserveHatch and a CutFill, only the existing cut pattern's colour
                        // changes, and a non-drafting cut pattern is skipped.
                        if (rule.CutFill is { } cutFill && preserveHatch)
                        {
                            var skipReason = patternSkip ?? PatternSkipReason(doc, original.CutForegroundPatternId, "section-cut");
                            entry.Set(original, updated, o => o.CutForegroundPatternColor, (o, v) => o.SetCutForegroundPatternColor(v),
                                colors[cutFill], PresentationRevert.SameColor, skipReason, $"{name} cut color could not be changed");
                        }
                        else if (rule.CutFill is { } replacingCut)
                        {
                            // Replace the cut pattern with the solid fill so the cut color shows.
                            if (patternSkip is null && fill is null)
                                throw new InvalidOperationException("This document has no material fill to use as a theme swatch.");
                            // Pattern, colour and visibility are set together so the replaced cut
                            // shows as solid colour.
                            entry.Set(original, updated, o => o.CutForegroundPatternId, (o, v) => o.SetCutForegroundPatternId(v),
                                fill?.Id, null, patternSkip, $"{name} cut material could not be changed");
                            entry.Set(original, updated, o => o.CutForegroundPatternColor, (o, v) => o.SetCutForegroundPatternColor(v),
                                colors[replacingCut], PresentationRevert.SameColor, patternSkip, $"{name} cut color could not be changed");
                            entry.Set(original, updated, o => o.IsCutForegroundPatternVisible, (o, v) => o.SetCutForegroundPatternVisible(v),
                                true, null, patternSkip, $"{name} cut material visibility could not be changed");
                        }
                    }
                    else if (rule.OutlineOnly && !preserveHatch)
                    {
                        // Outline-only hides both foreground patterns. Each is skipped when
                        // unavailable or when its pattern is unset or not drafting-targeted.
                        entry.Set(original, updated, o => o.IsSurfaceForegroundPatternVisible, (o, v) => o.SetSurfaceForegroundPatternVisible(v),
                            false, null, unavailable ?? PatternSkipReason(doc, original.SurfaceForegroundPatternId, "surface"), $"{name} surface material visibility could not be changed");
                        entry.Set(original, updated, o => o.IsCutForegroundPatternVisible, (o, v) => o.SetCutForegroundPatternVisible(v),
                            false, null, patternSkip ?? PatternSkipReason(doc, original.CutForegroundPatternId, "section-cut"), $"{name} cut material visibility could not be changed");
                    }
                    // A detail's own weights and transparency take precedence over the rule's.
                    var projection = detail?.Projection ?? rule.LineWeight;
                    if (projection.HasValue) entry.Set(original, updated, o => o.ProjectionLineWeight,
                        (o, v) => o.SetProjectionLineWeight(v), projection.Value, null, null, $"{name} projection line weight could not be changed");
                    var cut = detail?.Cut ?? rule.CutWeight;
                    if (cut.HasValue) entry.Set(original, updated, o => o.CutLineWeight,
                        (o, v) => o.SetCutLineWeight(v), cut.Value, null, patternSkip, $"{name} cut line weight could not be changed");
                    var transparency = detail?.Transparency ?? rule.Transparency;
                    if (transparency.HasValue) entry.Set(original, updated, o => o.Transparency,
                        (o, v) => o.SetSurfaceTransparency(v), transparency.Value, null, null, $"{name} transparency could not be changed");
                    // Halftone is written only when the rule sets it, either way; a null leaves
                    // the owner's halftone as it is.
                    if (rule.Halftone is { } halftone) entry.Set(original, updated, o => o.Halftone,
                        (o, v) => o.SetHalftone(v), halftone, null, null, $"{name} halftone could not be changed");

                    if (unavailable != null)
                    {
                        entry.ReportUnavailable(receipt, context, trace);
                    }
                    else
                    {
                        // The owner is written only when at least one field differs, so rerunning
                        // a style that already matches adds nothing to the receipt.
                        if (entry.Changed)
                        {
                            try
                            {
                                owner.SetCategoryOverrides(category.Id, updated);
                                // Template names are collected for the final report.
                                if (owner.IsTemplate) receipt.Templates.Add(owner.Name);
                            }
                            catch (Exception error)
                            {
                                // The rejection is recorded with its context and rethrown, so the
                                // whole transaction fails rather than partly applying.
                                entry.ReportRejected(context, trace, error.Message);
                                throw;
                            }
                        }
                        // Unchanged entries are kept too; the count Write returns includes only
                        // the ones whose Changed flag is set.
                        changed.Add((owner, category, entry));
                    }
                }
                catch (Exception error) { throw new InvalidOperationException(context + ": " + error.Message, error); }
            }
            // A look handles visual style itself, so the flat-colour switch below runs only when
            // there is no look.
            if (style.Look is not null)
            {
                PresentationLooks.Write(view, style.Look, colors, receipt, trace, lookWrites);
            }
            else if (surfaceWritten && SwitchesVisualStyle(view))
            {
                // Surface fills only show in a color visual style, so switch the owner once.
                var styled = Owner(view, visualStyleParameters);
                var original = styled.DisplayStyle;
                var changedStyle = false;
                // Add returns false for an owner already switched in this call, so later views
                // sharing that template record no second entry.
                if (visualStyles.Add(styled.Id))
                {
                    try
                    {
                        styled.DisplayStyle = DisplayStyle.FlatColors;
                        changedStyle = true;
                    }
                    catch (Exception error) when (Recoverable(error))
                    {
                        receipt.Kept.Add($"{styled.Name} visual style could not be changed from {original}: {error.Message}.");
                        trace.Note($"Skipped visual style for {styled.Name}: {error.Message}");
                    }
                }
                if (changedStyle)
                {
                    var uid = styled.UniqueId;
                    // Besides the undo, Add takes two checks, read here as the applied state (flat
                    // colours) and the restored state (the original style), and a label.
                    receipt.VisualStyles++;
                    receipt.ChangedViews.Add(uid);
                    if (styled.IsTemplate) receipt.Templates.Add(styled.Name);
                    void CheckStyle(Document d, DisplayStyle expected)
                    {
                        if (d.GetElement(uid) is not View v || v.DisplayStyle != expected)
                            throw new InvalidOperationException($"{styled.Name}'s visual style no longer matches its receipt.");
                    }
                    // A newer edit makes reverting this one wrong regardless of which
                    // direction the style moved, so compare against the exact expected state.
                    receipt.Add(d =>
                    {
                        // The undo refuses to restore when the style is no longer flat colours, so
                        // a later user edit is preserved rather than overwritten.
                        if (d.GetElement(uid) is not View v || v.DisplayStyle != DisplayStyle.FlatColors)
                            throw new PresentationRevert.PreserveEdit("A view's visual style changed after Apply.");
                        ((View)d.GetElement(uid)).DisplayStyle = original;
                    }, d => CheckStyle(d, DisplayStyle.FlatColors), d => CheckStyle(d, original), $"{styled.Name} visual style");
                    trace.Note($"Switched {styled.Name}: {original} to flat colors.");
                }
            }

            // Only 3D views take a backdrop; a template that controls the background is written instead.
            var background = (style.Background || style.Look is not null) && view is View3D
                ? Owner(view, BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_BACKGROUND) : null;
            // Each owner's backdrop is considered once per call; the gradient object is disposed
            // when the block ends.
            if (background is not null && backgrounds.Add(background.Id))
                using (var paper = ViewDisplayBackground.CreateGradient(backdropColors.Item1, backdropColors.Item2, backdropColors.Item3))
                {
                    // The prior backdrop is kept, undisposed, by the undo closure below, which
                    // puts it back on revert.
                    var before = background.GetBackground()
                        ?? throw new InvalidOperationException("The view does not expose a readable background.");
                    var expectedStyle = paper.Type;
                    var changedBackground = false;
                    // Despite its name, this helper only tests whether a background is already the
                    // wanted gradient with exactly these sky, background and ground colours.
                    bool SetBackdrop(ViewDisplayBackground b) => b != null && b.Type == expectedStyle
                        && PresentationRevert.SameColor(b.SkyColor, backdropColors.Item1)
                        && PresentationRevert.SameColor(b.BackgroundColor, backdropColors.Item2)
                        && PresentationRevert.SameColor(b.GroundColor, backdropColors.Item3);
                    // A backdrop that already matches is left unwritten and gets no receipt entry.
                    if (!SetBackdrop(before))
                    {
                        try
                        {
                            background.SetBackground(paper);
                            changedBackground = true;
                        }
                        catch (Exception error) when (Recoverable(error))
                        {
                            receipt.Kept.Add($"{background.Name} background could not be changed: {error.Message}.");
                            trace.Note($"Skipped background for {background.Name}: {error.Message}");
                        }
                    }
                    if (changedBackground)
                    {
                        var uid = background.UniqueId;
                        receipt.ChangedViews.Add(uid);
                        if (background.IsTemplate) receipt.Templates.Add(background.Name);
                        receipt.Add(d =>
                        {
                            // A deleted view or a backdrop changed since Apply raises PreserveEdit
                            // instead of restoring.
                            var v = d.GetElement(uid) as View ?? throw new PresentationRevert.PreserveEdit("The view with the changed backdrop no longer exists.");
                            using var current = v.GetBackground();
                            if (!SetBackdrop(current)) throw new PresentationRevert.PreserveEdit("The view backdrop changed after Apply.");
                            v.SetBackground(before);
                        }, d =>
                        {
                            using var current = ((View)d.GetElement(uid)).GetBackground();
                            if (!SetBackdrop(current)) throw new InvalidOperationException("The view backdrop changed after Apply.");
                        }, d =>
                        {
                            using var current = ((View)d.GetElement(uid)).GetBackground();
                            // The restored check uses SameBackground, which compares the fields
                            // that matter for each background type.
                            if (!SameBackground(current, before)) throw new InvalidOperationException("The view backdrop changed after Revert.");
                        }, $"{background.Name} background");
                    }
                }
            // A view that added receipt entries is marked changed. A view that added none is
            // marked unsupported only when nothing else could have applied: no category written, a
            // non-empty plan, no look, no backdrop owner and no project lines.
            if (receipt.Count > changedBefore) receipt.ChangedViews.Add(view.UniqueId);
            else if (!categoryWritten && categories.Count > 0 && style.Look is null && background is null && !style.ProjectLines)
                receipt.UnsupportedViews.Add(view.UniqueId);
        }
        // Project lines change document-wide category colours, not per-view overrides, so this
        // runs once per call. When Apply writes several units, the later units find colors[0]
        // already set and add nothing.
        if (style.ProjectLines)
        {
            foreach (var id in new[] { BuiltInCategory.OST_ProjectionLines, BuiltInCategory.OST_HiddenLines })
            {
                var category = Category.GetCategory(doc, id) ?? throw new InvalidOperationException("A projection-line category is missing from this document.");
                var before = category.LineColor;
                if (!PresentationRevert.SameColor(before, colors[0]))
                {
                    receipt.ProjectLines = true;
                    category.LineColor = colors[0];
                    void CheckLine(Document d, Autodesk.Revit.DB.Color expected)
                    {
                        if (!PresentationRevert.SameColor(Category.GetCategory(d, id)?.LineColor, expected))
                            throw new InvalidOperationException($"{id} line color no longer matches its receipt.");
                    }
                    receipt.Add(d =>
                    {
                        var cat = Category.GetCategory(d, id);
                        if (cat == null || !PresentationRevert.SameColor(cat.LineColor, colors[0]))
                            throw new PresentationRevert.PreserveEdit("A projection-line category color changed after Apply.");
                        cat.LineColor = before;
                    }, d => CheckLine(d, colors[0]), d => CheckLine(d, before), "Category line color " + id);
                }
            }
        }
        // Settle every deferred graphics commit before reading values back.
        doc.Regenerate();
        var committed = t.Commit();
        // Pending here means the preprocessor's error handling discarded the edits, which is
        // reported as an unrecoverable RollbackFailure.
        if (committed == TransactionStatus.Pending)
            throw new RollbackFailure("Pixy's presentation transaction was rolled back and its edits were discarded.");
        if (committed != TransactionStatus.Committed)
            throw new InvalidOperationException("Pixy's presentation transaction did not commit.");
        // The receipt is checked against the committed document before field details are recorded;
        // a mismatch throws before anything is recorded.
        receipt.Verify(doc, false);
        foreach (var entry in changed)
            entry.Fields.Record(receipt, entry.View, entry.Category, trace);
        trace.Note($"Presentation receipt changed {receipt.AppliedProperties} settings and preserved {receipt.SkippedProperties}.");
        // Counts owner and category pairs whose overrides changed, not views.
        return changed.Count(entry => entry.Fields.Changed);
    }

    /// <summary>
    /// Example: 1 gives "1 view" and 3 gives "3 views".
    /// </summary>
    internal static string ViewCount(int n) => n == 1 ? "1 view" : $"{n} views";

    /// <summary>Applies the selected style and stores a transaction-group receipt.</summary>
    internal void Apply()
    {
        // When the style cannot be read, nothing is queued and the window never becomes busy.
        if (!window.TryReadStyle(out var style)) return;
        window.SetBusy(true);
        Queue((app, doc, trace) =>
        {
            trace.Note("Apply requested for style: " + style.Name);
            // In active-view mode, a view switch since the last label updates the scope before
            // targets are resolved.
            if (selectedViews == null && doc.ActiveView.UniqueId != displayedActiveId) ShowActiveScope(doc);
            if (doc.IsReadOnly) throw new InvalidOperationException("The active document is read-only.");
            var targets = Targets(doc, trace, out var skippedTargets);
            // An empty target list is reported and the operation ends normally, with no receipt
            // and no exception.
            if (targets.Count == 0) { window.Report("No supported view can hold presentation settings: " + string.Join("; ", skippedTargets)); return; }
            var plan = Resolve(doc, style, trace);
            // Templates that the write will change are named before anything is written.
            var templates = TemplatesWritten(doc, targets, style, plan);
            // Dependents maps each template to the sorted names of the non-template views it
            // governs. Every listed template came from a target, so each has at least one entry.
            var templateIds = templates.Select(t => t.Id).ToHashSet();
            var dependents = templates.Count == 0 ? new Dictionary<ElementId, List<string>>() : new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && templateIds.Contains(v.ViewTemplateId)).GroupBy(v => v.ViewTemplateId)
                .ToDictionary(g => g.Key, g => g.Select(v => v.Name).OrderBy(n => n).ToList());
            foreach (var template in templates)
                trace.Note($"{template.Name} governs {string.Join(", ", dependents[template.Id])}");
            var projectLinesMessage = style.ProjectLines ? "\n\nModify Revit's global Projection Lines and Hidden Lines category colors." : "";
            // Confirmation is skipped only for a lone active non-sheet view, with no project-line
            // change and no template writes.
            var changesView = selectedViews != null || doc.ActiveView is ViewSheet || style.ProjectLines || templates.Count > 0;
            if (changesView)
            {
                // The prompt lists at most eight names in its main text, and the full list with
                // skips in the expanded section. Cancel is the default.
                var prompt = new TaskDialog("Apply Pixy presentation")
                {
                    MainInstruction = $"Apply '{style.Name}' color overrides to {targets.Count} supported view(s)?",
                    MainContent = string.Join(", ", targets.Take(8).Select(v => v.Name)) + (targets.Count > 8 ? ", …" : "")
                        + (templates.Count > 0 ? "\n\nWrite the shared template first:\n" + string.Join(Environment.NewLine,
                            templates.Select(t => $"• {t.Name} ({dependents[t.Id].Count} dependent views)")) : "")
                        + (style.Look is null ? "" : $"\n\nThe matching '{style.Name}' visual style is already in Autodesk's Materials library; it only needs to be applied.")
                        + projectLinesMessage,
                    ExpandedContent = string.Join(Environment.NewLine,
                        targets.Select(v => v.Name).Concat(skippedTargets)
                        .Concat(templates.Select(t => $"{t.Name} governs {string.Join(", ", dependents[t.Id])}"))),
                    CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                    DefaultButton = TaskDialogResult.Cancel
                };
                if (prompt.Show() != TaskDialogResult.Ok)
                {
                    trace.Note("Apply request was cancelled by the user.");
                    window.Report("No change made.");
                    return;
                }
            }

            // The feature gate is checked only after confirmation and ends the operation silently;
            // the lease is held until the callback returns.
            if (FeatureGate.IsBlocked("theme-generator") || !FeatureGate.IsEnabled("theme-generator")) return;
            using var lease = FeatureGate.Enter("theme-generator");
            var receipt = new PresentationRevert();
            var count = 0;
            using var render = new PresentationRender();
            // Sample receives the targets, a test for the active view, view type and template id
            // as grouping keys, and MaxRenderChecks as the limit; only the views it returns get
            // baselines.
            var checkedViews = PresentationEvaluation.Sample(targets, v => v.Id == doc.ActiveView.Id,
                v => v.ViewType.ToString(), v => v.ViewTemplateId.ToString(), MaxRenderChecks);
            var baselines = new Dictionary<string, string>();
            foreach (var view in checkedViews)
            {
                // Baselines are exported before any write. A view whose export fails is simply
                // left without a render check later.
                try { baselines[view.UniqueId] = render.Export(view); }
                catch (Exception error) when (Recoverable(error)) { trace.Note(view.Name + " baseline capture skipped: " + error.Message); }
            }

            var failed = 0;
            var changedRenders = 0;
            var unchangedRenders = 0;
            var completed = new List<View>();
            // One user action is one undoable change, however many templates it had to touch.
            Group(doc, "Apply Pixy presentation", true, () =>
            {
                // Views without a template are written one by one; views sharing a template together.
                foreach (var unit in targets.GroupBy(v => v.ViewTemplateId == ElementId.InvalidElementId ? v.Id : v.ViewTemplateId))
                {
                    // Each unit gets its own receipt, merged into the whole only after its group
                    // has committed.
                    var part = new PresentationRevert();
                    var changedCategories = 0;
                    try { Group(doc, $"Write presentation for {unit.First().Name}", true, () => changedCategories = Write(doc, unit, style, part, trace, plan)); }
                    catch (Exception error) when (Recoverable(error) && doc.IsValidObject && !doc.IsModifiable)
                    {
                        failed += unit.Count();
                        trace.Note("Skipped unmodifiable view " + string.Join(", ", unit.Select(v => v.Name)) + ": " + error);
                        continue;
                    }
                    count += changedCategories;
                    receipt.Include(part);
                    foreach (var view in unit)
                    {
                        // Views marked unsupported become skip messages, so completed holds only
                        // the views that took or already matched the style.
                        if (!part.UnsupportedViews.Contains(view.UniqueId)) completed.Add(view);
                        else
                        {
                            var skip = view.Name + " holds none of this style's settings";
                            skippedTargets.Add(skip);
                            trace.Note("Skipped target: " + skip);
                        }
                    }
                }
                // The merged receipt is verified inside the outer group, so a mismatch rolls back
                // the entire Apply.
                receipt.Verify(doc, false);
            });

            // Only a receipt with changes replaces lastApply, so an Apply that changes nothing
            // keeps the previous receipt available to Revert.
            if (receipt.Count > 0)
            {
                lastApply = receipt;
                window.EnableRevert(true);
                FeatureGate.RecordUse("theme-generator");
                window.ClearComparison();
                // Refresh immediately so the active sheet displays committed graphics.
                // If it cannot refresh, retain the committed receipt instead of hiding Revert.
                RefreshCommitted(app, trace);
            }
            foreach (var view in completed)
            {
                // Project lines touch every view, so with them every completed view is checked;
                // otherwise unchanged views are skipped.
                if (!receipt.ProjectLines && !Changed(doc, view, receipt))
                    trace.Note(view.Name + " was not changed; render check skipped.");
                else if (!baselines.TryGetValue(view.UniqueId, out var baseline))
                    trace.Note(view.Name + " has no baseline; render check skipped.");
                else
                {
                    try
                    {
                        // The stored baseline is compared with a fresh capture taken after the
                        // commit and refresh.
                        var difference = PresentationRender.Compare(PresentationRender.Read(baseline), render.Capture(view));
                        if (difference.Meaningful) changedRenders++;
                        else unchangedRenders++;
                        trace.Note($"{view.Name} render check: {(difference.Meaningful ? "changed" : "unchanged")}; {difference}");
                    }
                    catch (Exception error) when (Recoverable(error)) { trace.Note(view.Name + " render check skipped: " + error.Message); }
                }
            }
            // Views counted here drive both the summary and the "not checked" figure, which is
            // changed views minus the changed and unchanged render checks.
            var changedViews = completed.Count(v => receipt.ProjectLines || Changed(doc, v, receipt));
            trace.Note($"Chose {selectedViews?.Count ?? 1} target(s) with {targets.Count} supported view(s): {changedViews} changed; "
                + $"{completed.Count - changedViews} already matched, {skippedTargets.Count} skipped, {failed} failed. "
                + $"Render checks: {changedRenders} changed, {unchangedRenders} unchanged, {changedViews - changedRenders - unchangedRenders} not checked.");
            trace.Note($"{receipt.AppliedProperties} changed settings, {count} changed view categories, and {receipt.SkippedProperties} preserved existing settings in the complete receipt.");
            // With nothing changed, the message blames failed units when there are any, and
            // otherwise says the targets already matched.
            if (receipt.Count == 0)
            {
                window.Report(failed > 0 ? "Apply made no changes: " + ViewCount(failed) + " could not be written."
                    : "No view-specific value needed to change: " + (targets.Count == 1 ? "the chosen view" : "every chosen view") + " already reads exactly as it was.");
                return;
            }
            // Example: 3 completed with 2 changed and 1 failed gives "Changed 2 views. 1 view
            // already printed correctly and need nothing. 1 view failed."
            var outcome = "Changed " + ViewCount(changedViews) + "."
                + (completed.Count - changedViews > 0 ? " " + ViewCount(completed.Count - changedViews) + " already printed correctly and need nothing." : "")
                + (failed > 0 ? " " + ViewCount(failed) + " failed." : "")
                + (skippedTargets.Count > 0 ? " " + ViewCount(skippedTargets.Count) + " unavailable or unsupported were preserved." : "");
            // At most three preserved notes are listed, followed by an ellipsis when there are
            // more.
            var notes = (receipt.Templates.Count > 0 ? $" Template(s) changed: {string.Join(", ", receipt.Templates)}." : "")
                + (style.Look?.WantsShadows ?? false ? " Add Revit's cast-shadow annotation to a plan or section that shows no tone for that difference." : "")
                + (receipt.Kept.Count > 0 ? " Preserved: " + string.Join("; ", receipt.Kept.Take(3)) + (receipt.Kept.Count > 3 ? "; …" : "") : "");
            window.Report(outcome + notes + " Review the preview; Revert undoes this receipt.");
        }, "Start the Pixy presentation write.");
    }

    /// <summary>Reverts the last applied receipt.</summary>
    internal void Revert()
    {
        // Without a receipt, Revert neither queues anything nor sets the window busy.
        if (lastApply == null) return;
        window.SetBusy(true);
        Queue((app, doc, trace) =>
        {
            // Do not erase project lines whose category colors may since have changed.
            if (lastApply.ProjectLines && TaskDialog.Show("Pixy: revert presentation", "Overwrite the current global Projection Lines and Hidden Lines category colors from this receipt?", TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Yes)
            {
                trace.Note("Revert cancelled; Revit's global projection-line category colors were left as they are.");
                window.Report("Revert cancelled; Revit's global projection-line category colors were left as they are.");
                return;
            }
            // One transaction restores the receipt and verifies the restored values.
            Group(doc, "Revert Pixy presentation", true, () =>
            {
                using (var t = new Transaction(doc, "Pixy: revert presentation"))
                {
                    Start(t, trace);
                    // Restore, regenerate, commit and then verify the restored state, all inside a
                    // group that is assimilated, so the revert is one undoable step.
                    lastApply.Restore(doc);
                    doc.Regenerate();
                    if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Pixy could not commit the restored presentation settings.");
                    lastApply.Verify(doc, true);
                }
            });
            foreach (var uid in lastApply.Restored)
                trace.Note("Receipt restored " + uid);
            // Kept holds the values that were preserved because they changed after Apply.
            var kept = lastApply.Kept;
            foreach (var id in kept) trace.Note($"Receipt preserved newer value for {id}");
            // The receipt is cleared only after the group succeeds; on an exception it stays, and
            // Revert remains available.
            lastApply = null;
            window.EnableRevert(false);
            window.ClearComparison();
            var outcome = "Reverted the receipt."
                + (kept.Count > 0 ? $" Preserved {kept.Count} value(s) changed after Apply." : "");
            // A failed refresh must not throw after the undo has already committed.
            window.Report(outcome + RefreshCommitted(app, trace));
        }, "Revert the last Pixy presentation group.", unlock: true);
    }

    /// <summary>Streams a latest-wins difference for one selected evidence view.</summary>
    internal void Preview(int revision)
    {
        // Preview never sets the window busy, so its queued call passes unlock false along with
        // its revision.
        if (!window.TryReadStyle(out var style)) return;
        Queue((app, doc, trace) =>
        {
            // The revision is checked again inside the callback, which reads the shared selection
            // and document state.
            if (!window.CurrentPreview(revision)) return;
            // Follow a changed active view without rebinding an explicit selection.
            if (selectedViews == null && doc.ActiveView.UniqueId != displayedActiveId)
            {
                displayedActiveId = doc.ActiveView.UniqueId;
                window.SetScope(doc.ActiveView.Name, false);
            }
            trace.Note("Preview requested for style: " + style.Name);
            var targets = Targets(doc, trace, out var skipped);
            // Unlike Apply, an empty target list is thrown here, so it reaches the user as
            // "Preview stopped".
            if (targets.Count == 0) throw new InvalidOperationException("No supported view can hold presentation settings: " + string.Join("; ", skipped));
            // The active view is previewed when it is one of the targets; otherwise the first
            // target in id order is used.
            var view = targets.FirstOrDefault(v => v.Id == doc.ActiveView.Id) ?? targets[0];
            Validate(view, style.Background);
            using var render = new PresentationRender();
            var before = render.Capture(view); BitmapSource after = null;
            string outcome = null;
            try
            {
                // With keep false, Group rolls back in its finally block, so the duplicates and
                // every written override in the preview are discarded.
                Group(doc, "Pixy preview", false, () =>
                {
                    // Preview on a duplicate only when the duplicate renders exactly like the view.
                    var previewed = view;
                    // A dependent duplicate is preferred; a plain duplicate is allowed only for 3D
                    // views; otherwise the original view is written and rolled back.
                    ViewDuplicateOption? duplicate = view.CanViewBeDuplicated(ViewDuplicateOption.AsDependent) ? ViewDuplicateOption.AsDependent
                        : view is View3D && view.CanViewBeDuplicated(ViewDuplicateOption.Duplicate) ? ViewDuplicateOption.Duplicate : null;
                    if (duplicate.HasValue)
                    {
                        var faithful = false;
                        try
                        {
                            // The faithfulness probe runs in its own rolled-back group. It needs
                            // the same template, identical pixel size and no meaningful difference
                            // from the original capture. The probe copy is discarded, so a
                            // faithful result leads to a fresh duplicate below.
                            Group(doc, "Pixy preview faithfulness", false, () =>
                            {
                                var copy = DuplicateForPreview(view, duplicate.Value, trace);
                                var captured = render.Capture(copy);
                                faithful = copy.ViewTemplateId == view.ViewTemplateId && captured.PixelWidth == before.PixelWidth
                                    && captured.PixelHeight == before.PixelHeight && !PresentationRender.Compare(before, captured).Meaningful;
                            });
                        }
                        catch (Exception error) when (Recoverable(error)) { trace.Note($"Duplicate preview failed; falling back to the original view: {error.Message}"); }
                        if (faithful) previewed = DuplicateForPreview(view, duplicate.Value, trace);
                    }
                    trace.Note(previewed.Id == view.Id ? "Previewing the chosen view." : "Previewing a duplicate of a template-owned view.");
                    var receipt = new PresentationRevert();
                    // The receipt exists only so Write can run. It is read for the outcome text
                    // and discarded with the rollback.
                    Write(doc, [previewed], style, receipt, trace);
                    // Capture after Revit redraws the written view.
                    app.ActiveUIDocument.RefreshActiveView();
                    after = render.Capture(previewed);
                    var difference = PresentationRender.Compare(before, after);
                    // Example: skipped properties with a meaningful difference give "Preview
                    // partially applied; Preview differs from baseline."
                    outcome = (receipt.SkippedProperties > 0 || receipt.Kept.Count > 0 || skipped.Count > 0 ? "Preview partially applied; " : "")
                        + (receipt.Count == 0 ? "This view already matches everywhere Pixy can see." : difference.Meaningful ? "Preview differs from baseline." : "Preview matches baseline.");
                    trace.Note(outcome + " " + difference);
                });
            }
            finally { app.ActiveUIDocument.RefreshActiveView(); }
            // A superseded revision shows nothing, although its writes have already been rolled
            // back.
            if (window.CurrentPreview(revision)) window.Compare(outcome + " " + view.Name + " (from " + targets.Count + " supported target views)", before, after);
        }, "Apply the selected presentation to the first supported target view.", false, revision);
    }

    /// <summary>
    /// Commits the duplicate inside the caller's open group, so the new view can be read and
    /// captured, and is still removed when that group rolls back.
    /// </summary>
    private static View DuplicateForPreview(View source, ViewDuplicateOption option, PresentationTrace trace)
    {
        var doc = source.Document;
        using var t = new Transaction(doc, "Pixy: preview structural duplicate");
        Start(t, trace);
        var id = source.Duplicate(option);
        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Pixy could not commit the preview duplicate.");
        return (View)doc.GetElement(id);
    }

    /// <summary>
    /// Never throws. It returns an empty string on success, or a sentence that callers append to
    /// their report, so a failed refresh cannot undo a committed Apply or Revert.
    /// </summary>
    private static string RefreshCommitted(UIApplication app, PresentationTrace trace)
    {
        try
        {
            app.ActiveUIDocument.RefreshActiveView();
            return "";
        }
        catch (Exception error)
        {
            trace.Note(error.ToString());
            return " The view could not refresh: " + error.Message;
        }
    }

    /// <summary>
    /// Compares only the fields each background type uses; sky backgrounds always match, and any
    /// other type, or a null, counts as different.
    /// </summary>
    private static bool SameBackground(ViewDisplayBackground a, ViewDisplayBackground b)
    {
        if (a == null || b == null || a.Type != b.Type) return false;
        return a.Type switch
        {
            ViewDisplayBackgroundType.Sky => true,
            ViewDisplayBackgroundType.Color => PresentationRevert.SameColor(a.BackgroundColor, b.BackgroundColor),
            ViewDisplayBackgroundType.Gradient => PresentationRevert.SameColor(a.SkyColor, b.SkyColor)
                && PresentationRevert.SameColor(a.BackgroundColor, b.BackgroundColor)
                && PresentationRevert.SameColor(a.GroundColor, b.GroundColor),
            ViewDisplayBackgroundType.Image => a.ImagePath == b.ImagePath && a.ImageFlags == b.ImageFlags
                && a.HorizontalImageOffset == b.HorizontalImageOffset && a.VerticalImageOffset == b.VerticalImageOffset
                && a.HorizontalImageScale == b.HorizontalImageScale && a.VerticalImageScale == b.VerticalImageScale,
            _ => false
        };
    }

    /// <summary>
    /// Every transaction here gets the logging preprocessor, clearing after rollback and forced
    /// modal failure handling, and a transaction that fails to start raises an exception.
    /// </summary>
    private static void Start(Transaction tx, PresentationTrace trace)
    {
        if (tx.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Pixy could not start its presentation transaction.");
        tx.SetFailureHandlingOptions(tx.GetFailureHandlingOptions().SetClearAfterRollback(true)
            .SetFailuresPreprocessor(new RollBackErrors(trace)).SetForcedModalHandling(true));
    }

    /// <summary>
    /// Null means the pattern is a drafting pattern whose colour can be changed. An unset id, a
    /// missing element, or a model-targeted pattern returns a reason naming the channel.
    /// </summary>
    private static string PatternSkipReason(Document doc, ElementId id, string channel)
    {
        if (id == null || id == ElementId.InvalidElementId)
            return $"{channel} foreground pattern {id} is nonprinting in the active display-style context.";
        if (doc.GetElement(id) is FillPatternElement f)
        {
            using var pattern = f.GetFillPattern();
            if (pattern.Target == FillPatternTarget.Drafting) return null;
        }
        return $"{channel} foreground pattern {id} remains nonprinting in the active display-style context.";
    }

    /// <summary>
    /// Runs the action in a transaction group. When keep is true a successful run is assimilated
    /// into one undoable change; when keep is false, or the run throws, the group is rolled back in
    /// finally.
    /// </summary>
    private static void Group(Document doc, string name, bool keep, Action run)
    {
        using var tg = new TransactionGroup(doc, name);
        if (tg.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Pixy could not start its presentation operation: " + name + ".");
        try
        {
            run();
            if (keep)
            {
                // A Pending status means the group ended rolled back; it is reported as the
                // unrecoverable RollbackFailure so no caller continues.
                var status = tg.Assimilate();
                if (status == TransactionStatus.Pending)
                    throw new RollbackFailure(name + " was rolled back and its edits were discarded.");
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException("Pixy could not commit " + name + ".");
            }
        }
        finally
        {
            try
            {
                // After a successful assimilation the status is no longer Started, so rollback is
                // attempted only for preview groups or after an exception.
                if (tg.GetStatus() == TransactionStatus.Started && tg.RollBack() != TransactionStatus.RolledBack)
                    throw new RollbackFailure("Pixy could not roll back " + name + ".");
            }
            catch (Exception error)
            {
                // Any failure while rolling back becomes a RollbackFailure, which replaces an
                // exception already propagating from run.
                throw new RollbackFailure("Pixy cannot guarantee the document is unchanged after " + name, error);
            }
        }
    }

}
