// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A loaded family: its placement kind and its types.</summary>
public class Family : Element
{
    public Family(Document document, string name, FamilyPlacementType placementType) : base(document)
    {
        Name = name;
        FamilyPlacementType = placementType;
    }

    public FamilyPlacementType FamilyPlacementType { get; }
    public Category FamilyCategory { get; set; }
    public bool IsInPlace { get; set; }

    public ISet<ElementId> GetFamilySymbolIds() =>
        new HashSet<ElementId>(Document.AllElements().OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
}
