// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events;

/// <summary>The selection of a document changed.</summary>
public class SelectionChangedEventArgs : EventArgs
{
    private readonly Document _document;
    private readonly ISet<ElementId> _selected;

    public SelectionChangedEventArgs(Document document, IEnumerable<ElementId> selected)
    {
        _document = document;
        _selected = new HashSet<ElementId>(selected ?? new ElementId[0]);
    }

    public Document GetDocument() => _document;
    public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(_selected);
}
