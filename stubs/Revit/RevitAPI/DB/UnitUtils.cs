// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Conversions between the internal units (feet, square feet, cubic feet, radians) and the named ones.</summary>
public static class UnitUtils
{
    // How many of the named unit make one internal unit.
    private static readonly Dictionary<string, (double PerInternal, string Spec, string Symbol)> Units = new Dictionary<string, (double, string, string)>
    {
        [UnitTypeId.Feet.TypeId] = (1.0, SpecTypeId.Length.TypeId, "ft"),
        [UnitTypeId.Inches.TypeId] = (12.0, SpecTypeId.Length.TypeId, "in"),
        [UnitTypeId.Meters.TypeId] = (0.3048, SpecTypeId.Length.TypeId, "m"),
        [UnitTypeId.Centimeters.TypeId] = (30.48, SpecTypeId.Length.TypeId, "cm"),
        [UnitTypeId.Millimeters.TypeId] = (304.8, SpecTypeId.Length.TypeId, "mm"),
        [UnitTypeId.SquareFeet.TypeId] = (1.0, SpecTypeId.Area.TypeId, "ft²"),
        [UnitTypeId.SquareMeters.TypeId] = (0.3048 * 0.3048, SpecTypeId.Area.TypeId, "m²"),
        [UnitTypeId.SquareMillimeters.TypeId] = (304.8 * 304.8, SpecTypeId.Area.TypeId, "mm²"),
        [UnitTypeId.CubicFeet.TypeId] = (1.0, SpecTypeId.Volume.TypeId, "ft³"),
        [UnitTypeId.CubicMeters.TypeId] = (0.3048 * 0.3048 * 0.3048, SpecTypeId.Volume.TypeId, "m³"),
        [UnitTypeId.CubicMillimeters.TypeId] = (304.8 * 304.8 * 304.8, SpecTypeId.Volume.TypeId, "mm³"),
        [UnitTypeId.Radians.TypeId] = (1.0, SpecTypeId.Angle.TypeId, "rad"),
        [UnitTypeId.Degrees.TypeId] = (180.0 / Math.PI, SpecTypeId.Angle.TypeId, "°"),
        [UnitTypeId.General.TypeId] = (1.0, SpecTypeId.Number.TypeId, ""),
    };

    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);

    public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
        ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);

    public static bool IsMeasurableSpec(ForgeTypeId specTypeId) =>
        specTypeId != null && Units.Values.Any(u => u.Spec == specTypeId.TypeId);

    public static bool IsUnit(ForgeTypeId unitTypeId) => unitTypeId != null && Units.ContainsKey(unitTypeId.TypeId);

    public static IList<ForgeTypeId> GetValidUnits(ForgeTypeId specTypeId)
    {
        if (!IsMeasurableSpec(specTypeId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The spec is not measurable.");
        return Units.Where(u => u.Value.Spec == specTypeId.TypeId).Select(u => new ForgeTypeId(u.Key)).ToList();
    }

    internal static ForgeTypeId DefaultUnitFor(ForgeTypeId specTypeId)
    {
        var match = Units.FirstOrDefault(u => specTypeId != null && u.Value.Spec == specTypeId.TypeId && u.Value.PerInternal == 1.0);
        return new ForgeTypeId(match.Key ?? UnitTypeId.General.TypeId);
    }

    internal static string Symbol(ForgeTypeId unitTypeId) =>
        unitTypeId != null && Units.TryGetValue(unitTypeId.TypeId, out var u) ? u.Symbol : string.Empty;

    private static double Factor(ForgeTypeId unitTypeId)
    {
        if (unitTypeId == null || !Units.TryGetValue(unitTypeId.TypeId, out var u))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The unit is not known: " + unitTypeId);
        return u.PerInternal;
    }
}
