// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>How a value is shown: its unit, symbol and rounding.</summary>
public class FormatOptions : APIObject
{
    public FormatOptions() { }

    public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }

    public ForgeTypeId UnitTypeId { get; set; }
    public ForgeTypeId SymbolTypeId { get; set; } = new ForgeTypeId(string.Empty);
    public bool UseDefault { get; set; } = true;
    public double Accuracy { get; set; } = 0.01;

    public ForgeTypeId GetUnitTypeId() => UnitTypeId;

    /// <summary>The symbols a unit can be shown with: its own abbreviation.</summary>
    public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId) =>
        new List<ForgeTypeId> { new ForgeTypeId(SymbolTypeId_Prefix + UnitUtils.Symbol(unitTypeId)) };

    internal const string SymbolTypeId_Prefix = "autodesk.unit.symbol:";
}
