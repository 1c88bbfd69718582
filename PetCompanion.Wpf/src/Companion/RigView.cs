using System.Windows.Media.Imaging;
using PetCompanion.Core.Config;
using PetCompanion.Core.Motion;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// One frame of the assembled rig, ready to draw: the frame's geometry, its crop and the bitmap
/// slices that go with it.
/// </summary>
public sealed record RigView(RigFrame Frame, PixelRect Crop,
                             BitmapSource? ArmL, BitmapSource? ArmR,
                             BitmapSource? FootL, BitmapSource? FootR,
                             BitmapSource? Book, BitmapSource? Magnifier)
{
    /// <summary>
    /// Each slice is nullable, so a frame can be drawn with any of its limbs, the book or the
    /// magnifier absent; a renderer has to skip a null slice rather than assume all six are
    /// present.
    /// </summary>
    public RigFrame Frame { get; init; } = Frame;

    /// <summary>The frame's crop, kept here so a slice and the body it was cut from can be measured
    /// against the same rectangle.</summary>
    public PixelRect Crop { get; init; } = Crop;
    /// <summary>
    /// The four limb slices are cut from the same frame as the body, so their offsets are only
    /// meaningful against this frame's Crop.
    /// </summary>
    public BitmapSource? ArmL { get; init; } = ArmL;
    public BitmapSource? ArmR { get; init; } = ArmR;
    public BitmapSource? FootL { get; init; } = FootL;
    public BitmapSource? FootR { get; init; } = FootR;
    public BitmapSource? Book { get; init; } = Book;
    public BitmapSource? Magnifier { get; init; } = Magnifier;
}
