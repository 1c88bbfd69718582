namespace Tortabex.ScheduleStudio;

/// <summary>
/// What a schedule field measures. Every BIM parameter kind but Material has a member of the same
/// name (StudioData parses them by name); None is a field with no unit or number format.
/// </summary>
internal enum StudioDimension
{
    None,
    Text,
    Integer,
    Number,
    Length,
    Area,
    Volume,
    Angle
}
