// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

/// <summary>A closed region of a plan; it is room-located once a room is placed in it.</summary>
public class PlanCircuit : APIObject
{
    public PlanCircuit(double area, int sideCount)
    {
        Area = area;
        SideNum = sideCount;
    }

    public double Area { get; }
    public int SideNum { get; }
    public bool IsRoomLocated => Room != null;
    internal Room Room { get; private set; }

    internal void Place(Room room) => Room = room;
}
