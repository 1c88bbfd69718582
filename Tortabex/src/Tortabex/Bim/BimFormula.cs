namespace Tortabex.Bim;

/// <summary>
/// The source and status keys written with a BIM element's quantities and materials.
/// </summary>
internal static class BimFormula
{
    public const string KEY_SRC_ELEMENT_NATIVE = "ELEMENT_NATIVE";
    public const string KEY_SRC_GEOMETRY_EXACT = "GEOMETRY_EXACT";
    public const string KEY_SRC_GEOMETRY_TESSELLATION = "GEOMETRY_TESSELLATION";
    public const string KEY_SRC_TESSELLATION_REPAIR = "TESSELLATION_REPAIR";

    public const string KEY_ST_NATIVE = "NATIVE";
    public const string KEY_ST_MATCHES_NATIVE = "MATCHES_NATIVE";
    public const string KEY_ST_AREA_ONLY = "AREA_ONLY";
    public const string KEY_ST_INCOMPLETE = "INCOMPLETE_GEOMETRY";
    public const string KEY_ST_COMPLETE = "COMPLETE";
    public const string KEY_ST_COMPLETE_INVENTORY = "COMPLETE_INVENTORY";
    public const string KEY_ST_MULTIPLE = "MULTIPLE";
    public const string KEY_ST_UNKNOWN = "UNKNOWN";
    public const string KEY_ST_NONE = "NONE";
    public const string KEY_ST_BLOCKED = "BLOCKED";
}
