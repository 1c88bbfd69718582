// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Categories by name (a category's subcategories).</summary>
public class CategoryNameMap : APIObject, IEnumerable
{
    private readonly List<Category> _items = new List<Category>();

    public int Size => _items.Count;
    public bool Contains(string name) => _items.Any(c => c.Name == name);
    public Category get_Item(string name) => _items.FirstOrDefault(c => c.Name == name);
    public bool Insert(string name, Category category)
    {
        if (Contains(name)) return false;
        _items.Add(category);
        return true;
    }

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
