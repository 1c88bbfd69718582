namespace Tortabex
{
    /// <summary>The soft-relief surface output.</summary>
    internal static class FacePatternEngine
    {
        internal static class SurfacePatternEngine
        {
            /// <summary>The BIM type name of a soft-relief surface (a screened one is "Karoug Surface").</summary>
            public const string TypeName = "Relief Surface";
        }
    }
}
