/*
 * Describes schedules and their rows for a binding-based editor. StudioField lists the available
 * data by key, and StudioRow and StudioDisplayRow hold values under those keys. StudioLayout
 * stores a user's column, filter, sort, group, unit and precision choices. Its Normalize method
 * brings a saved layout back in line with the current field list. StudioColumn and StudioSchedule
 * raise PropertyChanged from their setters, and StudioOutput gathers a finished result.
 */
namespace Tortabex.ScheduleStudio;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

internal sealed class StudioField
{
    public string Key { get; set; }

    public string Header { get; set; }

    public string ParameterName { get; set; }
    public Guid? ParameterGuid { get; set; }
    public long? BuiltInId { get; set; }
    public StudioDimension Dimension { get; set; }
    public bool CanTotal { get; set; }
    /// <summary>
    /// True when the field maps to a parameter by GUID or by built-in id; a field with neither is
    /// not native.
    /// </summary>
    public bool Native => ParameterGuid.HasValue || BuiltInId.HasValue;
}

internal sealed class StudioRow
{
    public long ElementId { get; set; }
    public string UniqueId { get; set; }
    public string Tool { get; set; }
    public string RunId { get; set; }
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so "Width" and "width" are separate
    /// entries.
    /// </summary>
    public Dictionary<string, object> Values { get; set; } = new(StringComparer.Ordinal);
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// A missing key gives null instead of throwing.
    /// </summary>
    public object Value(string key) => Values.TryGetValue(key, out object value) ? value : null;
    /// <summary>
    /// Invariant culture keeps 1.5 printed as "1.5" even under locales that use a decimal comma.
    /// </summary>
    public string Text(string key) => Convert.ToString(Value(key), System.Globalization.CultureInfo.InvariantCulture) ?? bva.epy.cD();
}

internal abstract class StudioObservable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// With no argument, the compiler supplies the calling member's name. With no subscribers the
    /// event is null, so nothing is raised.
    /// </summary>
    protected void Change([System.Runtime.CompilerServices.CallerMemberName]
    string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

internal sealed class StudioColumn : StudioObservable
{
    private double _width = 130;
    private string _header;
    private bool _visible;
    public string Key { get; set; }

    public string Header
    {
        get => _header;
        set
        {
            _header = value;
            Change(bva.epy.afm());
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            Change(bva.epy.BEQ());
        }
    }

    public double Width
    {
        get => _width;
        set
        {
            // Examples: 1000 becomes 800, 20 becomes 50, and NaN or infinity becomes 130.
            // PropertyChanged is raised even when the value is unchanged.
            _width = double.IsFinite(value) ? Math.Clamp(value, 50, 800) : 130;
            Change(bva.epy.adx());
        }
    }
}

internal sealed class StudioFilter
{
    public string Key { get; set; }

    public StudioFilterOperator Operator { get; set; }

    public string Value { get; set; } = bva.epy.cD();
}

internal sealed class StudioLayout
{
    public List<StudioColumn> Columns { get; set; } = [];

    public List<StudioFilter> Filters { get; set; } = [];

    public string SortKey { get; set; }
    public bool Descending { get; set; }
    public string GroupKey { get; set; }
    public string Search { get; set; } = bva.epy.cD();
    public string LengthUnit { get; set; } = bva.epy.aDv();
    public string AreaUnit { get; set; } = bva.epy.aDy();
    public string VolumeUnit { get; set; } = bva.epy.adB();
    public int Precision { get; set; } = 2;
    public bool ShowTotals { get; set; } = true;

    /// <summary>
    /// A JSON round trip gives a deep copy of columns and filters, but only public read-write
    /// properties carry over.
    /// </summary>
    public StudioLayout Clone() => System.Text.Json.JsonSerializer.Deserialize<StudioLayout>(System.Text.Json.JsonSerializer.Serialize(this));

    public void Normalize(IReadOnlyList<StudioField> fields)
    {
        Columns ??= [];
        Filters ??= [];
        // Drops null columns and columns whose key is no longer a field, and keeps the first of
        // any duplicates in saved order. Example: keys A, B, A with fields A, C leave A, then the
        // next loop appends C.
        Columns = Columns.Where(c => c is not null && fields.Any(f => f.Key == c.Key)).GroupBy(c => c.Key).Select(g => g.First()).ToList();
        // Fields missing from the layout are appended in field order. New columns start hidden
        // because _visible defaults to false.
        foreach (StudioField field in fields)
            if (!Columns.Any(c => c.Key == field.Key))
                Columns.Add(new StudioColumn { Key = field.Key, Header = field.Header });

        foreach (StudioColumn column in Columns)
        {
            // First cannot throw here, because every remaining column matched a field above.
            if (string.IsNullOrWhiteSpace(column.Header)) column.Header = fields.First(f => f.Key == column.Key).Header;
            // Self-assignment reruns the Width setter, so a stored width outside 50–800 is
            // clamped.
            column.Width = column.Width;
        }
        // Filters on fields that no longer exist are dropped, and one specific key is rewritten to
        // another; GroupKey gets the same rewrite below.
        Filters = Filters.Where(f => f is not null && fields.Any(c => c.Key == f.Key)).ToList();
        foreach (StudioFilter filter in Filters)
            if (filter.Key == bva.epy.HT()) filter.Key = bva.epy.BdO();
        // Examples: 9 becomes 6, and -1 becomes 0.
        Precision = Math.Clamp(Precision, 0, 6);
        // A unit outside its list falls back to the list's first entry, which is also the property
        // default.
        string[] lengthUnits = [bva.epy.aDv(), bva.epy.Pk(), bva.epy.aDW(), bva.epy.aDw(), bva.epy.aDX() ]; if (!lengthUnits.Contains(LengthUnit)) LengthUnit = bva.epy.aDv();
        string[] areaUnits = [bva.epy.aDy(), bva.epy.aDZ(), bva.epy.aDx() ]; if (!areaUnits.Contains(AreaUnit)) AreaUnit = bva.epy.aDy();
        string[] volumeUnits = [bva.epy.adB(), bva.epy.adb(), bva.epy.adA() ]; if (!volumeUnits.Contains(VolumeUnit)) VolumeUnit = bva.epy.adB();
        // A sort key that matches no field is cleared.
        if (!fields.Any(f => f.Key == SortKey)) SortKey = null;
        if (GroupKey == bva.epy.HT()) GroupKey = bva.epy.BdO();
        // The rewrite above runs first, so the rewritten key can pass this fixed-set check. Any
        // other value becomes null.
        string[] groupValues = [bva.epy.BbH(), bva.epy.BDb(), bva.epy.BdO(), bva.epy.anz(), bva.epy.BDC() ]; if (!groupValues.Contains(GroupKey)) GroupKey = null;
    }
}

internal sealed class StudioSchedule : StudioObservable
{
    /// <summary>
    /// Starts true, so a new schedule counts as chosen until it is cleared.
    /// </summary>
    private bool _chosen = true;
    private int _entryCount;
    public string Key { get; set; }

    public string Name { get; set; }

    public string Tool { get; set; }

    public StudioLayout Layout { get; set; }

    /// <summary>
    /// Falls back to a fixed string when Tool is null.
    /// </summary>
    public string DisplayName => Tool ?? bva.epy.bNJ();
    public int EntryCount { get => _entryCount; set { _entryCount = value; Change(bva.epy.BeF()); } }
    /// <summary>
    /// Joins the formatted count with a suffix chosen by whether Tool is null.
    /// </summary>
    public string Description => $"{_entryCount.ToString(bva.epy.HD())}{bva.epy.bNj()}{(Tool == null ? bva.epy.BOG() : bva.epy.bNK())}";

    public bool Chosen
    {
        get => _chosen;
        set
        {
            _chosen = value;
            Change(bva.epy.Bef());
        }
    }

    public override string ToString() => Name;
}

internal sealed class StudioDisplayRow
{
    public StudioRow Source { get; set; }
    public Dictionary<string, object> Values { get; set; }
    public string GroupLabel { get; set; }
    /// <summary>
    /// Returns null for a missing key, as StudioRow.Value does.
    /// </summary>
    public object this[string key] => Values.TryGetValue(key, out object value) ? value : null;
}

internal sealed class StudioOutput
{
    public string Name { get; set; }

    public string Tool { get; set; }

    public StudioLayout Layout { get; set; }

    public List<StudioField> Fields { get; set; }

    public List<StudioDisplayRow> Rows { get; set; }

    public List<string> Validation { get; set; }

    public List<string> Totals { get; set; }
}
