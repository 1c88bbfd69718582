namespace RevitPano
{
    /// <summary>
    /// Central capture settings. Debug toggles are read from environment variables.
    /// </summary>
    public static class PanoConfig
    {
        /// <summary>Cube-face size in pixels.</summary>
        public const int FaceSizePx = 1536;
        /// <summary>Equirect output width (height is half of it).</summary>
        public const int PanoWidthPx = 6144;
        /// <summary>Still (flat) capture width.</summary>
        public const int StillWidthPx = 3072;
        /// <summary>
        /// JPEG quality passed to every save and conversion below, on the usual 0 to 100 scale.
        /// </summary>
        public const int JpegQuality = 92;

        /// <summary>Standing eye height (m).</summary>
        public const double EyeHeightMeters = 1.6;

        /// <summary>
        /// Keeps the intermediate cube-face images next to the output for debugging.
        /// </summary>
        public static bool KeepFaces =>
            System.Environment.GetEnvironmentVariable(bva.epy.x()) == bva.epy.Y();

        /// <summary>
        /// Forces the per-face display style (hidden line / rendering). Unset = no override.
        /// </summary>
        public static Autodesk.Revit.DB.DisplayStyle? FaceDisplayStyleOverride =>
            (System.Environment.GetEnvironmentVariable(bva.epy.y())?.ToLowerInvariant()) switch
            {
                var s when s == bva.epy.Z() => Autodesk.Revit.DB.DisplayStyle.HLR,
                var s when s == bva.epy.z() => Autodesk.Revit.DB.DisplayStyle.Rendering,
                _ => null,
            };
    }
}
