// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events;

/// <summary>What one committed change did to a document: the ids it added, modified and deleted.</summary>
public class DocumentChangedEventArgs : RevitAPIEventArgs
{
    private readonly Document _document;
    private readonly ICollection<ElementId> _added, _modified, _deleted;
    private readonly IList<string> _names;

    public DocumentChangedEventArgs(Document document, UndoOperation operation, IList<string> transactionNames,
        ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
    {
        _document = document;
        Operation = operation;
        _names = transactionNames ?? new List<string>();
        _added = added ?? new List<ElementId>();
        _modified = modified ?? new List<ElementId>();
        _deleted = deleted ?? new List<ElementId>();
    }

    public UndoOperation Operation { get; }
    public Document GetDocument() => _document;
    public ICollection<ElementId> GetAddedElementIds() => new List<ElementId>(_added);
    public ICollection<ElementId> GetModifiedElementIds() => new List<ElementId>(_modified);
    public ICollection<ElementId> GetDeletedElementIds() => new List<ElementId>(_deleted);
    public IList<string> GetTransactionNames() => new List<string>(_names);
}
