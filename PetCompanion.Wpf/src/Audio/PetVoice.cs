using System.IO;

namespace PetCompanion.Wpf.Audio;

internal enum PetMood
{
    Friendly,
    Happy,
    Excited,
    Curious,
    Sorry,
}

/// <summary>
/// Turns a rendered recording into the companion's voice.
///
/// The recording is trimmed, time-stretched with WSOLA, then resampled to a
/// higher pitch with a mood-dependent melody. A per-name offset keeps each
/// companion's pitch a little different. The result is mixed with a short
/// swept delay and framed by mood chirps, and it comes back as 16-bit mono WAV.
/// </summary>
internal static class PetVoice
{
    /// <summary>Sample rate of the finished WAV.</summary>
    private const int Rate = 22_050;

    /// <summary>
    /// Mood and name only shape the sound; the same recording, name and mood always give the same
    /// bytes, since the name offset comes from a fixed string hash.
    /// </summary>
    public static byte[] Make(short[] recording, int sourceRate, double volume, bool female, string name, PetMood mood = PetMood.Friendly)
    {
        double[] x = new double[recording.Length];
        // Dividing by 32768 maps the full short range onto [-1, 1), so the later thresholds and
        // clamps work in that scale.
        for (int i = 0; i < x.Length; i++) x[i] = recording[i] / 32768.0;
        x = TrimSilence(x, sourceRate);

        double moodShift = mood switch
        {
            PetMood.Excited => 0.8,
            PetMood.Happy => 0.4,
            PetMood.Sorry => -1.0,
            _ => 0.0,
        };
        // The name adds one of five steps of 0.35 semitone, from -0.7 to +0.7; a female voice at a
        // Friendly mood lands between 3.3 and 4.7 semitones up.
        double semitones = (female ? 4.0 : 6.5) + (Hash(name ?? "") % 5 - 2) * 0.35 + moodShift;

        double tempo = mood switch
        {
            PetMood.Excited => 1.12,
            PetMood.Happy => 1.08,
            PetMood.Sorry => 0.98,
            _ => 1.06,
        };

        // Example: 4 semitones gives 2^(4/12) ≈ 1.26, and at tempo 1.06 the stretch factor is ≈
        // 1.19.
        double pitch = Math.Pow(2.0, semitones / 12.0);
        // Stretching by pitch/tempo and then resampling by pitch leaves the duration scaled by
        // 1/tempo, so the pitch rises without the speech speeding up by the same amount.
        double factor = pitch / tempo;

        // The resampling step also folds in the change from the source rate to Rate, so the output
        // is at 22,050 Hz whatever rate the engine gave.
        double[] stretched = ResampleWithMelody(Wsola(x, sourceRate, factor), pitch * sourceRate / Rate, mood);
        double[] voiced = Shimmer(stretched);

        Action<double[]> intro = Intro(mood, out double lead);
        double giggle = mood == PetMood.Excited || mood == PetMood.Happy ? 0.36 : 0.0;
        // The voice starts after the intro chirps, so the intro must not run past leadIn samples
        // or it overlaps the words.
        int leadIn = (int)(lead * Rate);
        double[] y = new double[leadIn + voiced.Length + (int)(giggle * Rate)];

        // Her mood is announced before she says anything.
        intro(y);

        Array.Copy(voiced, 0, y, leadIn, voiced.Length);

        if (giggle > 0)
        {
            // The giggle starts 60 ms after the voice ends, and its three chirps end within 0.21
            // s, inside the 0.36 s of room added to y.
            double at = (leadIn + voiced.Length) / (double)Rate + 0.06;
            PetBabble.Chirp(y, at,        1750, 1950, 0.045, 0.24);
            PetBabble.Chirp(y, at + 0.06, 2050, 2250, 0.045, 0.24);
            PetBabble.Chirp(y, at + 0.12, 1850, 2500, 0.090, 0.26);
        }

        // Normalize loudness so live speech (volume-controlled) and playback feel consistent.
        double target = 0.34 * Math.Clamp(volume, 0, 1);
        // Normalizing after the chirps are mixed in keeps the peak of the whole clip, chirps
        // included, at the target; a zero volume leaves every sample at zero.
        Normalize(y, target);

        return ToWav(y);
    }

    /// <summary>
    /// The mood before the words: a short chirp, so the feeling is heard before
    /// the sentence. Returns the chirp and, through <paramref name="lead"/>, the
    /// seconds it takes before the voice begins.
    /// </summary>
    private static Action<double[]> Intro(PetMood mood, out double lead)
    {
        // Each lead covers its chirps plus a short gap, e.g. Happy ends at 0.07 + 0.07 = 0.14 s
        // and the voice starts at 0.19 s.
        switch (mood)
        {
            case PetMood.Happy:
                lead = 0.19;
                return b => { PetBabble.Chirp(b, 0.00, 1400, 1750, 0.055, 0.28); PetBabble.Chirp(b, 0.07, 1750, 2300, 0.070, 0.30); };
            case PetMood.Excited:
                lead = 0.22;
                return b => { PetBabble.Chirp(b, 0.00, 1500, 1800, 0.045, 0.28); PetBabble.Chirp(b, 0.055, 1800, 2150, 0.045, 0.28); PetBabble.Chirp(b, 0.11, 2150, 2700, 0.070, 0.30); };
            case PetMood.Curious:
                lead = 0.21;
                return b => PetBabble.Chirp(b, 0.00, 760, 1350, 0.150, 0.26);
            case PetMood.Sorry:
                lead = 0.25;
                return b => PetBabble.Chirp(b, 0.00, 1150, 700, 0.180, 0.20);
            default:
                lead = 0.11;
                return b => PetBabble.Chirp(b, 0.00, 1500, 2050, 0.070, 0.30);
        }
    }

    /// <summary>
    /// Resamples by linear interpolation with a slow sinusoidal lilt whose depth
    /// depends on the mood; a curious line rises at its end and a sorry line
    /// falls throughout.
    /// </summary>
    private static double[] ResampleWithMelody(double[] x, double step, PetMood mood)
    {
        if (x.Length == 0) return x;
        double lift = mood switch
        {
            PetMood.Excited => 0.07,
            PetMood.Happy => 0.06,
            PetMood.Curious => 0.05,
            PetMood.Sorry => 0.018,
            _ => 0.052,
        };

        var list = new List<double>(x.Length);
        double t = 0;
        double time = 0;
        double seconds = x.Length / step / Rate;
        // Stops one sample short so x[i + 1] is always in range.
        while (t < x.Length - 1)
        {
            int i = (int)t;
            double f = t - i;
            list.Add(x[i] * (1 - f) + x[i + 1] * f);

            double position = seconds > 0 ? time / seconds : 0;
            // A lilt with a period of 0.95 s; lift 0.07 moves the read speed, and so the pitch, by
            // up to ±7%.
            double arc = 1 + lift * Math.Sin(2 * Math.PI * time / 0.95);
            double contour = mood switch
            {
                PetMood.Curious => position > 0.85 ? (1 + 0.40 * (position - 0.85)) : 1.0,
                PetMood.Sorry => 1 - 0.05 * position,
                _ => 1.0,
            };
            t += step * arc * contour;
            // time counts output samples at the output rate, which matches Rate.
            time += 1.0 / Rate;
        }
        return list.ToArray();
    }

    public static TimeSpan DurationOf(byte[] wav) =>
        TimeSpan.FromSeconds(Math.Max(0, wav.Length - 44) / 2.0 / Rate);

    /// <summary>
    /// Waveform similarity overlap-add at a constant synthesis hop, so every
    /// grain is 50% overlapped with a Hann window and the sum is normalised.
    ///
    /// The search is short (8 ms either way) and compares each candidate with
    /// the natural continuation of the previous grain, every second sample.
    /// </summary>
    private static double[] Wsola(double[] x, int rate, double factor)
    {
        if (x.Length == 0 || Math.Abs(factor - 1) < 1e-3) return x;

        // At least 256 samples, so a low source rate still gets a usable grain; at 22,050 Hz this
        // is 661 samples, about 30 ms.
        int window = Math.Max(256, (int)(0.030 * rate));
        int hop = window / 2;
        double analysis = hop / factor;            // source advance per synthesis hop
        int search = (int)(0.008 * rate);
        int outLength = (int)(x.Length * factor) + window;

        var output = new double[outLength];
        var weight = new double[outLength];
        var taper = new double[window];
        for (int k = 0; k < window; k++) taper[k] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * k / (window - 1));

        int previous = 0;
        // Grains are placed at a fixed output hop; only the source position moves with the factor.
        for (int n = 0; n * hop + window < outLength; n++)
        {
            int at = n * hop;
            int target = (int)(n * analysis);
            // A grain that would run past the source ends the output; the tail of output keeps
            // zero weight and stays silent.
            if (target + window >= x.Length) break;

            int chosen = target;
            if (n > 0)
            {
                int tail = previous + hop;         // natural continuation of the previous grain
                double best = double.NegativeInfinity;
                int lo = Math.Max(0, target - search);
                // Minus one keeps chosen + window within x for every candidate.
                int hi = Math.Min(x.Length - window - 1, target + search);
                for (int start = lo; start <= hi; start += 2)
                {
                    double correlation = 0;
                    for (int k = 0; k < hop && tail + k < x.Length; k += 2) correlation += x[start + k] * x[tail + k];
                    if (correlation > best) { best = correlation; chosen = start; }
                }
            }

            for (int k = 0; k < window; k++)
            {
                output[at + k] += x[chosen + k] * taper[k];
                weight[at + k] += taper[k];
            }
            previous = chosen;
        }

        // Dividing by the summed window removes the gain ripple from overlap; samples no grain
        // touched are left as they are.
        for (int k = 0; k < outLength; k++) if (weight[k] > 1e-6) output[k] /= weight[k];
        return output;
    }

    /// <summary>
    /// Mixes the voice with a copy delayed by about 1.5 ms, the delay swept at
    /// 32 Hz and read back with interpolation.
    /// </summary>
    private static double[] Shimmer(double[] x)
    {
        var y = new double[x.Length];

        // At 22,050 Hz, 33.075 samples is 1.5 ms and 1.323 samples is 0.06 ms of sweep.
        double delay = 33.075, sweep = 1.323;
        for (int i = 0; i < x.Length; i++)
        {
            double p = delay + sweep * Math.Sin(2 * Math.PI * 32 * i / Rate);
            double at = i - p;
            // The first samples, before the delay has anything to read, are copied dry.
            if (at < 0) { y[i] = x[i]; continue; }
            int k = (int)at;
            double f = at - k;
            double source = x[k] * (1 - f) + x[Math.Min(k + 1, x.Length - 1)] * f;
            y[i] = 0.80 * source + 0.20 * x[i];
        }
        return y;
    }

    private static double[] TrimSilence(double[] x, int rate)
    {
        // 0.004 is about 131 in 16-bit units; quieter samples at either end count as silence.
        int a = 0, b = x.Length - 1;
        while (a < x.Length && Math.Abs(x[a]) < 0.004) a++;
        while (b > a && Math.Abs(x[b]) < 0.004) b--;
        // An all-quiet or single-sample recording comes back empty, and every later stage returns
        // empty input unchanged.
        if (a >= b) return Array.Empty<double>();
        // 20 ms of the trimmed quiet is kept on each side so the onset and release are not cut.
        int pad = (int)(0.02 * rate);
        a = Math.Max(0, a - pad);
        b = Math.Min(x.Length - 1, b + pad);
        return x[a..(b + 1)];
    }

    private static void Normalize(double[] x, double peak)
    {
        double m = 0;
        foreach (var v in x) m = Math.Max(m, Math.Abs(v));
        if (m < 1e-6) return;
        double gain = peak / m;
        for (int i = 0; i < x.Length; i++) x[i] *= gain;
    }

    private static byte[] ToWav(double[] samples)
    {
        using var ms = new MemoryStream(44 + samples.Length * 2);
        using var w = new BinaryWriter(ms);
        w.Write("RIFF".ToCharArray());
        w.Write(36 + samples.Length * 2);
        w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate is Rate * 2 and block align 2, both for 16-bit mono.
        w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray());
        w.Write(samples.Length * 2);
        foreach (var v in samples)
            w.Write((short)Math.Round(Math.Clamp(v, -1, 1) * 32767));
        w.Flush();
        return ms.ToArray();
    }

    private static int Hash(string text)
    {
        unchecked
        {
            int h = 17;
            foreach (char c in text) h = h * 31 + c;
            // Masking off the sign bit keeps the result non-negative, so % 5 gives 0 to 4.
            return h & 0x7fffffff;
        }
    }
}
