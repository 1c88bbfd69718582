namespace Tortabex.Tools
{
    /// <summary>
    /// Messages PlanRegion fails with when a slab contour's curves do not make a usable footprint.
    /// </summary>
    static class SlabLoopExtractor
    {
        internal const string TooLarge = "The contour has no edges or too many edges and points to chain.";
        internal const string UngeometricEdge = "An edge of the contour has no usable geometry.";
        internal const string UnclosedLoop = "The edges of the contour do not close into loops.";
        internal const string AmbiguousLoop = "An edge of the contour meets more than one other edge, so its loop is ambiguous.";
        internal const string NonHorizontal = "The contour is vertical, so it has no plan footprint.";
        internal const string NonPlanar = "The loops of the contour do not lie in one plane.";
        internal const string CrossingRings = "Loops of the contour cross each other.";
    }
}
