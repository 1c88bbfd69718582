// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

/// <summary>The host at start-up: ribbon tabs and panels, dockable panes and the UI events.</summary>
public class UIControlledApplication
{
    private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

    public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication controlledApplication = null)
    {
        ControlledApplication = controlledApplication ?? new Autodesk.Revit.ApplicationServices.ControlledApplication();
    }

    public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
    public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

    public event EventHandler<IdlingEventArgs> Idling;
    public event EventHandler<ViewActivatedEventArgs> ViewActivated;
    public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;

    public void OnIdling(IdlingEventArgs args) => Idling?.Invoke(this, args);
    public void OnViewActivated(ViewActivatedEventArgs args) => ViewActivated?.Invoke(this, args);
    public void OnSelectionChanged(SelectionChangedEventArgs args) => SelectionChanged?.Invoke(this, args);
    public void OnDockableFrameVisibilityChanged(DockableFrameVisibilityChangedEventArgs args) => DockableFrameVisibilityChanged?.Invoke(this, args);

    public void CreateRibbonTab(string tabName)
    {
        if (_tabs.ContainsKey(tabName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with this name already exists.");
        _tabs[tabName] = new List<RibbonPanel>();
    }

    public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (!_tabs.TryGetValue(tabName, out var panels))
        {
            if (tabName != "Add-Ins") throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist.");
            _tabs[tabName] = panels = new List<RibbonPanel>();
        }
        var panel = new RibbonPanel(panelName);
        panels.Add(panel);
        return panel;
    }

    /// <summary>The host's own view of the tabs it holds (the example host prints them).</summary>
    public IEnumerable<string> TabNames => _tabs.Keys;

    public List<RibbonPanel> GetRibbonPanels(string tabName) =>
        _tabs.TryGetValue(tabName, out var panels) ? new List<RibbonPanel>(panels) : new List<RibbonPanel>();

    public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
    {
        var data = new DockablePaneProviderData();
        provider.SetupDockablePane(data);
        DockablePane.Register(id, title, data);
    }
}
