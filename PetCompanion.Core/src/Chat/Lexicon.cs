namespace PetCompanion.Core.Chat;

/// <summary>
/// What the chat assistant knows about the vocabulary of this product.
///
/// Everything here is deterministic: words that carry no meaning, and small sets of
/// synonyms that should count as the same idea.
/// </summary>
public static class Lexicon
{
    // Words removed before anything is compared. Kept deliberately small: the danger with
    // a stop-word list is removing a word that actually separates one tool from another.
    private static readonly HashSet<string> StopWords = new(System.StringComparer.Ordinal)
    {
        "a", "an", "the", "to", "of", "in", "on", "at", "for", "with", "and", "or", "but",
        "is", "are", "was", "were", "be", "been", "am", "can", "could", "would", "should",
        "will", "shall", "may", "might", "must", "i", "me", "my", "mine", "you", "your",
        "we", "our", "us", "it", "its", "this", "that", "these", "those", "do", "does", "did",
        "done", "how", "what", "which", "where", "when", "why", "who", "please", "pls", "thank",
        "thanks", "hi", "hello", "hey", "there", "some", "any", "all", "just", "so", "very", "really",
        "about", "from", "into", "onto", "by", "as", "if", "then", "than", "also", "too", "out",
        "up", "get", "got", "have", "has", "had", "want", "wanted", "like", "need", "needs",
        "let", "lets", "make", "made", "use", "used", "using", "tool", "tools", "pixy", "revit",
        "something", "thing", "things", "way", "one", "ones", "help", "tell", "know", "show",
        "give", "see", "look", "go", "try", "not", "no", "yes", "ok", "okay", "now", "please",
        "kind", "sort", "type", "able", "there", "here", "each", "every", "more", "most", "less",
        "much", "many", "lot", "lots", "bit", "little", "good", "best", "better", "right",
        "work", "works", "working", "use", "uses", "explain", "describe", "mean", "means", "doing",
    };

    /// <summary>
    /// Words that point at the same kind of job. The user says "scale", the tool is
    /// described as "resize" — without this the keyword ranker has nothing to say about it.
    /// </summary>
    private static readonly Dictionary<string, string[]> Related = Build(
    [
        new[] { "scale", "resize", "size", "bigger", "smaller", "enlarge", "shrink", "stretch", "proportion" },
        new[] { "array", "copy", "duplicate", "repeat", "multiple", "replicate" },
        new[] { "pattern", "perforat", "perforation", "voronoi", "hexagon", "hex", "texture" },
        new[] { "hole", "opening", "void", "perforat", "cutout" },
        new[] { "colour", "color", "theme", "palette", "scheme", "tint" },
        new[] { "floor", "slab" },
        new[] { "merge", "combine", "join", "union", "unite" },
        new[] { "split", "divide", "slice", "separate", "segment" },
        new[] { "fill", "tile", "populate", "scatter" },
        new[] { "filter", "select", "selection", "find", "search", "parameter" },
        new[] { "image", "picture", "photo", "jpg", "jpeg", "png", "bitmap" },
        new[] { "export", "glb", "gltf", "file" },
        new[] { "render", "panorama", "360", "photorealistic", "visualis", "visualiz" },
        new[] { "ar", "augmented", "reality", "publish", "share", "web" },
        new[] { "facade", "envelope", "exterior", "cladding", "skin", "elevation" },
        new[] { "fin", "louver", "louvre", "blade", "shade", "shading" },
        new[] { "kinetic", "moving", "animated", "dynamic", "responsive" },
        new[] { "truss", "spaceframe", "frame", "structural", "shell", "lattice" },
        new[] { "boolean", "subtract", "intersect", "overlap", "cut" },
        new[] { "account", "licence", "license", "subscription", "login", "sign", "plan", "billing" },
        new[] { "support", "contact", "question", "faq" },
        new[] { "ai", "artificial", "intelligence", "generative" },
        new[] { "wall", "face", "surface" },
        new[] { "service", "custom", "automation", "consult" },
    ]);

    /// <summary>
    /// Lookups are exact and ordinal. Callers must pass words that are already normalised to lower
    /// case.
    /// </summary>
    public static bool IsStopWord(string word) => StopWords.Contains(word);

    /// <summary>Stemmed synonyms. Both directions of a pairing end up in the map.</summary>
    public static IReadOnlyList<string> RelatedTo(string stem) =>
        Related.TryGetValue(stem, out var values) ? values : Array.Empty<string>();

    private static Dictionary<string, string[]> Build(string[][] groups)
    {
        // Each group's members are all mutually related; the query side looks up by
        // stem, so every member needs to know about every other member.
        Dictionary<string, HashSet<string>> graph = new(System.StringComparer.Ordinal);

        foreach (var group in groups)
        {
            // Members are stemmed with the same Stem used on queries, so a lookup by a query stem
            // finds them. Distinct stops a group from listing a stem as related to itself. Partial
            // entries such as "perforat" are stored as they stem.
            var stems = group.Select(TextAnalysis.Stem).Distinct().ToArray();

            // A stem found in several groups, such as "perforat" or "size", accumulates relations
            // from every group it appears in rather than being overwritten.
            foreach (var stem in stems)
            {
                if (!graph.TryGetValue(stem, out var set))
                {
                    graph[stem] = set = new HashSet<string>(System.StringComparer.Ordinal);
                }

                foreach (var other in stems)
                {
                    if (other != stem)
                    {
                        set.Add(other);
                    }
                }
            }
        }

        return graph.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray(), System.StringComparer.Ordinal);
    }
}
