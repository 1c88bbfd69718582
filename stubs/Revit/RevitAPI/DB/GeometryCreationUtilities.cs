// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Creates solids from profiles; curved parts are tessellated into flat faces.</summary>
public static class GeometryCreationUtilities
{
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
        CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);

    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions solidOptions)
    {
        if (profileLoops == null || profileLoops.Count == 0 || profileLoops.Any(l => l.IsOpen()))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed loops.");
        if (extrusionDist <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The extrusion distance must be positive.");
        var bottom = Rings(profileLoops);
        XYZ move = extrusionDir.Normalize() * extrusionDist;
        var top = bottom.Select(r => r.Select(p => p + move).ToList()).ToList();
        return SolidBuilder.Loft(new List<List<List<XYZ>>> { bottom, top }, true, Material(solidOptions));
    }

    public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions solidOptions)
    {
        if (profileLoops == null || profileLoops.Count < 2)
            throw new Autodesk.Revit.Exceptions.ArgumentException("A loft needs at least two profiles.");
        return SolidBuilder.Loft(profileLoops.Select(l => new List<List<XYZ>> { SolidBuilder.Ring(l) }).ToList(), true, Material(solidOptions));
    }

    public static Solid CreateBlendGeometry(CurveLoop firstLoop, CurveLoop secondLoop, ICollection<VertexPair> vertexPairs) =>
        CreateBlendGeometry(firstLoop, secondLoop, vertexPairs, null);

    public static Solid CreateBlendGeometry(CurveLoop firstLoop, CurveLoop secondLoop, ICollection<VertexPair> vertexPairs, SolidOptions solidOptions) =>
        SolidBuilder.Loft(new List<List<List<XYZ>>> { new List<List<XYZ>> { SolidBuilder.Ring(firstLoop) }, new List<List<XYZ>> { SolidBuilder.Ring(secondLoop) } }, true, Material(solidOptions));

    /// <summary>Profiles turned about the frame's Z axis from <paramref name="startAngle"/> to <paramref name="endAngle"/> (radians).</summary>
    public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle, SolidOptions solidOptions)
    {
        double sweep = endAngle - startAngle;
        if (sweep <= 0 || sweep > 2 * Math.PI + 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The angles must give a sweep in (0, 2π].");
        bool full = Math.Abs(sweep - 2 * Math.PI) < 1e-9;
        int steps = Math.Max(4, (int)Math.Ceiling(sweep / (Math.PI / 16)));
        var profile = Rings(profileLoops);
        var stations = new List<List<List<XYZ>>>();
        for (int s = 0; s <= steps; s++)
        {
            if (full && s == steps) break;
            var turn = Transform.CreateRotationAtPoint(coordinateFrame.BasisZ, startAngle + sweep * s / steps, coordinateFrame.Origin);
            stations.Add(profile.Select(r => r.Select(turn.OfPoint).ToList()).ToList());
        }
        if (full) stations.Add(stations[0]);
        // The profile travels along the turn: its rings are oriented about the first step's direction.
        XYZ travel = SolidBuilder.Centroid(stations[1][0]) - SolidBuilder.Centroid(stations[0][0]);
        var oriented = stations.Select(st => st.Select((r, k) =>
        {
            var copy = new List<XYZ>(r);
            if ((SolidBuilder.AreaNormal(profile[k]).DotProduct(travel) > 0) != (k == 0)) copy.Reverse();
            return copy;
        }).ToList()).ToList();
        return SolidBuilder.Loft(oriented, !full, Material(solidOptions), null);
    }

    public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle) =>
        CreateRevolvedGeometry(coordinateFrame, profileLoops, startAngle, endAngle, null);

    private static List<List<XYZ>> Rings(IList<CurveLoop> loops) =>
        loops.Select(SolidBuilder.Ring).OrderByDescending(r => SolidBuilder.AreaNormal(r).GetLength()).ToList();

    private static ElementId Material(SolidOptions options) => options?.MaterialId ?? ElementId.InvalidElementId;
}

/// <summary>Matches a vertex of one blend profile to a vertex of the other.</summary>
public class VertexPair : APIObject
{
    public VertexPair(int top, int bottom)
    {
        Top = top;
        Bottom = bottom;
    }

    public int Top { get; }
    public int Bottom { get; }
}
