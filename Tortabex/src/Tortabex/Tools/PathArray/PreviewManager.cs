/*
 * Draws temporary markers in one Revit view as detail curves: a cross at each array point and,
 * when angles are supplied, an arrow along the tangent at that point. ShowPreview builds plain
 * lines with the two private geometry helpers, turns each into a detail curve inside its own
 * transaction and records the new ids. ClearPreview deletes those recorded ids in a second
 * transaction. The id list and the active flag are the shared state between the two calls, and
 * ShowPreview clears an active preview before drawing a new one.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex.Tools.PathArray
{
    /// <summary>
    /// Manages preview elements in Revit (detail curves used as markers).
    /// Provides visual feedback for the array positions.
    /// </summary>
    public class PreviewManager
    {
        /// <summary>
        /// Document in which markers are created and later deleted.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Detail curves belong to a single view, so markers appear only in this view.
        /// </summary>
        private View _view;
        /// <summary>
        /// Ids of the detail curves created by ShowPreview; ClearPreview deletes exactly these and
        /// then empties the list.
        /// </summary>
        private List<ElementId> _previewElements;
        /// <summary>
        /// Set when ShowPreview reaches its commit and reset by ClearPreview; ShowPreview checks it
        /// to remove earlier markers first.
        /// </summary>
        private bool _previewActive;

        public PreviewManager(Document doc, View view)
        {
            _doc = doc;
            _view = view;
            _previewElements = new List<ElementId>();
            _previewActive = false;
        }

        /// <summary>
        /// Creates cross lines centered at a point.
        /// </summary>
        private List<Line> CreateCrossAtPoint(XYZ point, double size = 1.0)
        {
            var result = new List<Line>();
            // Each arm reaches half the size either side of the point, e.g. size 1.0 at (10,5,0)
            // gives lines (9.5,5,0)-(10.5,5,0) and (10,4.5,0)-(10,5.5,0), both at the point's Z.
            double halfSize = size / 2;

            // Line.CreateBound throws when the endpoints are closer than Revit's tolerance, e.g.
            // size 0, so the catch returns whatever lines were built, possibly none.
            try
            {
                var p1a = new XYZ(point.X - halfSize, point.Y, point.Z);
                var p2a = new XYZ(point.X + halfSize, point.Y, point.Z);
                result.Add(Line.CreateBound(p1a, p2a));

                var p1b = new XYZ(point.X, point.Y - halfSize, point.Z);
                var p2b = new XYZ(point.X, point.Y + halfSize, point.Z);
                result.Add(Line.CreateBound(p1b, p2b));
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Creates a direction arrow at a point showing tangent angle.
        /// Returns list of Lines that form an arrow.
        /// </summary>
        private List<Line> CreateDirectionArrow(XYZ point, double angleDegrees, double size = 1.5)
        {
            var result = new List<Line>();

            try
            {
                // Arrow shaft
                double shaftAngle = angleDegrees * System.Math.PI / 180.0;
                // The angle is measured counterclockwise from +X in the XY plane, e.g. 90 degrees
                // and size 1.5 at the origin ends near (0,1.5,0).
                var arrowEnd = new XYZ(
                    point.X + size * System.Math.Cos(shaftAngle),
                    point.Y + size * System.Math.Sin(shaftAngle),
                    point.Z
                );
                result.Add(Line.CreateBound(point, arrowEnd));

                // Arrow head (two lines forming a V)
                double headSize = size * 0.3;
                // Each head line turns 150 degrees from the shaft, i.e. 30 degrees off the
                // reversed shaft; for angle 0 and size 1.5 the heads end near (1.11,0.225) and
                // (1.11,-0.225).
                double headAngle1 = shaftAngle + System.Math.PI * 5.0 / 6.0; // 30 degrees back
                double headAngle2 = shaftAngle - System.Math.PI * 5.0 / 6.0; // -30 degrees back

                var head1 = new XYZ(
                    arrowEnd.X + headSize * System.Math.Cos(headAngle1),
                    arrowEnd.Y + headSize * System.Math.Sin(headAngle1),
                    point.Z
                );
                result.Add(Line.CreateBound(arrowEnd, head1));

                var head2 = new XYZ(
                    arrowEnd.X + headSize * System.Math.Cos(headAngle2),
                    arrowEnd.Y + headSize * System.Math.Sin(headAngle2),
                    point.Z
                );
                result.Add(Line.CreateBound(arrowEnd, head2));
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Shows preview elements for array points with direction arrows
        /// </summary>
        public void ShowPreview(List<XYZ> points, List<double>? tangentAngles = null, double markerSize = 1.0)
        {
            if (_previewActive)
            {
                // ClearPreview runs and commits its own transaction, so it must finish before this
                // one starts.
                ClearPreview();
            }

            using (Transaction trans = new Transaction(_doc, "Preview"))
            {
                trans.Start();

                try
                {
                    // Determine host for the preview sketch plane
                    SketchPlane sketchPlane = null;
                    if (_view is ViewPlan viewPlan)
                    {
                        var level = viewPlan.GenLevel;
                        if (level != null)
                        {
                            sketchPlane = SketchPlane.Create(_doc, level.Id);
                        }
                    }

                    if (sketchPlane == null)
                    {
                        // Fallback - generic plane at XY plane (z=0)
                        var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero);
                        sketchPlane = SketchPlane.Create(_doc, plane);
                    }

                    // Create cross markers at each point
                    for (int i = 0; i < points.Count; i++)
                    {
                        var point = points[i];

                        // Create cross marker
                        var crossLines = CreateCrossAtPoint(point, markerSize);
                        foreach (var line in crossLines)
                        {
                            try
                            {
                                // A line that fails to become a detail curve is skipped by the
                                // inner catch, so one bad marker does not stop the rest.
                                var detailCurve = _doc.Create.NewDetailCurve(_view, line);
                                if (detailCurve != null)
                                {
                                    _previewElements.Add(detailCurve.Id);
                                }
                            }
                            catch { }
                        }

                        // Create direction arrow if tangent angles provided
                        if (tangentAngles != null && i < tangentAngles.Count)
                        {
                            // Only points with a matching angle get an arrow, so a shorter angle
                            // list leaves later points with crosses only; the arrow is 1.5 times
                            // the marker size, e.g. 1.0 gives a 1.5 shaft and 0.45 head lines.
                            var arrowLines = CreateDirectionArrow(point, tangentAngles[i], markerSize * 1.5);
                            foreach (var line in arrowLines)
                            {
                                try
                                {
                                    var detailCurve = _doc.Create.NewDetailCurve(_view, line);
                                    if (detailCurve != null)
                                    {
                                        _previewElements.Add(detailCurve.Id);
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    _previewActive = true;
                    trans.Commit();
                }
                catch
                {
                    // An exception outside the per-line catches rolls back the whole transaction,
                    // so none of this call's detail curves remain in the document.
                    trans.RollBack();
                }
            }
        }

        /// <summary>
        /// Clears all preview elements
        /// </summary>
        public void ClearPreview()
        {
            // With nothing recorded there is nothing to delete, so no transaction is opened, but
            // the flag is still reset.
            if (_previewElements.Count == 0)
            {
                _previewActive = false;
                return;
            }

            using (Transaction trans = new Transaction(_doc, "Clear Preview"))
            {
                trans.Start();

                try
                {
                    foreach (var id in _previewElements)
                    {
                        try
                        {
                            // The per-id catch lets deletion go on when an element is already
                            // gone, e.g. removed by the user.
                            _doc.Delete(id);
                        }
                        catch { }
                    }

                    _previewElements.Clear();
                    _previewActive = false;
                    trans.Commit();
                }
                catch
                {
                    // Rolling back restores any markers deleted before the failure.
                    trans.RollBack();
                }
            }
        }
    }
}
