/*
 * Compares two equal-length BGRA frames pixel by pixel, taking each pixel's largest colour-channel
 * difference, and reports how many pixels changed and the mean difference.
 */
using System;

namespace Tortabex;

/// <summary>Structured comparison between two BGRA presentation surfaces.</summary>
readonly record struct PresentationDifference(int Pixels, int Changed, double MeanDelta)
{
    internal double Percent => 100.0 * Changed / Pixels;

    /// <summary>
    /// The threshold is the larger of 8 pixels or 0.05% of the frame, rounded up; for example,
    /// 1920x1080 gives 2,073,600 pixels, so 1,037 changed pixels.
    /// </summary>
    internal bool Meaningful =>
        Changed >= Math.Max(8, Math.Ceiling(Pixels * 0.0005)) || MeanDelta >= 3;

    internal static PresentationDifference Measure(byte[] before, byte[] after)
    {
        if (before.Length == 0 || before.Length != after.Length || before.Length % 4 != 0)
            throw new ArgumentException("Presentation surfaces must be non-empty and equal BGRA frames.");

        long delta = 0;
        int changed = 0;
        int pixels = before.Length / 4;
        for (int offset = 0; offset < before.Length; offset += 4)
        {
            // Alpha at offset + 3 is ignored, and the largest of the B, G and R differences
            // becomes the pixel's delta.
            int channel = Math.Max(
                Math.Abs(before[offset] - after[offset]),
                Math.Max(Math.Abs(before[offset + 1] - after[offset + 1]),
                    Math.Abs(before[offset + 2] - after[offset + 2])));
            delta += channel;
            if (channel >= 12) changed++;
        }

        return new PresentationDifference(pixels, changed, (double)delta / pixels);
    }

    public override string ToString() =>
        $"{Percent:F2}% changed, {MeanDelta:F2} mean channel delta";
}
