/*
 * Records microphone audio through the winmm waveIn API, using polling instead of callbacks, and
 * writes a 16 kHz mono 16-bit WAV to the temp folder. Start tries formats from 48 kHz stereo down
 * to 16 kHz mono and opens the first one the wave mapper accepts. It then queues six 0.2-second
 * unmanaged buffers. A 50 ms timer calls Collect, which copies each finished buffer into the
 * shared _pcm stream and requeues it until 60 seconds have passed. Stop halts the device, drains
 * and frees the buffers, converts the PCM with ToMono16k, records the peak and writes the file;
 * Collect and Stop share _gate so the timer never reads freed buffers.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PetCompanion.Wpf.Chat;

/// <summary>
/// Records from the default microphone to a temporary WAV (16 kHz, mono, 16-bit PCM).
/// Built on the stock waveIn API + P/Invoke, so it carries no dependency.
///
/// The device's native format is asked for first and converted on the way out,
/// falling back to plainer formats only if that is refused.
/// </summary>
internal sealed class MicRecorder : IDisposable
{
    private const int SampleRate = 16000;
    private const uint WAVE_FORMAT_QUERY = 1;
    /// <summary>
    /// Once this much time has passed since Start, finished buffers are no longer requeued, so
    /// capture stops once the queued ones fill, while the device stays open until Stop.
    /// </summary>
    private static readonly TimeSpan MaxLength = TimeSpan.FromSeconds(60);
    private const int Buffers = 6;
    /// <summary>
    /// Lets Windows choose the default input device and convert to the requested format.
    /// </summary>
    private const uint WAVE_MAPPER = 0xFFFFFFFF;
    private const uint CALLBACK_NULL = 0;
    /// <summary>
    /// Bit the driver sets in a header's dwFlags when it has finished with that buffer.
    /// </summary>
    private const uint WHDR_DONE = 1;

    /// <summary>
    /// Mirrors WAVEINCAPSW; szPname holds a device name of up to 32 UTF-16 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveInCaps
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }

    [DllImport("winmm.dll")]
    private static extern int waveInGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveInGetDevCapsW(UIntPtr device, ref WaveInCaps caps, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out nint handle, uint device, ref WaveFormatEx format, nint callback, nint instance, uint flags);

    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(nint handle, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(nint handle, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(nint handle, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(nint handle);

    [DllImport("winmm.dll")]
    private static extern int waveInStop(nint handle);

    [DllImport("winmm.dll")]
    private static extern int waveInReset(nint handle);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(nint handle);

    /// <summary>
    /// Mirrors WAVEFORMATEX; tag 1 is PCM and cbSize stays 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    /// <summary>
    /// Mirrors WAVEHDR; it lives in unmanaged memory so the driver can update dwFlags and
    /// dwBytesRecorded in place, which Collect reads back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public nint lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags, dwLoops;
        public nint lpNext, reserved;
    }

    private nint _handle;
    private int _rate = SampleRate;
    private int _channels = 1;
    /// <summary>
    /// Default of 0.2 s at 16 kHz mono: 16000*2/5 = 6400 bytes; Start recomputes it for the format
    /// it opens.
    /// </summary>
    private int _bufferBytes = SampleRate * 2 / 5;
    /// <summary>
    /// Pairs each unmanaged header with its data block; both come from AllocHGlobal and are freed
    /// only in Stop.
    /// </summary>
    private readonly List<(nint Header, nint Data)> _buffers = new();
    private readonly MemoryStream _pcm = new();
    private Timer? _poll;
    private DateTime _started;
    private readonly object _gate = new();

    /// <summary>What the device was asked to deliver.</summary>
    public string Format => $"{_rate} Hz x{_channels}";

    public static string DefaultDeviceName
    {
        get
        {
            try
            {
                var caps = new WaveInCaps();
                // UIntPtr.Zero asks for device 0 rather than the mapper; a nonzero result or any
                // exception yields the placeholder name.
                return waveInGetDevCapsW(UIntPtr.Zero, ref caps, Marshal.SizeOf<WaveInCaps>()) == 0 ? caps.szPname : "unknown microphone";
            }
            catch { return "unknown microphone"; }
        }
    }

    /// <summary>Largest sample level of the last recording, 0..32768.</summary>
    public int LastPeak { get; private set; }

    public long LastBytes { get; private set; }

    public bool IsRecording => _handle != nint.Zero;

    public TimeSpan Elapsed => IsRecording ? DateTime.UtcNow - _started : TimeSpan.Zero;

    /// <summary>True when waveIn reports at least one input device.</summary>
    public static bool HasMicrophone => waveInGetNumDevs() > 0;

    public void Start()
    {
        if (IsRecording)
        {
            return;
        }

        if (waveInGetNumDevs() <= 0)
        {
            throw new InvalidOperationException("No microphone was found.");
        }

        // Ask for the device's native shape first; a plainer format stays in the list as a fallback only.
        int result = -1;
        // Highest quality first, so the first format the mapper accepts is used and the rest are
        // never tried.
        foreach (var (wantedRate, wantedChannels) in new[] { (48000, 2), (48000, 1), (44100, 2), (44100, 1), (32000, 1), (16000, 2), (16000, 1) })
        {
            var probe = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = (ushort)wantedChannels,
                nSamplesPerSec = (uint)wantedRate,
                wBitsPerSample = 16,
                nBlockAlign = (ushort)(wantedChannels * 2),
                nAvgBytesPerSec = (uint)(wantedRate * wantedChannels * 2),
            };
            // WAVE_FORMAT_QUERY only checks support and opens nothing; the real open uses
            // CALLBACK_NULL, so no callbacks arrive and Collect must poll.
            if (waveInOpen(out _, WAVE_MAPPER, ref probe, nint.Zero, nint.Zero, WAVE_FORMAT_QUERY) == 0)
            {
                result = waveInOpen(out _handle, WAVE_MAPPER, ref probe, nint.Zero, nint.Zero, CALLBACK_NULL);
                if (result == 0)
                {
                    _rate = wantedRate;
                    _channels = wantedChannels;
                    // For 48 kHz stereo: 48000*2*2/5 = 38400 bytes per buffer.
                    _bufferBytes = wantedRate * wantedChannels * 2 / 5; // 0.2 s at the delivered rate
                    break;
                }
            }
        }
        // If no format passes the query, result stays -1 and that value appears in the message.
        if (result != 0)
        {
            _handle = nint.Zero;
            throw new InvalidOperationException($"The microphone could not be opened (error {result}). Check Windows' microphone privacy settings.");
        }

        // Clears the previous take; LastPeak and LastBytes keep their old values until the next
        // Stop.
        _pcm.SetLength(0);
        var hdrSize = Marshal.SizeOf<WaveHdr>();
        for (var i = 0; i < Buffers; i++)
        {
            var data = Marshal.AllocHGlobal(_bufferBytes);
            var hdr = Marshal.AllocHGlobal(hdrSize);
            Marshal.StructureToPtr(new WaveHdr { lpData = data, dwBufferLength = (uint)_bufferBytes }, hdr, false);
            var prepare = waveInPrepareHeader(_handle, hdr, hdrSize);
            var add = waveInAddBuffer(_handle, hdr, hdrSize);
            // Added before the error check so that Stop unprepares and frees this buffer as well.
            _buffers.Add((hdr, data));
            if (prepare != 0 || add != 0)
            {
                Stop();
                throw new InvalidOperationException($"The microphone refused its buffers (errors {prepare}/{add}).");
            }
        }

        // Set before waveInStart, so both Elapsed and the 60-second cap count from here.
        _started = DateTime.UtcNow;
        var start = waveInStart(_handle);
        if (start != 0)
        {
            Stop();
            throw new InvalidOperationException($"The microphone could not start (error {start}).");
        }

        // Poll for finished buffers every 50 ms and re-arm them until the time cap is reached.
        _poll = new Timer(_ => Collect(), null, 50, 50);
    }

    /// <summary>
    /// Runs on a thread-pool timer thread, and again from Stop while Stop already holds _gate,
    /// which is allowed because lock is re-entrant.
    /// </summary>
    private void Collect()
    {
        lock (_gate)
        {
            // A zero handle means Stop has already freed the buffers, so a late timer tick does
            // nothing.
            if (_handle == nint.Zero)
            {
                return;
            }

            var hdrSize = Marshal.SizeOf<WaveHdr>();
            foreach (var (hdr, data) in _buffers)
            {
                var header = Marshal.PtrToStructure<WaveHdr>(hdr);
                if ((header.dwFlags & WHDR_DONE) != 0)
                {
                    if (header.dwBytesRecorded > 0)
                    {
                        var chunk = new byte[header.dwBytesRecorded];
                        Marshal.Copy(data, chunk, 0, chunk.Length);
                        _pcm.Write(chunk, 0, chunk.Length);
                        // The count is cleared once copied, so a buffer left unqueued is not read again.
                        Marshal.WriteInt32(hdr, (int)Marshal.OffsetOf<WaveHdr>(nameof(WaveHdr.dwBytesRecorded)), 0);
                    }

                    // Past the cap, finished buffers stay out of the queue; once all six are out
                    // the device has nowhere to write.
                    if (DateTime.UtcNow - _started <= MaxLength)
                    {
                        waveInUnprepareHeader(_handle, hdr, hdrSize);
                        // Writing a fresh header clears WHDR_DONE and the byte count before the
                        // buffer is prepared and queued again.
                        Marshal.StructureToPtr(new WaveHdr { lpData = data, dwBufferLength = (uint)_bufferBytes }, hdr, false);
                        waveInPrepareHeader(_handle, hdr, hdrSize);
                        waveInAddBuffer(_handle, hdr, hdrSize);
                    }
                }
            }
        }
    }

    /// Stops and writes a 16 kHz mono WAV. Returns null if nothing usable was captured.
    public string? Stop()
    {
        if (!IsRecording)
        {
            return null;
        }

        // Disposed before taking the lock; a tick already running waits on _gate and then sees the
        // zeroed handle.
        _poll?.Dispose();
        _poll = null;
        lock (_gate)
        {
            waveInStop(_handle);
            // waveInStop hands back the partly filled current buffer, and this Collect saves it
            // before waveInReset returns the rest.
            Collect();
            waveInReset(_handle);
            var hdrSize = Marshal.SizeOf<WaveHdr>();
            foreach (var (hdr, data) in _buffers)
            {
                waveInUnprepareHeader(_handle, hdr, hdrSize);
                Marshal.FreeHGlobal(hdr);
                Marshal.FreeHGlobal(data);
            }
            _buffers.Clear();
            waveInClose(_handle);
            _handle = nint.Zero;
        }

        // Raw byte count in the device's format, before downmixing and resampling.
        LastBytes = _pcm.Length;
        // GetBuffer can be longer than the data, so the real length is passed in.
        var samples = ToMono16k(_pcm.GetBuffer(), (int)_pcm.Length);
        LastPeak = 0;
        foreach (var s in samples)
        {
            LastPeak = Math.Max(LastPeak, Math.Abs((int)s));
        }
        // SampleRate/4 = 4000 samples; a shorter take returns null, though LastPeak and LastBytes
        // are still updated.
        if (samples.Length < SampleRate / 4)
        {
            return null; // under a quarter second
        }

        // Named with eight random hex characters; the caller owns the file and removes it when
        // done.
        var path = Path.Combine(Path.GetTempPath(), "tortabex-pet-voice-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".wav");
        using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var writer = new BinaryWriter(fileStream))
        {
            // The 44-byte header makes the RIFF size 36 + data size; one second gives dataSize
            // 32000 and RIFF size 32036.
            var dataSize = samples.Length * 2;
            writer.Write("RIFF"u8.ToArray());
            writer.Write(36 + dataSize);
            writer.Write("WAVE"u8.ToArray());
            writer.Write("fmt "u8.ToArray());
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)1); // mono
            writer.Write(SampleRate);
            // Byte rate 16000*2 = 32000, block align 2 bytes, 16 bits per sample.
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8.ToArray());
            writer.Write(dataSize);
            foreach (var s in samples)
            {
                writer.Write(s);
            }
        }

        return path;
    }

    /// <summary>
    /// Any recorded format (16-bit PCM, mono or stereo, any rate) down to mono 16 kHz. Averaging
    /// over the resampling window is a crude low-pass.
    /// </summary>
    private short[] ToMono16k(byte[] raw, int length)
    {
        // Integer division drops a trailing partial frame; 10 stereo bytes give 2 frames.
        var frames = length / (2 * _channels);
        var mono = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            var sum = 0;
            for (var c = 0; c < _channels; c++)
            {
                var o = (i * _channels + c) * 2;
                // Rebuilds each little-endian 16-bit sample and sums the channels before
                // averaging.
                sum += (short)(raw[o] | (raw[o + 1] << 8));
            }

            mono[i] = (float)sum / _channels;
        }

        if (_rate == SampleRate)
        {
            return mono.Select(v => (short)Math.Clamp(v, short.MinValue, short.MaxValue)).ToArray();
        }

        // The long cast keeps frames*16000 from overflowing; 44100 frames at 44100 Hz give 16000
        // output samples.
        var count = (int)(frames * (long)SampleRate / _rate);
        var output = new short[count];
        // Integer-ratio sources (48k, 32k) average each window; otherwise interpolate
        // linearly between the two source frames either side of the target one.
        if (_rate % SampleRate == 0)
        {
            // 48000 gives window 3 and 32000 gives window 2; the highest index read,
            // count*window-1, stays below frames.
            var window = _rate / SampleRate;
            for (var i = 0; i < count; i++)
            {
                float sum = 0;
                for (var j = 0; j < window; j++)
                {
                    sum += mono[i * window + j];
                }

                output[i] = (short)Math.Clamp(sum / window, short.MinValue, short.MaxValue);
            }
        }
        else
        {
            // For 44100 the ratio is 2.75625; Math.Min reuses the last frame where index+1 runs
            // past the end.
            var ratio = (double)_rate / SampleRate;
            for (var i = 0; i < count; i++)
            {
                var position = i * ratio;
                var index = (int)position;
                var t = position - index;
                var a = mono[Math.Min(index, frames - 1)];
                var b = mono[Math.Min(index + 1, frames - 1)];
                output[i] = (short)Math.Clamp(a + (b - a) * t, short.MinValue, short.MaxValue);
            }
        }

        return output;
    }

    /// <summary>
    /// Errors from Stop are swallowed so Dispose still releases the PCM stream.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Stop();
        }
        catch
        {
        }

        _pcm.Dispose();
    }
}
