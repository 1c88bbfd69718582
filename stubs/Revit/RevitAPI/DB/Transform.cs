// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>An affine map: origin plus three basis vectors (columns); the arithmetic is computed.</summary>
public class Transform : APIObject
{
    public Transform(Transform source)
    {
        Origin = source.Origin;
        BasisX = source.BasisX;
        BasisY = source.BasisY;
        BasisZ = source.BasisZ;
    }

    private Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
    {
        Origin = origin;
        BasisX = basisX;
        BasisY = basisY;
        BasisZ = basisZ;
    }

    public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    public XYZ Origin { get; set; }
    public XYZ BasisX { get; set; }
    public XYZ BasisY { get; set; }
    public XYZ BasisZ { get; set; }

    public XYZ get_Basis(int index) => index switch { 0 => BasisX, 1 => BasisY, 2 => BasisZ, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
    public bool HasReflection => Determinant < 0;
    public double Scale => Math.Cbrt(Math.Abs(Determinant));

    public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

    public bool IsConformal
    {
        get
        {
            double s = BasisX.GetLength();
            return Math.Abs(BasisY.GetLength() - s) < 1e-9 && Math.Abs(BasisZ.GetLength() - s) < 1e-9
                && Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9 && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9;
        }
    }

    public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

    public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

    /// <summary>This transform applied after <paramref name="right"/>.</summary>
    public Transform Multiply(Transform right) =>
        new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

    public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

    public Transform ScaleBasis(double scale) => new Transform(Origin, BasisX * scale, BasisY * scale, BasisZ * scale);

    public Transform Inverse
    {
        get
        {
            double det = Determinant;
            if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform cannot be inverted.");
            // Rows of the inverse are the cross products of the columns divided by the determinant.
            XYZ r0 = BasisY.CrossProduct(BasisZ) / det;
            XYZ r1 = BasisZ.CrossProduct(BasisX) / det;
            XYZ r2 = BasisX.CrossProduct(BasisY) / det;
            var bx = new XYZ(r0.X, r1.X, r2.X);
            var by = new XYZ(r0.Y, r1.Y, r2.Y);
            var bz = new XYZ(r0.Z, r1.Z, r2.Z);
            var inverse = new Transform(XYZ.Zero, bx, by, bz);
            inverse.Origin = -inverse.OfVector(Origin);
            return inverse;
        }
    }

    public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    /// <summary>Rotation by <paramref name="angle"/> radians about an axis through the origin.</summary>
    public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        XYZ k = axis.Normalize();
        XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        var rotation = new Transform(XYZ.Zero, Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ));
        rotation.Origin = origin - rotation.OfVector(origin);
        return rotation;
    }
}
