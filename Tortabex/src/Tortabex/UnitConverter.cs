namespace Tortabex
{
    /// <summary>A unit of length the user enters values in.</summary>
    internal enum UnitType
    {
        Meters
    }

    /// <summary>Converts entered lengths into Revit's internal feet.</summary>
    internal static class UnitConverter
    {
        internal static double ConvertToFeet(double value, UnitType unit) => unit switch
        {
            UnitType.Meters => value / 0.3048,
            _ => value
        };
    }
}
