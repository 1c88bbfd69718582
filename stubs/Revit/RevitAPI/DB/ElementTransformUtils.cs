// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Moves, turns and copies elements: their locations and held geometry are transformed.</summary>
public static class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementId, XYZ translation) =>
        Apply(document.GetElement(elementId), Transform.CreateTranslation(translation));

    /// <summary>Turns the element by <paramref name="angle"/> radians about the (unbound) line.</summary>
    public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
    {
        var element = document.GetElement(elementId);
        Apply(element, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        if (element?.Location is LocationPoint point && axis.Direction.IsAlmostEqualTo(XYZ.BasisZ)) point.Rotation += angle;
    }

    public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation) =>
        CopyElements(document, elementsToCopy, document, Transform.CreateTranslation(translation), null);

    /// <summary>Copies elements into a document, moved by the transform; the copies keep parameters and geometry.</summary>
    public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
    {
        var copies = new List<ElementId>();
        foreach (var source in elementsToCopy.Select(sourceDocument.GetElement).Where(e => e != null))
        {
            var copy = source.CopyInto(destinationDocument);
            Apply(copy, transform ?? Transform.Identity);
            copies.Add(copy.Id);
        }
        return copies;
    }

    private static void Apply(Element element, Transform transform)
    {
        if (element == null) return;
        switch (element.Location)
        {
            case LocationPoint point: point.Point = transform.OfPoint(point.Point); break;
            case LocationCurve curve: curve.Curve = curve.Curve.CreateTransformed(transform); break;
        }
        if (element is CurveElement curveElement) curveElement.GeometryCurve = curveElement.GeometryCurve?.CreateTransformed(transform);
        element.TransformGeometry(transform);
    }
}
