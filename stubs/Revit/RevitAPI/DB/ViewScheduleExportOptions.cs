// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>How a schedule is written out.</summary>
public class ViewScheduleExportOptions : APIObject
{
    public string FieldDelimiter { get; set; } = "\t";
    public ExportTextQualifier TextQualifier { get; set; } = ExportTextQualifier.DoubleQuote;
    public bool Title { get; set; } = true;
    public bool HeadersFootersBlanks { get; set; } = true;
}
