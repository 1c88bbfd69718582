// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI;

/// <summary>A dockable pane the add-in registered: its title, content and whether it is shown.</summary>
public class DockablePane
{
    private static readonly Dictionary<Guid, (string Title, DockablePaneProviderData Data)> Registered = new Dictionary<Guid, (string, DockablePaneProviderData)>();
    private bool _shown;

    internal DockablePane(DockablePaneId id)
    {
        Id = id;
        _shown = Registered.TryGetValue(id.Guid, out var entry) && entry.Data.VisibleByDefault;
    }

    public DockablePaneId Id { get; }
    public bool IsShown() => _shown;
    public void Show() => _shown = true;
    public void Hide() => _shown = false;

    public static bool PaneIsRegistered(DockablePaneId id) => id != null && Registered.ContainsKey(id.Guid);

    internal static void Register(DockablePaneId id, string title, DockablePaneProviderData data)
    {
        if (Registered.ContainsKey(id.Guid))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A pane with this id is already registered.");
        Registered[id.Guid] = (title, data);
    }
}
