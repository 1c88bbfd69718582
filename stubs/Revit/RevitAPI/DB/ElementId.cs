// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>Identifies an element of a document by its number.</summary>
public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

    public static ElementId InvalidElementId => new ElementId(-1L);

    public long Value { get; }
    public int IntegerValue => (int)Value;

    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => obj is ElementId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ElementId left, ElementId right) => !(left == right);
    public static bool operator <(ElementId left, ElementId right) => left.CompareTo(right) < 0;
    public static bool operator >(ElementId left, ElementId right) => left.CompareTo(right) > 0;
}
