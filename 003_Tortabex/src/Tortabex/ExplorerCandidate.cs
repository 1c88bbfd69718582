using Tortabex.PatternLab;

namespace Tortabex;

/// <summary>One candidate design of the pattern explorer, with its outline, pieces and scoring.</summary>
internal sealed class ExplorerCandidate {
    /// <summary>
    /// Position of the candidate in the explorer's list.
    /// </summary>
    public int Index;
    public bool IsCurrent;
    public PatternOptions Options = null!;
    public double W, H;
    public List<V2> Outer = null!;
    public List<List<V2>> Openings = null!, Shapes = null!;
    public bool Holes;
    public Dictionary<string, string> Values = new();
    public string? Error;
    /// <summary>
    /// Scoring inputs for the candidate; Why holds the text reasons shown for its score.
    /// </summary>
    public double Ratio, MinPieceCm, Uniformity;
    public int Count, Slivers;
    public double Score;
    public List<string> Why = new();
}
