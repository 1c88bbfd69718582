// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB;

/// <summary>A schedule view: its definition; exporting writes its rows from the document's elements.</summary>
public class ViewSchedule : View
{
    internal ViewSchedule(Document document, ElementId categoryId) : base(document)
    {
        ViewType = ViewType.Schedule;
        CategoryId = categoryId ?? ElementId.InvalidElementId;
        Definition = new ScheduleDefinition(this);
    }

    internal ElementId CategoryId { get; }
    public ScheduleDefinition Definition { get; }
    public bool IsTitleblockRevisionSchedule { get; internal set; }
    public bool IsInternalKeynoteSchedule { get; internal set; }

    public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
    {
        if (!document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Creating an element needs an open transaction.");
        return new ViewSchedule(document, categoryId) { Name = "Schedule " + document.AllElements().OfType<ViewSchedule>().Count() };
    }

    /// <summary>Writes the schedule's visible fields for each element it lists, as delimited text.</summary>
    public void Export(string folder, string name, ViewScheduleExportOptions options)
    {
        var fields = Enumerable.Range(0, Definition.GetFieldCount()).Select(Definition.GetField).Where(f => !f.IsHidden).ToList();
        string q = options.TextQualifier == ExportTextQualifier.DoubleQuote ? "\"" : options.TextQualifier == ExportTextQualifier.Quote ? "'" : "";
        string Cell(string text) => q + (text ?? string.Empty) + q;
        var text = new StringBuilder();
        if (options.Title) text.AppendLine(Cell(Name));
        if (options.HeadersFootersBlanks) text.AppendLine(string.Join(options.FieldDelimiter, fields.Select(f => Cell(f.ColumnHeading))));
        foreach (var element in Document.AllElements().Where(e => !(e is ElementType) && !(e is View) && (CategoryId == ElementId.InvalidElementId || e.Category?.Id == CategoryId)))
            text.AppendLine(string.Join(options.FieldDelimiter, fields.Select(f => Cell(element.Parameters.FirstOrDefault(p => p.Id == f.ParameterId || p.Definition?.Name == f.ColumnHeading)?.AsValueString()))));
        File.WriteAllText(Path.Combine(folder, name), text.ToString());
    }
}
