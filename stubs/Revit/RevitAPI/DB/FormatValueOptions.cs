// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>Options for formatting one value.</summary>
public class FormatValueOptions : APIObject
{
    public bool AppendUnitSymbol { get; set; }
    public FormatOptions FormatOptions { get; private set; }

    public void SetFormatOptions(FormatOptions formatOptions) => FormatOptions = formatOptions;
    public FormatOptions GetFormatOptions() => FormatOptions;
}
