// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>An axis-aligned box given by its corners; tests are computed.</summary>
public class Outline : APIObject
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint)
    {
        MinimumPoint = minimumPoint;
        MaximumPoint = maximumPoint;
    }

    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }
    public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

    public bool Contains(XYZ point, double tolerance) =>
        point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance
        && point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance
        && point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

    public bool Intersects(Outline other, double tolerance) =>
        MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance
        && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance
        && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
}
