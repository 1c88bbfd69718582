// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A list of geometry items, as the host hands them out.</summary>
public abstract class GeometryArray<T> : APIObject, IEnumerable
{
    private readonly List<T> _items = new List<T>();

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public T get_Item(int index) => _items[index];
    public void Append(T item) => _items.Add(item);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
    internal IReadOnlyList<T> Items => _items;
}

public class FaceArray : GeometryArray<Face> { }

public class EdgeArray : GeometryArray<Edge> { }

public class EdgeArrayArray : GeometryArray<EdgeArray> { }
