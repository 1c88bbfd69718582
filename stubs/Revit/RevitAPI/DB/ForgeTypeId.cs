// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>A unit, spec or group identifier by its type id string.</summary>
public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this(string.Empty) { }

    public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

    public string TypeId { get; }

    public bool Empty() => TypeId.Length == 0;

    public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object obj) => obj is ForgeTypeId other && Equals(other);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;

    public static bool operator ==(ForgeTypeId left, ForgeTypeId right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ForgeTypeId left, ForgeTypeId right) => !(left == right);
}
