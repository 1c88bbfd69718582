// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A family document's free-form solid; it carries a material parameter.</summary>
public class FreeFormElement : Element
{
    private FreeFormElement(Document document, Solid solid) : base(document)
    {
        Geometry = new GeometryElement(new List<GeometryObject> { solid });
        new Parameter(this, new InternalDefinition("Material", SpecTypeId.Reference.Material, BuiltInParameter.MATERIAL_ID_PARAM), StorageType.ElementId);
    }

    public static FreeFormElement Create(Document document, Solid geometry)
    {
        if (!document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Free-form elements are made in family documents.");
        return new FreeFormElement(document, geometry);
    }
}
