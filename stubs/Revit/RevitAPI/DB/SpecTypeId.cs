// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The data types (specs) the add-in names.</summary>
public static class SpecTypeId
{
    public static ForgeTypeId Length => Spec("length");
    public static ForgeTypeId Area => Spec("area");
    public static ForgeTypeId Volume => Spec("volume");
    public static ForgeTypeId Angle => Spec("angle");
    public static ForgeTypeId Number => Spec("number");

    public static class Boolean
    {
        public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool");
    }

    public static class Int
    {
        public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64");
    }

    public static class String
    {
        public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string");
    }

    public static class Reference
    {
        public static ForgeTypeId Material => new ForgeTypeId("autodesk.spec.aec:material");
    }

    private static ForgeTypeId Spec(string name) => new ForgeTypeId("autodesk.spec.aec:" + name);
}
