// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A type of floors, with its thickness (feet).</summary>
public class FloorType : ElementType
{
    public FloorType(Document document, string name, double thickness) : base(document)
    {
        Name = name;
        Thickness = thickness;
        new Parameter(this, new InternalDefinition("Default Thickness", SpecTypeId.Length, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM), StorageType.Double, true).Hold(thickness);
    }

    public double Thickness { get; }

    public CompoundStructure GetCompoundStructure() => new CompoundStructure(Thickness);
}
