using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Tortabex;

/// <summary>
/// This filter accepts every element and every reference, so face picking is limited only by the
/// selection mode the caller passes.
/// </summary>
public class FaceSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        // Allow faces on any element
        return true;
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        // Allow any face selection
        return true;
    }
}

/// <summary>
/// Represents a selected face from a Revit element for fin generation.
/// </summary>
public sealed class FinGeneratorFaceSelection
{
     public Reference FaceReference { get; set; }
     public ElementId HostElementId { get; set; }
     public string StableFaceReference { get; set; }
     public double FaceArea { get; set; }
     internal string DocumentKey { get; set; }
     /// <summary>
     /// Key joins the document's creation GUID with its path, so two files copied from one
     /// template, which share a GUID, still get different keys. An unsaved document has an empty
     /// path, so its key is the GUID alone.
     /// </summary>
     internal static string Key(Document doc) => doc.CreationGUID.ToString("D") + "|" + doc.PathName;
     internal double VerticalRunCm;
     internal double VerticalHeightCm;
}

/// <summary>
/// Represents a control handle along the baseline.
/// </summary>
public sealed class FinGeneratorControlHandle
{
     public double Position { get; set; }
     public double Height { get; set; } = 0.5;
     public double Rotation { get; set; }
     public double Twist { get; set; }
     public double Scale { get; set; } = 1.0; // Scale multiplier
     public bool IsEndpoint { get; set; }
}

/// <summary>Relief settings for a wavy baseline profile.</summary>
public sealed class FinReliefSettings
{
    public bool Enabled { get; set; }
    public string Shape { get; set; } = "Ripple";
    public string MixShape { get; set; } = "None";
    public double MixAmount { get; set; } = 0.35;
    public double MinCm { get; set; } = 6;
    public double MaxCm { get; set; } = 45;
    public double Frequency { get; set; } = 2;
    public bool Ribs { get; set; } = true;
    public bool FadeEnds { get; set; }
    public double FadeBeyond { get; set; }
    public int Seed { get; set; } = 1;
    /// <summary>
    /// MemberwiseClone gives a shallow copy, and that is enough here because every field is a value
    /// or an immutable string.
    /// </summary>
    public FinReliefSettings Clone() => (FinReliefSettings)MemberwiseClone();
    /// <summary>
    /// Shape and MixShape are plain strings and nothing checks them against this list. Ripple is
    /// the sine that FinRelief falls back to for any name it does not know.
    /// </summary>
    public static readonly string[] Shapes = ["Ripple", "Dunes", "Rings", "Waves", "Terraces", "Bulge", "Noise"];
}
