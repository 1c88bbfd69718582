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

    // The candidate's pieces under the names the layout pass writes them by.
    public List<List<V2>> Path { get => Shapes; set => Shapes = value; }
    public List<List<V2>> HexagonLayout { get => Shapes; set => Shapes = value; }
    public List<List<V2>> CircleLayout { get => Shapes; set => Shapes = value; }
    public List<string>? Labels;
    public List<int>? PartNumbers;
}

/// <summary>One laid-out design: its pieces in face-frame feet, numbered from 1 in layout order.</summary>
internal sealed class ExplorerLayout {
    public List<List<V2>> Path = new();
    public List<string>? Labels;
    public List<int>? PartNumbers;
}
