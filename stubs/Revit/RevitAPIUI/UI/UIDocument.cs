// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

/// <summary>A document open in the UI: its selection and active view.</summary>
public class UIDocument
{
    private readonly List<UIView> _views = new List<UIView>();

    public UIDocument(Document document, UIApplication application = null)
    {
        Document = document;
        Application = application;
        Selection = new Autodesk.Revit.UI.Selection.Selection(document);
    }

    public Document Document { get; }
    public UIApplication Application { get; }
    public Autodesk.Revit.UI.Selection.Selection Selection { get; }

    public View ActiveView
    {
        get => Document.ActiveView;
        set => RequestViewChange(value);
    }

    public IList<UIView> GetOpenUIViews()
    {
        if (Document.ActiveView != null && !_views.Exists(v => v.ViewId == Document.ActiveView.Id))
            _views.Add(new UIView(Document.ActiveView.Id));
        return new List<UIView>(_views);
    }

    public void RequestViewChange(View view)
    {
        Document.ActiveView = view;
    }

    public void RefreshActiveView() { }

    public void UpdateAllOpenViews() { }

    public ICollection<ElementId> GetSelectionIds() => Selection.GetElementIds();

    public void SetSelectionIds(ICollection<ElementId> elementIds) => Selection.SetElementIds(elementIds);

    public void ShowElements(ICollection<ElementId> elementIds) { }

    public void ShowElements(ElementId elementId) { }

    public void ShowElements(Element element) { }
}
