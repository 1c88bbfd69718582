using System;
using System.Numerics;

namespace DalvaLia.Meshing
{
    /// <summary>A point in Revit internal units (feet), relative to the staging origin.</summary>
    public readonly struct Point3
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static readonly Point3 Zero = new Point3(0, 0, 0);
    }

    /// <summary>
    /// Takes glTF *model space* to Revit internal units.
    ///
    /// <para>
    /// glTF is Y-up; Revit is Z-up. Points are converted
    /// <c>(x,y,z)</c> glTF → <c>(x, −z, y)</c> Revit.
    /// </para>
    /// </summary>
    public sealed class Placement
    {
        /// <summary>Feet per metre -- the Revit internal length unit is the foot.</summary>
        public const double FeetPerMetre = 3.280839895013123;
        public const double MillimetresPerFoot = 304.8;

        /// <summary>The bounding-box size of the placed model, in millimetres.</summary>
        public (double X, double Y, double Z) SizeMm { get; }

        /// <summary>Scale applied to model space, glTF units to Revit feet.</summary>
        public double Scale => _scale;

        private readonly double _scale;
        private readonly double _pivotX, _pivotY, _pivotZ;
        private readonly double _cos, _sin;
        private readonly bool _identityRotation;
        private readonly Point3 _origin;

        /// <param name="min">Model-space bounding box minimum (glTF units).</param>
        /// <param name="max">Model-space bounding box maximum (glTF units).</param>
        /// <param name="fitLargestMm">
        /// When set, scale so the largest dimension is this many millimetres.
        /// When null, assume real-world metres.
        /// </param>
        /// <param name="rotateZDegrees">Rotation about the Revit vertical axis.</param>
        /// <param name="anchorAtOrigin">
        /// Pivot at the model's own origin instead of its bounding-box centre and base.
        /// </param>
        public Placement(Vector3 min, Vector3 max, Point3 origin, double? fitLargestMm = null, double rotateZDegrees = 0, bool anchorAtOrigin = false)
        {
            double sx = max.X - min.X;
            double sy = max.Y - min.Y;
            double sz = max.Z - min.Z;
            double largest = Math.Max(sx, Math.Max(sy, sz));
            // A point-sized box uses 1, so the fit scale never divides by zero.
            if (largest <= 0) largest = 1;

            // Fitting 1000 mm to a largest side of 2 units gives (1000/304.8)/2 ≈ 1.64 ft per
            // unit. Without a fit, one glTF unit is one metre.
            _scale = fitLargestMm.HasValue && fitLargestMm.Value > 0
                ? (fitLargestMm.Value / MillimetresPerFoot) / largest
                : FeetPerMetre;

            // XZ centre pivot, bottom Y; or the model's own origin when anchored.
            _pivotX = anchorAtOrigin ? 0 : (min.X + max.X) * 0.5;
            // The base sits at min Y, so the model rests on the origin's level rather than
            // straddling it.
            _pivotY = anchorAtOrigin ? 0 : min.Y;
            _pivotZ = anchorAtOrigin ? 0 : (min.Z + max.Z) * 0.5;

            double rad = rotateZDegrees * Math.PI / 180.0;
            _cos = Math.Cos(rad);
            _sin = Math.Sin(rad);
            // An exact zero angle skips the trig. Positive angles rotate counter-clockwise seen
            // from above.
            _identityRotation = Math.Abs(rotateZDegrees) < 1e-9;

            _origin = origin;
            // Sizes are reordered into Revit axes: width from glTF X, depth from glTF Z, height
            // from glTF Y.
            SizeMm = (sx * _scale * MillimetresPerFoot, sz * _scale * MillimetresPerFoot, sy * _scale * MillimetresPerFoot);
        }

        /// <summary>
        /// Convert a glTF model-space point to Revit internal units.
        /// glTF (x, y, z) → Revit (x, -z, y), scaled and translated.
        /// </summary>
        public Point3 Point(double x, double y, double z)
        {
            // model space -> Revit axes
            double rx = (x - _pivotX) * _scale;
            // Negating z makes the swap a quarter turn about X, which keeps the frame
            // right-handed. With a zero pivot and metres, glTF (1,2,3) becomes (3.28, -9.84, 6.56)
            // ft.
            double ry = -(z - _pivotZ) * _scale;
            double rz = (y - _pivotY) * _scale;

            // Rotation follows the axis swap and scale, turns about the pivot, and leaves height
            // unchanged.
            if (!_identityRotation)
            {
                double rx2 = rx * _cos - ry * _sin;
                double ry2 = rx * _sin + ry * _cos;
                rx = rx2;
                ry = ry2;
            }

            return new Point3(_origin.X + rx, _origin.Y + ry, _origin.Z + rz);
        }
    }
}
