// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>The parameters of an element.</summary>
public class ParameterSet : APIObject, IEnumerable<Parameter>
{
    private readonly List<Parameter> _items = new List<Parameter>();

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;

    public bool Insert(Parameter item)
    {
        if (item == null || _items.Contains(item)) return false;
        _items.Add(item);
        return true;
    }

    public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
