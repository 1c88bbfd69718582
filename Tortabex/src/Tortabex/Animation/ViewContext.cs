/*
 * Holds plain data handed across threads: a frame buffer, a 256-colour palette with an element
 * count and truncation flag, and a camera description. The snapshot normalises its inputs in the
 * constructor, putting an empty buffer in place of null and padding short palettes. The camera is
 * mutable and is copied through Clone.
 */
using System;

namespace Tortabex.Animation
{
    /// <summary>
    /// Everything the main thread handed over, as plain data. Immutable, so the worker can
    /// read it with no lock and the caller can hand it across threads.
    /// </summary>
    public sealed class ViewContextSnapshot
    {
        public FrameBuffer Buffer { get; }
        public (byte R, byte G, byte B)[] Palette { get; }
        public int Elements { get; }
        public bool Truncated { get; }

        public ViewContextSnapshot(FrameBuffer buffer, (byte, byte, byte)[] palette, int elements, bool truncated)
        {
            Buffer = buffer ?? new FrameBuffer(0);
            // Palettes of 256 or more entries are stored as given; null or shorter ones are copied
            // into a fresh 256-entry array.
            Palette = palette != null && palette.Length >= 256 ? palette : Pad(palette);
            Elements = elements;
            Truncated = truncated;
        }

        private static (byte, byte, byte)[] Pad((byte, byte, byte)[] palette)
        {
            var full = new (byte R, byte G, byte B)[256];
            for (int i = 0; i < full.Length; i++)
            {
                // Missing slots become light grey (200, 200, 200), so a three-entry palette gives
                // entries 0 to 2 from the input and 3 to 255 grey.
                full[i] = palette != null && i < palette.Length ? palette[i] : ((byte)200, (byte)200, (byte)200);
            }
            return full;
        }
    }

    public sealed class CameraSnapshot
    {
        public Vec3 Eye { get; set; }
        public Vec3 Forward { get; set; }
        public Vec3 Up { get; set; }
        public bool Perspective { get; set; }
        public double HorizontalExtent { get; set; }
        public double VerticalExtent { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }
        public double TargetDistance { get; set; }
        public double NearDistance { get; set; }
        public int ViewPixelWidth { get; set; }
        public int ViewPixelHeight { get; set; }

        /// <summary>
        /// Needs positive extents and forward and up vectors longer than 0.5; a positive target
        /// distance is required only for perspective views.
        /// </summary>
        public bool IsUsable => HorizontalExtent > 1e-9 && VerticalExtent > 1e-9
            && Forward.Length > 0.5 && Up.Length > 0.5
            && (!Perspective || TargetDistance > 1e-9);

        public CameraSnapshot Clone() => (CameraSnapshot)MemberwiseClone();
    }
}
