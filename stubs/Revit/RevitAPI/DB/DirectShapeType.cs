// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A type for direct shapes of one category.</summary>
public class DirectShapeType : ElementType
{
    private DirectShapeType(Document document, string name, ElementId categoryId) : base(document)
    {
        Name = name;
        Category = Category.GetCategory(document, categoryId);
    }

    public static DirectShapeType Create(Document document, string name, ElementId categoryId)
    {
        if (!document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Creating an element needs an open transaction.");
        return new DirectShapeType(document, name, categoryId);
    }
}
