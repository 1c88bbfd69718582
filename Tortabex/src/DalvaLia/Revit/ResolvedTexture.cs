using DalvaLia.Meshing;

namespace DalvaLia.Revit
{
    /// <summary>
    /// A surface's diffuse image as the glTF builder consumes it: the bitmap
    /// on disk plus the UV transform recorded for the material.
    /// </summary>
    public sealed class ResolvedTexture
    {
        // Default 1/1 means "no explicit scale".
        public string BitmapPath { get; set; }
        public double ScaleU { get; set; } = 1.0;
        public double ScaleV { get; set; } = 1.0;
        public double OffsetU { get; set; }
        public double OffsetV { get; set; }
        public double AngleDegrees { get; set; }

        /// <summary>
        /// A null path and an empty path both count as no bitmap.
        /// </summary>
        public bool HasBitmap => !string.IsNullOrEmpty(BitmapPath);
    }
}
