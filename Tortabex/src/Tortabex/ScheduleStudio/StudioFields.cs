namespace Tortabex.ScheduleStudio;

/// <summary>
/// Keys of the schedule fields that the presentation and the window treat specially (totals,
/// validation, grouping and size checks).
/// </summary>
internal static class StudioFields
{
    public const string Area = "Area";
    public const string Length = "Length";
    public const string Width = "Width";
    public const string Mark = "Mark";
    public const string RoomNumber = "RoomNumber";
    public const string Type = "Type";
    public const string Phase = "Phase";
    public const string FloorSlope = "FloorSlope";
    public const string WallSlope = "WallSlope";
    public const string StructuralSlopeSide = "StructuralSlopeSide";
    public const string StructuralSlopeKind = "StructuralSlopeKind";
}
