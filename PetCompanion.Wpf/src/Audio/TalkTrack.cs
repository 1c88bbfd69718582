namespace PetCompanion.Wpf.Audio;

/// <summary>
/// How loud the companion is while she speaks, as a short run of levels read
/// against elapsed time, so her mouth follows the audio.
/// </summary>
public sealed class TalkTrack
{
    /// <summary>
    /// Tracks come only from FromWav or FromText, and both always use the 40 ms frame.
    /// </summary>
    private TalkTrack(IReadOnlyList<byte> levels, TimeSpan frameLength)
    {
        Levels = levels;
        FrameLength = frameLength;
    }

    public IReadOnlyList<byte> Levels { get; }
    public TimeSpan FrameLength { get; }
    public string? Mood { get; private set; }
    public bool Excited { get; private set; }

    /// <summary>
    /// Sets mood on this instance and returns it, so it can be chained after a factory; both Happy
    /// and Excited map to "happy", with Excited kept apart.
    /// </summary>
    internal TalkTrack WithMoodOf(string text)
    {
        PetMood m = PetExpression.MoodOf(text);
        Mood = m switch
        {
            PetMood.Happy or PetMood.Excited => "happy",
            PetMood.Sorry => "sad",
            PetMood.Curious => "curious",
            _ => null,
        };
        Excited = m == PetMood.Excited;
        return this;
    }

    /// <summary>Length of one level frame.</summary>
    private static readonly TimeSpan Frame = TimeSpan.FromMilliseconds(40);

    public TimeSpan Duration => FrameLength * Levels.Count;

    public byte LevelAt(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero || FrameLength <= TimeSpan.Zero) return 0;
        // Example: 130 ms with 40 ms frames reads frame 3; any time past the end reads 0, a closed
        // mouth.
        long index = (long)(elapsed.TotalMilliseconds / FrameLength.TotalMilliseconds);
        return index < Levels.Count ? Levels[(int)index] : (byte)0;
    }

    /// <summary>
    /// Loudness of a 16-bit mono WAV in short frames, smoothed, so the mouth
    /// rides the phrase contour rather than flicker on every cycle.
    /// </summary>
    internal static TalkTrack FromWav(byte[] wav, int sampleRate = 22050)
    {
        // At 22,050 Hz a frame is 882 samples.
        int framing = Math.Max(1, (int)(sampleRate * Frame.TotalSeconds));
        // Assumes a plain 44-byte header with the data right after it, as ToWav in PetVoice
        // writes.
        int samples = Math.Max(0, (wav.Length - 44) / 2);
        var loudness = new List<double>(samples / framing + 1);
        for (int i = 0; i < samples; i += framing)
        {
            double sum = 0;
            int end = Math.Min(samples, i + framing);
            for (int j = i; j < end; j++)
            {
                double s = BitConverter.ToInt16(wav, 44 + j * 2) / 32768.0;
                sum += s * s;
            }
            loudness.Add(Math.Sqrt(sum / Math.Max(1, end - i)));
        }

        // Relative: the voice must fill the mouth at any volume the child chose.
        double peak = loudness.Count == 0 ? 0 : loudness.Max();
        var levels = new byte[loudness.Count];
        for (int i = 0; i < levels.Length; i++)
        {
            double rel = peak <= 0 ? 0 : loudness[i] / peak;
            // Levels run 0 to 3, relative to the loudest frame: below 10% closed, from 60% up wide
            // open.
            levels[i] = rel < 0.10 ? (byte)0
                      : rel < 0.30 ? (byte)1
                      : rel < 0.60 ? (byte)2
                      : (byte)3;
        }
        return new TalkTrack(Smooth(levels), Frame);
    }

    /// <summary>
    /// Levels guessed from text: vowels open wide, consonants sit mid, pauses
    /// close. Less true than the waveform, never a flat loop.
    /// </summary>
    internal static TalkTrack FromText(string text)
    {
        var levels = new List<byte>();
        double syllables = 0;
        foreach (char c in text)
        {
            byte level = char.IsWhiteSpace(c) || char.IsPunctuation(c) ? (byte)0
                       : "aeiouyAEIOUY".Contains(c) ? (byte)3
                       : char.IsLetterOrDigit(c) ? (byte)2
                       : (byte)0;
            // Each character counts as 65 ms of speech, so about 1.6 frames; fractions carry over
            // and a character may add one or two frames.
            syllables += 0.065 / Frame.TotalSeconds;
            while (syllables >= 1) { levels.Add(level); syllables -= 1; }
        }
        return new TalkTrack(Smooth(levels.ToArray()), Frame);
    }

    /// <summary>
    /// A single frame that differs from two equal neighbours takes their level.
    /// </summary>
    private static byte[] Smooth(byte[] levels)
    {
        // Tracks of fewer than three frames have no inner frame with two neighbours.
        if (levels.Length < 3) return levels;
        var smoothed = (byte[])levels.Clone();
        for (int i = 1; i < levels.Length - 1; i++)
            if (levels[i - 1] == levels[i + 1] && levels[i] != levels[i - 1])
                smoothed[i] = levels[i - 1];
        return smoothed;
    }
}
