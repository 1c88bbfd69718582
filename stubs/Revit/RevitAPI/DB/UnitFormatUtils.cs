// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>Formats a value in internal units with the document's display unit for its spec.</summary>
public static class UnitFormatUtils
{
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions)
    {
        var options = formatValueOptions?.FormatOptions ?? units.GetFormatOptions(specTypeId);
        var unit = options.UnitTypeId ?? UnitUtils.DefaultUnitFor(specTypeId);
        double shown = UnitUtils.IsUnit(unit) ? UnitUtils.ConvertFromInternalUnits(value, unit) : value;
        if (options.Accuracy > 0) shown = Math.Round(shown / options.Accuracy) * options.Accuracy;
        int decimals = options.Accuracy > 0 ? Math.Max(0, (int)Math.Ceiling(-Math.Log10(options.Accuracy))) : 2;
        string text = shown.ToString("F" + decimals, CultureInfo.InvariantCulture);
        string symbol = UnitUtils.Symbol(unit);
        return formatValueOptions?.AppendUnitSymbol == true && symbol.Length > 0 ? text + " " + symbol : text;
    }

    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
        Format(units, specTypeId, value, forEditing, null);
}
