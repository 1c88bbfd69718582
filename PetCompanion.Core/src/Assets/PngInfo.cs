/*
 * Reads only as far into a PNG as needed to report its size, bit depth, colour type and whether a
 * tRNS chunk appears. The path overload opens the file through PetAssets and turns I/O failures
 * into null. The stream overload checks the signature, then walks the chunk headers, parsing IHDR
 * and seeking past other chunks until image data or the end marker. Malformed structure yields
 * null.
 */
using System.Buffers.Binary;
using System.Text;

namespace PetCompanion.Core.Assets;

/// <summary>
/// Just the IHDR fields the companion cares about, plus whether the file
/// carries a tRNS chunk before its image data.
/// </summary>
public sealed record PngInfo(int Width, int Height, byte BitDepth, byte ColorType, bool HasTransparencyChunk)
{
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Colour types 4 and 6 store alpha per pixel; other types count as transparent only through a
    /// tRNS chunk.
    /// </summary>
    public bool HasAlphaChannel => ColorType is 4 or 6 || HasTransparencyChunk;

    public static PngInfo? TryRead(string path)
    {
        try
        {
            using var stream = PetAssets.OpenRead(path);
            return TryRead(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static PngInfo? TryRead(Stream stream)
    {
        Span<byte> header = stackalloc byte[8];
        // A short read or a wrong signature means the stream is not a PNG.
        if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) != 8
            || !header.SequenceEqual(Signature))
        {
            return null;
        }

        Span<byte> chunk = stackalloc byte[8];
        Span<byte> ihdr = stackalloc byte[13];
        int width = 0, height = 0;
        byte bitDepth = 0, colorType = 0;
        var sawHeader = false;
        var sawTransparency = false;

        // Each chunk starts with a 4-byte big-endian length and a 4-byte ASCII type; a short read
        // ends the walk.
        while (stream.ReadAtLeast(chunk, 8, throwOnEndOfStream: false) == 8)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(chunk[..4]);
            var type = Encoding.ASCII.GetString(chunk.Slice(4, 4));

            // PNG limits chunk lengths to 2^31 - 1; anything larger is malformed.
            if (length > int.MaxValue)
            {
                return null;
            }

            if (type == "IHDR")
            {
                // IHDR data must be exactly 13 bytes long.
                if (length != 13 || stream.ReadAtLeast(ihdr, 13, throwOnEndOfStream: false) != 13)
                {
                    return null;
                }

                width = BinaryPrimitives.ReadInt32BigEndian(ihdr[..4]);
                height = BinaryPrimitives.ReadInt32BigEndian(ihdr[4..8]);
                bitDepth = ihdr[8];
                colorType = ihdr[9];
                sawHeader = true;
                stream.Seek(4, SeekOrigin.Current); // skip CRC
            }
            else
            {
                // IHDR has to be the first chunk, so any other chunk before it rejects the file.
                if (!sawHeader)
                {
                    return null;
                }

                if (type == "tRNS")
                {
                    sawTransparency = true;
                }

                // Stopping here means a tRNS chunk after the image data is never seen.
                if (type is "IDAT" or "IEND")
                {
                    break;
                }

                // Skips the chunk data plus its 4-byte CRC.
                stream.Seek(length + 4, SeekOrigin.Current);
            }
        }

        // Sizes are read as signed 32-bit values, so a width or height with the top bit set reads
        // as negative and is rejected along with zero.
        return sawHeader && width > 0 && height > 0
            ? new PngInfo(width, height, bitDepth, colorType, sawTransparency)
            : null;
    }
}
