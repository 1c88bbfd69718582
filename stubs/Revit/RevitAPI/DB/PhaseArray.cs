// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>The phases of a document, in order.</summary>
public class PhaseArray : APIObject, IEnumerable
{
    private readonly List<Phase> _items = new List<Phase>();

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public Phase get_Item(int index) => _items[index];
    public void Append(Phase phase) => _items.Add(phase);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
