using System;
using System.Collections.Generic;
using System.Linq;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Config;
using PetCompanion.Core.Guidance;

namespace PetCompanion.Core.Chat
{
    /// <summary>
    /// Works out what a question is asking, and answers it.
    ///
    /// Every answer here is built from data the user can verify themselves: a tool's ribbon
    /// path, its description, a walk-through or a known troubleshooting cause.
    ///
    /// The conversation is remembered between messages (see ConversationContext), so a
    /// question only has to stand on its own once - follow-ups can lean on "it", "that
    /// one" and "first of those".
    ///
    /// What it never does is act for the user: it never runs a tool or changes the model.
    /// </summary>
    public sealed class ChatEngine
    {
        private readonly ToolCatalog _catalog;
        private readonly FeatureGuide _features;
        private readonly GuidanceCatalog _guidance;
        private readonly TroubleshootingCatalog _troubleshooting;
        private readonly PetPreferences _preferences;
        private readonly Func<string> _name;
        private readonly Func<string> _activeTool;
        private readonly ToolIndex _index;
        private readonly TutorialRunner _tutorials;

        private ProblemKind _pendingProblem;
        private ChatIntent _pendingIntent;

        public const int MaxQuestionLength = 400;

        /// <summary>Below this a result is too weak to present as the tool to use.</summary>
        private const double ConfidentScore = 7;

        /// <summary>
        /// What CategoryIn reports for "floor tools". It is not a catalogue category, so
        /// Capabilities lists the tools whose ribbon path is under Floor Tools instead.
        /// </summary>
        private const string FloorToolsGroup = "\u0001floor";

        public ChatEngine(ToolCatalog catalog, FeatureGuide features, GuidanceCatalog guidance,
                          TroubleshootingCatalog troubleshooting, PetPreferences preferences,
                          Func<string> companionName = null, Func<string> activeTool = null,
                          Func<DateTimeOffset> clock = null)
        {
            _catalog = catalog;
            _features = features;
            _guidance = guidance;
            _troubleshooting = troubleshooting;
            _preferences = preferences;
            // The name is read on every use, so a rename takes effect in the next reply.
            _name = companionName ?? (() => "Pixy");
            _activeTool = activeTool ?? (() => null);
            // The index is built once, here. It reflects the catalogue, features and guidance as
            // they were passed in.
            _index = new ToolIndex(catalog, features, guidance);
            _tutorials = new TutorialRunner(preferences);
            Context = new ConversationContext(clock);
        }

        /// <summary>What this conversation is remembering between messages.</summary>
        public ConversationContext Context { get; }

        /// <summary>
        /// Raised when the tutorial progress changes, so a UI showing a checklist can
        /// refresh without new words being typed.
        /// </summary>
        public event Action ProgressChanged { add { _tutorials.ProgressChanged += value; } remove { _tutorials.ProgressChanged -= value; } }

        /// <summary>
        /// A reply the moment the window opens. <paramref name="whereAnswersComeFrom"/>
        /// says where the answers come from; by default, this computer.
        /// </summary>
        public ChatReply Welcome(string whereAnswersComeFrom = null)
        {
            // When the tool list could not be read, this is a Clarify reply with no suggestions,
            // because every suggestion would lead to a tool question that cannot be answered.
            if (_catalog.IsEmpty)
            {
                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = $"Hi, I'm {_name()}. I can't read my list of Pixy tools right now, so I can't " +
                           "answer questions about them. Restarting Revit usually brings it back."
                };
            }

            return new ChatReply
            {
                Text = $"Hi, I'm {_name()}! Ask me about any Pixy tool — what it does, how to use it, " +
                       "or which one fits the job you're doing. " +
                       (whereAnswersComeFrom ?? "Everything I know is on this computer."),
                Suggestions = new[] { S("What can Pixy do?"), S("Which tool makes a pattern on a wall?"),
                                      S("How do I use Floor Filler?"), S("Guide me through something") }
            };
        }

        /// <summary>Forget what is being discussed, so the next question stands on its own.</summary>
        public ChatReply NewTopic()
        {
            // The tutorial's position is paused, not abandoned, so a fresh start does not lose
            // walk-through progress.
            StopGuide(keepPosition: true);
            Context.Reset();
            return new ChatReply
            {
                Text = "Sure — fresh start. What would you like to know?",
                Suggestions = new[] { S("What can Pixy do?"), S("Guide me through something") },
                Intent = ChatIntent.NewTopic
            };
        }

        /// <summary>
        /// Answer one question. Never throws: an unexpected failure is reported as a reply.
        /// </summary>
        public ChatReply Ask(string question)
        {
            // Only a reply that was built completely becomes LastReply and LastIntent. After a
            // failure, "repeat that" and "simpler" still refer to the previous good answer.
            try
            {
                var reply = AskCore(question);
                Context.LastReply = reply;
                Context.LastIntent = reply.Intent;
                return reply;
            }
            catch (Exception)
            {
                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = "Sorry, I got muddled answering that. Could you ask it another way?"
                };
            }
        }

        /// <summary>
        /// Message order matters here. An answer to a pending clarifying question is tried first. A
        /// fresh question then clears the pending state. A running walk-through can then claim the
        /// message. Only after that does the intent decide the reply.
        /// </summary>
        private ChatReply AskCore(string question)
        {
            // A null question is treated as empty. Text over MaxQuestionLength is cut rather than
            // refused, so a 1,000-character paste is answered on its first 400 characters.
            var asked = (question ?? "").Trim();
            if (asked.Length > MaxQuestionLength)
                asked = asked.Substring(0, MaxQuestionLength);

            if (asked.Length == 0)
                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = "Type a question and I'll do my best.",
                    Suggestions = Welcome().Suggestions
                };

            // With no catalogue, no tool answer is possible, so every question gets the same
            // explanation the window opens with.
            if (_catalog.IsEmpty)
                return Welcome();

            // BeginTurn must run before any reply is built, because the reply builders read and
            // write the conversation context for this turn.
            Context.BeginTurn();

            var text = TextAnalysis.Normalize(asked);
            var parsed = IntentClassifier.Classify(text);
            var mentioned = _index.Mentioned(asked);

            // This runs before Pending is cleared. Otherwise a bare tool name typed in answer to
            // "Which tool?" would lose the question it was answering.
            var answer = AnswerToPending(asked, text, parsed, mentioned);
            if (answer != null)
                return answer;

            // A fresh question abandons whatever we were asking the user to clarify.
            Context.Pending = PendingQuestion.None;

            if (Context.Guide != null)
            {
                var guided = GuideTurn(text, parsed, mentioned);
                if (guided != null)
                    return guided;
            }

            switch (parsed.Intent)
            {
                case ChatIntent.NewTopic:    return NewTopic();
                case ChatIntent.Greeting:    return Greeting();
                case ChatIntent.Thanks:
                    return new ChatReply { Text = "Any time! Ask me whenever you need a hand.",
                                           Suggestions = FollowUpsForTopic(), Intent = parsed.Intent };
                case ChatIntent.AboutMe:     return AboutMe();
                case ChatIntent.Repeat:      return Repeat();
                case ChatIntent.Simpler:     return Simpler();
                case ChatIntent.Stop:
                    return new ChatReply { Text = "Okay. I'm here if you need anything else.", Intent = parsed.Intent };
                case ChatIntent.Back:
                    return new ChatReply { Kind = ChatReplyKind.Clarify,
                                           Text = "We're not in a walk-through, so there's no step to go back to.",
                                           Suggestions = new[] { S("Guide me through something") }, Intent = parsed.Intent };
                case ChatIntent.Next:        return NextAdvice();
                case ChatIntent.Compare:     return CompareTurn(text, mentioned);
                case ChatIntent.Guide:       return GuideRequest(text, mentioned);
                case ChatIntent.Capabilities: return Capabilities(text);
                case ChatIntent.Recommend:   return RecommendTurn(asked, text, mentioned);
                case ChatIntent.Troubleshoot: return TroubleshootTurn(asked, text, parsed.Problem, mentioned);
                case ChatIntent.Explain:
                case ChatIntent.HowTo:
                case ChatIntent.Options:
                case ChatIntent.Requirements:
                case ChatIntent.ShowWhere:
                    return ToolQuestion(asked, text, parsed.Intent, mentioned);
                default:
                    return UnknownTurn(asked, text, mentioned);
            }
        }

        // ------------------------------------------------------------------
        // Tool questions
        // ------------------------------------------------------------------

        private ChatReply ToolQuestion(string raw, string text, ChatIntent intent, IReadOnlyList<ToolEntry> mentioned)
        {
            // With no tool named, referred to or in the conversation, an options question
            // is about Pixy as a whole.
            if (intent == ChatIntent.Options && mentioned.Count == 0 && !HasReference(text) && Context.ToolId == null)
            {
                return Capabilities(text);
            }

            var (single, candidates) = ResolveTool(raw, text, mentioned, needsTool: true);

            // Several tools could be meant: ask which one.
            if (candidates.Count > 1)
                return WhichOne(candidates, intent);

            if (single == null)
            {
                // "the X tool" that names no tool is said so, rather than guessed from.
                var asked = UnknownToolName(text);
                if (asked != null)
                    return asked;

                var topic = _index.Search(TopicText(raw), 3);
                if (topic.Count > 0)
                    return Recommend(topic, intent);

                // This sets a pending WhichTool question. The next message naming a tool will then
                // complete this intent.
                return AskWhichTool(intent);
            }

            // The resolved tool becomes the subject of later "it" questions and is added to the
            // person's recent tools.
            Context.ToolId = single.Id;
            RememberRecent(single);

            return intent switch
            {
                ChatIntent.HowTo        => HowTo(single),
                ChatIntent.Options      => Options(single),
                ChatIntent.Requirements => Requirements(single),
                ChatIntent.ShowWhere    => ShowWhere(single),
                _                       => Explain(single)
            };
        }

        /// <summary>"Which tool..." answered: name the tool and why it fits.</summary>
        private ChatReply RecommendTurn(string raw, string text, IReadOnlyList<ToolEntry> mentioned)
        {
            // With two or more tools named, "which is better" becomes a comparison of the first
            // two. Any further names are ignored.
            if (mentioned.Count >= 2)
                return Compare(mentioned[0], mentioned[1]);

            if (mentioned.Count == 1)
            {
                Context.ToolId = mentioned[0].Id;
                return Explain(mentioned[0]);
            }

            var asked = UnknownToolName(text);
            if (asked != null)
                return asked;

            var matches = _index.Search(TopicText(raw), 3);
            if (matches.Count > 0)
                return Recommend(matches, ChatIntent.Recommend);

            return new ChatReply
            {
                Kind = ChatReplyKind.Clarify,
                Intent = ChatIntent.Recommend,
                Text = TopicStems(raw).Count == 0
                    ? "Tell me a little about the job and I'll find the tool. " +
                      "For example: “put a pattern of holes on a wall”, “split a floor along a line” " +
                      "or “export to GLB”."
                    : "I couldn't match that to a Pixy tool. Is it about making new geometry, changing " +
                      "elements already in the model, the AI tools, or your account?",
                Suggestions = CategorySuggestions()
            };
        }

        /// <summary>
        /// A question no intent claimed: answer what can be found, or say how to ask.
        /// </summary>
        private ChatReply UnknownTurn(string raw, string text, IReadOnlyList<ToolEntry> mentioned)
        {
            if (mentioned.Count == 1)
            {
                Context.ToolId = mentioned[0].Id;
                RememberRecent(mentioned[0]);
                return Explain(mentioned[0]);
            }

            // Several named tools are shown as a list. That list becomes the target of later "the
            // second" or "those two".
            if (mentioned.Count > 1)
                return ToolList(mentioned, "Here are those tools:", ChatIntent.Unknown);

            var referenced = Referenced(text);
            if (referenced.Count == 1)
            {
                Context.ToolId = referenced[0].Id;
                return Explain(referenced[0]);
            }

            var meant = UnknownToolName(text);
            if (meant != null)
                return meant;

            // Here the search result must reach ConfidentScore. This differs from the explicit
            // recommend path, which accepts any match, because an unclassified question should not
            // be answered with a weak guess.
            var matches = _index.Search(TopicText(raw), 3);
            if (matches.Count > 0 && matches[0].Score >= ConfidentScore)
                return Recommend(matches, ChatIntent.Recommend);

            return new ChatReply
            {
                Kind = ChatReplyKind.Clarify,
                Text = "I'm not sure I followed. You can ask what a tool does, how to use it, which " +
                       "tool fits a job, or for a walk-through.",
                Suggestions = new[] { S("What can Pixy do?"), S("Which tool makes a pattern on a wall?"), S("Guide me through something") }
            };
        }

        /// <summary>Meaningful words in a request, minus the ones that describe the request itself.</summary>
        private static List<string> TopicStems(string raw)
            => TextAnalysis.ContentStems(raw).Where(s => !NonTopicStems.Contains(s)).ToList();

        /// <summary>The request, reduced to the words that identify the job being asked about.</summary>
        private static string TopicText(string raw)
            => string.Join(' ', TopicStems(raw));

        /// <summary>True when the question leans on something said before rather than naming it.</summary>
        private static bool HasReference(string text)
            => Pronouns.Any(p => TextAnalysis.ContainsPhrase(text, p)) || OrdinalIndices(text).Count > 0;

        /// <summary>
        /// The tool a question is about: one named, one picked from the last list, one the
        /// words clearly describe, or - when the question leans on what came before - the
        /// one in the conversation. Several equally likely tools come back as candidates.
        /// </summary>
        private (ToolEntry Tool, IReadOnlyList<ToolEntry> Candidates) ResolveTool(string raw, string text,
            IReadOnlyList<ToolEntry> mentioned, bool needsTool)
        {
            // A tool named outright always wins, even if the question also says "it". When several
            // are named, only the first is taken.
            if (mentioned.Count > 0)
                return (mentioned[0], Array.Empty<ToolEntry>());

            var referenced = Referenced(text);
            // An ordinal such as "the second" only counts when there is a last list for it to
            // index into.
            if (referenced.Count >= 1 && OrdinalIndices(text).Count > 0)
                return (referenced[0], Array.Empty<ToolEntry>());

            var pointing = Pronouns.Any(p => TextAnalysis.ContainsPhrase(text, p));
            var stems = TopicStems(raw);
            var winnerIsCurrent = false;
            if (stems.Count > 0)
            {
                var matches = _index.Search(string.Join(' ', stems), 2);
                // A confident search result is taken only when it clearly beats the runner-up,
                // differs from the tool already under discussion, and the question does not point
                // back. If the winner is the current tool, control falls through to the pronoun
                // branch below, which gives the same tool.
                if (matches.Count > 0 && matches[0].Score >= ConfidentScore && ToolIndex.IsClearWinner(matches)
                    && !string.Equals(matches[0].Tool.Id, Context.ToolId, StringComparison.OrdinalIgnoreCase)
                    && !pointing)
                    return (matches[0].Tool, Array.Empty<ToolEntry>());
                winnerIsCurrent = matches.Count > 0 && matches[0].Score >= ConfidentScore && ToolIndex.IsClearWinner(matches)
                    && string.Equals(matches[0].Tool.Id, Context.ToolId, StringComparison.OrdinalIgnoreCase);
            }

            // && binds tighter than ||. This branch runs when the question points back, when the
            // words clearly describe the current tool, or when a tool is required and the
            // question has no topic words at all.
            if (pointing || winnerIsCurrent || needsTool && stems.Count == 0)
            {
                var current = _catalog.Find(Context.ToolId);
                if (current != null)
                    return (current, Array.Empty<ToolEntry>());

                // With no current tool, the last list stands in. One entry is taken as meant.
                // Several are returned as candidates, so the caller asks which one.
                var suggested = Context.Suggestions.Select(_catalog.Find).OfType<ToolEntry>().ToList();
                if (suggested.Count == 1)
                    return (suggested[0], Array.Empty<ToolEntry>());
                if (suggested.Count > 1)
                    return (null, suggested);

                // The tool open in the host is the last resort. It is only consulted when nothing
                // in the conversation identifies a tool.
                var active = _catalog.Find(_activeTool());
                if (active != null)
                    return (active, Array.Empty<ToolEntry>());
            }

            return (null, Array.Empty<ToolEntry>());
        }

        /// <summary>Which positions in the last list a phrase like "the first two" points at; -1 is the last.</summary>
        private static IReadOnlyList<int> OrdinalIndices(string text)
        {
            foreach (var (phrase, indices) in Ordinals)
            {
                if (TextAnalysis.ContainsPhrase(text, phrase))
                    return indices;
            }

            return Array.Empty<int>();
        }

        /// <summary>The tools from the last list that the question points at by position.</summary>
        private List<ToolEntry> Referenced(string text)
        {
            // Ids from the last list that are no longer in the catalogue are dropped before
            // indexing. Positions therefore count only the tools that can still be found.
            var suggested = Context.Suggestions.Select(_catalog.Find).OfType<ToolEntry>().ToList();
            if (suggested.Count == 0)
                return new List<ToolEntry>();

            var picked = new List<ToolEntry>();
            foreach (var index in OrdinalIndices(text))
            {
                // -1 maps to the last remaining entry. Indices past the end are skipped, and
                // repeats are kept only once. For example, "both" after a one-item list gives just
                // that one item.
                var at = index < 0 ? suggested.Count - 1 : index;
                if (at >= 0 && at < suggested.Count && !picked.Contains(suggested[at]))
                    picked.Add(suggested[at]);
            }

            return picked;
        }

        /// <summary>
        /// "the X tool" or "the X command" where X is no Pixy tool: say so instead of guessing.
        /// Null when there is no such phrase, or X turns out to be a tool after all.
        /// </summary>
        private ChatReply UnknownToolName(string text)
        {
            var words = TextAnalysis.Words(text);
            for (var i = 0; i < words.Length - 1; i++)
            {
                if (words[i + 1] != "tool" && words[i + 1] != "command")
                    continue;

                var name = words[i];
                if (Lexicon.IsStopWord(name) || name.Length < 3)
                    continue;

                if (_index.Mentioned(name).Count > 0)
                    return null;

                var matches = _index.Search(name, 2);
                if (matches.Count > 0 && matches[0].Score >= ConfidentScore)
                    return null;

                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = $"I don't know a Pixy tool called “{name}”, and I'd rather not guess at one. " +
                           "Pixy's tools are listed on its ribbon tab in four groups.",
                    Tools = matches.Select(m => Card(m.Tool, m.Why)).ToList(),
                    Suggestions = new[] { S("What can Pixy do?"), S("Which tool should I use?") },
                    Intent = ChatIntent.Explain
                };
            }

            return null;
        }

        private string Describe(ToolEntry tool)
        {
            // The feature guide's intro is preferred over the catalogue summary. Explain adds
            // Details only when no intro exists, so the same ground is not covered twice.
            var intro = _features.For(tool.Id)?.Intro;
            return string.IsNullOrEmpty(intro) ? ToolEntry.Sentence(tool.Summary) : intro;
        }

        private ChatReply Explain(ToolEntry tool)
        {
            var guide = _features.For(tool.Id);
            var paragraphs = new List<string> { $"{tool.Name}: {Describe(tool)}" };
            if (string.IsNullOrWhiteSpace(guide?.Intro) && !string.IsNullOrWhiteSpace(tool.Details))
                paragraphs.Add(ToolEntry.Sentence(tool.Details));

            var outcome = tool.OutcomeSentence();
            if (outcome != null)
                paragraphs.Add(outcome);

            return new ChatReply
            {
                Text = string.Join(" ", paragraphs),
                Footer = WhereAndNeeds(tool),
                Suggestions = ToolFollowUps(tool, ChatIntent.Explain),
                Intent = ChatIntent.Explain
            };
        }

        private ChatReply HowTo(ToolEntry tool)
        {
            var guide = _features.For(tool.Id);
            if (guide?.Features == null || guide.Features.Count == 0)
                return NotTaught(tool, ChatIntent.HowTo);

            // The ribbon step always comes first. At most six features follow, so a tool with ten
            // documented features gives seven steps here. Options lists them all.
            var steps = new List<string> { $"Open it from {tool.RibbonPath} › {tool.Name}." };
            steps.AddRange(guide.Features.Take(6).Select(f => $"{f.Name} — {f.Says}"));

            return new ChatReply
            {
                Kind = ChatReplyKind.Steps,
                Text = string.IsNullOrWhiteSpace(guide.Intro) ? ToolEntry.Sentence(tool.Summary) : guide.Intro,
                StepsTitle = $"Using {tool.Name}",
                Steps = steps,
                Footer = NeedsAndUndo(tool),
                Suggestions = ToolFollowUps(tool, ChatIntent.HowTo),
                Intent = ChatIntent.HowTo
            };
        }

        private ChatReply Options(ToolEntry tool)
        {
            var guide = _features.For(tool.Id);
            if (guide?.Features == null || guide.Features.Count == 0)
                return NotTaught(tool, ChatIntent.Options);

            return new ChatReply
            {
                Kind = ChatReplyKind.Steps,
                Text = $"What you can control in {tool.Name}:",
                StepsTitle = tool.Name,
                Steps = guide.Features.Select(f => $"{f.Name} — {f.Says}").ToList(),
                Footer = NeedsAndUndo(tool),
                Suggestions = ToolFollowUps(tool, ChatIntent.Options),
                Intent = ChatIntent.Options
            };
        }

        private ChatReply Requirements(ToolEntry tool)
        {
            var lines = new List<string>
            {
                tool.RequirementsSentence() ?? "I haven't been able to confirm what it needs before it runs."
            };
            // These lines come only from the tool's recorded facts. With none recorded, the reply
            // holds just the requirements sentence or the "haven't been able to confirm" line.
            if (tool.Facts.Contains(ToolFact.PicksElements))
                lines.Add("It will ask you to pick in the model, and waits until you do.");
            if (tool.Facts.Contains(ToolFact.OpensTransaction))
                lines.Add("Its changes are made in one Revit transaction, so Ctrl+Z undoes them.");

            return new ChatReply
            {
                Text = $"{tool.Name}: {string.Join(" ", lines)}",
                Footer = $"Where: {tool.RibbonPath}.",
                Suggestions = ToolFollowUps(tool, ChatIntent.Requirements),
                Intent = ChatIntent.Requirements
            };
        }

        private ChatReply ShowWhere(ToolEntry tool)
        {
            return new ChatReply
            {
                Text = $"{tool.Name} is on the ribbon at {tool.RibbonPath}. I'll go and point at it — if the " +
                       "Pixy tab isn't the one showing, switch to it and ask again.",
                Action = ChatAction.ShowTool(tool.Id),
                Suggestions = ToolFollowUps(tool, ChatIntent.ShowWhere),
                Intent = ChatIntent.ShowWhere
            };
        }

        /// <summary>A tool whose inside has not been described: say only what is known of it.</summary>
        private ChatReply NotTaught(ToolEntry tool, ChatIntent intent)
        {
            var known = new List<string> { ToolEntry.Sentence(tool.Summary) };
            if (!string.IsNullOrWhiteSpace(tool.Details))
                known.Add(ToolEntry.Sentence(tool.Details));

            return new ChatReply
            {
                Text = $"I haven't been taught the inside of {tool.Name} yet, so I won't guess at its " +
                       $"{(intent == ChatIntent.Options ? "options" : "steps")}. What I do know: {string.Join(" ", known)}",
                Footer = WhereAndNeeds(tool),
                Suggestions = ToolFollowUps(tool, intent),
                Intent = intent
            };
        }

        private static string WhereAndNeeds(ToolEntry tool)
        {
            var needs = tool.RequirementsSentence();
            // The footer always gives the ribbon path. The requirements sentence is appended only
            // when the tool has one.
            return needs == null ? $"Where: {tool.RibbonPath}." : $"Where: {tool.RibbonPath}. {needs}";
        }

        private static string NeedsAndUndo(ToolEntry tool)
        {
            var parts = new List<string>();
            var needs = tool.RequirementsSentence();
            if (needs != null)
                parts.Add(needs);
            if (tool.Facts.Contains(ToolFact.OpensTransaction))
                parts.Add("Ctrl+Z undoes the result.");

            // Null, not an empty string, when there is neither a requirement nor an undo, so no
            // empty footer is shown.
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        /// <summary>What to ask next about a tool, leaving out what was just answered. At most four.</summary>
        private IReadOnlyList<ChatSuggestion> ToolFollowUps(ToolEntry tool, ChatIntent answered)
        {
            var followUps = new List<ChatSuggestion>();
            var covered = _features.Covers(tool.Id);

            if (answered != ChatIntent.HowTo && covered)
                followUps.Add(new("How do I use it?", $"How do I use {tool.Name}?"));
            if (answered == ChatIntent.HowTo && covered)
                followUps.Add(new("Take me through it", $"Take me through {tool.Name}"));
            if (answered != ChatIntent.ShowWhere)
                followUps.Add(new("Show me where it is", $"Show me where {tool.Name} is"));
            if (answered != ChatIntent.Requirements)
                followUps.Add(new("What does it need?", $"What do I need for {tool.Name}?"));
            if (answered is ChatIntent.HowTo or ChatIntent.Options)
                followUps.Add(new("That didn't work", "That didn't work"));

            var other = ToolComparison.CandidatesFor(tool, _catalog).FirstOrDefault();
            if (other != null && followUps.Count < 4)
                followUps.Add(new($"Compare with {other.Name}", $"Compare {tool.Name} and {other.Name}"));

            // For a tool with no feature guide, Support is offered as where to get more. It is not
            // offered when the tool is Support itself.
            if (!covered && tool.Id != "support")
            {
                var support = _catalog.Find("support");
                if (support != null && followUps.Count < 4)
                    followUps.Add(new("Where is Support?", $"Show me where {support.Name} is"));
            }

            return followUps.Take(4).ToList();
        }

        private ChatReply Recommend(IReadOnlyList<ToolMatch> matches, ChatIntent intent)
        {
            var top = matches[0];
            var clear = ToolIndex.IsClearWinner(matches);
            // The whole list is remembered for "the first two". The current tool is set only for a
            // clear winner. Otherwise a later "it" would quietly mean the first of several
            // guesses.
            Context.SetSuggestions(matches.Select(m => m.Tool.Id));
            Context.ToolId = clear ? top.Tool.Id : null;
            if (clear)
                RememberRecent(top.Tool);

            var suggestions = new List<ChatSuggestion>
            {
                new($"How do I use {top.Tool.Name}?", $"How do I use {top.Tool.Name}?")
            };
            if (matches.Count >= 2)
                suggestions.Add(S("What's the difference between the first two?"));
            suggestions.Add(new("Show me where it is", $"Show me where {top.Tool.Name} is"));

            // A clear winner is named with its reason. Otherwise the cards carry the reasons and
            // no tool is singled out.
            var text = clear
                ? $"For that I'd use {top.Tool.Name}. {FirstSentence(Describe(top.Tool))} I picked it because {top.Why}."
                : "A few tools could fit, best match first. Each says why it came up:";
            if (intent == ChatIntent.HowTo && clear && _features.Covers(top.Tool.Id))
                text += " Ask me how to use it and I'll go through it step by step.";

            return new ChatReply
            {
                Kind = ChatReplyKind.ToolList,
                Text = text,
                Tools = matches.Select(m => Card(m.Tool, m.Why)).ToList(),
                Suggestions = suggestions,
                Intent = ChatIntent.Recommend
            };
        }

        private ChatReply ToolList(IReadOnlyList<ToolEntry> tools, string text, ChatIntent intent)
        {
            // Like Recommend, a list of several tools leaves no current tool, so "it" afterwards
            // resolves through the list instead.
            Context.SetSuggestions(tools.Select(t => t.Id));
            Context.ToolId = tools.Count == 1 ? tools[0].Id : null;

            var suggestions = new List<ChatSuggestion>();
            if (tools.Count >= 2)
                suggestions.Add(S("What's the difference between the first two?"));
            // The caller must pass at least one tool, because tools[0] is read unconditionally.
            suggestions.Add(new($"How do I use {tools[0].Name}?", $"How do I use {tools[0].Name}?"));

            return new ChatReply
            {
                Kind = ChatReplyKind.ToolList,
                Text = text,
                Tools = tools.Select(t => Card(t, FirstSentence(Describe(t)))).ToList(),
                Suggestions = suggestions,
                Intent = intent
            };
        }

        /// <summary>"What can Pixy do?" - a group's tools when one is named, otherwise every group.</summary>
        private ChatReply Capabilities(string text)
        {
            var category = CategoryIn(text);
            if (category != null)
            {
                // The floor group is not a catalogue category, so its members are found by their
                // ribbon path containing "Floor Tools", ignoring case.
                var tools = category == FloorToolsGroup
                    ? _catalog.Tools.Where(t => t.RibbonPath.Contains("Floor Tools", StringComparison.OrdinalIgnoreCase)).ToList()
                    : _catalog.InCategory(category).ToList();
                // If a named group turns out empty, control falls through to the full overview
                // instead of showing an empty list.
                if (tools.Count > 0)
                    return ToolList(tools,
                        $"{(category == FloorToolsGroup ? "The floor tools" : category)} — {tools.Count} tool{(tools.Count == 1 ? "" : "s")}:",
                        ChatIntent.Capabilities);
            }
            else if (TopicStems(text).Count > 0)
            {
                var matches = _index.Search(TopicText(text), 3);
                if (matches.Count > 0)
                    return Recommend(matches, ChatIntent.Recommend);
            }

            var groups = _catalog.Categories
                .Select(c => $"{c} — {string.Join(", ", _catalog.InCategory(c).Select(t => t.Name))}")
                .ToList();

            return new ChatReply
            {
                Kind = ChatReplyKind.Steps,
                Text = $"Pixy has {_catalog.Tools.Count} tools in {_catalog.Categories.Count} groups on its own ribbon tab. " +
                       "Ask about any of them, or describe a job and I'll find the right one.",
                StepsTitle = "The Pixy tab",
                Steps = groups,
                Suggestions = CategorySuggestions(),
                Intent = ChatIntent.Capabilities
            };
        }

        /// <summary>The tool group a question names, if any.</summary>
        private string CategoryIn(string text)
        {
            // Checked before the catalogue categories, so "floor tools" never matches a category
            // that merely contains the word "floor".
            if (TextAnalysis.ContainsPhrase(text, "floor tools") || TextAnalysis.ContainsPhrase(text, "floor tool"))
                return FloorToolsGroup;

            foreach (var category in _catalog.Categories)
            {
                var normalized = TextAnalysis.Normalize(category);
                if (TextAnalysis.ContainsPhrase(text, normalized))
                    return category;

                // The short form "<first word> tools" also names a category. For example, a
                // category normalised to "modify elements" is found by "modify tools". One-letter
                // first words are ignored to avoid accidental matches.
                var firstWord = normalized.Split(' ')[0];
                if (firstWord.Length >= 2 && TextAnalysis.ContainsPhrase(text, firstWord + " tools"))
                    return category;
            }

            return null;
        }

        private IReadOnlyList<ChatSuggestion> CategorySuggestions()
            => _catalog.Categories.Take(4).Select(c => new ChatSuggestion($"{c} tools", $"What tools are in {c}?")).ToList();

        private ChatReply WhichOne(IReadOnlyList<ToolEntry> candidates, ChatIntent intent)
        {
            var verb = intent switch
            {
                ChatIntent.HowTo        => "How do I use",
                ChatIntent.Options      => "What are the options in",
                ChatIntent.Requirements => "What do I need for",
                ChatIntent.ShowWhere    => "Show me where",
                _                       => "What does"
            };
            var tail = intent switch
            {
                ChatIntent.Explain or ChatIntent.Unknown => " do?",
                ChatIntent.ShowWhere                     => " is",
                _                                        => "?"
            };

            return new ChatReply
            {
                Kind = ChatReplyKind.Clarify,
                Text = "Which one do you mean?",
                Suggestions = candidates.Take(4).Select(t => new ChatSuggestion(t.Name, $"{verb} {t.Name}{tail}")).ToList(),
                Intent = intent
            };
        }

        private ChatReply AskWhichTool(ChatIntent intent)
        {
            // The troubleshooting problem is reset to General here, so a tool named later does not
            // pick up a problem kind left over from an older question.
            Context.Pending = PendingQuestion.WhichTool;
            _pendingProblem = ProblemKind.General;
            _pendingIntent = intent;

            return new ChatReply
            {
                Kind = ChatReplyKind.Clarify,
                Text = "Which tool do you mean? Type its name, or tap one below.",
                Suggestions = RecentOrPopular().Select(t => new ChatSuggestion(t.Name, t.Name)).ToList(),
                Intent = intent
            };
        }

        /// <summary>The tools the person used last, or a few common ones when there are none.</summary>
        private IReadOnlyList<ToolEntry> RecentOrPopular()
        {
            // Recent ids no longer in the catalogue are skipped. The fixed fallback ids likewise
            // drop out when missing, so the result can hold fewer than four tools.
            var recent = _preferences.RecentTools.Select(_catalog.Find).OfType<ToolEntry>().Take(4).ToList();
            if (recent.Count > 0)
                return recent;

            return new[] { "pattern-generator", "floor-filler", "array", "scale" }
                .Select(_catalog.Find).OfType<ToolEntry>().ToList();
        }

        // ------------------------------------------------------------------
        // Comparisons
        // ------------------------------------------------------------------

        private ChatReply CompareTurn(string text, IReadOnlyList<ToolEntry> mentioned)
        {
            // Named tools come first, then ones picked by position, without repeats. This order
            // decides which two are compared.
            var tools = new List<ToolEntry>(mentioned);
            foreach (var referenced in Referenced(text))
            {
                if (!tools.Contains(referenced))
                    tools.Add(referenced);
            }

            // With only one tool named, the tool under discussion is put in front. "Compare it
            // with Scale" thus compares the current tool and Scale.
            if (tools.Count == 1)
            {
                var current = _catalog.Find(Context.ToolId);
                if (current != null && current.Id != tools[0].Id)
                    tools.Insert(0, current);
            }

            // With nothing named, the first two of the last list are used. "Compare them" after a
            // recommendation relies on this.
            if (tools.Count == 0)
                tools.AddRange(Context.Suggestions.Select(_catalog.Find).OfType<ToolEntry>().Take(2));

            if (tools.Count == 0)
            {
                var current = _catalog.Find(Context.ToolId);
                if (current != null)
                    tools.Add(current);
            }

            if (tools.Count >= 2)
                return Compare(tools[0], tools[1]);

            if (tools.Count == 1)
            {
                Context.ToolId = tools[0].Id;
                // The next message naming a tool is taken as the other side of this comparison;
                // see AnswerToPending.
                Context.Pending = PendingQuestion.CompareWith;
                var candidates = ToolComparison.CandidatesFor(tools[0], _catalog);
                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = $"Compare {tools[0].Name} with which tool?",
                    Suggestions = candidates.Take(4)
                        .Select(c => new ChatSuggestion(c.Name, $"Compare {tools[0].Name} and {c.Name}")).ToList(),
                    Intent = ChatIntent.Compare
                };
            }

            return new ChatReply
            {
                Kind = ChatReplyKind.Clarify,
                Text = "Which tools would you like me to compare? Name two, for example “compare Scale and Array”.",
                Suggestions = new[] { S("Compare Scale and Array"), S("Compare Floor Splitter and Floor Tracer") },
                Intent = ChatIntent.Compare
            };
        }

        private ChatReply Compare(ToolEntry left, ToolEntry right)
        {
            // The same tool on both sides, for example "compare Array and Array", is answered as
            // an explanation.
            if (left.Id == right.Id)
                return Explain(left);

            var covers = new List<string>();
            foreach (var tool in new[] { left, right })
            {
                var guide = _features.For(tool.Id);
                if (guide?.Features != null && guide.Features.Count > 0)
                    covers.Add($"{tool.Name} lets you work with: " +
                               $"{string.Join(", ", guide.Features.Select(f => f.Name.ToLowerInvariant()))}.");
            }

            // The pair is kept as the last list so that Simpler can restate the comparison. The
            // current tool is cleared, because "it" would be ambiguous between two.
            Context.SetSuggestions(new[] { left.Id, right.Id });
            Context.ToolId = null;

            return new ChatReply
            {
                Kind = covers.Count > 0 ? ChatReplyKind.Steps : default,
                Text = ToolComparison.Describe(left, right),
                StepsTitle = covers.Count > 0 ? "What each one covers" : null,
                Steps = covers,
                Tools = new[] { Card(left, ToolEntry.Sentence(left.Summary)), Card(right, ToolEntry.Sentence(right.Summary)) },
                Suggestions = new[]
                {
                    new ChatSuggestion($"How do I use {left.Name}?", $"How do I use {left.Name}?"),
                    new ChatSuggestion($"How do I use {right.Name}?", $"How do I use {right.Name}?")
                },
                Intent = ChatIntent.Compare
            };
        }

        // ------------------------------------------------------------------
        // Walk-throughs
        // ------------------------------------------------------------------

        /// <summary>"Guide me through Wall Maker" and friends.</summary>
        private ChatReply GuideRequest(string text, IReadOnlyList<ToolEntry> mentioned)
        {
            // A walk-through's title is matched before a tool, so "Walk me through an array tool"
            // finds the Array walk-through rather than the Array tool.
            var match = MatchGuide(text);
            if (match != null)
                return match;

            // Here the raw text is the normalised text. The tool is resolved with needsTool false,
            // so a request with no tool and no pointing word lists the walk-throughs instead of
            // reusing the current tool.
            var (single, _) = ResolveTool(text, text, mentioned, needsTool: false);

            if (single != null)
            {
                Context.ToolId = single.Id;
                // Preference order for a tool: its first tutorial, then a tour of its features,
                // then the first workflow that uses it, and finally the "not taught" reply.
                var tutorial = _guidance.TutorialsFor(single.Id).FirstOrDefault();
                if (tutorial != null)
                    return StartTutorial(tutorial);

                if (_features.Covers(single.Id))
                    return new ChatReply
                    {
                        Text = $"I'll go to {single.Name} on the ribbon. Open it, and I'll explain " +
                               "each part of it as we go. I won't open it or press anything for you.",
                        Action = ChatAction.Tour(new[] { single.Id }, single.Name),
                        Suggestions = new[] { new ChatSuggestion("Just list the steps", $"How do I use {single.Name}?") },
                        Intent = ChatIntent.Guide
                    };

                var workflow = _guidance.Workflows.FirstOrDefault(w => w.Steps.Any(s => s.ToolId == single.Id));
                if (workflow != null)
                    return StartWorkflow(workflow);

                return NotTaught(single, ChatIntent.HowTo);
            }

            return GuideList();
        }

        /// <summary>Every walk-through there is: the tutorials, then the workflows.</summary>
        private ChatReply GuideList()
        {
            if (_guidance.Tutorials.Count == 0 && _guidance.Workflows.Count == 0)
                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = "I don't have any walk-throughs loaded right now. I can still explain any " +
                           "tool step by step — just ask how to use it.",
                    Suggestions = new[] { S("What can Pixy do?") }, Intent = ChatIntent.Guide
                };

            var lines = new List<string>();
            var suggestions = new List<ChatSuggestion>();
            foreach (var tutorial in _guidance.Tutorials)
            {
                // The completed mark comes from the tutorial runner, so it reflects progress saved
                // in preferences.
                var done = _tutorials.IsCompleted(tutorial.Id) ? " ✓" : "";
                lines.Add($"{tutorial.Title}{done} — {tutorial.Summary}");
                suggestions.Add(new ChatSuggestion(tutorial.Title, $"Walk me through {tutorial.Title}"));
            }

            foreach (var workflow in _guidance.Workflows)
            {
                lines.Add($"{workflow.Title} (which tools, in what order) — {workflow.Summary}");
                suggestions.Add(new ChatSuggestion(workflow.Title, $"Walk me through {workflow.Title}"));
            }

            return new ChatReply
            {
                Kind = ChatReplyKind.Steps,
                Text = "Here's what I can walk you through. You set the pace — I move on only when " +
                       "you say so.",
                StepsTitle = "Walk-throughs",
                Steps = lines,
                Suggestions = suggestions.Take(4).ToList(),
                Intent = ChatIntent.Guide
            };
        }

        /// <summary>Works out which walk-through a request means, allowing for what it is called.</summary>
        private ChatReply MatchGuide(string text)
        {
            // "this workflow" only resolves to the current step while a walk-through is running.
            // Otherwise it is scored like any other request.
            if ((TextAnalysis.ContainsPhrase(text, "this workflow") || TextAnalysis.ContainsPhrase(text, "this walkthrough"))
                && Context.Guide != null)
                return CurrentGuideStep();

            var asked = TextAnalysis.ContentStems(text).Where(s => !NonTopicStems.Contains(s)).ToHashSet();
            if (asked.Count == 0)
                return null;

            (object Guide, int Score) best = (null, 0);
            foreach (var tutorial in _guidance.Tutorials)
            {
                // Title words count double, and naming the full title adds 10. For example, one
                // shared title stem (2) plus one shared summary stem (1) reaches the threshold of
                // 3.
                var score = Overlap(asked, tutorial.Title) * 2 + Overlap(asked, tutorial.Summary);
                if (TextAnalysis.ContainsPhrase(text, TextAnalysis.Normalize(tutorial.Title)))
                    score += 10;
                // The comparison is strict, so a tie keeps the earlier candidate, and tutorials
                // come before workflows on equal scores.
                if (score > best.Score)
                    best = (tutorial, score);
            }

            foreach (var workflow in _guidance.Workflows)
            {
                var score = Overlap(asked, workflow.Title) * 2 + Overlap(asked, workflow.Summary);
                if (TextAnalysis.ContainsPhrase(text, TextAnalysis.Normalize(workflow.Title)))
                    score += 10;
                if (score > best.Score)
                    best = (workflow, score);
            }

            // Below 3 no walk-through is claimed, so GuideRequest goes on to try a tool.
            if (best.Score < 3) return null;
            return best.Guide switch { Tutorial t => StartTutorial(t), Workflow w => StartWorkflow(w), _ => null };
        }

        private static int Overlap(HashSet<string> asked, string text)
            => TextAnalysis.ContentStems(text).Distinct().Count(asked.Contains);

        private ChatReply StartTutorial(Tutorial tutorial)
        {
            // Pausing the previous tutorial first means starting another one does not lose its
            // place.
            StopGuide(keepPosition: true);
            _tutorials.Start(tutorial);
            // The conversation records the runner's index, so the position can be rebuilt if the
            // runner stops running.
            Context.Guide = new GuidePosition(GuideKind.Tutorial, tutorial.Id, _tutorials.Index);
            return CurrentGuideStep(intro: $"{tutorial.Title}. {tutorial.Summary}");
        }

        private ChatReply StartWorkflow(Workflow workflow)
        {
            StopGuide(keepPosition: true);
            // A workflow has no runner. Its position exists only in the conversation, starting at
            // step 0.
            Context.Guide = new GuidePosition(GuideKind.Workflow, workflow.Id, 0);
            return CurrentGuideStep(intro: $"{workflow.Title}: {workflow.Summary} I don't run the tools " +
                                           "for you — I tell you which one comes next and why.");
        }

        /// <summary>
        /// A question about the walk-through in progress, or null when it is about something
        /// else and should be answered as usual.
        /// </summary>
        private ChatReply GuideTurn(string text, IntentResult intent, IReadOnlyList<ToolEntry> mentioned)
        {
            switch (intent.Intent)
            {
                case ChatIntent.Next:  return AdvanceGuide();
                case ChatIntent.Back:  return BackGuide();
                case ChatIntent.Repeat: return CurrentGuideStep();

                // Stopping keeps the place, so the walk-through can be picked up later.
                case ChatIntent.Stop:
                    StopGuide(keepPosition: true);
                    return new ChatReply
                    {
                        Text = "Okay, walk-through stopped. I've kept your place, so you can pick it up again later.",
                        Suggestions = new[] { S("Guide me through something"), S("What can Pixy do?") },
                        Intent = ChatIntent.Stop
                    };

                case ChatIntent.Simpler: return ExplainGuideStep(simpler: true);

                // Only when the question is about the *step*, not about something else entirely:
                // "explain the filter parameter" mid-walk-through is still a tool question.
                case ChatIntent.Explain when mentioned.Count == 0 && !TextAnalysis.ContainsPhrase(text, "what is the"):
                    return ExplainGuideStep(simpler: false);

                case ChatIntent.Troubleshoot when intent.Problem == ProblemKind.Confused:
                    return ExplainGuideStep(simpler: true);
            }

            return null;
        }

        private ChatReply AdvanceGuide()
        {
            var guide = Context.Guide;

            if (guide.Kind == GuideKind.Tutorial)
            {
                var name = _guidance.FindTutorial(guide.Id)?.Title ?? "the walk-through";
                // If the runner has stopped, for example after a pause, it is restarted from the
                // tutorial before advancing.
                if (!_tutorials.IsRunning)
                    RestartRunner(guide);

                // A null from Next marks the end of the tutorial. The guide is then cleared, so
                // later "next" questions go to NextAdvice.
                if (_tutorials.Next() == null)
                {
                    Context.Guide = null;
                    return new ChatReply
                    {
                        Text = $"That's the end of “{name}”. Ask me about any of the tools in it " +
                               "whenever you like.",
                        Suggestions = new[] { S("Guide me through something"), S("What should I try next?") },
                        Intent = ChatIntent.Next
                    };
                }

                Context.Guide = guide with { Index = _tutorials.Index };
                return CurrentGuideStep();
            }

            var workflow = _guidance.FindWorkflow(guide.Id);
            // The end is reached when there is no step after the current one. For example, at
            // index 2 of a three-step workflow, "next" finishes it and lists the route.
            if (workflow == null || guide.Index + 1 >= workflow.Steps.Count)
            {
                Context.Guide = null;
                var route = workflow == null ? ""
                    : string.Join(", then ", workflow.Steps.Select(s => _catalog.Find(s.ToolId)?.Name ?? s.ToolId));
                return new ChatReply
                {
                    Text = workflow == null ? "That walk-through is no longer available."
                                            : $"That's the whole sequence: {route}.",
                    Suggestions = new[] { S("Guide me through something") }, Intent = ChatIntent.Next
                };
            }

            Context.Guide = guide with { Index = guide.Index + 1 };
            return CurrentGuideStep();
        }

        private ChatReply BackGuide()
        {
            var guide = Context.Guide;
            if (guide.Kind == GuideKind.Tutorial)
            {
                if (!_tutorials.IsRunning)
                    RestartRunner(guide);
                _tutorials.Back();
                Context.Guide = guide with { Index = _tutorials.Index };
            }
            else
            {
                // Going back from the first workflow step stays on step 0.
                Context.Guide = guide with { Index = Math.Max(0, guide.Index - 1) };
            }

            return CurrentGuideStep();
        }

        /// <summary>Rebuild the runner from where the *conversation* says we are, for when it was lost.</summary>
        private void RestartRunner(GuidePosition guide)
        {
            var tutorial = _guidance.FindTutorial(guide.Id);
            if (tutorial != null)
                _tutorials.Start(tutorial);
        }

        /// <summary>Leave a guide, optionally keeping the place so it can be resumed later.</summary>
        private void StopGuide(bool keepPosition)
        {
            var guide = Context.Guide;
            // Only a running tutorial has runner state to pause or abandon. Workflows just drop
            // their position.
            if (guide != null && guide.Kind == GuideKind.Tutorial && _tutorials.IsRunning)
            {
                if (keepPosition) _tutorials.Pause();
                else _tutorials.Abandon();
            }

            Context.Guide = null;
        }

        /// <summary>
        /// Say where the person has got to and what to do now.
        ///
        /// <paramref name="intro"/> is spoken once, when the guide begins: it says what the
        /// walk-through is for, which no step can.
        /// </summary>
        private ChatReply CurrentGuideStep(string intro = null)
        {
            var guide = Context.Guide;
            // Without a guide, or when its tutorial, step or tool can no longer be found, the
            // guide is cleared and the list of walk-throughs is shown instead.
            if (guide == null) return GuideList();

            if (guide.Kind == GuideKind.Tutorial)
            {
                var tutorial = _guidance.FindTutorial(guide.Id);
                if (tutorial == null) { Context.Guide = null; return GuideList(); }

                if (!_tutorials.IsRunning) RestartRunner(guide);
                var step = _tutorials.Step;
                if (step == null) { Context.Guide = null; return GuideList(); }

                var tool = _catalog.Find(step.ToolId);
                if (tool != null) Context.ToolId = tool.Id;

                var actions = new List<ChatSuggestion>
                {
                    new(step.Advance, "Next step"),
                    S("Explain this step")
                };
                // "Back" is offered on every step except the first.
                if (!_tutorials.IsFirstStep) actions.Add(new("Back", "Go back"));
                actions.Add(new("Stop", "Stop the walk-through"));

                return new ChatReply
                {
                    Kind = ChatReplyKind.GuideStep,
                    Text = intro ?? step.Instruction,
                    StepsTitle = $"{tutorial.Title} · {_tutorials.Position}",
                    Steps = intro == null ? Array.Empty<string>() : new[] { step.Instruction },
                    Footer = tool == null ? null : $"This step is about {tool.Name} ({tool.RibbonPath}).",
                    Action = tool == null ? null : ChatAction.ShowTool(tool.Id),
                    Suggestions = actions,
                    Intent = ChatIntent.Guide
                };
            }

            var workflow = _guidance.FindWorkflow(guide.Id);
            if (workflow == null || guide.Index >= workflow.Steps.Count)
            {
                Context.Guide = null;
                return GuideList();
            }

            var current = workflow.Steps[guide.Index];
            var currentTool = _catalog.Find(current.ToolId);
            if (currentTool == null)
            {
                Context.Guide = null;
                return GuideList();
            }

            // Each workflow step makes its tool current, for the same reason as for tutorials.
            Context.ToolId = currentTool.Id;
            var suggestions = new List<ChatSuggestion>
            {
                new(guide.Index + 1 < workflow.Steps.Count ? "Next tool" : "Finish", "Next step"),
                new($"How do I use {currentTool.Name}?", $"How do I use {currentTool.Name}?"),
                new("Show me where", $"Show me where {currentTool.Name} is"),
                new("Stop", "Stop the walk-through")
            };

            return new ChatReply
            {
                Kind = ChatReplyKind.GuideStep,
                Text = intro ?? $"{currentTool.Name} — {current.Why}",
                StepsTitle = $"{workflow.Title} · Step {guide.Index + 1} of {workflow.Steps.Count}",
                Steps = intro == null ? Array.Empty<string>() : new[] { $"{currentTool.Name} — {current.Why}" },
                Footer = $"Open {currentTool.Name} from {currentTool.RibbonPath} when you're ready. I won't run it for you.",
                Suggestions = suggestions,
                Intent = ChatIntent.Guide
            };
        }

        /// <summary>
        /// "I don't get it" mid-walk-through: go over the step they are on again, with what
        /// the tool it refers to does and a plainer restatement of the action.
        /// </summary>
        private ChatReply ExplainGuideStep(bool simpler)
        {
            // Callers reach this method only while a guide is set, so guide is not checked for
            // null here.
            var guide = Context.Guide;
            string instruction = null;
            ToolEntry tool = null;

            if (guide.Kind == GuideKind.Tutorial)
            {
                if (!_tutorials.IsRunning) RestartRunner(guide);
                instruction = _tutorials.Step?.Instruction;
                tool = _catalog.Find(_tutorials.Step?.ToolId);
            }
            else
            {
                var workflow = _guidance.FindWorkflow(guide.Id);
                if (workflow != null && guide.Index < workflow.Steps.Count)
                {
                    instruction = workflow.Steps[guide.Index].Why;
                    tool = _catalog.Find(workflow.Steps[guide.Index].ToolId);
                }
            }

            var paragraphs = new List<string>();
            // A known tool is explained through its description. A bare instruction is used only
            // when the step's tool cannot be found.
            if (tool != null)
            {
                paragraphs.Add($"This step is about {tool.Name}: {Describe(tool)}");
                var flow = SimpleFlow(tool);
                if (flow is { Length: > 0 }) paragraphs.Add(flow);
            }
            else if (instruction != null)
                paragraphs.Add($"All this step asks is: {instruction}");
            else
                paragraphs.Add("I've lost my place in the walk-through.");

            return new ChatReply
            {
                Text = string.Join(" ", paragraphs),
                Suggestions = new[] { S("Next step"), S("Repeat that"), new ChatSuggestion("Stop", "Stop the walk-through") },
                Intent = ChatIntent.Simpler
            };
        }

        // ------------------------------------------------------------------
        // Troubleshooting
        // ------------------------------------------------------------------

        private ChatReply TroubleshootTurn(string raw, string text, ProblemKind problem,
                                           IReadOnlyList<ToolEntry> mentioned)
        {
            var (tool, candidates) = ResolveTool(raw, text, mentioned, needsTool: true);
            // A single candidate from the last list is taken as the tool, since there is nothing
            // else to ask about.
            if (tool == null && candidates.Count == 1) tool = candidates[0];

            // Confusion is about the last explanation, not about a tool.
            if (problem == ProblemKind.Confused && tool != null && Context.LastReply != null)
                return Simpler();

            if (tool == null)
            {
                // The problem kind is kept with the pending question, so naming the tool next turn
                // goes straight to the matching causes.
                Context.Pending = PendingQuestion.WhichTool;
                _pendingProblem = problem;
                _pendingIntent = ChatIntent.Troubleshoot;

                // Only general tips recorded for this exact problem kind are shown while the tool
                // is unknown.
                var tips = _troubleshooting.For(null, problem, 4).Where(t => t.Problems.Contains(problem)).ToList();
                var offered = candidates.Count > 1 ? candidates : RecentOrPopular();

                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = Opener(problem, null) + " Which tool were you using?",
                    Steps = tips.Select(t => t.Tip).ToList(),
                    StepsTitle = tips.Count > 0 ? "Worth knowing" : null,
                    Suggestions = offered.Take(4).Select(t => new ChatSuggestion(t.Name, t.Name)).ToList(),
                    Intent = ChatIntent.Troubleshoot
                };
            }

            return Troubleshoot(tool, problem);
        }

        private ChatReply Troubleshoot(ToolEntry tool, ProblemKind problem)
        {
            Context.ToolId = tool.Id;

            var tips = _troubleshooting.For(tool, problem, 4);
            var opener = Opener(problem, tool);

            if (tips.Count == 0)
                opener += $" I don't have any known causes recorded for {tool.Name} yet, so I won't guess.";

            var followUps = new List<ChatSuggestion>();
            // For a General problem, the user is asked what happened. The answer is picked up as
            // WhatHappened on the next turn.
            if (problem == ProblemKind.General)
            {
                // Without knowing what went wrong, ask.
                Context.Pending = PendingQuestion.WhatHappened;
                followUps.Add(S("Nothing happened"));
                followUps.Add(S("I got an error"));
                followUps.Add(S("The result looks wrong"));
                followUps.Add(S("I can't find it"));
            }
            else
            {
                if (_features.Covers(tool.Id))
                    followUps.Add(new("Go through the steps", $"How do I use {tool.Name}?"));
                followUps.Add(new("Show me where it is", $"Show me where {tool.Name} is"));
                if (tool.Id != "support")
                {
                    var support = _catalog.Find("support");
                    if (support != null)
                        followUps.Add(new ChatSuggestion("Where is Support?", $"Show me where {support.Name} is"));
                }
            }

            return new ChatReply
            {
                Kind = ChatReplyKind.Troubleshoot,
                Text = opener,
                StepsTitle = tips.Count > 0 ? "Known causes" : null,
                Steps = tips.Select(t => t.Tip).ToList(),
                Footer = tips.Count == 0 && tool.Id != "support"
                    ? "Contact Support can help investigate this issue." : null,
                Action = problem == ProblemKind.CantFind ? ChatAction.ShowTool(tool.Id) : null,
                Suggestions = followUps,
                Intent = ChatIntent.Troubleshoot
            };
        }

        /// <summary>The first words of a troubleshooting reply, for the kind of trouble and the tool if known.</summary>
        private static string Opener(ProblemKind problem, ToolEntry tool)
        {
            var name = tool?.Name ?? "it";
            // Each problem kind has one opener with a known tool and one without. General without
            // a tool asks the user to narrow it down.
            return problem switch
            {
                ProblemKind.CantFind => tool == null
                    ? "Let's find it."
                    : $"{tool.Name} is at {tool.RibbonPath} — I'll point at it.",
                ProblemKind.NothingHappened => tool == null
                    ? "Sorry it seemed to do nothing."
                    : $"If {name} seemed to do nothing, these are the usual reasons:",
                ProblemKind.Error => tool == null
                    ? "Sorry you hit an error. I can't read Revit's messages myself."
                    : $"I can't read the error itself, but these are known causes of trouble with {name}:",
                ProblemKind.WrongResult => tool == null
                    ? "Sorry it didn't turn out as expected."
                    : $"If {name} didn't give the result you expected:",
                ProblemKind.Confused => tool == null
                    ? "No problem, let's go through it."
                    : $"Let's go through {name} more slowly:",
                _ => tool == null
                    ? "Sorry about that. I can't see what happened in Revit, so let's narrow it down."
                    : "Sorry about that. I can't see what happened in Revit, so I can't tell exactly what went " +
                      $"wrong with {name}. What happened — nothing at all, an error, or a result you didn't expect? " +
                      "Meanwhile, the known causes:"
            };
        }

        // ------------------------------------------------------------------
        // Pending questions
        // ------------------------------------------------------------------

        /// <summary>
        /// An answer to the clarifying question asked last time, or null when the message
        /// isn't one.
        /// </summary>
        private ChatReply AnswerToPending(string raw, string text, IntentResult intent,
                                          IReadOnlyList<ToolEntry> mentioned)
        {
            // Returns null when nothing is pending, and also when the message does not fit the
            // pending question. Either way AskCore then clears Pending and answers the message as
            // new.
            if (Context.Pending == PendingQuestion.None) return null;

            var answering = Context.Pending;
            switch (answering)
            {
                // They came back with a tool: the question is complete.
                case PendingQuestion.WhichTool when mentioned.Count > 0
                        && (intent.Intent == ChatIntent.Unknown || intent.Intent == ChatIntent.Explain):
                    Context.Pending = PendingQuestion.None;
                    Context.ToolId = mentioned[0].Id;
                    RememberRecent(mentioned[0]);
                    return _pendingIntent switch
                    {
                        ChatIntent.Troubleshoot => Troubleshoot(mentioned[0], _pendingProblem),
                        ChatIntent.HowTo        => HowTo(mentioned[0]),
                        ChatIntent.Options      => Options(mentioned[0]),
                        ChatIntent.Requirements => Requirements(mentioned[0]),
                        ChatIntent.ShowWhere    => ShowWhere(mentioned[0]),
                        _                       => Explain(mentioned[0])
                    };

                // They named what went wrong, and we had already worked out the tool.
                case PendingQuestion.WhatHappened when intent.Intent == ChatIntent.Unknown
                                                    || intent.Intent == ChatIntent.Troubleshoot:
                    Context.Pending = PendingQuestion.None;
                    var lastTool = _catalog.Find(Context.ToolId);
                    if (lastTool != null)
                    {
                        // An unclassified reply containing "nothing" is read as "nothing
                        // happened". Any other unclassified reply falls through to normal
                        // handling.
                        var problem = intent.Intent == ChatIntent.Troubleshoot ? intent.Problem : ProblemKind.General;
                        if (problem == ProblemKind.General && TextAnalysis.ContainsPhrase(text, "nothing"))
                            problem = ProblemKind.NothingHappened;
                        if (problem != ProblemKind.General)
                            return Troubleshoot(lastTool, problem);
                    }
                    return null;

                // They named the tool to compare the first one with.
                case PendingQuestion.CompareWith when mentioned.Count > 0
                        && (intent.Intent == ChatIntent.Unknown || intent.Intent == ChatIntent.Compare):
                    Context.Pending = PendingQuestion.None;
                    var first = _catalog.Find(Context.ToolId);
                    // If the second tool equals the first, the first two named tools are compared
                    // instead. With only one named, null lets the message be answered normally.
                    if (first != null && first.Id != mentioned[0].Id)
                        return Compare(first, mentioned[0]);
                    return mentioned.Count >= 2 ? Compare(mentioned[0], mentioned[1]) : null;
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Conversation
        // ------------------------------------------------------------------

        /// <summary>"What next?" - the next step of a walk-through, or the tool a workflow puts after this one.</summary>
        private ChatReply NextAdvice()
        {
            if (Context.Guide != null)
                return AdvanceGuide();

            var tool = _catalog.Find(Context.ToolId);
            if (tool == null)
                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = "Tell me what you're working on and I'll suggest a tool, or pick a walk-through.",
                    Suggestions = new[] { S("Guide me through something"), S("What can Pixy do?") },
                    Intent = ChatIntent.Next
                };

            // The first workflow, in catalogue order, that has a step after this tool gives the
            // advice. Steps whose next tool is missing are skipped.
            foreach (var workflow in _guidance.Workflows)
            {
                var at = workflow.Steps.FindIndex(s => s.ToolId == tool.Id);
                if (at < 0 || at + 1 >= workflow.Steps.Count)
                    continue;

                var step = workflow.Steps[at + 1];
                var next = _catalog.Find(step.ToolId);
                if (next == null)
                    continue;

                Context.SetSuggestions(new[] { next.Id });
                return new ChatReply
                {
                    Kind = ChatReplyKind.ToolList,
                    Text = $"After {tool.Name}, a documented next step is {next.Name}: {step.Why} (from “{workflow.Title}”).",
                    Tools = new[] { Card(next, step.Why) },
                    Suggestions = new[]
                    {
                        new ChatSuggestion($"How do I use {next.Name}?", $"How do I use {next.Name}?"),
                        new ChatSuggestion($"Walk me through {workflow.Title}", $"Walk me through {workflow.Title}")
                    },
                    Intent = ChatIntent.Next
                };
            }

            return new ChatReply
            {
                Text = $"I don't have a documented next step after {tool.Name}. Here's what I can offer from here:",
                Suggestions = ToolFollowUps(tool, ChatIntent.Next),
                Intent = ChatIntent.Next
            };
        }

        /// <summary>The last answer again, shorter.</summary>
        private ChatReply Simpler()
        {
            var last = Context.LastReply;
            if (last == null)
                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = "Ask me about a tool and I'll keep it short.",
                    Suggestions = Welcome().Suggestions,
                    Intent = ChatIntent.Simpler
                };

            // During a walk-through, "simpler" always explains the current step, whatever the last
            // reply was.
            if (Context.Guide != null)
                return ExplainGuideStep(simpler: true);

            if (last.Intent == ChatIntent.Compare)
            {
                // This relies on Compare having stored the pair as the last list. If either tool
                // has since gone missing, the current tool or the last text is used instead.
                var pair = Context.Suggestions.Select(_catalog.Find).OfType<ToolEntry>().Take(2).ToList();
                if (pair.Count == 2)
                    return new ChatReply
                    {
                        Text = $"In short: {pair[0].Name} is for {LowerFirst(StripStop(pair[0].Summary))}; " +
                               $"{pair[1].Name} is for {LowerFirst(StripStop(pair[1].Summary))}.",
                        Suggestions = last.Suggestions,
                        Intent = ChatIntent.Simpler
                    };
            }

            var tool = _catalog.Find(Context.ToolId);
            if (tool != null)
            {
                var flow = SimpleFlow(tool);
                return new ChatReply
                {
                    Text = $"In short: {tool.Name} — {LowerFirst(FirstSentence(Describe(tool)))} {flow}".Trim(),
                    Suggestions = ToolFollowUps(tool, ChatIntent.Simpler),
                    Intent = ChatIntent.Simpler
                };
            }

            // Without a current tool, the first card of the last reply is the fallback. Failing
            // that, the last text is repeated as it was.
            if (last.Tools.Count > 0)
                return new ChatReply
                {
                    Text = $"In short: try {last.Tools[0].Name}.",
                    Suggestions = last.Suggestions,
                    Intent = ChatIntent.Simpler
                };

            return new ChatReply { Text = last.Text, Suggestions = last.Suggestions, Intent = ChatIntent.Simpler };
        }

        /// <summary>How using a tool goes, in one plain sentence.</summary>
        private string SimpleFlow(ToolEntry tool)
        {
            var parts = new List<string>();
            if (tool.Facts.Contains(ToolFact.PicksElements))
                parts.Add("you pick what to work on in the model");
            if (_features.Covers(tool.Id))
                parts.Add("you set it up");
            if (tool.Facts.Contains(ToolFact.CreatesDirectShape))
                parts.Add("it adds new geometry");
            else if (tool.Facts.Contains(ToolFact.OpensTransaction))
                parts.Add("it changes your model");

            // The parts are joined into one sentence. For example, three parts give "You pick what
            // to work on in the model, you set it up and it adds new geometry."
            var flow = parts.Count switch
            {
                0 => "",
                1 => Capitalise(parts[0]) + ".",
                _ => Capitalise(string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1]) + "."
            };

            // The undo and sign-in notes are appended even when no flow parts were found. Trim
            // then removes the leading space.
            if (tool.Facts.Contains(ToolFact.OpensTransaction))
                flow += " Ctrl+Z undoes it.";
            if (tool.Facts.Contains(ToolFact.UsesCloud))
                flow += " It needs you signed in.";

            return flow.Trim();
        }

        private ChatReply Repeat()
        {
            var last = Context.LastReply;
            if (last == null)
                return new ChatReply
                {
                    Kind = ChatReplyKind.Clarify,
                    Text = "I haven't said anything yet!",
                    Suggestions = Welcome().Suggestions,
                    Intent = ChatIntent.Repeat
                };

            // A copy is returned, not the stored reply. Its Action is not carried over, so a
            // repeat does not point at the ribbon again.
            return new ChatReply
            {
                Kind = last.Kind,
                Text = last.Text,
                StepsTitle = last.StepsTitle,
                Steps = last.Steps,
                Footer = last.Footer,
                Tools = last.Tools,
                Suggestions = last.Suggestions,
                Intent = last.Intent
            };
        }

        private ChatReply Greeting()
        {
            return new ChatReply
            {
                Text = "Hi! What are you working on? Ask me about a tool, or tell me the job and I'll find the right one.",
                Suggestions = Welcome().Suggestions,
                Intent = ChatIntent.Greeting
            };
        }

        private ChatReply AboutMe()
        {
            return new ChatReply
            {
                Text = $"I'm {_name()}, here to help you with Pixy. I know Pixy's {_catalog.Tools.Count} tools — what " +
                       "they do, how to use the ones I've been taught, and what to try when something goes wrong. " +
                       "Everything I know lives on this computer, and I never run a tool or change your model myself.",
                Suggestions = Welcome().Suggestions,
                Intent = ChatIntent.AboutMe
            };
        }

        private IReadOnlyList<ChatSuggestion> FollowUpsForTopic()
        {
            var tool = _catalog.Find(Context.ToolId);
            return tool == null ? Welcome().Suggestions : ToolFollowUps(tool, ChatIntent.Thanks);
        }

        /// <summary>
        /// Every tool resolved as the subject is recorded. RecentOrPopular then offers it when
        /// asking which tool is meant.
        /// </summary>
        private void RememberRecent(ToolEntry tool) => _preferences.NoteRecent(tool.Id);

        private static ChatToolCard Card(ToolEntry tool, string why)
            => new ChatToolCard(tool.Id, tool.Name, tool.RibbonPath, why);

        private static ChatSuggestion S(string text) => new ChatSuggestion(text, text);

        private static string LowerFirst(string text)
        {
            // Text is left alone when the second letter is also upper case, so "GLB export" stays
            // as it is and "Fills floors" becomes "fills floors".
            if (text.Length <= 1 || !char.IsUpper(text[0]) || char.IsUpper(text[1]))
                return text;
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        private static string Capitalise(string text)
            => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        private static string StripStop(string text) => text.TrimEnd('.', ' ');

        private static string FirstSentence(string text)
        {
            var end = text.IndexOfAny(new[] { '.', '!', '?' });
            // With no terminator, or one only at the very end, the whole text goes through
            // ToolEntry.Sentence. For example, "Fills floors. Fast." gives "Fills floors." and
            // "Fills floors" is passed through whole.
            if (end <= 0 || end >= text.Length - 1)
                return ToolEntry.Sentence(text);
            return text.Substring(0, end + 1);
        }

        /// <summary>
        /// A question that contains any of these is taken to point back at the tool already under
        /// discussion. ResolveTool then prefers that tool over one the words would match on their
        /// own.
        /// </summary>
        private static readonly string[] Pronouns =
        {
            "it", "this", "that", "this tool", "that tool", "this one", "that one", "the tool", "same tool", "here"
        };

        /// <summary>Words that describe the request rather than the job it is about.</summary>
        private static readonly HashSet<string> NonTopicStems = new HashSet<string>(StringComparer.Ordinal)
        {
            "option", "setting", "parameter", "feature", "control", "step", "instruction", "requirement", "require",
            "prerequisite", "difference", "different", "compare", "comparison", "error", "problem", "issue", "result",
            "next", "guide", "tutorial", "workflow", "walkthrough", "lesson", "simple", "simply", "simpler", "again",
            "start", "stop", "understand", "happen", "nothing", "wrong", "missing", "first", "second", "third", "two",
            "three", "both", "last", "previous", "where", "find", "point", "ribbon", "tab", "panel", "available",
            "purpose", "steps", "explain", "explanation", "detail", "details", "work", "fail", "broken", "crash",
            "short", "version", "plain", "english", "word", "available", "everything", "anything", "else", "ready",
            "sure", "tell", "describe", "able", "possible", "ever", "able", "set", "started", "begin"
        };

        /// <summary>Phrases that point into the last list, and the positions they mean; -1 is the last.</summary>
        private static readonly (string Phrase, int[] Indices)[] Ordinals =
        {
            ("first two", new[] { 0, 1 }), ("top two", new[] { 0, 1 }), ("first 2", new[] { 0, 1 }),
            ("both", new[] { 0, 1 }), ("the two", new[] { 0, 1 }), ("these two", new[] { 0, 1 }),
            ("those two", new[] { 0, 1 }), ("them", new[] { 0, 1 }), ("these", new[] { 0, 1 }),
            ("those", new[] { 0, 1 }), ("first three", new[] { 0, 1, 2 }), ("all three", new[] { 0, 1, 2 }),
            ("all of them", new[] { 0, 1, 2 }), ("first", new[] { 0 }), ("1st", new[] { 0 }),
            ("number one", new[] { 0 }), ("top one", new[] { 0 }), ("second", new[] { 1 }), ("2nd", new[] { 1 }),
            ("number two", new[] { 1 }), ("third", new[] { 2 }), ("3rd", new[] { 2 }), ("number three", new[] { 2 }),
            ("last one", new[] { -1 }), ("the last", new[] { -1 })
        };
    }
}
