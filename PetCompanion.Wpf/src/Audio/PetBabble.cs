using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PetCompanion.Wpf.Audio;

/// <summary>
/// Companion <c>babble</c>: a text-to-bird-babble voice. Across Animal
/// Crossing, Rimworld, Stardew Valley, Spiritfarer, Pikmin, Link's
/// Awakening and the Wind Waker, the convention is that the <i>whole line</i>
/// is babble — the letters drive the chirps, the words are never sounded
/// out — and sense comes from pitch, tempo, inflection and rhythm.
///
/// So <see cref="Render"/> turns any text into a short sequence of swooping
/// chirps, one per letter-group. A vowel or letter carries a musical
/// semitone; consonants, accented and non-Latin letters wander, so a
/// language with unfamiliar letters babbles in its own accent — Hebrew,
/// Arabic, CJK and Cyrillic lines sound recognisably different from Latin
/// ones. Sentence breaks get a bigger pause, a question or exclamation
/// tilts the whole line's contour, and the name decides the character's
/// home pitch. Deterministic per (text, name): the same line always babbles
/// the same tune.
/// </summary>
internal static class PetBabble
{
    private const int Rate = 22050;

    /// <summary>
    /// How many syllables one line babbles: short lines keep their
    /// per-letter rhythm, a paragraph spreads over this many so the pet
    /// never drones for proportionally long (Crossing's voice holds a bar
    /// or two per line, not one per letter).
    /// </summary>
    private const int MaxSyllables = 42;

    /// <summary>The pivot of the chirp range.</summary>
    private const double BasePitch = 640.0;

    public static byte[] Render(string text, double volume, string name)
    {
        var plan = Plan(text, name);
        var total = plan.Sum(s => s.Gap + s.Length) + 0.05;
        // The extra 0.05 s leaves room after the last chirp so its release tail fits; the cast
        // truncates toward zero.
        var buffer = new double[(int)(total * Rate)];
        var start = 0.0;
        foreach (var s in plan)
        {
            start += s.Gap;
            // Chirps are added into the buffer, so an overlap sums rather than overwrites; ToWav
            // clamps the result.
            Chirp(buffer, start, s.From, s.To, s.Length, level: 0.36);
            start += s.Length;
        }
        // Volume is clamped to 0..1 here, so a caller can't push samples past the clamp in ToWav
        // any harder than full scale.
        return ToWav(buffer, Math.Clamp(volume, 0, 1));
    }

    /// <summary>
    /// Assumes the 44-byte header and 16-bit mono at Rate written by ToWav; 44,144 bytes gives
    /// 44,100 / 2 / 22050 = 1 s. Shorter input yields zero.
    /// </summary>
    public static TimeSpan DurationOf(byte[] wav) =>
        TimeSpan.FromSeconds(Math.Max(0, wav.Length - 44) / 2.0 / Rate);

    private readonly record struct Syllable(double From, double To, double Length, double Gap);

    private static List<Syllable> Plan(string text, string name)
    {
        // Each "letter" here is a whole grapheme cluster — e with a
        // combining accent is one sound, and so is a surrogate-pair ideograph.
        // Punctuation noted in an item's Break decides the break after it.
        // The name sets the character's home pitch; an exclamation lifts
        // the whole line.
        var root = BasePitch * Semitones(Math.Abs(Hash(name ?? "")) % 5 - 2);
        // Any '!' anywhere, not only at the end, lifts the whole line by two semitones.
        if (text.Contains('!')) root *= Semitones(2);

        // Each letter gets a short chirp, but the pet must not singsong
        // through a paragraph — so a long text is babbled across at most
        // MaxSyllables, with punctuation inside a group answered at the
        // group's break.
        var letters = new List<(string Letter, char Break)>();
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            // Only the cluster's first char decides letter versus punctuation, so a base letter
            // with combining marks still counts as a letter.
            var c = element[0];
            if (char.IsLetterOrDigit(c)) letters.Add((element.ToLowerInvariant(), '\0'));
            else if (letters.Count > 0 && BreakRank(c) > BreakRank(letters[^1].Break))
                letters[^1] = (letters[^1].Letter, c);
        }
        // Text with no letters or digits renders as silence: Render then makes a 0.05 s buffer of
        // zeros.
        if (letters.Count == 0) return new List<Syllable>();
        // With 100 letters, spanning is 3, giving 34 beats; at 42 or fewer letters every letter is
        // its own beat.
        var spanning = Math.Max(1, (int)Math.Ceiling(letters.Count / (double)MaxSyllables));
        var beats = new List<(string Letter, char Break)>();
        for (var start = 0; start < letters.Count; start += spanning)
        {
            var group = '\0';
            for (var i = start; i < Math.Min(letters.Count, start + spanning); i++)
                if (BreakRank(letters[i].Break) > BreakRank(group)) group = letters[i].Break;
            // Only the group's first letter is sounded, but the group keeps its strongest break.
            beats.Add((letters[start].Letter, group));
        }
        var question = text.TrimEnd().EndsWith('?') || text.TrimEnd().EndsWith('؟');
        // Seeding from the text makes the jitter, leaps and lengths repeat exactly for the same
        // line.
        var rng = new Random(Hash(text));
        var syllables = new List<Syllable>(beats.Count);
        var pause = 0.0;
        for (var i = 0; i < beats.Count; i++)
        {
            var (letter, group) = beats[i];
            // Adds up to ±0.6 semitone of jitter to the letter's step.
            var semitone = LetterStep(letter) + (rng.NextDouble() - 0.5) * 1.2;
            var from = root * Semitones(semitone);

            // The chirp leaves its pivot going up most of the time, briefly
            // down now and then; the closing letter falls, or climbs into a
            // big peak when the line asks a question.
            var leap = rng.NextDouble() < 0.7 ? Semitones(1.5 + rng.NextDouble() * 2) : Semitones(-2);
            var to = from * leap;
            var length = 0.05 + rng.NextDouble() * 0.025;

            var last = i == beats.Count - 1;
            if (last && question) to = from * Semitones(6);
            else if (last) to = from * Semitones(-3);

            // The gap stored with a syllable is the pause set by the previous beat's break, so the
            // first syllable starts without one.
            syllables.Add(new Syllable(from, to, last ? length + 0.04 : length, pause));
            // The last beat's pause is computed but never used, since no syllable follows it.
            pause = group switch
            {
                '!' => 0.17,
                '.' or '?' or '؟' or '…' => 0.17,
                ',' or ';' or ':' or '،' => 0.09,
                '\0' => 0.012,
                _ => 0.05,
            };
        }
        return syllables;
    }

    private static int BreakRank(char c) => c switch
    {
        '\0' => 0,
        '.' or '?' or '!' or '؟' or '…' => 3,
        ',' or ';' or ':' or '،' => 2,
        _ => 1,  // any other punctuation is a small break
    };

    /// <summary>
    /// The letter's step above the chirp pivot, in semitones. Giving every
    /// letter its own even-tempered height would play chromatically and
    /// read as default text-to-speech tones, so vowels get fixed steps,
    /// digits a small band and every other letter a scattered one.
    /// </summary>
    private static double LetterStep(string letter)
    {
        var c = letter[0];
        // Input is already lower-cased; the remaining Latin consonants map to (index × 7) mod 9, a
        // step of 0..8.
        return c is >= 'a' and <= 'z' ? c switch
        {
            'a' => 7,
            'e' => 9,
            'i' => 12,  // an octave up
            'o' => 5,
            'u' => 4,
            'y' => 10,
            _ => (c - 'a') * 7 % 9,
        }
        : c is >= '0' and <= '9' ? (3 + (c - '0') % 5)
                                  : c % 11;   // non-Latin and accented
                                              // letters scatter
    }

    internal static void Chirp(double[] buffer, double start, double f0, double f1, double length, double level)
    {
        var first = (int)(start * Rate);
        var count = (int)(length * Rate);
        var phase = 0.0;
        // Samples past the buffer end are dropped rather than written.
        for (var i = 0; i < count && first + i < buffer.Length; i++)
        {
            var t = i / (double)Rate;
            var progress = i / (double)count;

            // The chirp glides exponentially, and never through a perfectly
            // straight line: a vibrato wobbles the frequency and two
            // overtones round the tone, which is what stops the voice
            // reading as a sine-wave test tone.
            var f = f0 * Math.Pow(f1 / f0, progress) * (1 + 0.03 * Math.Sin(2 * Math.PI * 34 * t));
            // Phase is accumulated sample by sample, so the gliding frequency stays continuous
            // instead of jumping.
            phase += 2 * Math.PI * f / Rate;

            // Attack and release are what keep a swoop from clicking.
            var envelope = Math.Min(1.0, t / 0.005) * Math.Min(1.0, (length - t) / 0.018);
            var tone = Math.Sin(phase) + 0.26 * Math.Sin(2 * phase) + 0.09 * Math.Sin(3 * phase);
            // Dividing by 1.35, the harmonic weights' sum, keeps a single chirp's peak near level.
            buffer[first + i] += level * Math.Max(0.0, envelope) * tone / 1.35;
        }
    }

    private static byte[] ToWav(double[] samples, double volume)
    {
        using var memory = new MemoryStream(44 + samples.Length * 2);
        using (var writer = new BinaryWriter(memory))
        {
            writer.Write("RIFF"u8);
            // RIFF size is the file length minus 8: 36 header bytes after it plus the data.
            writer.Write(36 + samples.Length * 2);
            writer.Write("WAVE"u8);
            writer.Write("fmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(Rate);
            // Byte rate and block align for mono 16-bit: 2 bytes per sample.
            writer.Write(Rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(samples.Length * 2);
            foreach (var s in samples)
                writer.Write((short)Math.Round(Math.Clamp(s * volume, -1, 1) * short.MaxValue));
            writer.Flush();
            return memory.ToArray();
        }
    }

    /// <summary>Semitone distance to frequency ratio: 2^(n/12).</summary>
    private static double Semitones(double n) => Math.Pow(2, n / 12.0);

    /// <summary>Stable across builds, unlike string.GetHashCode.</summary>
    private static int Hash(string text)
    {
        var value = 17;
        foreach (var c in text)
            value = unchecked(value * 31 + c);
        // Masking the sign bit keeps the result non-negative, so it is a valid Random seed and its
        // mod 5 is in range.
        return value & int.MaxValue;
    }
}
