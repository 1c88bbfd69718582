/*
 * Maps a normalized question to a ChatIntent, with no model involved, by adding up the weights of
 * every cue phrase that TextAnalysis.ContainsPhrase finds for each intent and taking the highest
 * total. A greeting or thank-you that wins on a question longer than four words is replaced by the
 * best-scoring other intent, if any other intent scored. When Troubleshoot wins, the first
 * matching entry in ProblemCues picks the kind of trouble. Confidence is the winner's share of all
 * points scored. Score exposes the same per-intent sum so callers can compare two intents
 * directly.
 */
using System.Collections.Generic;
using System.Linq;

namespace PetCompanion.Core.Chat
{
    /// <summary>
    /// Turns what the visitor typed into what they meant. No inference, no network, no model.
    /// </summary>
    public static class IntentClassifier
    {
        /// <summary>
        /// The cue list, per intent. A cue is weighted: "i want to" is stronger evidence than
        /// "help me". A question is scored against every intent and the highest total wins - so
        /// "i want to know what this is" is Explain, and "i want to make a beam" is FindUseCase.
        /// </summary>
        private static readonly Dictionary<ChatIntent, Cue[]> Cues = new Dictionary<ChatIntent, Cue[]>
        {
            [ChatIntent.Greeting] = C(("hi", 2), ("hello", 2), ("hey", 2), ("good morning", 2),
                ("good afternoon", 2), ("good evening", 2), ("salam", 2), ("marhaba", 2)),

            [ChatIntent.Thanks] = C(("thanks", 3), ("thank you", 3), ("cheers", 2), ("great", 1),
                ("perfect", 1.5), ("awesome", 1.5), ("got it", 1.5), ("that helps", 2)),

            [ChatIntent.AboutMe] = C(("who are you", 4), ("what are you", 3), ("your name", 4),
                ("what is your name", 4)),

            [ChatIntent.Capabilities] = C(("what can pixy do", 5), ("what can you do", 4),
                ("what does pixy do", 5), ("what tools", 3), ("which tools", 2), ("list the tools", 4),
                ("list tools", 4), ("all tools", 3), ("all the tools", 3), ("available tools", 3),
                ("what is available", 3), ("what is in pixy", 4), ("overview", 3), ("tools are there", 3),
                ("show me the tools", 4), ("available options", 2), ("what options", 1.5),
                ("everything", 1)),

            [ChatIntent.Recommend] = C(("which tool", 4), ("what tool", 4), ("which one should", 3),
                ("best tool", 3), ("i want to", 2.5), ("i need to", 2.5), ("i would like to", 2.5),
                ("i am trying to", 2.5), ("how can i make", 3), ("how can i create", 3),
                ("how do i make", 3), ("how do i create", 3), ("how do i add", 2.5),
                ("how can i add", 2.5), ("is there a tool", 4), ("is there something", 3),
                ("can pixy", 3), ("can i", 1.5), ("help me", 1), ("tool for", 3), ("tool to", 3),
                ("for this", 1), ("this job", 2), ("this workflow", 1.5), ("help with", 1.5)),

            [ChatIntent.Explain] = C(("what does", 3), ("what is", 2.5), ("what is the", 2),
                ("tell me about", 3.5), ("explain", 2.5), ("what for", 2), ("used for", 3),
                ("purpose", 3), ("describe", 3), ("about it", 1.5), ("more about", 2.5),
                ("tell me more", 3)),

            [ChatIntent.HowTo] = C(("how do i use", 5), ("how to use", 5), ("how does", 3.5),
                ("how do i", 3), ("how to", 3), ("how can i use", 5), ("how it works", 4),
                ("how does it work", 5), ("steps", 3), ("instructions", 3), ("get started", 3),
                ("start with", 2), ("use it", 3), ("using it", 2.5), ("set it up", 3), ("setup", 2)),

            [ChatIntent.Options] = C(("options", 4), ("settings", 3.5), ("parameters", 4),
                ("features", 3.5), ("controls", 3), ("what can it do", 4), ("what else can it", 3.5),
                ("can it", 1.5), ("choices", 3), ("customise", 2.5), ("customize", 2.5), ("adjust", 2)),

            [ChatIntent.Requirements] = C(("what do i need", 5), ("need before", 4),
                ("requirements", 4), ("require", 3), ("prerequisite", 4), ("before i start", 4),
                ("licence", 2), ("license", 2), ("signed in", 2.5), ("sign in", 2),
                ("internet", 2.5), ("connection", 2), ("does it need", 4), ("do i need", 4),
                ("needs", 2)),

            [ChatIntent.Compare] = C(("difference", 5), ("differences", 5), ("compare", 5),
                ("comparison", 5), ("versus", 4), ("vs", 4), ("better", 2), ("which is better", 4),
                ("same as", 3), ("differ", 4), ("or should i", 3), ("between", 2)),

            [ChatIntent.Guide] = C(("guide me", 5), ("walk me through", 5), ("walkthrough", 4),
                ("walk through", 4), ("tutorial", 4), ("tutorials", 4), ("workflow", 3.5),
                ("workflows", 3.5), ("lesson", 3), ("teach me", 4), ("step by step", 4.5),
                ("take me through", 5), ("show me how", 4), ("tour", 3), ("what order", 3.5),
                ("in which order", 3.5)),

            [ChatIntent.ShowWhere] = C(("where is", 4.5), ("where are", 4), ("where can i find", 5),
                ("where do i find", 5), ("show me where", 6), ("point to", 4), ("point at", 4),
                ("locate", 3.5), ("which tab", 3), ("on the ribbon", 3), ("which panel", 3)),

            [ChatIntent.Troubleshoot] = C(("did not work", 6), ("does not work", 6), ("not working", 6),
                ("doesnt work", 6), ("didnt work", 6), ("is not working", 6), ("broken", 4),
                ("error", 5), ("failed", 4.5), ("fails", 4.5), ("crash", 5), ("crashed", 5),
                ("exception", 5), ("warning", 3.5), ("nothing happened", 6), ("nothing happens", 6),
                ("did nothing", 5), ("no result", 5), ("can not find", 5), ("cant find", 5),
                ("could not find", 5), ("missing", 3.5), ("greyed out", 5), ("grayed out", 5),
                ("disabled", 3.5), ("not there", 3.5), ("do not see", 4), ("cant see", 4),
                ("can not see", 4), ("wrong", 3.5), ("not what i expected", 5), ("weird", 3),
                ("strange", 3), ("problem", 3.5), ("issue", 3), ("stuck", 4),
                ("do not understand", 4.5), ("dont understand", 4.5), ("confused", 4), ("lost", 2.5),
                ("help it", 1)),

            [ChatIntent.Next] = C(("what next", 5), ("next step", 4), ("what now", 4.5),
                ("now what", 4.5), ("then what", 4), ("what should i do next", 6),
                ("what should i try", 5), ("try next", 5), ("what do i do now", 5), ("next", 2.5),
                ("continue", 3), ("go on", 3), ("done", 2), ("ready", 1.5), ("carry on", 3),
                ("after that", 3)),

            [ChatIntent.Back] = C(("go back", 4), ("previous step", 5), ("step back", 4),
                ("back", 2), ("last step", 3)),

            [ChatIntent.Repeat] = C(("repeat", 4), ("say that again", 5), ("again", 2),
                ("one more time", 4), ("what did you say", 4)),

            [ChatIntent.Simpler] = C(("simpler", 5), ("more simply", 5), ("simple words", 5),
                ("plain english", 5), ("in short", 3.5), ("eli5", 5), ("too long", 4),
                ("too complicated", 5), ("short version", 5), ("summarise", 3.5), ("summarize", 3.5),
                ("what do you mean", 4), ("i do not get it", 4), ("dont get it", 4)),

            [ChatIntent.Stop] = C(("stop", 4), ("quit", 4), ("exit", 3.5), ("cancel", 3.5),
                ("enough", 3), ("end the", 3), ("leave the", 3), ("stop the", 4)),

            [ChatIntent.NewTopic] = C(("new topic", 6), ("start over", 5), ("something else", 4),
                ("different question", 5), ("forget it", 4), ("forget that", 4), ("reset", 3.5),
                ("never mind", 4), ("nevermind", 4), ("another question", 4))
        };

        /// <summary>
        /// What kind of trouble it is, because the recovery depends on it. "I cant find" and
        /// "that result is wrong" are the same utterance shape and need opposite answers.
        /// </summary>
        private static readonly (string Phrase, ProblemKind Kind)[] ProblemCues =
        {
            ("can not find", ProblemKind.CantFind), ("cant find", ProblemKind.CantFind),
            ("could not find", ProblemKind.CantFind), ("missing", ProblemKind.CantFind),
            ("greyed out", ProblemKind.CantFind), ("grayed out", ProblemKind.CantFind),
            ("disabled", ProblemKind.CantFind), ("not there", ProblemKind.CantFind),
            ("do not see", ProblemKind.CantFind), ("cant see", ProblemKind.CantFind),
            ("can not see", ProblemKind.CantFind), ("nothing happened", ProblemKind.NothingHappened),
            ("nothing happens", ProblemKind.NothingHappened), ("did nothing", ProblemKind.NothingHappened),
            ("no result", ProblemKind.NothingHappened), ("error", ProblemKind.Error),
            ("exception", ProblemKind.Error), ("crash", ProblemKind.Error), ("failed", ProblemKind.Error),
            ("warning", ProblemKind.Error), ("message", ProblemKind.Error),
            ("wrong", ProblemKind.WrongResult), ("not what i expected", ProblemKind.WrongResult),
            ("weird", ProblemKind.WrongResult), ("strange", ProblemKind.WrongResult),
            ("looks off", ProblemKind.WrongResult),
            ("do not understand", ProblemKind.Confused), ("dont understand", ProblemKind.Confused),
            ("confused", ProblemKind.Confused), ("stuck", ProblemKind.Confused), ("lost", ProblemKind.Confused)
        };

        /// <summary>
        /// Returns Unknown, General and a confidence in the range 0 to 1; the input is expected to
        /// be already normalized, because cues are matched as written here.
        /// </summary>
        public static IntentResult Classify(string normalized)
        {
            // Empty or whitespace input returns Unknown with zero confidence before any cue is
            // checked.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return new IntentResult(ChatIntent.Unknown, 0, ProblemKind.General);
            }

            // Starting at Unknown with a zero score means a question that matches no cue falls
            // through to Unknown.
            ChatIntent best = ChatIntent.Unknown;
            double bestScore = 0;
            double total = 0;

            // Ties are not broken by weight: because the test below is a strict greater-than, the
            // intent met first in the dictionary's enumeration keeps a tied top score.
            foreach (var (intent, cues) in Cues)
            {
                double score = 0;
                foreach (var cue in cues)
                {
                    // Each cue counts once, however often it appears, and overlapping cues stack;
                    // if "how do i use", "how do i" and "use it" are all found, HowTo scores 5 + 3
                    // + 3 = 11.
                    if (TextAnalysis.ContainsPhrase(normalized, cue.Phrase))
                    {
                        score += cue.Weight;
                    }
                }

                // The losing intents' points go into the total as well, so a question that fits
                // several intents gets a lower confidence.
                total += score;

                // Every weight is positive, so the score only rises above zero when at least one
                // cue matched.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = intent;
                }
            }

            // A greeting or a thank-you in front of a longer question is politeness, not the
            // question. Past a few words, any other intent that scored at all wins over it.
            if (best is ChatIntent.Greeting or ChatIntent.Thanks &&
                TextAnalysis.Words(normalized).Length > 4)
            {
                // Repeats the per-intent sum with Greeting and Thanks left out. First cannot fail
                // here because other intents remain, and the stable descending sort hands a tie to
                // the intent enumerated first.
                var about = Cues
                    .Where(c => c.Key is not (ChatIntent.Greeting or ChatIntent.Thanks))
                    .Select(c => (Intent: c.Key, Score: c.Value.Where(q => TextAnalysis.ContainsPhrase(normalized, q.Phrase)).Sum(q => q.Weight)))
                    .OrderByDescending(x => x.Score)
                    .First();

                // If nothing else scored, as with a long run of pleasantries, the greeting or
                // thank-you stands.
                if (about.Score > 0)
                {
                    best = about.Intent;
                    // bestScore is swapped but total is not, so the greeting's points still weigh
                    // against confidence; with a greeting score of 4 and Explain at 2.5,
                    // confidence comes out as 2.5 / 6.5, about 0.38.
                    bestScore = about.Score;
                }
            }

            // Every intent except Troubleshoot reports General, even when a problem phrase is
            // present.
            var problem = ProblemKind.General;
            if (best == ChatIntent.Troubleshoot)
            {
                // Array order decides which kind wins, not weight. "cant find the error message"
                // gives CantFind because the CantFind entries come before "error". Phrases such as
                // "message" and "looks off" are not Troubleshoot cues, so they only set the kind
                // once Troubleshoot has already won.
                foreach ((string phrase, ProblemKind kind) in ProblemCues)
                {
                    if (TextAnalysis.ContainsPhrase(normalized, phrase))
                    {
                        problem = kind;
                        // Stopping at the first hit keeps the earlier entry's kind instead of
                        // letting a later match overwrite it.
                        break;
                    }
                }
            }

            // Because bestScore is one of the summed scores, the ratio stays between 0 and 1; the
            // guard avoids dividing by zero when nothing matched. For example, HowTo at 11 and
            // Explain at 2.5 give 11 / 13.5, about 0.81.
            double confidence = total <= 0 ? 0 : bestScore / total;
            // A zero best score can only mean no cue matched, and that case is reported as
            // Unknown.
            return new IntentResult(bestScore <= 0 ? ChatIntent.Unknown : best, confidence, problem);
        }

        /// <summary>
        /// How many of an intent's cues the question contains, scored. Exposed so the engine can
        /// arbitrate between two intents only when the winner is unsure, instead of letting a
        /// point of separation between two similar cue lists decide every question alone.
        /// </summary>
        public static double Score(string normalized, ChatIntent intent) =>
            Cues.TryGetValue(intent, out var cues)
                ? cues.Where(c => TextAnalysis.ContainsPhrase(normalized, c.Phrase)).Sum(c => c.Weight)
                : 0;

        /// <summary>
        /// Lets each table entry be written as a plain (phrase, weight) tuple; integer weights such
        /// as 2 are widened to double.
        /// </summary>
        private static Cue[] C(params (string Phrase, double Weight)[] cues) =>
            cues.Select(c => new Cue(c.Phrase, c.Weight)).ToArray();

        /// <summary>A phrase the visitor is most likely to use, and how strongly it counts.</summary>
        private sealed record Cue(string Phrase, double Weight);
    }
}
