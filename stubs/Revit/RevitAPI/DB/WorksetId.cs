// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>Identifies a workset by its number.</summary>
public class WorksetId : IEquatable<WorksetId>
{
    public WorksetId(int id) { IntegerValue = id; }

    public static WorksetId InvalidWorksetId => new WorksetId(-1);

    public int IntegerValue { get; }

    public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object obj) => obj is WorksetId other && Equals(other);
    public override int GetHashCode() => IntegerValue;
    public override string ToString() => IntegerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
