using PetCompanion.Core.Config;

namespace PetCompanion.Core.Animation;

/// Where a frame's (possibly trimmed) clip goes inside its slot.
public readonly record struct SlotRect(double Left, double Top, double Width, double Height)
{
    public double Bottom => Top + Height;
}

/// Pure geometry. A clip may be trimmed differently from the pose it belongs
/// to, so each clip frame is scaled by the pose's character height against
/// the clip's, and pinned by its pivot to the pose's body centre and feet
/// within the pose crop fitted into the slot. Scaling is about the pivot,
/// so the feet stay put whatever the trim.
public static class FramePlacement
{
    /// Fitting a pose into its own slot: the figure fills the slot from the origin.
    public static SlotRect ForPose(double slotWidth, double slotHeight) =>
        new(0, 0, slotWidth, slotHeight);

    public static SlotRect ForFrame(
        AnimationFrame frame,
        double clipCharacterHeight, PoseMetrics pose, PixelRect poseCrop,
        double slotWidth, double slotHeight)
    {
        // Uniform fit: the smaller ratio wins, so the whole crop fits and is centred on the other
        // axis. A 100x200 crop in a 50x50 slot gives zoom 0.25 and cropLeft 12.5.
        var zoom = Math.Min(slotWidth / poseCrop.Width, slotHeight / poseCrop.Height);
        var cropLeft = (slotWidth - poseCrop.Width * zoom) / 2;
        var cropTop = (slotHeight - poseCrop.Height * zoom) / 2;
        var bodyX = cropLeft + (pose.BodyCenterX - poseCrop.X) * zoom;
        var feetY = cropTop + (pose.FeetY - poseCrop.Y) * zoom;

        // Ratio of character heights, so a clip trimmed tighter than its pose is drawn at the same
        // figure size; a zero clip height gives an infinite scale.
        var scale = pose.CharacterHeight * zoom / clipCharacterHeight;
        // Subtracting the scaled pivot pins the pivot to the body centre and feet, so any trim
        // leaves the feet where they were.
        return new SlotRect(
            bodyX - frame.Pivot.X * scale, feetY - frame.Pivot.Y * scale,
            frame.Source.Width * scale, frame.Source.Height * scale);
    }
}
