/*
 * Holds the mutable state of one studio session: the Revit document, rows, fields, schedules, the
 * window, and flags and progress for a step-by-step read. The class has no logic of its own, so
 * callers decide the order in which these members are set.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex.ScheduleStudio;

internal sealed class StudioSession
{
    public Document? Document { get; set; }
    public string? Prefix { get; set; }
    public string? Project { get; set; }
    /// <summary>
    /// Captured in local time when the session object is constructed. Started exposes it read-only.
    /// </summary>
    private readonly DateTime _started = DateTime.Now;
    public DateTime Started => _started;
    /// <summary>
    /// Ordinal comparison makes membership case-sensitive and culture-independent, so names
    /// differing only in case are kept as separate entries.
    /// </summary>
    private readonly HashSet<string> _runs = new(StringComparer.Ordinal);
    public HashSet<string> Runs => _runs;
    private readonly HashSet<string> _candidates = new(StringComparer.Ordinal);
    public HashSet<string> Candidates => _candidates;
    private List<StudioRow> _rows = [];
    public List<StudioRow> Rows { get => _rows; set => _rows = value; }
    private List<StudioField> _fields = StudioData.Fields();
    public List<StudioField> Fields { get => _fields; set => _fields = value; }
    private readonly List<StudioSchedule> _schedules = [];
    public List<StudioSchedule> Schedules => _schedules;
    public StudioWindow? Window { get; set; }
    /// <summary>
    /// Starts true, so a new session counts as dirty until something clears it.
    /// </summary>
    private bool _dirty = true;
    public bool Dirty { get => _dirty; set => _dirty = value; }
    private bool _autoOpen;
    public bool AutoOpen { get => _autoOpen; set => _autoOpen = value; }
    private bool _fromRun;
    public bool FromRun { get => _fromRun; set => _fromRun = value; }
    private string[]? _reading;
    public string[]? Reading { get => _reading; set => _reading = value; }
    private int _readIndex;
    public int ReadIndex { get => _readIndex; set => _readIndex = value; }
    private List<StudioRow>? _readingRows;
    public List<StudioRow>? ReadingRows { get => _readingRows; set => _readingRows = value; }
    private readonly List<string> _readWarnings = [];
    public List<string> ReadWarnings => _readWarnings;
    public Action? AfterRefresh { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated without a null check.
    /// </summary>
    private long[] _lastSelection = [];
    public long[] LastSelection { get => _lastSelection; set => _lastSelection = value; }
    private DateTime _nextSelection;
    public DateTime NextSelection { get => _nextSelection; set => _nextSelection = value; }
}
