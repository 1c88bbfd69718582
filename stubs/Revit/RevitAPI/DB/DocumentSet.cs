// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>The documents open in the session.</summary>
public class DocumentSet : APIObject, IEnumerable
{
    private readonly List<Document> _items = new List<Document>();

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Document document)
    {
        if (_items.Contains(document)) return false;
        _items.Add(document);
        return true;
    }

    public int Erase(Document document) => _items.Remove(document) ? 1 : 0;
    public bool Contains(Document document) => _items.Contains(document);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
