// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

/// <summary>The running session as a command sees it: the active document and the UI events.</summary>
public class UIApplication
{
    private readonly Dictionary<Guid, DockablePane> _panes = new Dictionary<Guid, DockablePane>();

    public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
    {
        Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
    }

    public Autodesk.Revit.ApplicationServices.Application Application { get; }
    public UIDocument ActiveUIDocument { get; set; }
    public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

    /// <summary>The commands posted with <see cref="PostCommand"/>, in order; the host runs them after the current call.</summary>
    public IList<RevitCommandId> PostedCommands { get; } = new List<RevitCommandId>();

    public event EventHandler<IdlingEventArgs> Idling;
    public event EventHandler<ViewActivatedEventArgs> ViewActivated;

    public void OnIdling(IdlingEventArgs args) => Idling?.Invoke(this, args);
    public void OnViewActivated(ViewActivatedEventArgs args) => ViewActivated?.Invoke(this, args);

    public bool CanPostCommand(RevitCommandId commandId) => commandId != null && commandId.CanHaveBinding;

    public void PostCommand(RevitCommandId commandId)
    {
        if (!CanPostCommand(commandId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The command cannot be posted.");
        PostedCommands.Add(commandId);
    }

    public DockablePane GetDockablePane(DockablePaneId id)
    {
        if (!DockablePane.PaneIsRegistered(id))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The pane is not registered.");
        if (!_panes.TryGetValue(id.Guid, out var pane)) _panes[id.Guid] = pane = new DockablePane(id);
        return pane;
    }
}
