// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Points at an element, or at one face or edge of its geometry. The stable form is the
/// element's unique id, followed by the index of the geometry object within the element.
/// </summary>
public class Reference : APIObject
{
    public Reference(Element element)
    {
        ElementId = element?.Id ?? ElementId.InvalidElementId;
    }

    internal Reference(ElementId elementId, GeometryObject geometryObject)
    {
        ElementId = elementId;
        GeometryObject = geometryObject;
    }

    public ElementId ElementId { get; internal set; }
    public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
    public XYZ GlobalPoint { get; internal set; }
    public UV UVPoint { get; internal set; }
    internal GeometryObject GeometryObject { get; }


    /// <summary>This reference, of an element of a linked model, as seen from the host model's link instance.</summary>
    public Reference CreateReferenceInLink() => new Reference(ElementId, GeometryObject) { GlobalPoint = GlobalPoint, UVPoint = UVPoint };

    public string ConvertToStableRepresentation(Document document)
    {
        var element = document.GetElement(ElementId) ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element is not in the document.");
        if (GeometryObject == null) return element.UniqueId;
        int index = Objects(element).ToList().IndexOf(GeometryObject);
        return index < 0 ? element.UniqueId : element.UniqueId + ":" + index;
    }

    public static Reference ParseFromStableRepresentation(Document document, string representation)
    {
        if (string.IsNullOrEmpty(representation)) throw new Autodesk.Revit.Exceptions.ArgumentException("The representation is empty.");
        int colon = representation.LastIndexOf(':');
        string uniqueId = colon < 0 ? representation : representation.Substring(0, colon);
        var element = document.GetElement(uniqueId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No element has this unique id.");
        if (colon < 0 || !int.TryParse(representation.Substring(colon + 1), out int index)) return new Reference(element);
        var geometry = Objects(element).ElementAtOrDefault(index) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element has no such geometry.");
        return new Reference(element.Id, geometry);
    }

    private static System.Collections.Generic.IEnumerable<GeometryObject> Objects(Element element) =>
        element.get_Geometry(new Options())?.OfType<Solid>().SelectMany(s => s.Faces.Cast<GeometryObject>().Concat(s.Edges.Cast<GeometryObject>()))
        ?? Enumerable.Empty<GeometryObject>();
}
