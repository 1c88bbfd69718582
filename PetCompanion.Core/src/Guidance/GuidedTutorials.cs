using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Catalog;

namespace PetCompanion.Core.Guidance
{
    /// <summary>
    /// One step of a guided tutorial. The pet points at the <see cref="ToolId"/> while this
    /// step is showing; the step ends as its <see cref="Advance"/> says.
    /// </summary>
    public sealed class TutorialStep
    {
        /// <summary>Tool the pet should reveal and arm during this step. Optional.</summary>
        public string ToolId { get; set; }

        /// <summary>What the pet says, in plain words.</summary>
        public string Instruction { get; set; } = "";

        /// <summary>What ends the step. Defaults to "Next".</summary>
        public string Advance { get; set; } = "Next";
    }

    /// <summary>
    /// A place to start when someone does not know what to learn first. In this data a
    /// tutorial is steps the pet follows through.
    /// </summary>
    public sealed class Tutorial
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";

        /// <summary>One line the user reads before deciding to start.</summary>
        public string Summary { get; set; } = "";

        public List<TutorialStep> Steps { get; set; } = new List<TutorialStep>();
    }

    public sealed class WorkflowStep
    {
        public string ToolId { get; set; } = "";

        /// <summary>Why this needs to happen before the next one. No reason, no step.</summary>
        public string Why { get; set; } = "";
    }

    /// <summary>
    /// A task that really does need its steps in order: each one's output is what the next one
    /// checks. <see cref="Basis"/> is where the order comes from, and a workflow without one is
    /// not loaded.
    /// </summary>
    public sealed class Workflow
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Summary { get; set; } = "";

        /// <summary>
        /// Where the order comes from: a chapter and its identifier, or a documented product
        /// workflow. Keep it a place a reader can go and check.
        /// </summary>
        public string Basis { get; set; } = "";

        public List<WorkflowStep> Steps { get; set; } = new List<WorkflowStep>();
    }

    /// <summary>
    /// The guided-study content, loaded and checked the same way as <see cref="ToolCatalog"/>:
    /// it is validated against the catalog before anything is shown, so a tutorial cannot
    /// point at a button this build no longer has.
    /// </summary>
    public sealed class GuidanceCatalog
    {
        /// <summary>File the learning content is shipped under.</summary>
        public const string FileName = "pet-guidance.json";

        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public GuidanceCatalog(IEnumerable<Tutorial> tutorials, IEnumerable<Workflow> workflows)
        {
            // Both lists are copied, so later changes to the caller's sequences do not reach this
            // catalog.
            Tutorials = tutorials.ToList();
            Workflows = workflows.ToList();
            // ToDictionary throws on a repeated id, compared case-insensitively; callers must pass
            // lists already through ValidateTutorials or ValidateWorkflows, which drop the later
            // duplicate.
            _tutorialsById = Tutorials.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
            _workflowsById = Workflows.ToDictionary(w => w.Id, StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyList<Tutorial> Tutorials { get; }
        public IReadOnlyList<Workflow> Workflows { get; }

        private readonly Dictionary<string, Tutorial> _tutorialsById;
        private readonly Dictionary<string, Workflow> _workflowsById;

        /// <summary>
        /// Returns null for a null id or an id not in the catalog; ids match case-insensitively, so
        /// "Intro" finds "intro".
        /// </summary>
        public Tutorial FindTutorial(string? id) =>
            id != null && _tutorialsById.TryGetValue(id, out var t) ? t : null;

        public Workflow FindWorkflow(string? id) =>
            id != null && _workflowsById.TryGetValue(id, out var w) ? w : null;

        /// <summary>The tutorials that get to <paramref name="toolId"/>. Empty when none do.</summary>
        public IReadOnlyList<Tutorial> TutorialsFor(string toolId) =>
            Tutorials.Where(t => t.Steps.Any(s => string.Equals(s.ToolId, toolId, StringComparison.OrdinalIgnoreCase))).ToList();

        /// <summary>
        /// Never throws for a missing, unreadable or malformed file: it notes why in problems and
        /// returns Empty instead. A null problems list still works, with the reasons discarded.
        /// </summary>
        public static GuidanceCatalog Load(string path, ToolCatalog tools, ICollection<string>? problems = null)
        {
            Document? doc = null;
            try
            {
                // Bundled guidance is a shipped file, so it is read through the same seam as
                // everything else the pet ships.
                if (!PetAssets.Exists(path))
                {
                    problems?.Add("Guidance file not found: " + System.IO.Path.GetFileName(path));
                    return Empty;
                }
                // A file containing just the JSON literal null deserializes to a null document,
                // which also ends in Empty.
                doc = JsonSerializer.Deserialize<Document>(PetAssets.ReadAllText(path), ReadOptions);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // Only IO, access and JSON errors are caught here; any other exception from
                // reading still propagates to the caller.
                problems?.Add("Guidance file unreadable (" + System.IO.Path.GetFileName(path) + "): " + ex.Message);
            }
            if (doc == null) return Empty;
            return new GuidanceCatalog(
                ValidateTutorials(doc.Tutorials, tools, problems),
                ValidateWorkflows(doc.Workflows, tools, problems));
        }

        /// <summary>Drops tutorials this catalog can not support, saying why.</summary>
        public static List<Tutorial> ValidateTutorials(IEnumerable<Tutorial> tutorials, ToolCatalog tools, ICollection<string>? problems = null)
        {
            var kept = new List<Tutorial>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in tutorials)
            {
                // This check runs before the duplicate check, so an entry dropped here does not
                // claim its id, and a later valid entry with the same id is still kept.
                if (string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Title) || string.IsNullOrWhiteSpace(t.Summary))
                {
                    problems?.Add("Tutorial '" + t.Id + "' is missing an id, title or summary; dropped.");
                    continue;
                }
                if (!seen.Add(t.Id))
                {
                    problems?.Add("Duplicate tutorial id '" + t.Id + "'; the later one was dropped.");
                    continue;
                }
                if (t.Steps.Count == 0)
                {
                    problems?.Add("Tutorial '" + t.Id + "' has no steps; dropped.");
                    continue;
                }
                // A null ToolId is allowed and means the step points at no tool; only a non-null
                // id that the catalog cannot find drops the tutorial. One bad step drops the whole
                // tutorial.
                var badStep = t.Steps.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.Instruction) ||
                    (s.ToolId != null && tools.Find(s.ToolId) == null));
                if (badStep != null)
                {
                    problems?.Add($"Tutorial '{t.Id}' has a step with no instruction or an unknown tool " +
                                  $"('{badStep.ToolId}'); dropped.");
                    continue;
                }
                foreach (var s in t.Steps)
                {
                    // This rewrites the step objects in place, so the kept tutorial always has a
                    // usable Advance even when the file gave an empty one.
                    if (string.IsNullOrWhiteSpace(s.Advance)) s.Advance = "Next";
                }
                kept.Add(t);
            }
            return kept;
        }

        /// <summary>
        /// Drops a workflow with an unknown tool, an empty step, or no <see cref="Workflow.Basis"/>.
        /// The reason is the test: without it the order is an opinion a maintainer never wrote
        /// down.
        /// </summary>
        public static List<Workflow> ValidateWorkflows(IEnumerable<Workflow> workflows, ToolCatalog tools, ICollection<string>? problems = null)
        {
            var kept = new List<Workflow>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in workflows)
            {
                if (string.IsNullOrWhiteSpace(w.Id) || string.IsNullOrWhiteSpace(w.Title) || string.IsNullOrWhiteSpace(w.Summary))
                {
                    problems?.Add("Workflow '" + w.Id + "' is missing an id, title or summary; dropped.");
                    continue;
                }
                // Basis is checked before the duplicate check, so a workflow without one never
                // reserves its id.
                if (string.IsNullOrWhiteSpace(w.Basis))
                {
                    problems?.Add("Workflow '" + w.Id + "' records no basis for its ordering; dropped.");
                    continue;
                }
                if (!seen.Add(w.Id))
                {
                    problems?.Add("Duplicate workflow id '" + w.Id + "'; the later one was dropped.");
                    continue;
                }
                // A sequence of one is not a sequence, and a step with no explanation has
                // nothing here to be wrong about.
                if (w.Steps.Count < 2)
                {
                    problems?.Add("Workflow '" + w.Id + "' needs at least two steps to be a sequence; dropped.");
                    continue;
                }
                // Unlike tutorial steps, every workflow step must name a catalog tool; an empty
                // ToolId fails the lookup and drops the workflow.
                var bad = w.Steps.FirstOrDefault(s => tools.Find(s.ToolId) == null || string.IsNullOrWhiteSpace(s.Why));
                if (bad != null)
                {
                    problems?.Add($"Workflow '{w.Id}' references an unknown tool ('{bad.ToolId}') " +
                                  "or a step with no reason; dropped.");
                    continue;
                }
                kept.Add(w);
            }
            return kept;
        }

        /// <summary>
        /// One shared instance, returned by Load for every failure; its lists are empty, so lookups
        /// always return null.
        /// </summary>
        public static GuidanceCatalog Empty { get; } = new GuidanceCatalog(Array.Empty<Tutorial>(), Array.Empty<Workflow>());

        /// <summary>
        /// Shape of the JSON file; a missing "tutorials" or "workflows" array leaves the list empty
        /// rather than null.
        /// </summary>
        private sealed class Document
        {
            public List<Tutorial> Tutorials { get; set; } = new List<Tutorial>();
            public List<Workflow> Workflows { get; set; } = new List<Workflow>();
        }
    }

    /// <summary>
    /// "Which one should I use?" — what two tools have in common, what actually differs, and
    /// which of them fits the task in hand.
    /// </summary>
    /// <remarks>
    /// Deliberately plain-code, so it keeps working with no model present at all.
    /// </remarks>
    public static class ToolComparison
    {
        /// <summary>
        /// Describes how two tools compare. Only what both entries actually record is used; a
        /// difference present in neither is not mentioned rather than guessed.
        /// </summary>
        public static string Describe(ToolEntry left, ToolEntry right)
        {
            var parts = new List<string>
            {
                left.Name + ": " + ToolEntry.Sentence(left.Summary),
                right.Name + ": " + ToolEntry.Sentence(right.Summary),
            };

            // Only facts recorded on exactly one side produce a line, so two tools with identical
            // facts fall back to the sentence below.
            var differences = Differences(left, right).ToList();
            if (differences.Count > 0) parts.AddRange(differences);
            else parts.Add("What I can confirm about what they need is the same for both, so pick by the descriptions above.");

            // Categories are compared case-sensitively here, while tool ids elsewhere compare
            // case-insensitively.
            if (!string.Equals(left.Category, right.Category, StringComparison.Ordinal))
            {
                parts.Add($"They live in different groups: {left.RibbonPath} and {right.RibbonPath}.");
            }

            return string.Join(" ", parts);
        }

        private static IEnumerable<string> Differences(ToolEntry left, ToolEntry right)
        {
            // Only these five facts are compared; other facts on an entry are never mentioned.
            ToolFact[] kinds =
            {
                ToolFact.ToolGate, ToolFact.PicksElements, ToolFact.UsesCloud, ToolFact.CreatesDirectShape,
                ToolFact.OpensTransaction,
            };
            foreach (var kind in kinds)
            {
                bool l = left.Facts.Contains(kind), r = right.Facts.Contains(kind);
                if (l == r) continue;
                var owner = l ? left : right;
                string what = kind switch
                {
                    ToolFact.ToolGate => "needs an open project and a licence that covers it",
                    ToolFact.PicksElements => "asks you to pick elements in the model",
                    ToolFact.UsesCloud => "needs you signed in, with a connection",
                    ToolFact.CreatesDirectShape => "creates DirectShape geometry",
                    ToolFact.OpensTransaction => "changes your project in a transaction you can undo",
                    _ => "",
                };
                // A kind with no wording yields nothing rather than a blank sentence.
                if (what.Length > 0) yield return $"Only {owner.Name} {what}.";
            }
        }

        /// <summary>
        /// Other tools in the same category — the honest answer to "which of these should I
        /// use" when a named comparison is not what was asked.
        /// </summary>
        public static IReadOnlyList<ToolEntry> CandidatesFor(ToolEntry tool, ToolCatalog catalog) =>
            catalog.InCategory(tool.Category).Where(t => !string.Equals(t.Id, tool.Id, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
