// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A list of numbers.</summary>
public class DoubleArray : APIObject, IEnumerable
{
    private readonly List<double> _items;

    public DoubleArray() { _items = new List<double>(); }

    internal DoubleArray(IEnumerable<double> items) { _items = new List<double>(items); }

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public double get_Item(int index) => _items[index];
    public void Append(double value) => _items.Add(value);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
