// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>An element whose geometry is whatever the add-in sets on it; it carries a material parameter.</summary>
public class DirectShape : Element
{
    private DirectShape(Document document, ElementId categoryId) : base(document)
    {
        Category = Category.GetCategory(document, categoryId);
        new Parameter(this, new InternalDefinition("Material", SpecTypeId.Reference.Material, BuiltInParameter.MATERIAL_ID_PARAM), StorageType.ElementId);
    }

    public string ApplicationId { get; set; } = string.Empty;
    public string ApplicationDataId { get; set; } = string.Empty;

    /// <summary>A category is valid when it is a model category (not a tag or other annotation).</summary>
    public static bool IsValidCategoryId(ElementId categoryId, Document document)
    {
        var category = Category.GetCategory(document, categoryId);
        return category != null && category.CategoryType == CategoryType.Model && category.BuiltInCategory != BuiltInCategory.INVALID;
    }

    public static DirectShape CreateElement(Document document, ElementId categoryId)
    {
        if (!document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Creating an element needs an open transaction.");
        if (!IsValidCategoryId(categoryId, document))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a DirectShape.");
        return new DirectShape(document, categoryId);
    }

    public void SetShape(IList<GeometryObject> shape) => Geometry = new GeometryElement(shape.ToList());

    public void SetShape(TessellatedShapeBuilder builder) => SetShape(builder.GetBuildResult().GetGeometricalObjects());

    public void SetName(string name) => Name = name;

    public void SetTypeId(ElementId typeId) => ChangeTypeId(typeId);
}
