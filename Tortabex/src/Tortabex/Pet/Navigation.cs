using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex.Pet;

/// <summary>Changes the Revit view the user looks at: to a named view or a level's plan, or to one element.</summary>
internal static class Navigation
{
    /// <summary>Selects the element and shows it; false when the document holds no such element.</summary>
    internal static bool ZoomToElement(UIDocument ui, long elementId)
    {
        var id = new ElementId(elementId);
        if (ui?.Document.GetElement(id) is null) return false;
        ui.Selection.SetElementIds(new List<ElementId> { id });
        ui.ShowElements(id);
        return true;
    }

    /// <summary>
    /// Opens the view named so, or else the plan of the level named so, of the given view type
    /// when one is given (names ignore case); with zoom the opened view is fitted to its extent.
    /// False when no view matches.
    /// </summary>
    internal static bool Navigate(UIDocument ui, string name, string? viewType, bool zoom)
    {
        if (ui is null || string.IsNullOrWhiteSpace(name)) return false;
        var views = new FilteredElementCollector(ui.Document).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate)
            .Where(v => string.IsNullOrWhiteSpace(viewType) || v.ViewType.ToString().Contains(viewType.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var view = views.FirstOrDefault(v => string.Equals(v.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? views.OfType<ViewPlan>().FirstOrDefault(v => string.Equals(v.GenLevel?.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (view is null) return false;
        ui.RequestViewChange(view);
        if (zoom) ui.GetOpenUIViews().FirstOrDefault(open => open.ViewId == view.Id)?.ZoomToFit();
        return true;
    }
}
