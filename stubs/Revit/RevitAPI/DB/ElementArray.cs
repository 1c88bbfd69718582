// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A list of elements.</summary>
public class ElementArray : APIObject, IEnumerable
{
    private readonly List<Element> _items;

    public ElementArray() { _items = new List<Element>(); }

    internal ElementArray(IEnumerable<Element> items) { _items = new List<Element>(items); }

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public Element get_Item(int index) => _items[index];
    public void Append(Element element) => _items.Add(element);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
