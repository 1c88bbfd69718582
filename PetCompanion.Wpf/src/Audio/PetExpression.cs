using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace PetCompanion.Wpf.Audio;

/// <summary>
/// Gives a spoken response an expression (based on how Animal Crossing,
/// Stardew Valley, Wind Waker and Pikmin voices are built): a SAPI markup
/// wrapper that raises a question or an exclamation, answers a short
/// opening word with a little lift, pauses between sentences, and moves the
/// pitch through a small melodic motif so successive phrases don't sit on a
/// single note. The text itself is escaped, so markup characters such as
/// <c>&amp;</c>/<c>&lt;</c> already in it can't break the wrapper.
/// </summary>
internal static class PetExpression
{
    /// <summary>Picks the mood a response reads as, from its words and
    /// punctuation.</summary>
    public static PetMood MoodOf(string text)
    {
        // Padding with spaces lets ContainsWord match a word at the very start or end.
        var lower = " " + text.ToLowerInvariant() + " ";
        // Sorry outranks everything: "Sorry!!" is still sorry, not excited.
        if (SorryWords.Any(w => ContainsWord(lower, w))) return PetMood.Sorry;
        var bangs = text.Count(c => c == '!');
        if (bangs >= 2 || ContainsWord(lower, "yay") || ContainsWord(lower, "awesome"))
            return PetMood.Excited;
        if (bangs == 1 || HappyWords.Any(w => ContainsWord(lower, w))) return PetMood.Happy;
        if (text.TrimEnd().EndsWith('?') || text.TrimEnd().EndsWith('؟')) return PetMood.Curious;
        return PetMood.Friendly;
    }

    /// <summary>Whole-word match: "great" must answer a <em>great</em>, not a
    /// <em>greatly</em> — and a sentence ending in "sorry." is still sorry.</summary>
    private static bool ContainsWord(string lower, string word)
    {
        // Phrases with spaces or apostrophes like "did not" and "didn't" match as a whole, with
        // only their ends checked.
        var at = lower.IndexOf(word, StringComparison.Ordinal);
        while (at >= 0)
        {
            var starts = at == 0 || !char.IsLetter(lower[at - 1]);
            var ends = at + word.Length >= lower.Length || !char.IsLetter(lower[at + word.Length]);
            if (starts && ends) return true;
            // Resumes after the rejected match, so "greatly great" still finds the second word.
            at = lower.IndexOf(word, at + word.Length, StringComparison.Ordinal);
        }
        return false;
    }

    private readonly record struct Delivery(int Base, int Exclaim, int Question, int Rate, int Pause);

    // Base, Exclaim and Question are pitch deltas on the voice's own pitch;
    // Rate and Pause set the tempo and the gap between sentences.
    private static Delivery For(PetMood mood) => mood switch
    {
        PetMood.Happy => new Delivery(Base: 6, Exclaim: 9, Question: 8, Rate: 1, Pause: 150),
        PetMood.Excited => new Delivery(Base: 8, Exclaim: 10, Question: 9, Rate: 2, Pause: 120),
        PetMood.Curious => new Delivery(Base: 5, Exclaim: 8, Question: 8, Rate: 0, Pause: 170),
        PetMood.Sorry => new Delivery(Base: 2, Exclaim: 3, Question: 4, Rate: -1, Pause: 280),
        _ => new Delivery(Base: 4, Exclaim: 7, Question: 7, Rate: 0, Pause: 170),
    };

    private static readonly string[] SorryWords =
        ["sorry", "didn't", "did not", "can't", "cannot", "couldn't", "won't",
         "not sure", "don't know", "error", "failed", "stuck", "problem",
         "muddled", "lost my place"];
    private static readonly string[] HappyWords =
        ["nice", "great", "yay", "well done", "awesome", "hi", "hello", "hey",
         "welcome", "any time", "sure", "perfect", "love", "fun"];
    private static readonly HashSet<string> Interjections = new(StringComparer.OrdinalIgnoreCase)
    {
        "hi", "hello", "hey", "oh", "ooh", "nice", "great", "yay", "sorry", "okay", "ok", "sure",
        "hmm", "well", "wow", "aww", "done", "yes", "no", "alright", "cool", "oops",
    };

    /// <summary>
    /// Successive clauses step through this small motif round-robin, so
    /// they glide between notes instead of all sitting on one pitch — SAPI
    /// <c>pitch</c> is a delta off the voice's own baseline, kept within
    /// its -10..10 range.
    /// </summary>
    private static readonly int[] Melody = [0, 3, -2, 2, -3, 3];

    public static string Markup(string text, PetMood mood)
    {
        var format = For(mood);
        var spoken = new StringBuilder();
        var syllable = 0;
        // Splits after sentence-ending punctuation only where whitespace follows, so "3.5" stays
        // intact.
        var sentences = Regex.Split(text.Trim(), @"(?<=[.!?…؟])\s+");
        for (var s = 0; s < sentences.Length; s++)
        {
            var sentence = sentences[s].Trim();
            if (sentence.Length == 0) continue;

            var ending = sentence[^1];
            var inflection = ending switch
            {
                '!' => format.Exclaim,
                '?' or '؟' => format.Question,
                _ => format.Base,
            };
            // Rate may exceed Spoken's range; Spoken clamps it to -10..10.
            var rate = format.Rate + (ending == '!' ? 1 : 0); // excited talk is a touch faster

            // A short opening interjection ("Done, " / "Hi, " / "Oh, ") is
            // said on its own lifted and then set apart — Animal Crossing
            // villagers put a beat after that first word and speak the rest
            // lower. A sad line keeps its interjection on the line's own
            // low level: the setup only lifts when the mood does, the beat
            // after it is long enough either way to read as a wince.
            var setup = Regex.Match(sentence, @"^(\p{L}+)([,!.]?)\s+");
            if (setup.Success && Interjections.Contains(setup.Groups[1].Value))
            {
                // Capped at 10, the top of the SAPI pitch range.
                var setupPitch = mood == PetMood.Sorry ? format.Base : Math.Min(10, inflection + 3);
                spoken.Append(Spoken(setup.Groups[1].Value + setup.Groups[2].Value, setupPitch, rate - 1));
                spoken.Append($"<silence msec=\"{(mood == PetMood.Sorry ? 180 : 110)}\"/>");
                // If the sentence was only the interjection and a space, nothing remains and the
                // clause loop just emits an empty clause.
                sentence = sentence[setup.Length..];
            }

            var clauses = Regex.Split(sentence, @"(?<=[,;:،])\s+");
            for (var c = 0; c < clauses.Length; c++)
            {
                if (clauses[c].Length == 0) continue;

                // What shapes the voice is the melody's depth per mood — the
                // Animal Crossing recipe: sorrow barely moves in pitch (a
                // downcast voice is quiet and flat), excitement takes the
                // widest steps. The melody itself always plays.
                var step = mood == PetMood.Sorry ? Melody[syllable % Melody.Length] / 2 : Melody[syllable % Melody.Length];
                spoken.Append(Spoken(clauses[c], Math.Clamp(inflection + step, -10, 10), rate));
                if (c < clauses.Length - 1) spoken.Append("<silence msec=\"70\"/>");
                // The motif counter runs across sentences, so the melody continues rather than
                // restarting each sentence.
                syllable++;
            }

            // The sentence pause is skipped after the last sentence, and still emitted after a
            // sentence that was blank.
            if (s < sentences.Length - 1) spoken.Append($"<silence msec=\"{format.Pause}\"/>");
        }
        return spoken.ToString();
    }

    /// <summary>One clause at the given pitch and rate, its words escaped
    /// for the markup.</summary>
    private static string Spoken(string words, int pitch, int rate) =>
        $"<pitch middle=\"{Math.Clamp(pitch, -10, 10)}\"><rate speed=\"{Math.Clamp(rate, -10, 10)}\">{SecurityElement.Escape(words)}</rate></pitch>";
}
