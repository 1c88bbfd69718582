// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The parameter groups the add-in names.</summary>
public static class GroupTypeId
{
    public static ForgeTypeId Geometry => Group("geometry");
    public static ForgeTypeId IdentityData => Group("identityData");
    public static ForgeTypeId Ifc => Group("ifc");
    public static ForgeTypeId Materials => Group("materials");

    private static ForgeTypeId Group(string name) => new ForgeTypeId("autodesk.parameter.group:" + name);
}
