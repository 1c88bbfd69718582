// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>The parts of a curve inside a solid.</summary>
public class SolidCurveIntersection : APIObject
{
    private readonly List<Curve> _segments;

    internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }

    public int SegmentCount => _segments.Count;
}
