using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PetCompanion.Core.Animation;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Wpf.Rendering;

/// <summary>
/// A sprite strip cut into frames: the whole PNG is decoded once, converted to Bgra32
/// once, and each frame is copied out of that buffer - decoding per frame would be both
/// slow and the same file open repeatedly.
///
/// A clip that cannot be loaded is reported once and the pose it names stays on screen; a
/// bad frame index inside a clip is the same situation, so Get returns null for it too and
/// the caller keeps the last image it had.
/// </summary>
public sealed class SpriteFrameCache
{
    private readonly IPetLog _log;
    private readonly byte _alphaCutoff;
    private readonly Dictionary<string, BitmapSource[]?> _clips = new(StringComparer.OrdinalIgnoreCase);

    public SpriteFrameCache(IPetLog log, byte alphaCutoff)
    {
        _log = log;
        _alphaCutoff = alphaCutoff;
    }

    public int LoadedClipCount => _clips.Values.Count(v => v is not null);
    public int FailedClipCount => _clips.Values.Count(v => v is null);

    /// <summary>
    /// One strip is decoded exactly once per clip, so a frame never re-opens its source.
    /// </summary>
    public int DecodeCount { get; private set; }

    /// <summary>
    /// The clip key is case-insensitive, and a failed load is stored as null so it is not retried
    /// until Clear.
    /// </summary>
    public BitmapSource? Get(AnimationClip clip, int frameIndex)
    {
        if (!_clips.TryGetValue(clip.Key, out var frames))
        {
            frames = Load(clip);
            _clips[clip.Key] = frames;
        }

        // A bad index returns null rather than throwing, so the caller keeps the last image.
        return frames is null || frameIndex < 0 || frameIndex >= frames.Length ? null : frames[frameIndex];
    }

    public void Clear() => _clips.Clear();

    private BitmapSource[]? Load(AnimationClip clip)
    {
        try
        {
            // Counted before decoding, so failed attempts are included.
            DecodeCount++;

            BitmapSource sheet;
            using (var stream = PetAssets.OpenRead(clip.SheetPath))
            {
                /// OnLoad: the stream is released the moment the sheet is in memory
                var decoded = new BitmapImage();
                decoded.BeginInit();
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.StreamSource = stream;
                decoded.EndInit();
                decoded.Freeze();
                sheet = decoded;
            }

            var bgra = sheet.Format == PixelFormats.Bgra32
                ? sheet
                : new FormatConvertedBitmap(sheet, PixelFormats.Bgra32, null, 0);

            /// the decoded pixels, not the manifest width: a file that disagrees with its
            /// manifest is refused whole rather than read past the strip
            var width = bgra.PixelWidth;
            var height = bgra.PixelHeight;
            var stride = width * 4;
            var pixels = new byte[stride * height];
            bgra.CopyPixels(pixels, stride, 0);

            var frames = new BitmapSource[clip.Frames.Count];
            var cleared = 0;
            foreach (var frame in clip.Frames)
            {
                var rect = frame.Source;
                // A frame past either edge refuses the whole clip; BlockCopy below would otherwise
                // read outside the row or the buffer.
                if (rect.X + rect.Width > width || rect.Y + rect.Height > height)
                {
                    throw new InvalidDataException($"frame {frame.Index} lies outside the decoded sheet ({width}x{height})");
                }

                var fw = rect.Width;
                var fh = rect.Height;
                var fStride = fw * 4;
                var framePixels = new byte[fStride * fh];
                for (var y = 0; y < fh; y++)
                {
                    // One row per copy: each source row starts at its line in the sheet plus the
                    // frame's x offset, 4 bytes per pixel.
                    Buffer.BlockCopy(pixels, (rect.Y + y) * stride + rect.X * 4, framePixels, y * fStride, fStride);
                }

                /// the same matte treatment as a static pose: residue of the generation
                /// background is cleared at run time with one fixed cutoff
                if (_alphaCutoff > 0)
                {
                    for (var offset = 3; offset < framePixels.Length; offset += 4)
                    {
                        if (framePixels[offset] != 0 && framePixels[offset] < _alphaCutoff)
                        {
                            framePixels[offset - 3] = framePixels[offset - 2] = framePixels[offset - 1] = framePixels[offset] = 0;
                            cleared++;
                        }
                    }
                }

                var image = BitmapSource.Create(fw, fh, 96, 96, PixelFormats.Bgra32, null, framePixels, fStride);
                image.Freeze();
                // Frames are placed by their own Index, so the manifest's indices must fall within
                // 0 to Frames.Count - 1; an index out of range throws and refuses the clip.
                frames[frame.Index] = image;
            }

            _log.Info($"Animation '{clip.Key}': {frames.Length} frames ready, cleared {cleared} near-transparent pixels");
            return frames;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                              or NotSupportedException or FormatException
                                              or ArgumentException or InvalidOperationException
                                              or InvalidDataException or IndexOutOfRangeException
                                              or System.Runtime.InteropServices.COMException)
        {
            _log.Error($"Animation '{clip.Key}' could not be decoded ({Path.GetFileName(clip.SheetPath)}); using the static pose", ex);
            return null;
        }
    }
}
