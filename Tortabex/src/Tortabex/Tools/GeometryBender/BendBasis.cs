/*
 * Defines a straight bend axis from Start to End and derives a frame from it: X runs along the
 * segment, Y is perpendicular to X and the up vector, and Z completes the frame. Automatic fits
 * such an axis to a point set, and AtWallBase slides an axis sideways onto the extreme Y and Z of
 * some vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortabex.Animation;

namespace Tortabex.Tools.GeometryBender
{
    public sealed class BendBasis
    {  public Vec3 Start { get; set; }
        public Vec3 End { get; set; }
        public Vec3 Up { get; set; } = Vec3.UnitZ;
        public double Length => (End - Start).Length;
        public Vec3 X => (End - Start).Normalized(Vec3.UnitX);
        /// <summary>
        /// Y uses the substituted up vector from SafeUp, so it stays defined when Up is nearly
        /// parallel to X.
        /// </summary>
        public Vec3 Y => SafeUp(X, Up).Cross(X).Normalized(Vec3.UnitY);
        public Vec3 Z => X.Cross(Y).Normalized(Vec3.UnitZ);
        /// <summary>
        /// When |tangent·up| reaches 0.98, up is swapped for UnitZ if the tangent's Z is under 0.8,
        /// else for UnitY, keeping the cross product in Y away from zero.
        /// </summary>
        internal static Vec3 SafeUp(Vec3 tangent, Vec3 up)
            => Math.Abs(tangent.Dot(up)) < .98 ? up : Math.Abs(tangent.Z) < .8 ? Vec3.UnitZ : Vec3.UnitY;
        internal BendBasis AtWallBase(IEnumerable<Vec3> vertices, bool reverseSource, bool reverseTarget, bool anchorTop = false)
        {
            // Reversing exactly one of source and target makes the largest Y the base instead of
            // the smallest.
            var signFlip = reverseSource != reverseTarget;
            var along = signFlip ? double.NegativeInfinity : double.PositiveInfinity;
            var across = anchorTop ? double.NegativeInfinity : double.PositiveInfinity;
            var yAxis = Y; var zAxis = Z;
            foreach (var vertex in vertices)
            {
                var local = vertex - Start;
                var y = local.Dot(yAxis);
                along = signFlip ? Math.Max(along, y) : Math.Min(along, y);
                var z = local.Dot(zAxis);
                across = anchorTop ? Math.Max(across, z) : Math.Min(across, z);
            }
            // Only Y and Z components are shifted, so the axis keeps its length and direction.
            var offset = yAxis * along + zAxis * across;
            return new BendBasis { Start = Start + offset, End = End + offset, Up = Up };
        }
        public BendBasis Reversed() => new() { Start = End, End = Start, Up = Up };
        public static BendBasis Automatic(IEnumerable<Vec3> points, Vec3? axis = null, Vec3? up = null, bool horizontal = false)
        {
            var values = points.ToArray();
            if (values.Length == 0) throw new InvalidOperationException(Response.m10);
            var min = new Vec3(values.Min(v => v.X), values.Min(v => v.Y), values.Min(v => v.Z));
            var max = new Vec3(values.Max(v => v.X), values.Max(v => v.Y), values.Max(v => v.Z));
            var side = max - min;
            // The default axis is the longest bounding-box side, with ties going to X, then Y.
            var x = axis ?? (side.X >= side.Y && side.X >= side.Z ? Vec3.UnitX : side.Y >= side.Z ? Vec3.UnitY : Vec3.UnitZ);
            var centre = (min + max) * .5;
            if (axis is null)
            {
                var mean = new Vec3(values.Average(v => v.X), values.Average(v => v.Y), 0);
                double a = 0, b = 0, c = 0;
                foreach (var p in values) { var dx = p.X - mean.X; var dy = p.Y - mean.Y; a += dx * dx; b += dx * dy; c += dy * dy; }
                // Principal XY direction from the covariance sums; points on y = x give a = c and
                // b > 0, so theta = π/4.
                var theta = .5 * Math.Atan2(2 * b, a - c);
                var along = new Vec3(Math.Cos(theta), Math.Sin(theta), 0);
                var across = Vec3.UnitZ.Cross(along);
                var runDepth = values.Max(p => (p - centre).Dot(along)) - values.Min(p => (p - centre).Dot(along));
                var bendExtent = values.Min(p => (p - centre).Dot(across));
                var bendExtentMax = values.Max(p => (p - centre).Dot(across));
                // The fitted direction wins when horizontal is set, or when the run exceeds 1.5
                // times the across width and the box height; centre then moves to the middle of
                // the across span.
                if (horizontal || (runDepth > 1.5 * (bendExtentMax - bendExtent) && runDepth > side.Z))
                {
                    x = along; centre += across * ((bendExtent + bendExtentMax) * .5);
                }
            }
            var lo = values.Min(v => (v - centre).Dot(x)); var hi = values.Max(v => (v - centre).Dot(x));
            // A span under 1e-6 means every point projects to one spot, so no axis can be formed.
            if (hi - lo < 1e-6) throw new InvalidOperationException(Response.m11);
            return new BendBasis { Start = centre + x * lo, End = centre + x * hi, Up = up ?? Vec3.UnitZ };
        }
    }
}
