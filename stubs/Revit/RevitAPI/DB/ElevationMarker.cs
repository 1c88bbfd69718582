// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>An elevation marker with up to four elevation views, one per side.</summary>
public class ElevationMarker : Element
{
    private readonly Dictionary<int, ElementId> _views = new Dictionary<int, ElementId>();
    private readonly XYZ _origin;

    private ElevationMarker(Document document, XYZ origin, int scale) : base(document)
    {
        _origin = origin;
        Scale = scale;
        Location = new LocationPoint(origin);
    }

    public int Scale { get; }
    public int MaximumViewCount => 4;

    public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
    {
        if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Elevation)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an elevation view family type.");
        return new ElevationMarker(document, origin, initialViewScale);
    }

    public bool IsAvailableIndex(int index) => index >= 0 && index < MaximumViewCount && !_views.ContainsKey(index);

    /// <summary>An elevation looking at the marker from side <paramref name="index"/> (0 west, 1 north, 2 east, 3 south, turning by quarter turns).</summary>
    public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
    {
        if (!IsAvailableIndex(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("The index is taken or out of range.");
        if (!(document.GetElement(viewPlanId) is ViewPlan)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a plan view.");
        double angle = Math.PI / 2 * index;
        var look = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
        var view = new ViewSection(document, ViewType.Elevation, look.Negate()) { Scale = Scale, Origin = _origin };
        _views[index] = view.Id;
        return view;
    }
}
