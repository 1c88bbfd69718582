using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex;

/// Writes pattern pieces as family instances when a family is requested and
/// available, else as Generic Models DirectShapes, and records what was written
/// for ownership.
internal sealed class PatternOutput
{
  private readonly Document doc;
  private readonly string host, face, digest;
  private readonly Tortabex.Bim.BimTool tool;
  /// <summary>
  /// Role and slot are kept per element so FinishUnscheduled can rebuild each piece's logical key.
  /// </summary>
  private readonly List<(Element, string Role, string Slot)> written = [];
  internal readonly PatternFamilyOutput Families;
  internal readonly PatternGenerationReport Report = new();

  internal PatternOutput(Document doc, string host, string face, string digest,
    HashSet<string> panelKeys, Tortabex.Bim.BimTool tool = Tortabex.Bim.BimTool.Pattern)
  {
    this.doc = doc; this.tool = tool;
    this.host = host;
    this.face = face;
    this.digest = digest;
    // The family output shares this Report, so its failures are counted in the same totals.
    Families = new PatternFamilyOutput(doc, Report, panelKeys, tool.ToString());
  }

  /// Ids of the elements written so far.
  internal IEnumerable<ElementId> Ids => written.Select(p => p.Item1.Id);

  /// Writes one piece inside the caller's transaction and tracks it.
  internal Element Write(PatternPiece piece, string name, bool family = false)
  {
    var element = Create(piece, name, family);
    Track(element, piece);
    return element;
  }

  /// Writes one piece in its own sub-transaction; a failure is rolled back,
  /// counted and reported instead of thrown.
  internal Element TryWrite(PatternPiece piece, string name,
    bool family = false)
    => TryWrite(piece, name, out _, family);

  internal Element TryWrite(PatternPiece piece, string name,
    out string failure, bool family = false)
  {
    failure = null;
    using var tx = new SubTransaction(doc);
    // A sub-transaction that cannot open is thrown rather than counted, since no piece could be
    // written.
    if (tx.Start() != TransactionStatus.Started)
      throw new InvalidOperationException(Text.Get("PatternOutput.ChildOpenFailed"));
    Element element;
    try
    {
      element = Create(piece, name, family);
      if (tx.Commit() != TransactionStatus.Committed)
        throw new InvalidOperationException(Text.Get("Err.PatternChildWriteCommit"));
    }
    catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
    {
      // Rollback failure rethrows because continuing would leave an uncommitted sub-transaction
      // open.
      if (tx.GetStatus() == TransactionStatus.Started && tx.RollBack() != TransactionStatus.RolledBack)
        throw;
      failure = ex.Message;
      Report.Failed++;
      Report.Warn(tool + " " + ex.Message);
      return null;
    }
    // Tracking happens only after commit, so rolled-back pieces never appear in Ids or Created.
    Track(element, piece);
    return element;
  }

  /// Places the piece as a family instance when asked and possible, else
  /// creates a named Generic Models DirectShape from its geometry.
  private Element Create(PatternPiece piece, string name, bool family)
  {
    // A null from Families.Place falls back to a DirectShape, so every call creates an element or
    // throws.
    var element = family ? Families.Place(piece) : null;
    if (element == null)
    {
      var shape = DirectShape.CreateElement(doc,
        new ElementId(BuiltInCategory.OST_GenericModel));
      shape.SetShape(piece.Geometry);
      shape.Name = name;
      element = shape;
    }
    return element;
  }

  internal void Track(Element element, PatternPiece piece)
  {
    written.Add((element, piece.Role, piece.Slot));
    Report.Created++;
  }

  /// Elements on this face recorded as owned by the tool for the given host;
  /// detached ones are left out.
  internal static IEnumerable<ElementId> Owned(Document doc, string host, string face,
    Tortabex.Bim.BimTool tool = Tortabex.Bim.BimTool.Pattern)
    => string.IsNullOrEmpty(face) ? []
      : Tortabex.Bim.ZalnoNiaStorage.AllOwned(doc).Where(e =>
      {
        var rec = Tortabex.Bim.ZalnoNiaStorage.ReadOwn(e);
        return rec != null && !rec.Detached && rec.HostUniqueId == host
          && rec.Tool == Tortabex.Bim.BimTools.DisplayName(tool)
          && Tortabex.Bim.ZalnoNiaStorage.DecodeExtra(rec.Extra).TryGetValue("face", out var f)
          && f == face;
      }).Select(e => e.Id);

  /// Without a BIM run: writes ownership records for the new output, reusing the
  /// ids of claimed previous elements, detaches modified ones and deletes the
  /// claimed previous output.
  internal void FinishUnscheduled(IList<ElementId> previous)
  {
    // Regeneration precedes classification and fingerprinting so both see current geometry.
    doc.Regenerate();
    var run = Tortabex.Bim.PixyIdentity.NewRunId();
    var inherited = new Dictionary<string, string>();
    var removable = new HashSet<ElementId>();
    foreach (var id in previous)
    {
      var element = doc.GetElement(id);
      // Elements not claimed are retained; only modified ones are detached, the rest keep their
      // records.
      var verdict = Tortabex.Bim.PixyOwnership.Classify(element, tool, null,
        out var rec);
      if (verdict == Tortabex.Bim.PixyOwnership.Verdict.Remove)
      {
        removable.Add(id);
        if (rec.LogicalKey != null)
          inherited[rec.LogicalKey] = rec.PixyElementId;
        continue;
      }
      if (verdict == Tortabex.Bim.PixyOwnership.Verdict.KeepModified)
        Tortabex.Bim.PixyOwnership.Detach(element, rec);
      Report.RetainedOutputs++;
      Report.Warn(Text.Get("PatternOutput.PreviousReferenceDetached"));
    }
    foreach (var (element, role, slot) in written)
    {
      // Slotless pieces omit the digest, so their key survives a settings change; slotted keys
      // change with the settings.
      var key = string.IsNullOrEmpty(slot)
        ? Tortabex.Bim.PixyIdentity.LogicalKey(tool.ToString(), host, face, role)
        : Tortabex.Bim.PixyIdentity.LogicalKey(tool.ToString(), host, face, role, digest, slot);
      Tortabex.Bim.ZalnoNiaStorage.Write(element,
        new Tortabex.Bim.PixyOwnershipRecord
        {
          ElementUniqueId = element.UniqueId,
          PixyElementId = inherited.TryGetValue(key, out var known)
            ? known : Tortabex.Bim.PixyIdentity.NewPixyElementId(),
          RunId = run, SchemaVersion = 2,
          Tool = Tortabex.Bim.BimTools.DisplayName(tool), Role = role, HostUniqueId = host, LogicalKey = key,
          Fingerprint = Tortabex.Bim.BimQuantities.CurrentFingerprint(element),
          Extra = Tortabex.Bim.ZalnoNiaStorage.EncodeExtra(
            new Dictionary<string, string> { ["face"] = face })
        });
    }
    // Delete can cascade to dependent elements; any extra id means something outside the claimed
    // output would go, so the call throws and the caller's transaction can undo it.
    if (removable.Count > 0 && doc.Delete([.. removable]).Any(id => !removable.Contains(id)))
      throw new InvalidOperationException(
        Text.Get("PatternOutput.PreviousReferenceNotRemoved"));
  }
}
