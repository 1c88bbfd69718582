// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A set of categories.</summary>
public class CategorySet : APIObject, IEnumerable
{
    private readonly List<Category> _items = new List<Category>();

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;

    public bool Insert(Category category)
    {
        if (category == null || _items.Exists(c => c.Id == category.Id)) return false;
        _items.Add(category);
        return true;
    }

    public bool Contains(Category category) => category != null && _items.Exists(c => c.Id == category.Id);

    public void Clear() => _items.Clear();

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
