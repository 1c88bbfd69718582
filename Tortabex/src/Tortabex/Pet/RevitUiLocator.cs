using System;
using System.Diagnostics;
using System.Windows.Automation;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Navigation;
using PetCompanion.Core.Placement;

namespace Tortabex.Pet;

/// <summary>
/// Finds the Revit controls Havoc works with by their automation names, through UI Automation.
/// These are the Edit Type button, the palette around it, the Type Properties panel and its
/// buttons. A name survives a layout change; the pixel a control sits on does not.
///
/// The Edit Type button is found once and re-used while it stays usable. A fresh search walks
/// the UIA tree, so it only happens when the cached element has gone stale.
///
/// Best-effort throughout: a missing control or a failed search returns
/// <see cref="ToolTarget.Unavailable"/>. <see cref="Fail"/> logs a reason whenever it differs
/// from the previous one.
/// </summary>
internal sealed class RevitUiLocator : IRevitUiLocator
{
    // The automation name of the Type Properties panel, matched against the top-level windows
    // of this process.
    private const string TypePropertiesTitle = "Type Properties";

    private readonly IPetLog _log;
    /// <summary>
    /// The process id is read once, at construction, and limits every search to windows owned by
    /// this process.
    /// </summary>
    private readonly int _processId = Process.GetCurrentProcess().Id;
    private readonly object _gate = new();

    private AutomationElement? _editType;
    private string? _lastFailure;

    public RevitUiLocator(IPetLog log)
    {
        _log = log;
    }

    /// <inheritdoc />
    public bool TypePropertiesOpen()
    {
        try
        {
            // The lock keeps the cached button and the last failure reason consistent when calls
            // come from several threads.
            lock (_gate)
            {
                // Existence, not usability: a Type Properties panel that is collapsed or
                // off-screen still counts as open.
                return TypeProperties() != null;
            }
        }
        catch
        {
            // Any automation error is reported as "not open" rather than thrown to the caller.
            return false;
        }
    }

    /// <inheritdoc />
    public ToolTarget Locate(RevitControl control, string? name)
    {
        try
        {
            lock (_gate)
            {
                var element = control switch
                {
                    RevitControl.EditTypeButton or RevitControl.EditType => EditTypeButton(),
                    RevitControl.PaletteControl or RevitControl.PaletteParameter => Named(Palette(), name),
                    RevitControl.PaletteCollapse => Button(Palette(), RevitStrings.Duplicate),
                    RevitControl.TypeControl or RevitControl.TypeParameter => Named(TypeProperties(), name),
                    RevitControl.TypeRename => Button(TypeProperties(), RevitStrings.Rename),
                    RevitControl.TypeDuplicate => Button(TypeProperties(), RevitStrings.Duplicate),
                    RevitControl.TypeDelete => Button(TypeProperties(), RevitStrings.Delete),
                    _ => null,
                };

                if (element == null)
                    return Fail(control + ": not found." + (name == null ? string.Empty : " (\"" + name + "\")"));

                var rect = element.Current.BoundingRectangle;
                // An empty rectangle or an off-screen flag means there is nothing on screen to
                // point at, even though the element exists.
                if (rect.IsEmpty || element.Current.IsOffscreen)
                    return Fail(control + ": found, but not on screen.");

                // The rectangle is passed on in the screen coordinates that UI Automation reports.
                return ToolTarget.From(new ScreenRect(rect.X, rect.Y, rect.Width, rect.Height));
            }
        }
        catch (Exception e)
        {
            // UI Automation can fail outright — the Revit window closed mid-search, Revit is busy,
            // the COM proxy is gone.
            return Fail(control + ": " + e.Message);
        }
    }

    private ToolTarget Fail(string reason)
    {
        // Only the reason right before this one is remembered. Two reasons that alternate are each
        // logged every time, while the same reason repeating is logged once.
        if (reason != _lastFailure)
        {
            _log.Info("[Havoc] Cannot find: " + reason);
            _lastFailure = reason;
        }

        return ToolTarget.Unavailable(reason);
    }

    /// <summary>The top-level windows of this process — Revit's main window and its palettes.</summary>
    private AutomationElementCollection TopLevel() =>
        AutomationElement.RootElement.FindAll(
            TreeScope.Children,
            new PropertyCondition(AutomationElement.ProcessIdProperty, _processId));

    private AutomationElement? TypeProperties()
    {
        // The title comparison ignores case. The first top-level window that matches is taken as
        // the panel.
        foreach (AutomationElement window in TopLevel())
            if (string.Equals(window.Current.Name, TypePropertiesTitle, StringComparison.OrdinalIgnoreCase))
                return window;

        return null;
    }

    /// <summary>
    /// The Edit Type button is found by its name among the top-level windows of this process.
    /// The Type Properties panel is skipped by its title.
    /// </summary>
    private AutomationElement? EditTypeButton()
    {
        // A cached button is returned only while it still has a rectangle and is on screen;
        // anything else forces a fresh walk.
        if (_editType != null && Usable(_editType))
            return _editType;

        // The cache is cleared before searching, so a failed search leaves nothing stale behind.
        _editType = null;

        var condition = new AndCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
            new PropertyCondition(AutomationElement.NameProperty, RevitStrings.EditType));

        foreach (AutomationElement window in TopLevel())
        {
            var name = window.Current.Name;
            // Windows titled Type Properties are skipped, so the search only looks in Revit's
            // other top-level windows.
            if (string.Equals(name, TypePropertiesTitle, StringComparison.OrdinalIgnoreCase))
                continue;

            var button = window.FindFirst(TreeScope.Descendants, condition);
            if (button != null)
                return _editType = button;
        }

        return null;
    }

    /// <summary>
    /// The panel the Edit Type button is docked into. The ancestors of the button are walked (to a
    /// bounded depth) and the first one whose own name carries the Categories-and-Types text wins;
    /// failing that, the third ancestor is the answer. Returning nothing merely hides the palette
    /// targets.
    /// </summary>
    private AutomationElement? Palette()
    {
        var button = EditTypeButton();
        if (button == null)
            return null;

        var walker = TreeWalker.ControlViewWalker;
        var candidate = button;
        AutomationElement? fallback = null;

        // The walk stops after eight parents, or earlier at the root, so a button that sits deep
        // in the tree cannot make this climb run long.
        for (var depth = 0; depth < 8; depth++)
        {
            candidate = walker.GetParent(candidate);
            if (candidate == null)
                break;

            // Depth 2 is the third parent up from the button. It is remembered as the fallback
            // before the name test, so it still counts when no ancestor carries the
            // Categories-and-Types text.
            if (depth == 2)
                fallback = candidate;

            if (candidate.Current.Name.IndexOf(RevitStrings.CategoriesAndTypes, StringComparison.OrdinalIgnoreCase) >= 0)
                return candidate;
        }

        return fallback;
    }

    /// <summary>
    /// A control by its exact name, else by a label whose name merely starts with it (a label can
    /// carry an accelerator, as well as trailing text). An exact match always wins over the first
    /// partial one.
    /// </summary>
    private static AutomationElement? Named(AutomationElement? scope, string? name)
    {
        // Without a scope or a non-blank name there is nothing to match, so no tree walk is done.
        if (scope == null || string.IsNullOrWhiteSpace(name))
            return null;

        AutomationElement? partial = null;

        foreach (AutomationElement element in
                 scope.FindAll(TreeScope.Descendants, Condition.TrueCondition))
        {
            var current = element.Current;
            var text = (current.Name ?? string.Empty).Trim();
            // Nameless and off-screen elements are skipped, so a hidden control with the right
            // name never beats a visible one.
            if (text.Length == 0 || current.IsOffscreen)
                continue;

            if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
                return element;

            // Only the first partial match is kept, and only if its trimmed name is at most 12
            // characters longer than the wanted name. For example, "Width" (5 characters) accepts
            // names of up to 17 characters, so a long unrelated label that happens to share the
            // prefix is passed over.
            if (partial == null
                && text.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                && text.Length <= name.Length + 12) // a short suffix, not a dead neighbour
                partial = element;
        }

        return partial;
    }

    private static AutomationElement? Button(AutomationElement? scope, string label)
    {
        if (scope == null)
            return null;

        foreach (AutomationElement element in
                 scope.FindAll(
                     TreeScope.Descendants,
                     new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
        {
            // Underscores are stripped first, so an access-key marker such as "_Rename" still
            // matches "Rename". StartsWith also lets a trailing ellipsis or other suffix through.
            // The first button that matches in tree order wins.
            var name = (element.Current.Name ?? string.Empty).Replace("_", string.Empty).Trim();
            if (name.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                return element;
        }

        return null;
    }

    /// <summary>A cached element is still good only while it has its rectangle and is on screen.</summary>
    private static bool Usable(AutomationElement element)
    {
        try
        {
            var current = element.Current;
            var rect = current.BoundingRectangle;
            return !rect.IsEmpty && !element.Current.IsOffscreen;
        }
        catch
        {
            return false;
        }
    }
}
