namespace Tortabex
{
    /// <summary>The family panel types the Kinetic engine builds, by their labels (the model's "Hex Panel" form).</summary>
    internal static class FamilyPanelTypeLabels
    {
        internal static readonly string AlBahar = "Al Bahar";
        internal static readonly string RotatingRect = "Rotating Rect";
        internal static readonly string DiscFlip = "Disc Flip";
        internal static readonly string HexPanel = "Hex Panel";
        internal static readonly string SwingFins = "Fin Panel";
        internal static readonly string BrickPixels = "Brick Panel";
        internal static readonly string FacetedPyramid = "Faceted Pyramid";
        internal static readonly string CrystalAperture = "Crystal Aperture";
    }
}
