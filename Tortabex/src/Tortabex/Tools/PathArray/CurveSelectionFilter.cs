using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Tortabex.Tools.PathArray
{
    /// <summary>
    /// Selection filter for curve picking (allows CurveElements and lines)
    /// </summary>
    public class CurveSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Allow CurveElements (DetailCurve, ModelLine, RoomSeparationLine)
            if (elem is CurveElement)
            {
                return true;
            }

            // Allow any element with a LocationCurve (lines, walls, pipes, ducts)
            if (elem.Location is LocationCurve)
            {
                return true;
            }

            // Allow specific categories that contain curves
            try
            {
                Category cat = elem.Category;
                if (cat != null)
                {
                    long catId = cat.Id.Value;
                    // Lines and other built-in curve category ids
                    if (catId == (long)BuiltInCategory.OST_Lines ||
                        catId == -2000045L ||
                        catId == -2000530L ||
                        catId == -2000083L)
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Don't allow selecting specific references, only whole elements
            return false;
        }
    }
}
