using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Tortabex
{
    /// <summary>Lets only model and detail lines be picked.</summary>
    public class LineSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem is CurveElement;

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
