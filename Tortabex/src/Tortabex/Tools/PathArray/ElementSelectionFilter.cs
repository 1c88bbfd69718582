using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Tortabex.Tools.PathArray
{
    /// <summary>
    /// Selection filter for element picking (allows all elements)
    /// </summary>
    public class ElementSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Every element passes, so picking is left entirely to Revit.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            return true;
        }

        /// <summary>
        /// Subelement references are refused, so only whole elements can be picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }
}
