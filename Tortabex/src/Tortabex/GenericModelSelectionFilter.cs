/*
 * Lets a pick accept only elements of one category and refuses every reference.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Tortabex;

public sealed class GenericModelSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        // Elements without a category yield null here, which never equals the constant, so they
        // are rejected.
        return elem.Category?.Id.Value == -2000151L; // BuiltInCategory.OST_GenericModel
    }

    public bool AllowReference(Reference reference, XYZ point)
    {
        return false;
    }
}
