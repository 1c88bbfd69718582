using System;
using System.Collections.Generic;

namespace Tortabex;

/// <summary>
/// What one fin pass did: surfaces resolved, fins planned and built, fins left out at the face's
/// boundary, openings or curvature, solids Revit refused, and per-fin notes for the journal.
/// </summary>
public sealed class FinGeneratorGenerationResult
{
    public int ResolvedFaces { get; set; }
    public int UnresolvedFaces { get; set; }
    public int PlannedPanels { get; set; }
    public int PanelCount { get; set; }
    public int BoundarySkipped { get; set; }
    public int OpeningSkipped { get; set; }
    public int CurvatureSkipped { get; set; }
    public int SolidFailures { get; set; }
    /// <summary>Fins whose length or sway the face limited.</summary>
    public long Limited { get; set; }
    public string Message { get; set; }
    public TimeSpan Duration { get; set; }
    public List<string> Diagnostics { get; } = new();

    /// <summary>Records a note for one fin (slot) of one surface, for the journal.</summary>
    public void Note(string faceReference, int slot, string note)
    {
        if (string.IsNullOrWhiteSpace(note)) return;
        Diagnostics.Add($"FinGenerator: face {faceReference} fin {slot}: {note}");
        Message ??= note;
    }

    public string Summary => string.Concat(
        $"{PanelCount} fin(s) on {ResolvedFaces} surface(s).",
        UnresolvedFaces > 0 ? $" {UnresolvedFaces} surface(s) could not be resolved." : "",
        BoundarySkipped + OpeningSkipped + CurvatureSkipped > 0
            ? $" Left out: {BoundarySkipped} at the edge, {OpeningSkipped} over openings, {CurvatureSkipped} on curvature." : "",
        SolidFailures > 0 ? $" {SolidFailures} fin solid(s) failed." : "",
        Duration > TimeSpan.Zero ? $" ({Duration.TotalSeconds:0.0} s)" : "");
}
