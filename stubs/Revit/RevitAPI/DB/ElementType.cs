// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A type of elements, named within its family.</summary>
public class ElementType : Element
{
    protected ElementType() { }

    protected ElementType(Document document) : base(document) { }

    public virtual string FamilyName { get; set; } = string.Empty;

    public ElementType Duplicate(string name)
    {
        var copy = (ElementType)MemberwiseClone();
        Document.Register(copy);
        copy.Name = name;
        return copy;
    }
}
