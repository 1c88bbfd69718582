// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>Whether a wall may join other walls at each end of its location curve (allowed unless disallowed).</summary>
public static class WallUtils
{
    public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !wall.JoinDisallowed[end];
}
