// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A type of a family; it must be activated before instances are placed.</summary>
public class FamilySymbol : ElementType
{
    public FamilySymbol(Document document, Family family, string name) : base(document)
    {
        Family = family;
        Name = name;
        Category = family?.FamilyCategory;
    }

    public Family Family { get; }

    /// <summary>The type's geometry, in family coordinates.</summary>
    internal GeometryElement SymbolGeometry { get; set; }

    /// <summary>The family's instance parameters, given to each instance.</summary>
    internal System.Collections.Generic.IList<FamilyParameter> InstanceParameters { get; set; } = new System.Collections.Generic.List<FamilyParameter>();
    public override string FamilyName { get => Family?.Name ?? string.Empty; set { } }
    public bool IsActive { get; private set; }

    public void Activate()
    {
        if (!Document.IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Activating a type needs an open transaction.");
        IsActive = true;
    }
}
