// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

/// <summary>
/// The selected elements of a document. Picking needs a user at the host's window; there is
/// none here, so every pick ends as the user's cancel does.
/// </summary>
public class Selection
{
    private readonly Document _document;
    private readonly List<ElementId> _ids = new List<ElementId>();
    private readonly List<Reference> _references = new List<Reference>();

    internal Selection(Document document) { _document = document; }

    public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);

    public void SetElementIds(ICollection<ElementId> elementIds)
    {
        _ids.Clear();
        if (elementIds != null) _ids.AddRange(elementIds);
    }

    public IList<Reference> GetReferences() => new List<Reference>(_references);

    public void SetReferences(IList<Reference> references)
    {
        _references.Clear();
        if (references != null) _references.AddRange(references);
    }

    public Reference PickObject(ObjectType objectType) => throw Cancelled();
    public Reference PickObject(ObjectType objectType, string statusPrompt) => throw Cancelled();
    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => throw Cancelled();
    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();

    public IList<Reference> PickObjects(ObjectType objectType) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt, IList<Reference> pPreSelected) => throw Cancelled();

    public XYZ PickPoint() => throw Cancelled();
    public XYZ PickPoint(string statusPrompt) => throw Cancelled();
    public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => throw Cancelled();

    public IList<Element> PickElementsByRectangle(ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();

    private static Autodesk.Revit.Exceptions.OperationCanceledException Cancelled() =>
        new Autodesk.Revit.Exceptions.OperationCanceledException("No user is at the host to pick.");
}
