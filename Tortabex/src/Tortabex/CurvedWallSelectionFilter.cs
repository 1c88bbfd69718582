using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Tortabex
{
    /// <summary>
    /// Selection filter restricting picks to walls with curved geometry.
    /// </summary>
    public class CurvedWallSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Only walls whose location curve is an arc, NURBS or Hermite spline pass; straight
            // walls and walls without a location curve fall through to the checks below.
            if (elem is Wall wall)
            {
                var locationCurve = wall.Location as LocationCurve;
                if (locationCurve?.Curve != null)
                {
                    return locationCurve.Curve is Arc || locationCurve.Curve is NurbSpline || locationCurve.Curve is HermiteSpline;
                }
            }

            if (elem.Category != null)
            {
                var catId = (BuiltInCategory)elem.Category.Id.IntegerValue;
                if (catId == BuiltInCategory.OST_Mass ||
                    catId == BuiltInCategory.OST_GenericModel)
                {
                    return true;
                }
            }
            
            // Direct shapes and forms pass here whatever their category; other family instances
            // pass only through the category check above.
            if (elem is DirectShape || elem is Form)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picking by reference is always rejected, so only whole elements can be chosen.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ point)
        {
            return false;
        }
    }
}
