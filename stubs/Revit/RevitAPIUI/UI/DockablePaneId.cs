// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.UI;

/// <summary>Identifies a dockable pane by its Guid.</summary>
public class DockablePaneId : IEquatable<DockablePaneId>
{
    public DockablePaneId(Guid value) { Guid = value; }

    public Guid Guid { get; }

    public bool Equals(DockablePaneId other) => other is not null && other.Guid == Guid;
    public override bool Equals(object obj) => obj is DockablePaneId other && Equals(other);
    public override int GetHashCode() => Guid.GetHashCode();
}
