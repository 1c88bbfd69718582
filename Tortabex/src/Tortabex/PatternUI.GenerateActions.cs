/*
 * Applies the chosen pattern to every selected face inside one Revit transaction group. Each face
 * gets its own transaction and, when a BIM run exists, its own checkpoint, so a failed or empty
 * face is undone without touching the faces already done. Per-face outcomes feed counters and note
 * lists. After the loop, the BIM run is committed first and the group is assimilated second, and
 * only then are the status line and message boxes built from the totals. Anything thrown outside
 * the per-face handler, including a failed commit, ends the run in the outer catch with an error
 * box.
 */
using A;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Tortabex.Bim;
using Tortabex.Relations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfSlider = System.Windows.Controls.Slider;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using InvalidOperationException = System.InvalidOperationException;

namespace Tortabex;

// Pixy — generate actions for the Pattern form.
// Part of the PatternUI partial class.

public partial class PatternUI
{
    private void GeneratePattern()
    {
        try
        {
            // Both guards use the same key string and can end the method before any transaction or
            // BIM run is started, so these exits change nothing in the document.
            if (A.A.x(bva.epy.nC()))
            {
                return;
            }

            if (!A.A.w(bva.epy.nC()))
            {
                return;
            }

            using var usageScope = A.A.aH(bva.epy.nC());
            // bim may be null, and every later use goes through a null-conditional call or through
            // the checkpoint's HasValue, so the run also works without it.
            var bim = BimRun.Begin(_doc, BimTool.Pattern);
            using var group = new TransactionGroup(_doc, bva.epy.Ov());
            group.Start();

            int successCount = 0;
            int errorCount = 0;
            int emptyCount = 0;
            var noteMessages = new List<string>();
            var glazingVariants = new HashSet<string>();
            int materialAssignmentFailed = 0;
            int thicknessClampedCount = 0;
            int skippedPieceCount = 0;
            var errorDetails = new List<string>();

            foreach (var selectedFace in SelectedFaces)
            {
                // The checkpoint is null when bim is null, which is why both rollbacks below test
                // HasValue before using bim.
                var faceCheckpoint = bim?.Mark();
                try
                {
                    var element = selectedFace.HostElement;
                    var faceReference = selectedFace.FaceReference;
                    // A reference that does not resolve to a Face throws here, and the catch below
                    // counts it as an error for this face only.
                    if (element.GetGeometryObjectFromReference(faceReference) is not Autodesk.Revit.DB.Face workingFace)
                    {
                        throw new InvalidOperationException(bva.epy.OW());
                    }

                    using var transaction = new Transaction(_doc, bva.epy.OF());
                    transaction.Start();

                    // Cloning per face keeps the Element and WallId assignments out of the shared
                    // SelectedOptions and out of the next face's options.
                    var faceOptions = SelectedOptions.CloneForFace();
                    faceOptions.Element = element;
                    faceOptions.WallId = element.Id.ToString();

                    var faceArea = workingFace.Area;
                    var selectionReferenceArea = GetSelectionReferenceArea();
                    // Scales the pattern by this face's area relative to the selection's reference
                    // area; a 20 sq ft face against a 10 sq ft reference gives 2.0. A zero
                    // reference area yields infinity or NaN rather than an exception.
                    var proportionalScale = faceArea / selectionReferenceArea;

                    var outcome = PatternFaceRun.Generate(
                        _doc, _uidoc, element, faceReference, workingFace,
                        faceOptions, bim, proportionalScale, glazingVariants);
                    var surfaceResult = outcome.Surface;
                    if (outcome.Empty)
                    {
                        // Face too small for the pattern — nothing was drawn.
                        // Roll back so we don't leave behind an empty transaction.
                        transaction.RollBack();
                        if (faceCheckpoint.HasValue) bim.RollbackTo(faceCheckpoint.Value);
                        // An empty face counts neither as a success nor as an error; it only
                        // raises the empty total shown in the status line and info box.
                        emptyCount++;
                        continue;
                    }

                    // Relations: the face this pattern cut, and what it created.
                    TortabexRelations.RecordPattern(
                        _doc, element, faceReference, faceOptions,
                        proportionalScale, outcome.Created, bim != null);

                    // Relations are recorded before the commit so they share this face's
                    // transaction; a status other than Committed throws into the catch, which
                    // rolls back the BIM checkpoint.
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(bva.epy.Ow());

                    if (outcome.Report.HasNotes)
                    {
                        noteMessages.Add(outcome.Report.Summary);
                    }
                    successCount++;
                    // A success with no surface result still counts, but adds nothing to the
                    // material, thickness or skipped-piece totals.
                    if (surfaceResult != null)
                    {
                        if (surfaceResult.MaterialAssignmentFailed) materialAssignmentFailed++;
                        if (surfaceResult.ThicknessClampedToMinimum) thicknessClampedCount++;
                        skippedPieceCount += surfaceResult.SkippedPieceCount;
                    }
                }
                catch (Exception ex) when (ex is not RegenerationFailedException)
                {
                    // Revert this face's geometry so a half-built pattern doesn't linger.
                    if (faceCheckpoint.HasValue) bim.RollbackTo(faceCheckpoint.Value);
                    // The when filter lets RegenerationFailedException skip this handler, so it
                    // aborts the remaining faces and reaches the outer catch instead of being
                    // counted.
                    errorCount++;
                    errorDetails.Add(ex.Message);
                    // Continue with other walls
                }
            }

            // A BIM commit that reports any failure throws before Assimilate, so the group is
            // never merged in that case.
            var bimReport = bim?.Commit();
            if (bimReport?.Failed > 0)
                throw new InvalidOperationException(bva.epy.OX());

            if (group.Assimilate() != TransactionStatus.Committed)
                throw new InvalidOperationException(bva.epy.Ox());

            bim?.NotifyIfNeeded();
            if (successCount > 0)
            {
                // The view is refreshed only after at least one success, and refresh errors are
                // swallowed so they cannot replace a good result with the error box.
                try { _uidoc?.RefreshActiveView(); } catch { }
            }
            // The success count is always shown; the note, error and empty counts appear only when
            // nonzero, each otherwise replaced by the same filler string, and a timestamp closes
            // the line.
            _wallStatus.Text =
                $"{bva.epy.OY()}{successCount}{bva.epy.Oy()}" +
                (noteMessages.Count > 0 ? $"{bva.epy.JI()}{noteMessages.Count}{bva.epy.OZ()}" : bva.epy.cD()) +
                (errorCount > 0 ? $"{bva.epy.Gk()}{errorCount}{bva.epy.Oz()}" : bva.epy.cD()) +
                (emptyCount > 0 ? $"{bva.epy.Gk()}{emptyCount}{bva.epy.oA()}" : bva.epy.cD()) +
                $"{bva.epy.gf()}{DateTime.Now.ToString(bva.epy.gd())}";

            if (successCount > 0)
            {
                A.A.Y(bva.epy.nC());
            }

            if (emptyCount > 0)
            {
                string msg = $"{bva.epy.oa()}{emptyCount}{bva.epy.oB()}";
                _ = ModernMessageBox.Show(msg, bva.epy.nC(), MessageBoxButton.OK, MessageBoxImage.Information);
            }

            if (noteMessages.Count > 0 || materialAssignmentFailed > 0 || thicknessClampedCount > 0 || skippedPieceCount > 0)
            {
                // Keeps at most four distinct note summaries, then appends up to three count
                // lines, so the status line gains at most seven entries.
                var distinct = noteMessages
                    .Distinct()
                    .Take(4)
                    .ToList();
                if (materialAssignmentFailed > 0)
                {
                    distinct.Add($"{bva.epy.ob()}{materialAssignmentFailed}{bva.epy.oC()}");
                }
                if (thicknessClampedCount > 0)
                {
                    distinct.Add($"{bva.epy.oc()}{thicknessClampedCount}{bva.epy.oD()}");
                }
                if (skippedPieceCount > 0)
                {
                    distinct.Add($"{skippedPieceCount}{bva.epy.od()}");
                }
                if (distinct.Count > 0)
                {
                    _wallStatus.Text += $"{bva.epy.JI()}{string.Join(bva.epy.JI(), distinct)}";
                }
            }

            if (errorCount > 0)
            {
                // Lists at most five distinct error messages, while the message itself reports the
                // full error count against the number of selected faces.
                var errorSummary = string.Join(bva.epy.oE(), errorDetails.Distinct().Take(5));
                var msg = $"{errorCount}{bva.epy.hZ()}{SelectedFaces.Count}{bva.epy.oe()}{errorSummary}";
                _ = ModernMessageBox.Show(msg, bva.epy.oF(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Reached by guard-free failures such as a failed BIM or group commit or a
            // RegenerationFailedException; no counts are reported on this path.
            _ = ModernMessageBox.Show(bva.epy.of() + ex.Message, bva.epy.Jo(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
