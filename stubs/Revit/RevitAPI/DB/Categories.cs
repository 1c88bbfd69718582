// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>The categories of a document, created on first use by built-in category.</summary>
public class Categories : APIObject, IEnumerable
{
    private readonly Dictionary<long, Category> _items = new Dictionary<long, Category>();
    private readonly Document _document;

    internal Categories(Document document) { _document = document; }

    public int Size => _items.Count;

    public Category this[BuiltInCategory category] => Get((long)category, category.ToString());

    internal Category Get(long id, string name)
    {
        if (!_items.TryGetValue(id, out var category))
            _items[id] = category = new Category(new ElementId(id), name);
        return category;
    }

    public IEnumerator GetEnumerator() => _items.Values.GetEnumerator();
}
