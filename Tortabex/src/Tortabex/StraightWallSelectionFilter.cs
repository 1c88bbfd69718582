/*
 * Limits interactive picking to walls whose location curve is a straight Line. Curved walls, other
 * elements and walls without a curve are rejected, and every reference is refused.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Tortabex;

/// <summary>
/// 只允许选择直墙（Line类型）的过滤器
/// </summary>
public class StraightWallSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        if (elem is Wall wall)
        {
            var locationCurve = wall.Location as LocationCurve;
            if (locationCurve?.Curve != null)
            {
                return locationCurve.Curve is Line;
            }
        }
        return false;
    }

    public bool AllowReference(Reference reference, XYZ point)
    {
        return false;
    }
}
