/*
 * Runs the Floor Filler command, which fills an area bounded by picked lines with one floor per
 * rectangular tile. The user first chooses a floor type, tile size, spacing and rotation in a
 * dialog. The area comes from the chained loops of the picked lines, and FloorTileLayout.Compute
 * cuts the tiles to that area. The pieces are created inside one transaction. After a regenerate,
 * each floor is read back and compared with its planned piece by index, so pieces and floors must
 * stay in the same order. Any exception rolls the transaction back and is shown to the user.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Linq;
using NetTopologySuite.Geometries;

namespace Tortabex
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FloorFillerCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                // ExecuteInternal handles its own exceptions, so this catch only sees errors
                // raised outside it, such as a missing active document.
                return ToolManager.ExecuteTool("Floor Filler", 
                    commandData.Application.ActiveUIDocument,
                    commandData.Application.ActiveUIDocument.Document,
                    this.ExecuteInternal)
                    ? Result.Succeeded 
                    : Result.Failed;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        void ExecuteInternal(UIDocument uidoc, Document doc)
        {
            try
            {
                // Get list of floor types
                List<FloorType> allFloorTypes = GetAllFloorTypes(doc);
                // With no floor types the dialog would have nothing to offer, so the command stops
                // before showing it.
                if (allFloorTypes.Count == 0)
                {
                    TaskDialog.Show("Floor Filler", "No floor types were found in the project.");
                    return;
                }

                // ウィンドウを表示
                var window = new FloorFillerWindow(allFloorTypes);
                bool? dialogResult = window.ShowDialog();
                // The dialog result is null or false when the dialog is closed or cancelled; in
                // both cases nothing is created.
                if (dialogResult != true) return;

                // Values entered by the user are in metres.
                double width = window.TileWidth, height = window.TileHeight;
                var ft = window.SelectedFloorType.Id;
                // One spacing value is used for both grid directions.
                double spacingX = window.Spacing, spacingY = window.Spacing;

                // The angle is in degrees and is not converted, because Compute converts degrees
                // to radians itself.
                double angle = window.RotationAngle;

                // Convert to Revit internal length (feet) and check the limits.
                width = UnitConverter.ConvertToFeet(width, UnitType.Meters);
                height = UnitConverter.ConvertToFeet(height, UnitType.Meters);
                spacingX = UnitConverter.ConvertToFeet(spacingX, UnitType.Meters);
                spacingY = UnitConverter.ConvertToFeet(spacingY, UnitType.Meters);

                // The limits apply in feet after conversion, so 0.01 ft is about 3 mm and 1000 ft
                // is 304.8 m. Spacing is not checked here, but Compute rejects negative or
                // non-finite gaps.
                if (width < 0.01 || width > 1000.0)
                {
                    TaskDialog.Show("Floor Filler", string.Format("Tile Width is out of range.: {0} {1} ({2} ft, allowed {3} - {4} ft)",
                        window.TileWidth, "m", width, 0.01, 1000.0)); return;
                }
                if (height < 0.01 || height > 1000.0)
                {
                    TaskDialog.Show("Floor Filler", string.Format("Tile height out of value range.: {0} {1} ({2} ft, allowed {3} - {4} ft)",
                        window.TileHeight, "m", height, 0.01, 1000.0)); return;
                }

                IList<Curve> selectedCurves;

                try
                {
                    // Only lines may be picked.
                    var selectionFilter = new LineSelectionFilter();
                    // Cancelling the pick raises OperationCanceledException, which the catch below
                    // treats as a quiet exit.
                    var references = uidoc.Selection.PickObjects(
                        ObjectType.Element,
                        selectionFilter,
                        "Select 1 or more lines that define the area.:"
                    );

                    selectedCurves = new List<Curve>();
                    foreach (var reference in references)
                    {
                        Element element = doc.GetElement(reference);
                        // Elements that yield no curve are skipped, so the count check below
                        // counts only usable curves.
                        Curve curve = GetCurveFromElement(element);
                        if (curve != null)
                        {
                            selectedCurves.Add(curve);
                        }
                    }

                    if (selectedCurves.Count < 1)
                    {
                        TaskDialog.Show("Floor Filler", "End point arrow / long at least 1 line are required f.");
                        return;
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return;
                }

                // This vertex tolerance is used for chaining the loops, for the horizontal check
                // and for the offset check after creation.
                double tolerance = doc.Application.VertexTolerance;

                // Chain the curves into closed loops and build the plan region from them.
                var loops = Tortabex.Tools.PlanRegion.Chain(selectedCurves, tolerance);
                var region = Tortabex.Tools.PlanRegion.FromLoops(loops, tolerance);

                var endpoints = loops.SelectMany(l => l).ToList();

                // Use the active view's level, otherwise the level closest to the plane of the lines.
                double planeZ = endpoints[0].Z;

                // GenLevel is null for views without a level. In that case the level whose
                // elevation is closest to the plane is used, with ties broken by the smaller id.
                // For example, with levels at 0 ft and 10 ft and the plane at 4 ft, the level at 0
                // ft is chosen.
                var level = doc.ActiveView.GenLevel
                    ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => Math.Abs(l.ProjectElevation - planeZ))
                        .ThenBy(l => l.Id.Value)
                        .FirstOrDefault()
                    ?? throw new InvalidOperationException("No level is found in the document.");

                // All loop points must lie on one horizontal plane.
                if (endpoints.Any(p => Math.Abs(p.Z - planeZ) > tolerance))
                    throw new InvalidOperationException("The loop boundary contains a non-horizontal boundary and cannot be used to layout tiles. Please select only a line that is a horizontal face.");

                // Compute returns the clipped tile polygons and the number of grid cells tried;
                // Buildable then gets the document's short-curve tolerance.
                var pieces = FloorProfile.Buildable(
                    FloorTileLayout.Compute(region.Area, width, height, spacingX, spacingY, angle, out int candidates), 
                    doc.Application.ShortCurveTolerance);
                if (pieces.Count == 0)
                    throw new InvalidOperationException("There is no target area that contains the entire tile. Please increase the area of the face or move the tile.");

                // Create one floor per tile.
                var floors = new List<Floor>();
                // The floors are hosted on the level and offset to the plane of the lines. For
                // example, a plane at 12 ft over a level at 10 ft gives an offset of 2 ft.
                double level_dZ = planeZ - level.ProjectElevation;

                // If anything throws before Commit, disposing the transaction rolls it back, so no
                // partial set of floors remains.
                using (var tx = new Transaction(doc, "Floor Filler"))
                {
                    tx.Start();
                    var region_Line = selectedCurves.ToList();
                    foreach (var piece in pieces)
                        floors.Add(FloorProfile.Create(doc, piece, ft, level.Id, level_dZ, 
                            false,
                            region_Line));

                    // Check the created floors against the planned tiles before committing.
                    doc.Regenerate();
                    // floors[i] belongs to pieces[i] because both lists are filled in the same
                    // order by the loop above.
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var created = FloorProfile.Read(floors[i]);
                        FloorProfile.CheckRegion(pieces[i], created.Region);
                        // A floor on the wrong level, or with an offset that differs by more than
                        // the tolerance, aborts the whole transaction.
                        if (created.Level != level.Id || Math.Abs(created.Offset - level_dZ) > tolerance)
                            throw new InvalidOperationException("The Offset and Heigh timber of the generated faulty partition stellerom. Check your Revit version.");
                    }
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Failed to commit faulty trying to commit the transaction.");

                    // The floors are already committed at this point, so a failed journal write is
                    // ignored rather than reported as an error.
                    try
                    {
                        doc.Application.WriteJournalComment(
                            $"Floor Filler [LayoutRule] Generated {floors.Count} / {candidates} / " +
                            $"Layout detected regions of {loops.Count} count. Fixed size tiles that keep the standard.", true);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here, after the using block has already rolled back any
                // uncommitted transaction.
                ModernMessageBox.Show(
                    "Error: " + ex.Message,
                    "Floor Filler",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );
            }
        }

        // Get all floor types 
        private List<FloorType> GetAllFloorTypes(Document doc)
        {
            List<FloorType> floorTypes = new List<FloorType>();

            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FloorType));

            foreach (FloorType floorType in collector)
            {
                floorTypes.Add(floorType);
            }

            // Sorting by name gives the dialog a stable order; OrderBy is stable, so equal names
            // keep the collector's order.
            return floorTypes.OrderBy(x => x.Name).ToList();
        }

        // Get Curve from model line or detail line
        private Curve GetCurveFromElement(Element element)
        {
            // ModelCurve derives from CurveElement, so both branches return GeometryCurve. Other
            // elements fall back to a curve location, and anything else yields null, which the
            // caller skips.
            if (element is ModelCurve modelCurve)
            {
                return modelCurve.GeometryCurve;
            }
            if (element is CurveElement curveElement)
            {
                return curveElement.GeometryCurve;
            }
            if (element.Location is LocationCurve locationCurve)
            {
                return locationCurve.Curve;
            }

            return null;
        }
    }
}
