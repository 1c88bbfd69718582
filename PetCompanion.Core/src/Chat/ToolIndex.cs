using System.Text.RegularExpressions;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Guidance;

namespace PetCompanion.Core.Chat;

/// <summary>
/// One tool that the question seems to be about, with the reason that can be shown to the user.
/// </summary>
public sealed record ToolMatch(ToolEntry Tool, double Score, string Why);

/// <summary>
/// Finds the tools a question is about, without a model, so that they can be shown first or
/// treated as certain.
///
/// The index is built from the things that already describe a tool: its name, what it
/// generates, its recorded steps and what it is used for in a workflow. A tool reached only
/// through a workflow still scores, more weakly.
/// </summary>
public sealed class ToolIndex
{
    // How important a place is in the app. The button name and what it generates matter most:
    // a question about that tool says those words.
    private const double NameWeight = 6;
    private const double AliasWeight = 5;
    private const double CategoryWeight = 2;
    private const double SummaryWeight = 3;
    private const double DetailsWeight = 2;
    private const double IntroWeight = 2;
    private const double FeatureNameWeight = 2.5;
    private const double FeatureTextWeight = 1.2;
    private const double WorkflowWeight = 1;
    private const double RelatedFactor = 0.55;
    private const double TypoFactor = 0.7;

    /// <summary>The smallest score that is still worth showing.</summary>
    public const double MinimumScore = 4;

    private readonly Dictionary<string, Dictionary<string, Hit>> _terms =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _idf = new(StringComparer.Ordinal);

    private readonly ToolCatalog _catalog;
    private readonly List<(ToolEntry Tool, string Phrase)> _phrases = [];

    /// <summary>
    /// True when two words differ by one letter added, removed or changed, or by two
    /// neighbouring letters swapped.
    /// </summary>
    internal static bool OneEditApart(string a, string b)
    {
        // Equal words are not one edit apart, and a length gap of two or more can never be closed
        // by one edit.
        if (Math.Abs(a.Length - b.Length) > 1 || a == b) return false;

        if (a.Length == b.Length)
        {
            var differ = Enumerable.Range(0, a.Length)
                .Where(k => char.ToLowerInvariant(a[k]) != char.ToLowerInvariant(b[k]))
                .ToArray();
            // Exactly two differing positions that sit side by side and hold each other's letters
            // are a swap, accepted as one edit; any other same-length case goes on to the
            // letter-by-letter walk below.
            if (differ.Length == 2 && differ[1] == differ[0] + 1 &&
                char.ToLowerInvariant(a[differ[0]]) == char.ToLowerInvariant(b[differ[1]]) &&
                char.ToLowerInvariant(a[differ[1]]) == char.ToLowerInvariant(b[differ[0]]))
                return true;
        }

        int i = 0, j = 0, edits = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.ToLowerInvariant(a[i]) == char.ToLowerInvariant(b[j]))
            {
                i++;
                j++;
                continue;
            }

            if (++edits > 1) return false;
            // On unequal lengths only the longer word advances, treating the mismatch as an
            // insertion; on equal lengths both advance, treating it as a substitution.
            if (a.Length > b.Length) i++;
            else if (b.Length > a.Length) j++;
            else { i++; j++; }
        }

        // Leftover characters on either side count as edits, so "generat" against "generate" ends
        // with one edit and passes, while two leftovers fail.
        return edits + (a.Length - i) + (b.Length - j) <= 1;
    }

    public ToolIndex(ToolCatalog catalog, FeatureGuide features, GuidanceCatalog guidance)
    {
        _catalog = catalog;
        var related = catalog.Tools.ToDictionary(
            t => t.Id, t => TextAnalysis.ContentStems(t.Name)
                .Concat(TextAnalysis.ContentStems(t.Id.Replace('-', ' ')))
                .ToHashSet(StringComparer.Ordinal));

        foreach (var tool in catalog.Tools)
        {
            var terms = new Dictionary<string, Hit>(StringComparer.Ordinal);

            Add(terms, tool.Name, NameWeight, "its name");
            Add(terms, tool.Id.Replace('-', ' '), NameWeight, "its name");
            foreach (var alias in tool.Aliases)
                foreach (var stem in TextAnalysis.ContentStems(alias))
                {
                    // An alias word that appears in another tool's name, but not in this tool's
                    // own name or id, is held to weight 2 so the alias cannot pull questions away
                    // from the tool it names.
                    var weight =
                        related.Any(r => r.Key != tool.Id && r.Value.Contains(stem)) &&
                        !related[tool.Id].Contains(stem)
                            ? 2                   // another tool's name, not this one's
                            : AliasWeight;
                    // A stem keeps only its strongest source, so a word in both the name and a
                    // feature text scores at name weight and explains itself as the name.
                    if (!terms.TryGetValue(stem, out var existing) || existing.Weight < weight)
                        terms[stem] = new Hit(weight, $"it is what Pixy has for “{alias}”");
                }
            Add(terms, tool.Category, CategoryWeight, $"it is in the {tool.Category} group");
            Add(terms, tool.Summary, SummaryWeight, "its description");
            Add(terms, tool.Details, DetailsWeight, "its description");

            var features_ = features.For(tool.Id);
            if (features_ is not null)
            {
                Add(terms, features_.Intro, IntroWeight, "what it is for");
                foreach (var feature in features_.Features)
                {
                    Add(terms, feature.Name, FeatureNameWeight, $"its “{feature.Name}” feature");
                    Add(terms, feature.Says, FeatureTextWeight, $"its “{feature.Name}” feature");
                }
            }

            foreach (var step in guidance.Workflows.SelectMany(w => w.Steps)
                                         .Where(s => string.Equals(
                                             s.ToolId, tool.Id, StringComparison.OrdinalIgnoreCase)))
                Add(terms, step.Why, WorkflowWeight, "what it is used for in a workflow");

            _terms[tool.Id] = terms;

            _phrases.Add((tool, TextAnalysis.Normalize(tool.Name)));
            _phrases.Add((tool, TextAnalysis.Normalize(tool.Id.Replace('-', ' '))));
            foreach (var alias in tool.Aliases)
                _phrases.Add((tool, TextAnalysis.Normalize(alias)));
        }

        // How rare a term is. The more tools a word appears in, the less it says on its own:
        // a question that only says "make pattern cut" is really about one tool.
        var documents = Math.Max(1, catalog.Tools.Count);
        foreach (var stem in _terms.Values.SelectMany(t => t.Keys).Distinct())
        {
            var documentsWithTerm = _terms.Values.Count(t => t.ContainsKey(stem));
            // With 10 tools, a stem in one tool gets log(1 + 10) ≈ 2.40 and a stem in all ten gets
            // log(2) ≈ 0.69, so a word shared by every tool still counts, just less.
            _idf[stem] = Math.Log(1d + (double)documents / documentsWithTerm);
        }

        // The longest phrases first, so "pattern generator" is found before "pattern".
        _phrases.Sort((a, b) => b.Phrase.Length.CompareTo(a.Phrase.Length));
    }

    private static void Add(Dictionary<string, Hit> terms, string text, double weight, string source)
    {
        foreach (var stem in TextAnalysis.ContentStems(text))
            if (!terms.TryGetValue(stem, out var existing) || existing.Weight < weight)
                terms[stem] = new Hit(weight, source);
    }

    /// <summary>
    /// Names of tools, in the order they appear in the question.
    ///
    /// Written against the whole name, so "Pattern" does not stand for both of them. A one-word
    /// name only counts when the question uses it as a name — the way a person writes it.
    /// </summary>
    public IReadOnlyList<ToolEntry> Mentioned(string question)
    {
        var text = TextAnalysis.Normalize(question);
        if (text.Length == 0) return [];

        var found = new List<(int At, ToolEntry Tool)>();
        var spans = new List<(int From, int To)>();
        foreach (var (tool, phrase) in _phrases)
        {
            // Phrases shorter than three characters would match inside too many questions to mean
            // anything.
            if (phrase.Length < 3) continue;

            // The loop always moves on to the end of the last hit, so overlapping occurrences of
            // the same phrase are not searched and the loop cannot stall on one position.
            for (int at = 0, end = 0; (at = text.IndexOf(phrase, at, StringComparison.Ordinal)) >= 0; at = end)
            {
                end = at + phrase.Length;
                var wholeWords = (at == 0 || text[at - 1] == ' ') &&
                                 (end == text.Length || text[end] == ' ');
                // Because longer phrases are tried first, a span already claimed by a longer name
                // blocks a shorter name inside it.
                var alreadyTaken = spans.Any(t => at < t.To && end > t.From);
                if (!wholeWords || alreadyTaken)
                    continue;
                // Several words are enough. One word has to be wanted as a name — "pattern"
                // by itself is ordinary English, not the tool.
                if (!phrase.Contains(' ') && !NamesTheTool(question, text, at, end, phrase))
                    continue;

                spans.Add((at, end));
                // A tool named twice is listed once, at the place where it first appears in the
                // question.
                if (found.All(f => f.Tool.Id != tool.Id))
                    found.Add((at, tool));
            }
        }

        return found.OrderBy(f => f.At).Select(f => f.Tool).ToList();
    }

    // Profiles describe output families, not exact wording. A match needs the tool's category
    // and the requested shape/method/input to agree, so unrelated words cannot supply it by
    // themselves; explicit tool names still win outside this fallback.
    private static readonly OutputProfile[] Profiles =
    [
        new("fin-generator", "projecting profiles spaced across a face",
            "fin|fins|louver|louvers|louvre|louvres|كاسرات الشمس", "rib|ribs|blade|blades|slat|slats|vertical strips",
            "vertical|horizontal|projecting|protruding|shading|parallel|spaced|repeated", "wall|walls|facade|face|faces|elevation"),
        new("pattern-generator", "cut openings or solid motifs on a face",
            "perforations|perforated screen|voronoi|perforated wall", "holes|openings|motifs|cells|perforated",
            "cut|cutouts|repeat|repeated|grid|pattern", "face|faces|wall|walls|screen|facade"),
        new("kinetic-generator", "static modules with varied panel opening",
            "al bahar|swing fins|rotating rectangles|disc flip", "panel|panels|tiles|modules",
            "kinetic|varying opening|rotating|tilted|folding", "facade|face|wall|walls|screen"),
        new("array", "copies of existing elements along a path or axes",
            "array along a path|copies along a path", "copy|copies|repeat|duplicate",
            "along|axis|axes|path|grid", "element|elements|selected object|existing objects|existing geometry"),
    ];

    private sealed record OutputProfile(
        string Tool, string Output, string Specific, string Form, string Method, string Input);

    private IReadOnlyList<ToolMatch> GeometryMatches(string question)
    {
        var text = " " + TextAnalysis.Normalize(question) + " ";
        // Any negation in the question turns this fallback off completely, because "walls without
        // fins" contains the same words as a request for fins.
        if (text.Contains(" not ", StringComparison.Ordinal) ||
            text.Contains(" without ", StringComparison.Ordinal) ||
            text.Contains(" instead of ", StringComparison.Ordinal) ||
            text.Contains(" avoid ", StringComparison.Ordinal) ||
            text.Contains(" except ", StringComparison.Ordinal) ||
            text.Contains(" مش ", StringComparison.Ordinal) ||
            text.Contains(" بدون ", StringComparison.Ordinal))
            return [];
        var matches = new List<ToolMatch>();
        // A request to copy existing elements along a path belongs only to the array tool; when
        // all three kinds of word are present, every other profile is skipped.
        var copyArray = new[] { "copy", "copies", "duplicate", "repeat" }
                            .Any(term => text.Contains(" " + term + " ", StringComparison.Ordinal)) &&
                        new[] { "existing", "selected elements", "selected fins", "selected panels" }
                            .Any(term => text.Contains(" " + term + " ", StringComparison.Ordinal)) &&
                        new[] { "along", "path", "axis", "axes", "grid" }
                            .Any(term => text.Contains(" " + term + " ", StringComparison.Ordinal));

        foreach (var profile in Profiles)
        {
            var tool = _catalog.Find(profile.Tool);
            if (tool is null || (copyArray && profile.Tool != "array")) continue;
            // "swing fins" names a kinetic type, so it does not suggest the fin tool unless the
            // question also says louvers, blades or ribs.
            if (profile.Tool == "fin-generator" &&
                text.Contains(" swing fins ", StringComparison.Ordinal) &&
                !new[] { "louvers", "louvres", "blades", "ribs" }
                    .Any(term => text.Contains(" " + term + " ", StringComparison.Ordinal)))
                continue;

            static bool Has(string text, string radical) =>
                radical.Split('|').Any(term => text.Contains(" " + term + " ", StringComparison.Ordinal));
            // A named fin type alone names its tool; the generic shape/method/input request the
            // same way only when all three agree, so unrelated words cannot create a match.
            var specific = Has(text, profile.Specific) ||
                           (copyArray && profile.Tool == "array");
            var form = Has(text, profile.Form);
            var method = Has(text, profile.Method);
            var subject = Has(text, profile.Input);
            if (!specific && (!form || !method || !subject)) continue;

            // A specific term is worth 4 and each agreeing generic part 1, so a fully matched
            // generic request scores 3 and any specific mention scores at least 4.
            matches.Add(new ToolMatch(tool, (specific ? 4 : 0) +
                                   (form ? 1 : 0) + (method ? 1 : 0) + (subject ? 1 : 0),
                profile.Output));
        }
        return matches.OrderByDescending(m => m.Score).ToArray();
    }

    internal bool NeedsFacadeShape(string question)
    {
        var text = " " + TextAnalysis.Normalize(question) + " ";
        bool Has(params string[] words) => words.Any(
            w => text.Contains(" " + w + " ", StringComparison.Ordinal));
        // Asks for a facade shape only when nothing else names a tool and the question refers to
        // new repeated geometry on a wall, not to something that already exists.
        return ActionTargets(question).Count == 0 && GeometryMatches(question).Count == 0 &&
               Has("facade", "wall", "walls", "elevation") &&
               Has("repeated", "repeating", "spaced", "repeat") &&
               Has("elements", "something", "features", "geometry") &&
               !Has("same", "previous", "again", "these", "those", "existing", "current", "not");
    }

    /// <summary>
    /// Distinctive tool names the user wants actioned. Generic shared words such as array or
    /// support never qualify on their own.
    /// </summary>
    public IReadOnlyList<ToolEntry> ActionTargets(string question)
    {
        var mentioned = Mentioned(question);
        var explicitMatches = mentioned
            .Where(t => t.Name.Contains(' ')).ToArray();
        var geometry = GeometryMatches(question);
        var normalized = " " + TextAnalysis.Normalize(question) + " ";
        var containingName = mentioned.Any(t => normalized.Contains(
            " " + TextAnalysis.Normalize(t.Name) + " ", StringComparison.Ordinal));
        // Geometry is useful for discovery, but a question may contain one valid check plus an
        // unrelated instruction. If a concrete tool phrase was also named, defer to that
        // tool-aware request path instead of running an action for every vocabulary match.
        if (geometry.Count == 1 && !containingName &&
            !Regex.IsMatch(normalized, @"\b(and|then|or|versus|compare|instead|rather than)\b"))
            return [geometry[0].Tool];

        // Multiword names are specific enough to stand alone. Deliberately excludes vocabulary
        // shared by several tools ("generate pattern").
        if (explicitMatches.Length > 0) return explicitMatches;

        var text = " " + TextAnalysis.Normalize(question) + " ";

        var generic = new HashSet<string>(StringComparer.Ordinal)
        {
            "scale", "array", "support", "settings", "theme", "generate", "pattern",
        };

        // One-word aliases are only accepted when the question uses the distinctive product
        // word. Shared/generic vocabulary belongs in the informational path, not action gating.
        return _catalog.Tools
            .Where(t => t.Aliases.Any(alias =>
            {
                var phrase = TextAnalysis.Normalize(alias);
                // An alias becomes an action target only when it is not in the generic list and
                // exactly one tool in the catalogue uses it.
                return phrase.Length >= 3 && !generic.Contains(phrase) &&
                       _catalog.Tools.Count(other => other.Aliases.Any(a =>
                           TextAnalysis.Normalize(a) == phrase)) == 1 &&
                       text.Contains(" " + phrase + " ", StringComparison.Ordinal);
            }))
            .ToArray();
    }

    // Lead-ins the user says before the name of a tool.
    private static readonly string[] LeadIns =
        ["the", "use", "open", "about", "try", "with", "and", "vs", "versus", "compare", "is"];

    // Deliberately not "panel": after "Fin Generator", every response says "its panel",
    // which would make the two name in one breath what is meant as one of them.
    // "generator"/"script": the same answers say "the X generator" and "its script".
    private static readonly string[] FollowOns =
        ["tool", "command", "button", "and", "vs", "versus", "or"];

    /// <summary>
    /// A complete action request for one tool: language addressed to Pixy, one verb, and nothing
    /// that itself asks for or discusses the action. “I'm not sure open it” is deliberately
    /// refused because a negative can contain an action word without requesting the action.
    /// </summary>
    internal (string Action, string ToolId)? DirectCommand(string question)
    {
        var found = new List<(string, string)>();
        // Plain names before short operational ids: "Fin Generator" must not become "fin".
        foreach (var (tool, phrase) in _phrases.Concat(_catalog.Tools.Select(t => (t, t.Id))).Distinct())
        {
            // The list holds both display names and raw ids, so a tool can be found twice with the
            // same action; the Distinct at the end collapses those repeats and any other tool
            // makes the result ambiguous.
            if (phrase.Length < 3 || !tool.CanLaunch) continue;
            // The pattern must cover the whole trimmed question: an optional greeting, polite
            // lead-ins, one verb, the tool name with any spacing, and only a small set of endings.
            // Anything more and the question is treated as discussion, not a command.
            var naturalName = new Regex(@"^(?:(?:hi|hello|hey|هلا|مرحبا)[,!،\s]+)?(?:(?:please|now|can you|could you|(?:i\s+)?(?:want|wanna|need|would like|'d like)(?:\s+to)?|i'd like to|let's|lets|عاوز|عايز|ممكن|من فضلك)\s+)*(?<verb>open|launch|show|close|generate|run|افتح|اقفل|اغلق|أغلق|نفذ|ولد|ولّد)\s+(?:(?:the|a|an)\s+)?" +
                Regex.Escape(phrase).Replace(@"\ ", @"\s+") +
                @"(?<tail>\s+(?:(?:on|in|for)\s+(?:the\s+)?(?:currently\s+)?selected\s+(?:walls?|floors?|faces?|elements?)|(?:on|in|for)\s+(?:my|the|this|our)\s+[\p{L}-]+(?:\s+[\p{L}-]+)?|please|now|tool|دلوقتي))?[.!]*$",
                RegexOptions.IgnoreCase);
            var match = naturalName.Match(question.Trim());
            if (!match.Success) continue;
            // Every verb not listed here, such as "run" or "generate", is mapped to generate.
            var action = match.Groups["verb"].Value.ToLowerInvariant() switch
            {
                "open" or "show" or "افتح" or "launch" => "open",
                "close" or "اقفل" or "اغلق" or "أغلق" => "close",
                _ => "generate",
            };
            // Open and close are kept only when nothing like "on the selected walls" follows,
            // since a target after the name means something should be run, not shown.
            if (action == "generate" ||
                // "Generate Pattern on walls" asks to run Generate Pattern; "on my pattern
                // generator" names the tool.
                !Regex.IsMatch(match.Groups["tail"].Value,
                    @"^\s+(?:on|in|for)\s", RegexOptions.IgnoreCase))
                found.Add((action, tool.Id));
        }

        var generic = Regex.Match(question.Trim(),
            @"^(?:(?:hi|hello|hey|هلا|مرحبا)[,!،\s]+)?(?:(?:please|now|can you|could you|(?:i\s+)?(?:want|wanna|need|would like|'d like)(?:\s+to)?|i'd like to|let's|lets|عاوز|عايز|ممكن|من فضلك)\s+)*(?<action>[a-z]+|اعمل|أعمل|ولد|ولّد|نفذ)\s+(?:(?:a|an|the)\s+)?(?<product>[a-z]+(?: [a-z]+)*?)(?:\s+(?:on|in|for)\s+(?:the\s+)?(?:currently\s+)?selected\s+(?:walls?|floors?|faces?|elements?))?[.!]*$",
            RegexOptions.IgnoreCase);
        if (generic.Success)
        {
            var verb = generic.Groups["action"].Value.ToLowerInvariant();
            // One typo is tolerated only against "generate", so "genrate fins" still works while
            // other verbs have to be spelled exactly.
            if (verb is "generate" or "create" or "make" or "اعمل" or "أعمل" or "ولّد" or "ولد" or "نفذ" ||
                OneEditApart(verb, "generate"))
            {
                var product = generic.Groups["product"].Value.ToLowerInvariant();
                foreach (var tool in _catalog.Tools.Where(t =>
                             t.CanLaunch && t.Name.EndsWith(" Generator", StringComparison.OrdinalIgnoreCase)))
                {
                    var name = tool.Name[..^" Generator".Length].ToLowerInvariant();
                    // "fin" and "fins" both name the Fin Generator; the product must be exactly
                    // the name without " Generator", plus an optional s.
                    if (product == name || product == name + "s")
                        found.Add(("generate", tool.Id));
                }
            }
        }

        var distinct = found.Distinct().ToArray();
        // No command, or more than one possible tool or action, returns null so the caller falls
        // back to the normal answer.
        if (distinct.Length != 1) return null;
        return (distinct[0].Item1, distinct[0].Item2);
    }

    private static bool NamesTheTool(string raw, string text, int at, int end, string word)
    {
        // A name standing on its own, capitalised in what was typed. Written the way a
        // sentence continues ("Pattern generates the screens from cells") it is ordinary prose.
        foreach (Match hit in Regex.Matches(raw, @"\b" + Regex.Escape(word) + @"\b",
                     RegexOptions.IgnoreCase))
            if (char.IsUpper(hit.Value[0]) && hit.Index > 0) return true;

        // In a question of three words or fewer, a lone tool word is almost certainly the subject
        // of the question.
        if (TextAnalysis.Words(text).Length <= 3) return true;

        // Reads the single words on either side of the match. An empty string at either edge
        // matches no lead-in or follow-on.
        var before = at <= 1 ? ""
            : text[..(at - 1)].Split(' ').LastOrDefault() ?? "";
        var after = end >= text.Length - 1 ? ""
            : text[(end + 1)..].Split(' ').FirstOrDefault() ?? "";
        return LeadIns.Contains(before) || FollowOns.Contains(after);
    }

    public IReadOnlyList<ToolMatch> Search(string question, int limit = 3)
    {
        // The assistant's own name is removed so that addressing Pixy does not score or reduce
        // coverage.
        var questionStems = TextAnalysis.ContentStems(question)
            .Where(s => s is not ("pixy" or "pixi")).Distinct().ToList();
        if (questionStems.Count == 0) return [];
        var geometry = GeometryMatches(question).ToDictionary(m => m.Tool.Id);

        var results = new List<ToolMatch>();
        foreach (var tool in _catalog.Tools)
        {
            var terms = _terms[tool.Id];
            var score = 0d;
            var matched = 0;
            (double Score, string Source, string Term) best = (0, "", "");

            foreach (var term in questionStems)
            {
                var add = 0d;
                var source = "";
                var meaning = term;

                if (terms.TryGetValue(term, out var direct))
                {
                    add = direct.Weight * Idf(term);
                    source = direct.Source;
                }
                else
                {
                    // A word the tools do not use, but the same idea as one they do.
                    foreach (var other in Lexicon.RelatedTo(term))
                        if (terms.TryGetValue(other, out var hit))
                        {
                            var value = hit.Weight * Idf(other) * RelatedFactor;
                            if (value > add) { add = value; source = hit.Source; meaning = other; }
                        }
                }

                // Typo matching runs only when neither a direct nor a related word scored, and
                // only for words of four letters or more, so short words cannot reach unrelated
                // terms.
                if (add <= 0 && term.Length >= 4)
                {
                    // A mis-typed word, e.g. "supports" for "support"
                    foreach (var (candidate, hit) in terms)
                        if (candidate.Length >= 4 &&
                            (candidate.StartsWith(term, StringComparison.Ordinal) ||
                             OneEditApart(term, candidate)))
                        {
                            var value = hit.Weight * Idf(candidate) * TypoFactor;
                            if (value > add) { add = value; source = hit.Source; meaning = candidate; }
                        }
                }

                if (add <= 0) continue;
                matched++;
                score += add;
                if (add > best.Score) best = (add, source, meaning);
            }

            // Geometry scores are multiplied by 28, so a shape match (at least 3 × 28 = 84) ranks
            // above almost any word match, and the coverage penalty is not applied to it.
            if (geometry.TryGetValue(tool.Id, out var geometryMatch))
                results.Add(new ToolMatch(tool, score + geometryMatch.Score * 28,
                    geometryMatch.Why));
            else if (matched > 0)
            {
                // Matching more of the question is what makes one tool better than another,
                // but never enough on its own: half of the words "find the visible face" say
                // is not half a match.
                var coverage = (double)matched / questionStems.Count;
                // Coverage scales the score between half and all of it: matching 1 of 4 words
                // keeps 0.625 of the score, matching all of them keeps the whole score.
                score *= 0.5 + 0.5 * coverage;

                results.Add(new ToolMatch(tool, score, Explain(best.Source, best.Term)));
            }
        }

        return results
            .Where(r => r.Score >= MinimumScore)
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.Tool.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Searches several phrasings of the same wish and keeps each tool's best result.
    ///
    /// The first phrasing is what the user typed. It is never allowed to become empty,
    /// so a useless answer from the model costs nothing; and a second phrasing can only
    /// ever add information, never take away.
    /// </summary>
    public IReadOnlyList<ToolMatch> Search(string question, string? meaning, int limit)
    {
        if (string.IsNullOrWhiteSpace(meaning) ||
            string.Equals(meaning.Trim(), question.Trim(), StringComparison.OrdinalIgnoreCase))
            return Search(question, limit);

        // Both phrasings are searched over the full catalogue before merging, so a tool cut off by
        // the limit in one list can still win on its best score.
        return Search(question, _catalog.Tools.Count)
            .Concat(Search(meaning, _catalog.Tools.Count))
            .GroupBy(m => m.Tool.Id)
            .Select(g => g.MaxBy(m => m.Score)!)
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.Tool.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// True when the top result is clearly ahead of the rest, and so can be shown without
    /// asking the model anything.
    /// </summary>
    public static bool IsClearWinner(IReadOnlyList<ToolMatch> matches) =>
        matches.Count == 1 || (matches.Count > 1 && matches[0].Score >= matches[1].Score * 1.6);

    /// <summary>
    /// Stems never seen in any tool have no weight, so they add nothing to a score.
    /// </summary>
    private double Idf(string stem) => _idf.TryGetValue(stem, out var value) ? value : 0;

    private static string Explain(string source, string word) => source switch
    {
        "its name" => "it is the tool by that name",
        "its description" => $"its description talks about “{word}”",
        _ => source,
    };

    private readonly record struct Hit(double Weight, string Source);
}
