// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A schedule's fields, filters, sorting and totals, held as set.</summary>
public class ScheduleDefinition : APIObject
{
    private readonly ViewSchedule _schedule;
    private readonly List<ScheduleField> _fields = new List<ScheduleField>();
    private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
    private readonly List<ScheduleSortGroupField> _sortGroupFields = new List<ScheduleSortGroupField>();
    private int _nextFieldId;

    internal ScheduleDefinition(ViewSchedule schedule) { _schedule = schedule; }

    public ElementId CategoryId => _schedule.CategoryId;
    public bool IsItemized { get; set; } = true;
    public bool ShowGrandTotal { get; set; }
    public bool ShowGrandTotalCount { get; set; }
    public bool ShowGrandTotalTitle { get; set; }

    /// <summary>The parameters of the elements the schedule can list (its category, or all for a multi-category schedule).</summary>
    public IList<SchedulableField> GetSchedulableFields() =>
        _schedule.Document.AllElements()
            .Where(e => !(e is ElementType) && (CategoryId == ElementId.InvalidElementId || e.Category?.Id == CategoryId))
            .SelectMany(e => e.Parameters)
            .Where(p => p.Definition != null)
            .GroupBy(p => p.Id.Value == ElementId.InvalidElementId.Value ? "name:" + p.Definition.Name : "id:" + p.Id.Value)
            .Select(g => new SchedulableField(ScheduleFieldType.Instance, g.First().Id, g.First().Definition.Name))
            .ToList();

    public ScheduleField AddField(SchedulableField schedulableField)
    {
        var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), schedulableField);
        _fields.Add(field);
        return field;
    }

    public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.FirstOrDefault(f => f.FieldId == fieldId);
    public ScheduleField GetField(int index) => _fields[index];
    public int GetFieldCount() => _fields.Count;
    public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();

    public void RemoveField(ScheduleFieldId fieldId)
    {
        _fields.RemoveAll(f => f.FieldId == fieldId);
        _filters.RemoveAll(f => f.FieldId == fieldId);
        _sortGroupFields.RemoveAll(f => f.FieldId == fieldId);
    }

    public void AddFilter(ScheduleFilter filter)
    {
        if (_filters.Count >= 8) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule holds at most eight filters.");
        _filters.Add(filter);
    }

    public int GetFilterCount() => _filters.Count;
    public void ClearFilters() => _filters.Clear();

    public void AddSortGroupField(ScheduleSortGroupField field)
    {
        if (_sortGroupFields.Count >= 4) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule sorts by at most four fields.");
        _sortGroupFields.Add(field);
    }

    public int GetSortGroupFieldCount() => _sortGroupFields.Count;
    public void ClearSortGroupFields() => _sortGroupFields.Clear();
}

/// <summary>Identifies a field within a schedule.</summary>
public class ScheduleFieldId : System.IEquatable<ScheduleFieldId>
{
    public ScheduleFieldId(int id) { IntegerValue = id; }

    public int IntegerValue { get; }

    public bool Equals(ScheduleFieldId other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object obj) => obj is ScheduleFieldId other && Equals(other);
    public override int GetHashCode() => IntegerValue;
    public static bool operator ==(ScheduleFieldId left, ScheduleFieldId right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ScheduleFieldId left, ScheduleFieldId right) => !(left == right);
}

/// <summary>A parameter a schedule could show.</summary>
public class SchedulableField : APIObject
{
    private readonly string _name;

    public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name = null)
    {
        FieldType = fieldType;
        ParameterId = parameterId;
        _name = name;
    }

    public ScheduleFieldType FieldType { get; }
    public ElementId ParameterId { get; }
    internal string Name => _name;

    public string GetName(Document document) => _name ?? document.GetElement(ParameterId)?.Name ?? ParameterId.ToString();
}

/// <summary>A column of a schedule.</summary>
public class ScheduleField : APIObject
{
    private FormatOptions _formatOptions = new FormatOptions();

    internal ScheduleField(ScheduleFieldId fieldId, SchedulableField source)
    {
        FieldId = fieldId;
        ParameterId = source.ParameterId;
        FieldType = source.FieldType;
        ColumnHeading = source.Name ?? source.ParameterId.ToString();
    }

    public ScheduleFieldId FieldId { get; }
    public ElementId ParameterId { get; }
    public ScheduleFieldType FieldType { get; }
    public string ColumnHeading { get; set; }
    public bool IsHidden { get; set; }
    public double GridColumnWidth { get; set; } = 1.0 / 12;
    public ScheduleFieldDisplayType DisplayType { get; set; } = ScheduleFieldDisplayType.Standard;

    /// <summary>Only number fields (not text or id fields) can be totalled.</summary>
    public bool CanTotal() => ParameterId.Value != (long)BuiltInParameter.INVALID;

    public FormatOptions GetFormatOptions() => _formatOptions;
    public void SetFormatOptions(FormatOptions formatOptions) => _formatOptions = formatOptions;
    public string GetName() => ColumnHeading;
}

/// <summary>A condition rows of a schedule must meet.</summary>
public class ScheduleFilter : APIObject
{
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) : this(fieldId, filterType, (object)null) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType, (object)value) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType, (object)value) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType, (object)value) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType, (object)value) { }

    private ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, object value)
    {
        FieldId = fieldId;
        FilterType = filterType;
        Value = value;
    }

    public ScheduleFieldId FieldId { get; }
    public ScheduleFilterType FilterType { get; }
    private object Value { get; }
}

/// <summary>A field a schedule sorts and groups by.</summary>
public class ScheduleSortGroupField : APIObject
{
    public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }

    public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder)
    {
        FieldId = fieldId;
        SortOrder = sortOrder;
    }

    public ScheduleFieldId FieldId { get; }
    public ScheduleSortOrder SortOrder { get; set; }
    public bool ShowHeader { get; set; }
    public bool ShowFooter { get; set; }
    public bool ShowFooterTitle { get; set; }
    public bool ShowFooterCount { get; set; }
}

public enum ScheduleFieldType
{
    Instance,
    ElementType,
    Count,
    Formula,
}
