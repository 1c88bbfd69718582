/*
 * Holds a fin fabrication report: FabReport gathers positioned FabFin records, FabType entries
 * that each pair a name with a representative fin and a count, and tallies of skipped, failed,
 * verified and limited items that its Summary property formats into one line.
 */
using Autodesk.Revit.DB;
using Tortabex.Animation;

namespace Tortabex;

/// <summary>One positioned fin with its dimensions, section and sun-track angles.</summary>
internal sealed class FabFin
{
    public int Face;
    public int Slot;
    public string Type;
    public double HeightMm;
    public double DepthMm;
    public double MaxWidthMm;
    public double MinWidthMm;
    public double TwistDeg;
    public double RotationDeg;
    public double PositionAlongRun;
    public double[] WidthProfileMm;
    public string Profile;
    public double RootXmm;
    public double RootYmm;
    public double RootZmm;
    public string Signature;
    public string Relief;
    public string ModelCheck;
    /// <summary>
    /// Section as width and height pairs in millimetres.
    /// </summary>
    public (double W, double H)[] SectionMm;
    public double[] SunAnglesDeg;
}

internal sealed class FabType
{
    public string Name;
    public FabFin Representative;
    /// <summary>
    /// Summary counts the types themselves through Types.Count and does not use this field.
    /// </summary>
    public int Count;
}

internal sealed class FabReport
{
    public List<FabFin> Fins = new();
    public List<FabType> Types = new();
    public List<double> SunHours = new();
    public int Skipped;
    public int Failed;
    public int Verified;
    /// <summary>
    /// Summary prints this as the number of limited tracks.
    /// </summary>
    public long Limited;

    /// <summary>One-line completeness summary of the report.</summary>
    public string Summary => $"{Fins.Count} fins · {Types.Count} types · {Skipped} window openings omitted · {Limited} limited tracks · {Failed} check failures · {Verified} verified geometry points of {Fins.Count} fins";
}
