// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

/// <summary>A placed instance of a family type: its location, host and facing.</summary>
public class FamilyInstance : Instance
{
    internal FamilyInstance(Document document, FamilySymbol symbol, LocationPoint location, ElementId levelId, Element host) : base(document)
    {
        if (symbol != null && !symbol.IsActive)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The family type is not active.");
        Symbol = symbol;
        Name = symbol?.Name ?? string.Empty;
        Category = symbol?.Category;
        Location = location;
        LevelId = levelId ?? ElementId.InvalidElementId;
        Host = host;
        HostId = host?.Id ?? ElementId.InvalidElementId;
        ChangeTypeId(symbol?.Id ?? ElementId.InvalidElementId);
        if (symbol?.SymbolGeometry != null)
            Geometry = new GeometryElement(new GeometryObject[] { new GeometryInstance(symbol.SymbolGeometry, GetTotalTransform()) });
        foreach (var parameter in symbol?.InstanceParameters ?? new System.Collections.Generic.List<FamilyParameter>())
        {
            var spec = parameter.Definition.GetDataType();
            var storage = spec == SpecTypeId.String.Text ? StorageType.String
                : spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
                : spec == SpecTypeId.Reference.Material ? StorageType.ElementId
                : StorageType.Double;
            new Parameter(this, parameter.Definition, storage);
        }
    }

    public FamilySymbol Symbol { get; }
    public Element Host { get; }
    public XYZ FacingOrientation { get; internal set; } = XYZ.BasisY;
    public bool FacingFlipped { get; private set; }
    public bool CanFlipFacing => true;

    public bool flipFacing()
    {
        FacingFlipped = !FacingFlipped;
        FacingOrientation = FacingOrientation.Negate();
        return true;
    }

    public Room get_Room(Phase phase) => Room;
    public Room get_FromRoom(Phase phase) => FromRoom;
    public Room get_ToRoom(Phase phase) => ToRoom;

    /// <summary>The rooms the host put this instance in (none unless set).</summary>
    public Room Room { get; set; }
    public Room FromRoom { get; set; }
    public Room ToRoom { get; set; }

    public override Transform GetTotalTransform()
    {
        var t = Transform.CreateRotation(XYZ.BasisZ, Location is LocationPoint p ? p.Rotation : 0);
        if (Location is LocationPoint point) t.Origin = point.Point;
        return t;
    }
}
