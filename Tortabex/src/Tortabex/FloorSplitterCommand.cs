/*
 * Splits Revit floors along horizontal model lines that the user picks, replacing each floor with
 * one new floor per resulting region. Execute opens a lifecycle attempt and gives ExecuteInternal
 * to ToolManager.ExecuteTool. ExecuteInternal takes the picked floors and curves, flattens the
 * curves into NetTopologySuite line strings and merges them. It then splits each floor's profile
 * into polygons, creates and verifies the replacement floors, and deletes the original. Each floor
 * runs in its own sub-transaction inside one outer transaction. The attempt is reported as
 * AwaitingSelection, then Running, then Completed, Failed or Cancelled, and it is disposed when
 * ExecuteInternal ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using NetTopologySuite.Operation.Linemerge;
using NetTopologySuite.Operation.Polygonize;
using NetTopologySuite.Operation.Union;
using Tortabex;

namespace Tortabex;

[Transaction(TransactionMode.Manual)]
public class FloorSplitterCommand : IExternalCommand {
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
        // Declared outside the try so the catch can still report through it, if CommandEntered
        // returned before the exception.
        Pet.InteractiveToolLifecycle.Attempt? attempt = null;
        try {
            attempt = Pet.InteractiveToolLifecycle.CommandEntered(
                RevitString.FloorSplitWorkflow,
                commandData.Application.ActiveUIDocument.Document);

            // Returns Succeeded only when ExecuteTool reports completion; attempt.Failed is passed
            // as a method-group callback.
            bool completed = ToolManager.ExecuteTool(
                RevitString.FloorSplitterTool,
                commandData.Application.ActiveUIDocument,
                commandData.Application.ActiveUIDocument.Document,
                (ui, doc) => ExecuteInternal(ui, doc, attempt),
                attempt.Failed);
            if (!completed) {
                attempt.Failed(RevitString.FloorSplitToolNoResult);
            }
            return completed ? Result.Succeeded : Result.Failed;
        } catch (Exception ex) {
            attempt?.Failed(RevitString.FloorSplitWorkflowFailed);
            // An exception from setup or from ExecuteTool becomes Result.Failed, with its text
            // placed in Revit's message.
            message = ex.Message;
            return Result.Failed;
        }
    }

    private void ExecuteInternal(UIDocument? uidoc, Document doc, Pet.InteractiveToolLifecycle.Attempt attempt) {
        // Disposes the attempt on every return path of this method, including the early returns.
        using (attempt) {
            try {
                // Stops if the document is no longer valid or is no longer the active one; a
                // missing active document counts as changed through the ?? false.
                if (!doc.IsValidObject ||
                    !(uidoc!.Application.ActiveUIDocument?.Document?.Equals(doc) ?? false)) {
                    attempt.Failed(RevitString.FloorSplitDocumentChanged);
                    return;
                }

                List<Curve> curves = new List<Curve>();
                List<Floor> floors = new List<Floor>();

                try {
                    FloorAndCurveSelectionFilter selectionFilter = new FloorAndCurveSelectionFilter();
                    attempt.AwaitingSelection();
                    // The filter admits floors and every CurveElement, but only ModelCurve is kept
                    // below, so other curve elements are dropped without notice.
                    IList<Reference> references = uidoc!.Selection.PickObjects(
                        ObjectType.Element,
                        selectionFilter,
                        RevitString.FloorSplitOperationPrompt);

                    foreach (var reference in references) {
                        var element = doc.GetElement(reference);
                        if (element is Floor floor) {
                            floors.Add(floor);
                            continue;
                        }

                        if (element is ModelCurve modelCurve) {
                            var geometryCurve = modelCurve.GeometryCurve;
                            if (geometryCurve != null) {
                                curves.Add(geometryCurve);
                            }
                        }
                    }

                    // Floors are checked before curves, so a selection holding neither reports the
                    // missing floor.
                    if (floors.Count == 0) {
                        attempt.Failed(RevitString.FloorSplitNoFloor);
                        _ = ModernMessageBox.Show(RevitString.FloorSplitNoFloorDetail, RevitString.ToolName, icon: System.Windows.MessageBoxImage.Error);
                        return;
                    }

                    if (curves.Count == 0) {
                        attempt.Failed(RevitString.FloorSplitNoCurve);
                        _ = ModernMessageBox.Show(RevitString.FloorSplitNoCurveDetail, RevitString.ToolName, icon: System.Windows.MessageBoxImage.Error);
                        return;
                    }
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                    attempt.Cancelled(RevitString.FloorSplitOperationCanceled);
                    return;
                }

                attempt.Running();

                // The limits count floors before duplicates are removed; the throw reaches the
                // outermost catch and is shown as an error.
                if (floors.Count > 250 ||
                    curves.Count > 1000) {
                    throw new InvalidOperationException(RevitString.FloorSplitSelectionTooLarge);
                }

                LineMerger merger = new LineMerger();
                List<NetTopologySuite.Geometries.LineString> snapshots = new List<NetTopologySuite.Geometries.LineString>();
                foreach (Curve curve in curves) {
                    // A curve whose tessellated points vary in Z by more than VertexTolerance is
                    // rejected; the others are projected to XY by dropping Z.
                    var points = curve.Tessellate();
                    if (points.Max(p => p.Z) - points.Min(p => p.Z) >
                        doc.Application.VertexTolerance) {
                        throw new InvalidOperationException(RevitString.FloorSplitNonHorizontalSplit);
                    }

                    var line = FloorProfile.Factory.CreateLineString(points
                        .Select(p => new NetTopologySuite.Geometries.Coordinate(p.X, p.Y))
                        .ToArray());
                    // Rejects a self-crossing line, one no longer than ShortCurveTolerance, or one
                    // equal to an earlier line in either direction. One bad curve aborts the whole
                    // command before any transaction starts.
                    if (!line.IsSimple ||
                        line.Length <= doc.Application.ShortCurveTolerance ||
                        snapshots.Any(l => l.EqualsTopologically(line))) {
                        throw new InvalidOperationException(RevitString.FloorSplitInvalidSplitLine);
                    }
                    snapshots.Add(line);
                    merger.Add(line);
                }

                // Line strings that share endpoints are joined, so a chain of curves returning to
                // its start becomes one closed ring and takes the hole branch below.
                var mergedLines = merger
                    .GetMergedLineStrings()
                    .Cast<NetTopologySuite.Geometries.LineString>()
                    .ToList();
                List<string> failures = new List<string>();
                int convertedFloors = 0;
                int replacementFloors = 0;
                int lineColumns = 0;
                Transaction outerTransaction = new Transaction(doc, RevitString.FloorSplitTransaction);

                try {
                    outerTransaction.Start();
                    // Removing duplicates by Id stops a floor picked twice from being split twice.
                    foreach (var floor in floors
                                 .DistinctBy(f => f.Id)
                                 .ToList()) {
                        var sourceFloorId = floor.Id;
                        using (SubTransaction operation = new SubTransaction(doc)) {
                            operation.Start();
                            try {
                                // WHY: one floor equals one geometry operation. A failed operation must not leave rollback debt for a successful floor.
                                var profile = FloorProfile.Read(floor);
                                // expected starts as the floor region and loses the polygon of
                                // each closed ring that lies inside it.
                                NetTopologySuite.Geometries.Geometry expected = profile.Region;
                                List<NetTopologySuite.Geometries.Geometry> accepted = [];
                                int lineColumnCount = 0;
                                foreach (var lineString in mergedLines) {
                                    if (profile.Region.Intersects(lineString)) {
                                        if (lineString.IsClosed) {
                                            var polygon = FloorProfile.Factory.CreatePolygon(lineString.Coordinates);
                                            // A ring must form a valid polygon, lie inside the
                                            // current expected region and not touch its boundary.
                                            // A ring overlapping an earlier hole therefore fails,
                                            // because that area is already gone.
                                            if (!polygon.IsValid ||
                                                !expected.Contains(polygon) ||
                                                expected.Boundary.Intersects(lineString)) {
                                                throw new InvalidOperationException(RevitString.FloorSplitInvalidClosedLine);
                                            }
                                            expected = expected.Difference(polygon);
                                            lineColumnCount++;
                                            continue;
                                        }
                                        accepted.Add(lineString);
                                    }
                                }
                                // With no open lines, the pieces are just the polygons of
                                // expected, for example the floor with its holes cut out.
                                List<NetTopologySuite.Geometries.Polygon> pieces =
                                    FloorProfile.Polygons(expected).ToList();
                                if (accepted.Count > 0) {
                                    // The union nodes the open lines and the boundary at their
                                    // crossings for the polygonizer. Faces whose interior point
                                    // lies outside expected, such as filled holes, are dropped. A
                                    // rectangle crossed fully by one line gives two pieces; a line
                                    // that stops short adds none.
                                    accepted.Add(expected.Boundary);
                                    Polygonizer polygonizer = new Polygonizer();
                                    polygonizer.Add(UnaryUnionOp.Union(accepted));
                                    pieces = polygonizer
                                        .GetPolygons()
                                        .Cast<NetTopologySuite.Geometries.Polygon>()
                                        .Where(piece => expected.Covers(piece.InteriorPoint))
                                        .ToList();
                                }
                                pieces = FloorProfile.Buildable(pieces, doc.Application.ShortCurveTolerance);
                                // Zero pieces, or more than 2000, ends this floor with a failure.
                                if (pieces.Count == 0 ||
                                    pieces.Count > 2000) {
                                    throw new InvalidOperationException(RevitString.FloorSplitNoCandidate);
                                }
                                // Without holes, the split must raise the polygon count. A single
                                // rectangle whose line stops short still yields one piece, and one
                                // is not more than one, so it fails.
                                if (lineColumnCount == 0 &&
                                    pieces.Count <= FloorProfile.Polygons(profile.Region).Count()) {
                                    throw new InvalidOperationException(RevitString.FloorSplitNoEffectiveSplit);
                                }
                                FloorProfile.CheckRegion(expected, UnaryUnionOp.Union(pieces.Cast<NetTopologySuite.Geometries.Geometry>().ToList()));
                                // The tolerance is the larger of 1e-7 and a millionth of the area:
                                // an expected area of 500 allows a difference of 0.0005.
                                if (Math.Abs(pieces.Sum(r => r.Area) - expected.Area) >
                                    Math.Max(1e-7, expected.Area * 1e-6)) {
                                    throw new InvalidOperationException(RevitString.FloorSplitMissed);
                                }

                                List<Floor> replacements = [];
                                // The floor's native curves and all picked curves go to every
                                // Create call, not only the curves touching this piece.
                                var allCurves = profile.Native.Concat(curves).ToList();
                                foreach (var piece in pieces) {
                                    var replacement = FloorProfile.Create(
                                        doc,
                                        piece,
                                        floor.GetTypeId(),
                                        profile.Level,
                                        profile.Offset,
                                        profile.Structural,
                                        allCurves);
                                    FloorProfile.CopyProperties(floor, replacement);
                                    replacements.Add(replacement);
                                }
                                // Regenerates so the replacements are read back with current
                                // geometry; pieces[i] pairs with replacements[i] because both
                                // lists are filled in the same order.
                                doc.Regenerate();
                                for (int i = 0; i < pieces.Count; i++) {
                                    FloorProfile.CheckRegion(pieces[i], FloorProfile.Read(replacements[i]).Region);
                                }

                                FloorProfile.DeleteVerified(doc, new List<Floor> { floor }, replacements);

                                // A commit that does not finish throws into the catch, so this
                                // floor is recorded as failed.
                                if (operation.Commit() != TransactionStatus.Committed) {
                                    throw new InvalidOperationException(RevitString.FloorSplitRollback);
                                }

                                // Counters change only after a successful commit, so failed floors
                                // add nothing.
                                convertedFloors++;
                                replacementFloors += replacements.Count;
                                lineColumns += lineColumnCount;
                            } catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) {
                                // WHY: regeneration failures are left to the outer guard and Revit's own rollback path.
                                if (operation.GetStatus() == TransactionStatus.Started) {
                                    operation.RollBack();
                                }
                                // Uses the Id captured before the sub-transaction started.
                                failures.Add(RevitString.FormatFloorSplitFloorFailure(sourceFloorId, ex.Message));
                            }
                        }
                    }
                    // If no floor was converted, the outer transaction is rolled back rather than
                    // committed with no change.
                    if (convertedFloors == 0) {
                        outerTransaction.RollBack();
                    } else if (outerTransaction.Commit() != TransactionStatus.Committed) {
                        throw new InvalidOperationException(RevitString.FloorSplitTransactionRollback);
                    }

                    string summary = RevitString.FormatFloorSplitSummary(
                        convertedFloors,
                        replacementFloors,
                        lineColumns,
                        failures.Count);
                    if (failures.Count > 0) {
                        // Only the first eight failures are listed; the summary's count still
                        // gives the total.
                        summary += RevitString.FloorSplitFailurePrefix + string.Join(RevitString.FloorSplitFailurePrefix, failures.Take(8));
                    }
                    // One converted floor is enough to report completion, even if other floors
                    // failed.
                    if (convertedFloors > 0) {
                        attempt.Completed(summary);
                    } else {
                        attempt.Failed(summary);
                    }
                    _ = ModernMessageBox.Show(summary, RevitString.FloorSplitterTool, icon: System.Windows.MessageBoxImage.Information);
                } finally {
                    outerTransaction?.Dispose();
                }
            } catch (Exception ex) {
                attempt.Failed(RevitString.FloorSplitFailed);
                _ = ModernMessageBox.Show(RevitString.FloorSplitErrorPrefix + ex.Message,
                    RevitString.ToolName,
                    icon: System.Windows.MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Nested selection filter that admits floors only and accepts any reference.
    /// </summary>
    public class FloorSelectionFilter : ISelectionFilter {
        public bool AllowElement(Element elem) {
            return elem is Floor;
        }

        public bool AllowReference(Reference reference, XYZ position) {
            return true;
        }
    }
}

/// <summary>
/// Admits every CurveElement but accepts no sub-element reference.
/// </summary>
public class CurveSelectionFilter : ISelectionFilter {
    public bool AllowElement(Element elem) {
        return elem is CurveElement;
    }

    public bool AllowReference(Reference reference, XYZ position) {
        return false;
    }
}

/// <summary>
/// The filter used by ExecuteInternal's pick, admitting both floors and curve elements.
/// </summary>
public class FloorAndCurveSelectionFilter : ISelectionFilter {
    public bool AllowElement(Element elem) {
        return elem is Floor || elem is CurveElement;
    }

    public bool AllowReference(Reference reference, XYZ position) {
        return true;
    }
}
