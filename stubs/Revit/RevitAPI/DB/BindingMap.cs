// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>The document's parameter bindings: definition to binding, with the group it shows in.</summary>
public class BindingMap : APIObject, IEnumerable
{
    private readonly List<(Definition Key, Binding Value, ForgeTypeId Group)> _items = new List<(Definition, Binding, ForgeTypeId)>();

    /// <summary>Told of each definition bound, so the document can keep its parameter element.</summary>
    internal System.Action<Definition> Bound { get; set; }

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;

    public Binding this[Definition key]
    {
        get => _items.FirstOrDefault(i => Same(i.Key, key)).Value;
    }

    public bool Contains(Definition key) => _items.Any(i => Same(i.Key, key));

    public bool Insert(Definition key, Binding item) => Insert(key, item, new ForgeTypeId(string.Empty));

    public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
    {
        if (key == null || item == null || Contains(key)) return false;
        _items.Add((key, item, groupTypeId));
        Bound?.Invoke(key);
        return true;
    }

    public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, new ForgeTypeId(string.Empty));

    public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
    {
        if (key == null || item == null) return false;
        _items.RemoveAll(i => Same(i.Key, key));
        _items.Add((key, item, groupTypeId));
        Bound?.Invoke(key);
        return true;
    }

    public bool Remove(Definition key) => _items.RemoveAll(i => Same(i.Key, key)) > 0;

    public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items.Select(i => (i.Key, i.Value)).ToList());

    public IEnumerator GetEnumerator() => _items.Select(i => i.Value).GetEnumerator();

    private static bool Same(Definition a, Definition b) => ReferenceEquals(a, b) || (a != null && b != null && a.Name == b.Name);
}

/// <summary>Walks a binding map: Key is the definition, Current the binding.</summary>
public class DefinitionBindingMapIterator : APIObject, IEnumerator
{
    private readonly List<(Definition Key, Binding Value)> _items;
    private int _index = -1;

    internal DefinitionBindingMapIterator(List<(Definition, Binding)> items) { _items = items; }

    public Definition Key => _items[_index].Key;
    public object Current => _items[_index].Value;
    public bool MoveNext() => ++_index < _items.Count;
    public void Reset() => _index = -1;
}
