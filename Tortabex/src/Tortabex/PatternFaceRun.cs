/*
 * Generates a pattern on one face of a host element and lets it supersede whatever that face
 * produced before. Generate resolves a face key and collects the previous owned output. Planar
 * faces and soft faces first try the void route inside a sub-transaction. A guarded planar run
 * that fails is rolled back and retried on the surface route, with a fresh output and a
 * performance note. Once anything is created, the previous output is replaced, either by the BIM
 * run or by the output's own unscheduled finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex;

/// Runs the pattern generation for one face of a host element.
internal static class PatternFaceRun
{
  /// <summary>
  /// The surface route uses this name, built from the element id and the face's unique id, when it
  /// names its output.
  /// </summary>
  public static string PatternName(Element element, Face face)
    => $"Pixy - {element.Id}_{PatternGenerator.GetFaceUniqueId(face)}";

  /// Generates the pattern on one face and replaces the face's previous output.
  public static Outcome Generate(
    Document doc,
    UIDocument uidoc,
    Element element,
    Reference faceRef,
    Face face,
    PatternOptions options,
    Tortabex.Bim.BimRun bim,
    double areaScale,
    HashSet<string> panelKeys = null)
  {
    var host = element.Id.ToString();
    var elementName = PatternName(element, face);
    // A face reference that yields no key throws here, before any element is written.
    var faceKey = Tortabex.Bim.PixyIdentity.FaceKey(doc, faceRef);
    if (string.IsNullOrEmpty(faceKey))
      throw new InvalidOperationException(Text.Get("Err.PatternRefStale"));
    // ToList takes this snapshot before generation starts, so elements written later in the run
    // are never counted as previous output.
    var previous = (bim?.OwnedOnFace(element.UniqueId, faceKey) ?? PatternOutput.Owned(doc, element.UniqueId, faceKey)).ToList();
    var context = bim == null ? null
      : new PatternBimContext(bim, element.UniqueId, faceKey, options, areaScale);
    var digest = context?.Digest ?? PatternBimContext.SettingsDigest(options);
    var output = new PatternOutput(doc, element.UniqueId, faceKey, digest, panelKeys);
    var generator = new PatternGenerator(doc, uidoc) { Bim = context, Output = output };
    var outcome = new Outcome();
    var softFace = Tortabex.PatternLab.DepthStyles.IsSoft(options.DepthStyle) && !options.IsNativeDrawing;
    var labMode = Tortabex.PatternLab.PatternLabCatalog.IsLab(options.PatternType);
    if (options.IsNativeDrawing && face is not PlanarFace)
      // Fail loudly (no face mutation), do not silently ruin the wall.
      throw new InvalidOperationException(Text.Get("Err.NativeDrawingRequiresPlanarFace"));
    // Only a plain planar run is all-or-nothing; soft, lab and native drawing runs keep partial
    // results.
    var guardedPlanar = !softFace && !labMode && !options.IsNativeDrawing;
    // Soft faces stay on the void route even when curved.
    var surface = face is not PlanarFace && !softFace;
    if (!surface)
    {
      using var tx = new SubTransaction(doc);
      // The checkpoint is taken before the sub-transaction starts, so the BIM run can be rewound
      // together with the rollback.
      var checkpoint = bim?.Mark();
      tx.Start();
      try
      {
        var count = generator.GenerateVoidPattern(face, options, host);
        // A guarded run keeps its all-or-nothing rollback; an unguarded run
        // keeps whatever pieces it placed.
        if (count == 0 && guardedPlanar)
          throw new InvalidOperationException(Text.Get("Err.NoPatternPiecesGenerated"));
        if (tx.Commit() != TransactionStatus.Committed)
          throw new InvalidOperationException(Text.Get("Err.TransactionCommitFailed"));
      }
      catch (Exception ex) when (guardedPlanar && ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
      {
        if (tx.GetStatus() == TransactionStatus.Started && tx.RollBack() != TransactionStatus.RolledBack)
          throw;
        if (checkpoint != null)
          bim.RollbackTo(checkpoint.Value);
        // A fresh output drops the ids and report counts of the rolled-back pieces.
        output = new PatternOutput(doc, element.UniqueId, faceKey, digest, panelKeys);
        output.Report.PerformanceFallback = true;
        output.Report.Warn(Text.Get("PatternDialog.NotePerformanceWithReason") + ex.Message);
        surface = true;
      }
    }
    if (surface)
    {
      outcome.Surface = labMode
        ? generator.GenerateLabSurfacePattern(face, options, elementName)
        : new CurvedWallPatternUI(doc).GenerateSurfacePatternFromStraightOptions(
          face,
          element,
          options,
          elementName,
          Math.Max(0.1, Math.Min(1.0, areaScale)),
          context,
          output);
      output.Report.Skipped += outcome.Surface.SkippedPieceCount;
      if (outcome.Surface.MaterialAssignmentFailed)
        output.Report.MaterialFailures++;
    }

    outcome.Report = output.Report;
    outcome.Created = output.Ids.ToList();
    // An empty run leaves the previous output untouched.
    if (!outcome.Empty)
    {
      // Rerun safety: only an honest completion supersedes the previous output.
      if (previous.Count > 0 && output.Report.Failed > 0)
        throw new InvalidOperationException(Text.Get("Err.RerunOutputIncompleteKept"));
      if (bim == null)
        output.FinishUnscheduled(previous);
      else
        bim.ReplacePrevious(previous, null);
    }
    return outcome;
  }

  internal sealed class Outcome
  {
    public SurfacePatternResult Surface;
    internal PatternGenerationReport Report;
    internal List<ElementId> Created;
    public bool Empty => Created.Count == 0;
  }
}
