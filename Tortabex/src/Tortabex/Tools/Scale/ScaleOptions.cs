using System;

namespace Tortabex.Tools.Scale
{
    /// <summary>
    /// User-chosen settings for one application of the scale tool. Kept separate
    /// from the UI and Revit so it can be built and validated directly.
    /// </summary>
    public sealed class ScaleOptions
    {
        /// <summary>Smallest and largest permitted factor along any axis.</summary>
        public const double MinFactor = 0.01;
        /// <summary>
        /// Clamp keeps each factor within 0.01 to 100; for example, 250 becomes 100 and 0 becomes
        /// 0.01.
        /// </summary>
        public const double MaxFactor = 100.0;

        /// <summary>The scale factor along the project East (world X) axis.</summary>
        private double fx = 1.0;

        /// <summary>The scale factor along the project North (world Y) axis.</summary>
        private double fy = 1.0;

        /// <summary>The scale factor along the Up (world Z) axis.</summary>
        private double fz = 1.0;

        /// <summary>
        /// The default is the enum's zero value.
        /// </summary>
        private ScaleOrigin origin;
        private bool toDirectShape = true;

        /// <summary>
        /// The setters do not clamp. A value passes through Clamp only when the caller does so.
        /// </summary>
        public double FactorX { get => fx; set => fx = value; }
        public double FactorY { get => fy; set => fy = value; }
        public double FactorZ { get => fz; set => fz = value; }
        public ScaleOrigin Origin { get => origin; set => origin = value; }
        public bool ConvertToDirectShape { get => toDirectShape; set => toDirectShape = value; }

        /// <summary>Clamps a factor into the supported range.</summary>
        public static double Clamp(double factor)
        {
            return Math.Max(MinFactor, Math.Min(MaxFactor, factor));
        }

        /// <summary>True when all three factors are (within a tolerance of) equal.</summary>
        public bool IsUniform => Math.Abs(FactorX - FactorY) < 1e-9 && Math.Abs(FactorY - FactorZ) < 1e-9;

        /// <summary>True when the factors are all ~1 — scaling would be a no-op.</summary>
        public bool IsIdentity => Math.Abs(FactorX - 1.0) < 1e-9 && Math.Abs(FactorY - 1.0) < 1e-9 && Math.Abs(FactorZ - 1.0) < 1e-9;
    }
}
