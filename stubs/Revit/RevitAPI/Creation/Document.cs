// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

/// <summary>Creates elements in the document it belongs to; each holds what it was given.</summary>
public class Document
{
    private readonly Autodesk.Revit.DB.Document _document;

    internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
        new FamilyInstance(_document, symbol, new LocationPoint(location), null, null);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
        new FamilyInstance(_document, symbol, new LocationPoint(location), level?.Id, null);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
        new FamilyInstance(_document, symbol, new LocationPoint(location), level?.Id, host);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType) =>
        new FamilyInstance(_document, symbol, new LocationPoint(location), null, host) { FacingOrientation = referenceDirection };

    public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol) =>
        new FamilyInstance(_document, symbol, new LocationPoint(location), null, _document.GetElement(reference)) { FacingOrientation = referenceDirection };

    public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => new DetailCurve(_document, geometryCurve, view);

    public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane) => new ModelCurve(_document, geometryCurve, sketchPlane);

    public Room NewRoom(Phase phase) => new Room(_document);

    public Room NewRoom(Level level, UV point) => new Room(_document) { LevelId = level?.Id ?? ElementId.InvalidElementId };

    public Room NewRoom(Room room, PlanCircuit circuit)
    {
        var created = room ?? new Room(_document);
        circuit?.Place(created);
        return created;
    }

    public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId) =>
        new RoomTag(_document, roomId?.HostElementId ?? ElementId.InvalidElementId, new LocationPoint(new XYZ(point.U, point.V, 0)), viewId);
}
