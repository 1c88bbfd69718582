namespace Tortabex.ScheduleStudio;

/// <summary>
/// The comparison of a schedule filter, in the order the filter list offers them.
/// </summary>
internal enum StudioFilterOperator
{
    Contains,
    Equals,
    NotEquals,
    GreaterThan,
    LessThan,
    Empty,
    NotEmpty
}
