// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A named placement of the project: its position relative to the model origin.</summary>
public class ProjectLocation : APIObject
{
    private ProjectPosition _position = new ProjectPosition(0, 0, 0, 0);

    public ProjectPosition GetProjectPosition(XYZ point) => _position;
}

/// <summary>East/west, north/south, elevation offsets and the angle to true north (radians).</summary>
public class ProjectPosition : APIObject
{
    public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
    {
        EastWest = eastWest;
        NorthSouth = northSouth;
        Elevation = elevation;
        Angle = angle;
    }

    public double EastWest { get; set; }
    public double NorthSouth { get; set; }
    public double Elevation { get; set; }
    public double Angle { get; set; }
}
