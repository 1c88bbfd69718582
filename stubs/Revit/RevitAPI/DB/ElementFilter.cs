// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A test an element passes or fails.</summary>
public abstract class ElementFilter : APIObject
{
    protected ElementFilter(bool inverted = false) { Inverted = inverted; }

    public bool Inverted { get; }

    protected abstract bool Test(Element element);

    public bool PassesElement(Element element) => Test(element) != Inverted;

    public bool PassesElement(Document document, ElementId elementId) => PassesElement(document.GetElement(elementId));
}

/// <summary>Passes elements of one category.</summary>
public class ElementCategoryFilter : ElementFilter
{
    private readonly long _category;

    public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
    public ElementCategoryFilter(BuiltInCategory category, bool inverted) : base(inverted) { _category = (long)category; }
    public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
    public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { _category = categoryId.Value; }

    protected override bool Test(Element element) => element?.Category != null && element.Category.Id.Value == _category;
}

/// <summary>Passes elements of any of the given categories.</summary>
public class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<long> _categories;

    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { _categories = new HashSet<long>(categories.Select(c => (long)c)); }
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted) { _categories = new HashSet<long>(categoryIds.Select(c => c.Value)); }

    protected override bool Test(Element element) => element?.Category != null && _categories.Contains(element.Category.Id.Value);
}

/// <summary>Passes elements that pass any of its filters.</summary>
public class LogicalOrFilter : ElementFilter
{
    private readonly List<ElementFilter> _filters;

    public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
    public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }

    protected override bool Test(Element element) => _filters.Any(f => f.PassesElement(element));
}

/// <summary>Passes every element but the given ones.</summary>
public class ExclusionFilter : ElementFilter
{
    private readonly HashSet<ElementId> _excluded;

    public ExclusionFilter(ICollection<ElementId> idsToExclude) { _excluded = new HashSet<ElementId>(idsToExclude); }

    protected override bool Test(Element element) => element != null && !_excluded.Contains(element.Id);
}

/// <summary>Passes elements whose bounding box meets the given element's.</summary>
public class ElementIntersectsElementFilter : ElementFilter
{
    private readonly Element _element;

    public ElementIntersectsElementFilter(Element element) : this(element, false) { }
    public ElementIntersectsElementFilter(Element element, bool inverted) : base(inverted) { _element = element; }

    protected override bool Test(Element element)
    {
        if (element == null || element == _element) return false;
        var a = element.get_BoundingBox(null);
        var b = _element.get_BoundingBox(null);
        return a != null && b != null && new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 0);
    }
}
