using System.Collections.Generic;
using System.Linq;

namespace Tortabex;

/// What one generation run intended, produced, skipped and fell back on, with a
/// summary the dialog can show.
internal sealed class PatternGenerationReport
{
  internal int Requested;        // pieces generation intended
  internal int Generated;        // pieces the phases produced before writing
  internal int Created;          // output elements actually written
  internal int Skipped;          // pieces missing a material or failing a required step
  internal int Failed;           // pieces whose write failed
  internal int BooleanFailures;  // cutter/void boolean or split failures
  internal int MaterialFailures; // output committed without a material
  internal int FamilyFailures;   // chosen family unusable, pieces fell back to generic output
  internal bool PerformanceFallback; // surface route substituted after the guarded run failed
  internal bool LowDetail;       // low-fidelity fallback ran (no failure)
  internal int RetainedOutputs;  // previous outputs kept instead of deleted
  private readonly HashSet<string> warnings = new();

  internal void Warn(string text)
  {
    // At most 12 distinct warnings are kept and traced; later ones are dropped without notice.
    if (warnings.Count >= 12) return;
    // A duplicate text is neither stored again nor traced again.
    if (warnings.Add(text)) System.Diagnostics.Trace.TraceWarning("[Pixy] " + text);
  }

  /// <summary>
  /// Boolean and family failures alone do not raise HasNotes; they show only through warnings or
  /// the summary.
  /// </summary>
  internal bool HasNotes => warnings.Count > 0 || PerformanceFallback || LowDetail
    || Skipped + Failed + MaterialFailures > 0;

  /// <summary>
  /// The first warning is appended only when no other failure note applies, e.g. Created 5,
  /// Requested 6, Skipped 1 gives "5 created; generated 5/6 (Skipped 1, Failed 0)" plus that
  /// warning.
  /// </summary>
  internal string Summary => $"{Created} created; generated {Generated}/{Requested} (Skipped {Skipped}, Failed {Failed})"
    + (PerformanceFallback ? Text.Get("PatternReport.Performance") : null)
    + (LowDetail ? Text.Get("PatternReport.LowDetail") : null)
    + (FamilyFailures > 0 ? Text.Get("PatternReport.FamiliesEmbeddedGeneric") : null)
    + (MaterialFailures > 0 ? Text.Get("PatternReport.MaterialsEmpty") : null)
    + (warnings.Count > 0 && !PerformanceFallback && FamilyFailures + MaterialFailures + Failed == 0 ? warnings.First() : null);
}
