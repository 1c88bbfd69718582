namespace Tortabex.ScheduleStudio;

/// <summary>Warnings Schedule Studio adds to a row after the key of the value they concern.</summary>
internal static class PixyStudioStrings
{
    public const string TypedExtraInvalid = " has a storage or data type other than its definition, so its value was not read.";
    public const string NonFiniteValue = " is not a finite number.";
    public const string NegativeValue = " is negative.";
    public const string DamagedWindow = " is not a whole number.";
}
