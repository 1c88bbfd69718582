// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>A plane: origin, normal and in-plane axes; projections are computed.</summary>
public class Plane : Surface
{
    private Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal)
    {
        Origin = origin;
        XVec = xVec;
        YVec = yVec;
        Normal = normal;
    }

    public XYZ Origin { get; }
    public XYZ XVec { get; }
    public XYZ YVec { get; }
    public XYZ Normal { get; }

    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
    {
        XYZ n = normal.Normalize();
        // The X axis lies in the plane: horizontal for a tilted plane, along X for a level one.
        XYZ x = Math.Abs(n.Z) < 0.9
            ? XYZ.BasisZ.CrossProduct(n).Normalize()
            : XYZ.BasisY.CrossProduct(n).Normalize();
        XYZ y = n.CrossProduct(x).Normalize();
        return new Plane(origin, x, y, n);
    }

    public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
    {
        XYZ x = basisX.Normalize();
        XYZ y = basisY.Normalize();
        return new Plane(origin, x, y, x.CrossProduct(y).Normalize());
    }

    /// <summary>The point's plane coordinates and its signed distance from the plane.</summary>
    public void Project(XYZ point, out UV uv, out double distance)
    {
        XYZ d = point - Origin;
        uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
        distance = d.DotProduct(Normal);
    }
}
