/*
 * Holds the data behind AI pattern suggestions. PatternSurfaceBrief collects the measurements of
 * one surface and its current pattern, and Describe turns them into short lines of
 * invariant-culture text. PatternAiDirection carries one suggested direction: a pattern type, base
 * parameters, axis ranges, targets and an optional rendered preview.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using PetCompanion.Core.Ai;

namespace Tortabex;

/// <summary>
/// The complete facade's surface snapshot — planarity, orientation, framing and
/// opening coverage.
/// </summary>
internal sealed class PatternSurfaceBrief
{
    public string Host = "";
    public bool Planar;
    public string Orientation = "";
    public string Facing = "";
    /// <summary>
    /// NaN means no latitude is known, and Describe then leaves the latitude clause out.
    /// </summary>
    public double LatitudeDeg = double.NaN;

    public string Shape = "";
    public double WidthM;
    public double HeightM;
    public double AreaM2;
    public double OpeningShare;
    public int Openings;
    public int Corners;
    public double HostThicknessCm;

    public string CurrentPattern = "";
    public string CurrentMode = "";

    /// <summary>
    /// Width divided by height, or 1 when the height is near zero so a degenerate surface reads as
    /// square; 6 × 3 m gives 2.00.
    /// </summary>
    public double Aspect => HeightM > 1e-9 ? WidthM / HeightM : 1;

    public string Describe()
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        StringBuilder s = new();
        s.AppendLine(Host + (HostThicknessCm > 0
            ? ", " + HostThicknessCm.ToString("0.#", c) + " cm thick" : "") + ".");
        // A ratio above 1.6 is tagged wide and one below 0.62 tall: 6 × 3 m (2.00) reads wide, 2 ×
        // 4 m (0.50) reads tall, and 3 × 3 m gets no tag.
        s.AppendLine((Planar ? "Planar" : "Curved") + ", " +
            WidthM.ToString("0.00", c) + " × " +
            HeightM.ToString("0.00", c) + " m · " +
            AreaM2.ToString("0.00", c) + " m², ratio " +
            Aspect.ToString("0.00", c) + (Aspect > 1.6 ? ", wide" :
            Aspect < 0.62 ? ", tall" : ""));
        // The facing clause is dropped when Facing is empty.
        s.AppendLine(Orientation +
            (Facing.Length > 0 ? ", facing " + Facing : "") +
            (double.IsNaN(LatitudeDeg) ? ""
                : ", latitude " + LatitudeDeg.ToString("0.#", c)) + ".");
        s.AppendLine(Shape + ", " + Corners + " corners");
        // OpeningShare is a fraction, so 0.125 prints as 12.5%.
        s.AppendLine(Openings == 0
            ? "No openings: nothing excluded."
            : Openings + " openings excluded — " +
              (OpeningShare * 100).ToString("0.#", c) + "% of the area.");
        s.Append("Current: " + CurrentPattern + ", " + CurrentMode + ".");
        return s.ToString();
    }
}

/// <summary>
/// A direction grounded in the actual generator: named pattern type, standard
/// parameters, and a rendered preview that exists before the user decides.
/// </summary>
internal sealed class PatternAiDirection
{
    public string Name = "";
    public string Why = "";
    public string PatternType = "";
    public readonly List<KeyValuePair<string, string>> Base = new();
    /// <summary>
    /// Each tuple names an axis with its lower and upper bound.
    /// </summary>
    public readonly List<(string Axis, double Min, double Max)> Axes = new();
    public double TargetPercent = 35;
    public double MinPieceCm = 5;
    public bool PreferEven = true;

    /// <summary>Concrete changes to the current design.</summary>
    public readonly List<string> Adjusted = new();
    public ExplorerCandidate? Preview;
}
