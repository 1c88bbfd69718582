using Autodesk.Revit.DB;

namespace Tortabex.Tools.PixyArray
{
    /// <summary>
    /// Arrangement kind. AlongAxes repeats copies along the enabled axes;
    /// AlongPath distributes copies along a picked curve.
    /// </summary>
    public enum ArrayMode
    {
        /// <summary>Copies laid out along enabled axes.</summary>
        AlongAxes = 1,
        /// <summary>Copies distributed along a picked curve.</summary>
        AlongPath = 0
    }

    /// <summary>
    /// Spacing strategy for an AlongPath array. CopyCount = user picks how many
    /// copies (path-derived spacing); DistanceBetweenCopies = user picks spacing
    /// (path-derived copy count).
    /// </summary>
    public enum ArraySpacingMode
    {
        /// <summary>Count-driven path spacing.</summary>
        CopyCount,
        /// <summary>Distance-driven path spacing.</summary>
        DistanceBetweenCopies
    }

    /// <summary>
    /// Options snapshot for an array: mode, per-axis counts and spacing, path
    /// spacing, rotation and scale ranges.
    /// </summary>
    public sealed class ArrayOptions
    {
        /// <summary>
        /// The numeric enum values do not follow declaration order, so code that persists or
        /// compares this mode must use the names or the explicit values.
        /// </summary>
        public ArrayMode Mode { get; set; } = ArrayMode.AlongAxes;

        /// <summary>AlongPath only: CopyCount or Distance spacing strategy.</summary>
        public ArraySpacingMode PathSpacing { get; set; } = ArraySpacingMode.CopyCount;

        /// <summary>AlongPath CopyCount mode: user-picked number of copies along the path.</summary>
        public int PathCount { get; set; } = 5;

        /// <summary>AlongPath Distance mode: user-picked center-to-center spacing (internal feet).</summary>
        public double PathSpacingFt { get; set; } = 3.0;

        /// <summary>AlongPath: when true, each copy is aligned to the path.</summary>
        public bool AlignToPath { get; set; } = true;

        public bool EnableX { get; set; } = true;
        public bool EnableY { get; set; } = false;
        public bool EnableZ { get; set; } = false;

        /// <summary>Repetitions per axis.</summary>
        public int CountX { get; set; } = 5;
        public int CountY { get; set; } = 3;
        public int CountZ { get; set; } = 3;

        // Spacing between copies along each axis (internal feet regardless of project units).
        public double SpacingXFt { get; set; } = 3.0;
        public double SpacingYFt { get; set; } = 3.0;
        public double SpacingZFt { get; set; } = 3.0;

        public bool EnableRotation { get; set; } = false;
        public double RotationStartDeg { get; set; } = 0.0;
        public double RotationEndDeg { get; set; } = 90.0;

        /// <summary>Vary profile name for the rotation range.</summary>
        public string VaryProfile { get; set; } = Strings.ProfileLinear;

        /// <summary>Per-copy scale range.</summary>
        public bool EnableScale { get; set; } = false;
        public double ScaleStart { get; set; } = 1.0;
        public double ScaleEnd { get; set; } = 1.5;

        /// <summary>
        /// When true, copies are converted to DirectShapes.
        /// </summary>
        public bool ConvertToDirectShape { get; set; } = true;

        /// <remarks>
        /// Clamped at <c>int.MaxValue</c>. AlongPath mode returns the picked
        /// copy count (at least 1); Linear/Grid mode keeps the per-axis product.
        /// </remarks>
        public int TotalCopies
        {
            // The result is never below 1, because disabled axes and counts below 1 each count as
            // 1.
            get
            {
                // In Distance mode the copy count depends on the path length, which is not known
                // here, so the property returns 1.
                if (Mode == ArrayMode.AlongPath)
                {
                    // Path mode: max(1, PathCount) in CopyCount mode, otherwise 1.
                    return System.Math.Max(1, PathSpacing == ArraySpacingMode.CopyCount ? PathCount : 0);
                }
                // Counts are widened to long and the product is taken as a double, so 50000 ×
                // 50000 × 2 does not overflow but clamps to int.MaxValue.
                long x = EnableX ? System.Math.Max(1, CountX) : 1;
                long y = EnableY ? System.Math.Max(1, CountY) : 1;
                long z = EnableZ ? System.Math.Max(1, CountZ) : 1;
                double product = (double)x * y * z;
                return product > int.MaxValue ? int.MaxValue : (int)product;
            }
        }

        public bool AnyAxisEnabled => EnableX || EnableY || EnableZ;
    }
}
