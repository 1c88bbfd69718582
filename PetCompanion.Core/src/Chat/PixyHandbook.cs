using System.Reflection;
using System.Text.RegularExpressions;
using PetCompanion.Core.Assets;

namespace PetCompanion.Core.Chat;

/// <summary>
/// Pixy's developer handbook, parsed from pixy-handbook.md. Sections are delimited by a
/// `## &lt;slug&gt; -- Title` heading and run to the next one.
/// </summary>
public sealed class PixyHandbook
{
    /// <summary>
    /// Id is the heading slug, Title the text after the dash, and Text the body up to the next
    /// heading, trimmed and capped.
    /// </summary>
    public sealed record Section(string Id, string Title, string Text);

    /// <summary>The handbook's file name.</summary>
    public const string FileName = "pixy-handbook.md";

    /// <summary>Longest section text kept; the rest is cut off.</summary>
    public const int MaxSectionLength = 9000;

    /// <summary>
    /// Shared instance returned on any load failure; it has no sections, so Find gives null and
    /// Search gives an empty list.
    /// </summary>
    public static PixyHandbook Empty { get; } = new([]);

    public IReadOnlyList<Section> Sections { get; }

    private readonly Dictionary<string, Section> _byId;

    public PixyHandbook(IReadOnlyList<Section> sections)
    {
        Sections = sections;
        // Duplicate slugs, matched regardless of case, keep the first section for lookup by id,
        // while Sections still lists all of them and Search can return any of them.
        _byId = sections
            .GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only lower-case slugs are recognised, since the pattern is case-sensitive, and the dash may
    /// be an em dash, an en dash or a hyphen.
    /// </summary>
    private static readonly Regex Heading = new(
        @"^##\s+(?<id>[a-z0-9-]+)\s+[—–-]\s+(?<title>.+?)\s*$", RegexOptions.Multiline);

    /// <summary>
    /// Load and parse the handbook. Missing or unreadable gives an empty handbook and a note
    /// in <paramref name="problems"/> -- degraded, deliberately not fatal.
    /// </summary>
    public static PixyHandbook Load(string path, IList<string>? problems = null)
    {
        // Any exception from reading or parsing ends up here; the handbook is optional, so it
        // degrades to empty instead of failing.
        try { return Parse(PetAssets.ReadAllText(path)); }
        catch
        {
            problems?.Add("The Pixy handbook is unavailable; Pixy knows less about each tool.");
            return Empty;
        }
    }

    public static PixyHandbook Parse(string markdown)
    {
        var headings = Heading.Matches(markdown);
        var sections = new List<Section>();
        for (var i = 0; i < headings.Count; i++)
        {
            var end = i + 1 < headings.Count ? headings[i + 1].Index : markdown.Length;
            // Text before the first heading belongs to no section and is dropped, so markdown
            // without a matching heading gives no sections.
            var text = markdown[(headings[i].Index + headings[i].Length)..end].Trim();
            // The cut is made after trimming and may fall mid-word, so a 9500-character body keeps
            // its first 9000 characters.
            if (text.Length > MaxSectionLength)
                text = text[..MaxSectionLength];
            sections.Add(new Section(
                headings[i].Groups["id"].Value,
                headings[i].Groups["title"].Value,
                text));
        }
        return new PixyHandbook(sections);
    }

    /// <summary>Exact section lookup, e.g. <c>select-pin-all</c>.</summary>
    public Section? Find(string id)
        => _byId.TryGetValue(id, out var section) ? section : null;

    /// <summary>
    /// Crude retrieval: up to <paramref name="limit"/> sections whose title or body shares the
    /// most words with <paramref name="query"/>, ignoring sections in
    /// <paramref name="excludeIds"/>. A word in the slug or title counts five times a word in
    /// the body; sections scoring under 3 are left out.
    /// </summary>
    public IReadOnlyList<Section> Search(
        string query,
        ISet<string>? excludeIds = null,
        int limit = 2)
    {
        // "pixy cloud" and "pixy-cloud" are joined into one word first; otherwise "pixy" would be
        // removed as a stop word and only "cloud" would count.
        var keys = Words(Regex.Replace(query, @"\bpixy[\s-]+cloud\b", "pixycloud",
            RegexOptions.IgnoreCase));
        // A query made only of stop words or single characters matches nothing, rather than
        // returning every section.
        if (keys.Count == 0)
            return [];

        // Every shared word counts once, however often it appears. One word in the slug or title
        // scores 5 and clears the threshold alone, while body-only matches need three different
        // words. Ties are ordered by slug.
        return Sections
            .Where(s => excludeIds?.Contains(s.Id) != true)
            .Select(s => (Section: s, Score:
                Words(s.Id.Replace('-', ' ') + " " + s.Title).Intersect(keys).Count() * 5
                + Words(s.Text).Intersect(keys).Count()))
            .Where(x => x.Score >= 3)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Section.Id, StringComparer.Ordinal)
            .Take(limit)
            .Select(x => x.Section)
            .ToArray();
    }

    /// <summary>
    /// Compared against text already lower-cased by Words, so an ordinal comparison is enough.
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "you", "your", "how", "what", "can", "does", "with", "this",
        "that", "are", "use", "pixy", "tool", "tools", "do", "is", "it", "to", "of", "in",
        "on", "a", "an", "my", "me", "i",
    };

    /// <summary>
    /// Words of one character are dropped here as well, and the set removes repeats, so scoring
    /// counts distinct words only.
    /// </summary>
    private static HashSet<string> Words(string text)
        => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+")
            .Select(m => m.Value)
            .Where(w => w.Length > 1 && !Stop.Contains(w))
            .ToHashSet(StringComparer.Ordinal);
}
