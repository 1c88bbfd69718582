// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events;

/// <summary>A view became active.</summary>
public class ViewActivatedEventArgs : EventArgs
{
    public ViewActivatedEventArgs(Document document, View previousActiveView, View currentActiveView)
    {
        Document = document;
        PreviousActiveView = previousActiveView;
        CurrentActiveView = currentActiveView;
    }

    public Document Document { get; }
    public View PreviousActiveView { get; }
    public View CurrentActiveView { get; }
}
