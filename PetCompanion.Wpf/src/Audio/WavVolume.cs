/*
 * Scales the sample values of a RIFF WAVE byte array by a volume factor and leaves its header
 * untouched. Scale first asks TryFindPcm to walk the chunks and find 8- or 16-bit linear PCM data.
 * Only when that succeeds and the volume is below 0.999 does it work on a copy; otherwise it
 * returns the input array itself.
 */
namespace PetCompanion.Wpf.Audio;

/// <summary>Scales PCM sample values in finished WAV bytes, not pitch or loudness normalisation.</summary>
internal static class WavVolume
{
    public static byte[] Scale(byte[] wav, double volume)
    {
        if (volume >= 0.999 || !TryFindPcm(wav, out int bits, out int dataOffset, out int dataLength))
            return wav;

        var scaled = (byte[])wav.Clone();
        double gain = Math.Clamp(volume, 0.0, 1.0);
        int end = dataOffset + dataLength;

        if (bits == 16)
        {
            // Samples are little-endian signed pairs. For example, 1000 at volume 0.5 becomes 500,
            // written back as 0xF4, 0x01. Because the gain is at most 1, the result stays in short
            // range.
            for (int i = dataOffset; i + 1 < end; i += 2)
            {
                int sample = (int)Math.Round((short)(scaled[i] | scaled[i + 1] << 8) * gain);
                scaled[i] = (byte)(sample & 0xFF);
                scaled[i + 1] = (byte)((sample >> 8) & 0xFF);
            }
        }
        else
        {
            // 8-bit PCM is unsigned and centred on 128, so byte 200 at volume 0.5 gives 128 + 36 =
            // 164.
            for (int i = dataOffset; i < end; i++)
                scaled[i] = (byte)Math.Clamp(128 + (int)Math.Round((scaled[i] - 128) * gain), 0, 255);
        }
        return scaled;
    }

    private static bool TryFindPcm(byte[] wav, out int bits, out int dataOffset, out int dataLength)
    {
        bits = 0;
        dataOffset = 0;
        dataLength = 0;

        if (wav.Length < 44 || !Tag(wav, 0, "RIFF") || !Tag(wav, 8, "WAVE"))
            return false;

        bool linearPcm = false;
        int position = 12;
        while (position + 8 <= wav.Length)
        {
            int size = BitConverter.ToInt32(wav, position + 4);
            if (size < 0) return false;

            int payload = position + 8;
            if (Tag(wav, position, "fmt ") && size >= 16 && payload + 16 <= wav.Length)
            {
                ushort format = BitConverter.ToUInt16(wav, payload);
                bits = BitConverter.ToUInt16(wav, payload + 14);
                linearPcm = format == 1 && bits is 8 or 16;
            }
            else if (Tag(wav, position, "data"))
            {
                dataOffset = payload;
                dataLength = Math.Min(size, wav.Length - payload);
                return linearPcm && dataLength > 0;
            }

            // Chunk data is padded to an even length, so an odd size skips one extra byte. A data
            // chunk met before a valid fmt chunk makes the search fail.
            position = payload + size + (size & 1);
        }
        return false;
    }

    private static bool Tag(byte[] data, int offset, string tag) =>
        offset + 4 <= data.Length
        && data[offset] == tag[0] && data[offset + 1] == tag[1]
        && data[offset + 2] == tag[2] && data[offset + 3] == tag[3];
}
