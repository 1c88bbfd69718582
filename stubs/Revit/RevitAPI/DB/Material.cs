// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A material: its shading colour and appearance, held as set.</summary>
public class Material : Element
{
    private Material(Document document, string name) : base(document)
    {
        Name = name;
        Category = Category.GetCategory(document, BuiltInCategory.OST_Materials);
    }

    public Color Color { get; set; } = new Color(127, 127, 127);
    public int Transparency { get; set; }
    public int Shininess { get; set; }
    public int Smoothness { get; set; }
    public bool UseRenderAppearanceForShading { get; set; }
    public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    public string MaterialClass { get; set; } = string.Empty;

    /// <summary>Makes a material; the name must be unique among the document's materials.</summary>
    public static ElementId Create(Document document, string name)
    {
        if (!document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Creating an element needs an open transaction.");
        if (document.AllElements().OfType<Material>().Any(m => m.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A material with this name already exists.");
        return new Material(document, name).Id;
    }
}
