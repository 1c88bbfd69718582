// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The units the add-in names.</summary>
public static class UnitTypeId
{
    public static ForgeTypeId Feet => Unit("feet");
    public static ForgeTypeId Inches => Unit("inches");
    public static ForgeTypeId Meters => Unit("meters");
    public static ForgeTypeId Centimeters => Unit("centimeters");
    public static ForgeTypeId Millimeters => Unit("millimeters");
    public static ForgeTypeId SquareFeet => Unit("squareFeet");
    public static ForgeTypeId SquareMeters => Unit("squareMeters");
    public static ForgeTypeId SquareMillimeters => Unit("squareMillimeters");
    public static ForgeTypeId CubicFeet => Unit("cubicFeet");
    public static ForgeTypeId CubicMeters => Unit("cubicMeters");
    public static ForgeTypeId CubicMillimeters => Unit("cubicMillimeters");
    public static ForgeTypeId Degrees => Unit("degrees");
    public static ForgeTypeId Radians => Unit("radians");
    public static ForgeTypeId General => Unit("general");

    private static ForgeTypeId Unit(string name) => new ForgeTypeId("autodesk.unit.unit:" + name);
}
