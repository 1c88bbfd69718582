// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Iterates the elements the document holds (or those owned by one view), narrowed by filters.</summary>
public class FilteredElementCollector : IEnumerable<Element>, IDisposable
{
    private IEnumerable<Element> _elements;

    public FilteredElementCollector(Document document)
    {
        _elements = document.AllElements().ToList();
    }

    public FilteredElementCollector(Document document, ElementId viewId)
    {
        if (!IsViewValidForElementIteration(document, viewId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not valid for element iteration.");
        _elements = document.AllElements().Where(e => !(e is View) && (!e.ViewSpecific || e.OwnerViewId == viewId)).ToList();
    }

    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
    {
        _elements = elementIds.Select(document.GetElement).Where(e => e != null).ToList();
    }

    public static bool IsViewValidForElementIteration(Document document, ElementId viewId) =>
        document.GetElement(viewId) is View view && !view.IsTemplate;

    private FilteredElementCollector Narrow(Func<Element, bool> test)
    {
        _elements = _elements.Where(test).ToList();
        return this;
    }

    public FilteredElementCollector OfClass(Type type) => Narrow(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Narrow(e => e.Category != null && e.Category.Id.Value == (long)category);
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Narrow(e => e.Category != null && e.Category.Id == categoryId);
    public FilteredElementCollector WhereElementIsElementType() => Narrow(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Narrow(e => !(e is ElementType));
    public FilteredElementCollector WhereElementIsViewIndependent() => Narrow(e => !e.ViewSpecific);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Narrow(filter.PassesElement);

    public FilteredElementCollector UnionWith(FilteredElementCollector other)
    {
        _elements = _elements.Concat(other._elements).Distinct().ToList();
        return this;
    }

    public FilteredElementCollector IntersectWith(FilteredElementCollector other)
    {
        var keep = new HashSet<Element>(other._elements);
        return Narrow(keep.Contains);
    }

    public IList<Element> ToElements() => _elements.ToList();
    public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
    public int GetElementCount() => _elements.Count();

    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}
