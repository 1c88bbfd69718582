/*
 * Warps the main pattern preview through a deformation cage and draws the cage on top. Canvas
 * shapes are captured as flattened point lists in canvas coordinates, and each point is pushed
 * through the cage's mapping in a unit square whose y axis is flipped. The results are written
 * back as paths, and the freed areas, cage grid and handles are added after them. The rest tracks
 * the Revit drawing that feeds native lines. Edits to watched elements, or setting changes,
 * invalidate the cached layout by bumping `_lineVersion`. `QueueLines` then runs the work in Revit
 * context, and `Snapshot` hashes the face frame and curve points into a key for the drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Tortabex.PatternLab;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace Tortabex;

public partial class PatternUI : Window
{
	/// <summary>
	/// Only the main preview is decorated, and nothing is done when a custom type draws native
	/// lines. The order matters. The shapes are warped first, so freed areas drawn afterwards are
	/// not captured and warped again. The overlay is added last, so it sits above everything else.
	/// Any exception is swallowed and leaves the preview as drawn so far.
	/// </summary>
	private void DecorateCagePreview(string patternType)
	{
		if (IsCustomType(patternType) && CustomDef.NativeLines)
		{
			return;
		}
		if (_patternPreview == null || _patternPreview != _mainPatternPreview)
		{
			return;
		}
		PatternCage activeCage = ActiveCage;
		bool soft = DepthStyles.IsSoft(CurrentDepthStyle);
		if (activeCage == null && !soft)
		{
			return;
		}
		try
		{
			double width = _patternPreview.Width;
			double height = _patternPreview.Height;
			if (activeCage != null && !IsLabType(patternType))
			{
				CageWarpCanvas(_patternPreview, activeCage, width, height);
				// The non-short-circuit `|` evaluates both sides. A missing checkbox gives null,
				// and null != false is true, so freed areas are drawn when the box is checked or
				// absent, or when the depth style is soft.
				if ((_createHolesCheckbox?.IsChecked != false) | soft)
				{
					DrawFreedAreas(_patternPreview, activeCage, width, height, 0.0, 0.0, showPlain: false);
				}
			}
			if (soft)
			{
				ApplySoftSwatch(_patternPreview);
			}
			if (activeCage != null)
			{
				DrawCageOverlay(_patternPreview, activeCage, width, height, 0.0, bigHandles: false);
			}
		}
		catch
		{
		}
	}

	/// <summary>Draws the pattern preview of the type onto another canvas (the cage editor's).</summary>
	private void RenderPreview(string type, Canvas canvas) => RenderPreviewToExternalCanvas(canvas, type);

	/// <summary>
	/// The editor always works on a clone, so `_cage` is only replaced when the result is
	/// committed. In page mode, closing the page always commits the cage and turns it on. In dialog
	/// mode, only an OK result commits; anything else restores the original cage and the previous
	/// on state.
	/// </summary>
	private void OpenCageEditor()
	{
		string type = CurrentPatternTypeName();
		PatternCage original = _cage.Clone();
		bool wasOn = _cageOn;
		CageEditorWindow cageEditorWindow = new CageEditorWindow(_cage.Clone(), delegate(Canvas c)
		{
			RenderPreview(type, c);
		}, true)
		{
			Changed = delegate
			{
				CageChanged();
			}
		};
		if (_pages != null)
		{
			cageEditorWindow.UseAsPage();
			cageEditorWindow.Closed += delegate
			{
				_cage = cageEditorWindow.Cage.Clone();
				_cageOn = true;
				CageChanged();
			};
			_pages.ShowWindow(cageEditorWindow, PixyLocalizer.T("book.cage"), true, PixyPageFit.Both);
			return;
		}
		cageEditorWindow.Owner = this;
		if (cageEditorWindow.ShowDialog() == true)
		{
			_cage = cageEditorWindow.Cage.Clone();
			_cageOn = true;
		}
		else
		{
			_cage = original;
			_cageOn = wasOn;
		}
		CageChanged();
	}

	/// <summary>
	/// Non-shape children are skipped, as are polygons or polylines with fewer than two points.
	/// Ellipses and rectangles get their size from Width and Height. Other shapes take the Right
	/// and Bottom of their geometry bounds, so RenderTransformOrigin has a box to be relative to.
	/// For example, a line from (0,0) to (10,20) with origin (0.5,0.5) is transformed about (5,10).
	/// </summary>
	internal static List<SwatchShape> CaptureCanvas(Canvas canvas)
	{
		List<SwatchShape> list = [];
		foreach (UIElement child in canvas.Children)
		{
			if (!(child is Shape shape))
			{
				continue;
			}
			Geometry geometry = null;
			double width = 0.0;
			double height = 0.0;
			switch (shape)
			{
				case Polygon polygon:
					if (polygon.Points.Count < 2)
						continue;
					geometry = new PathGeometry(new[] { new PathFigure(polygon.Points[0], new PathSegment[] { new PolyLineSegment(polygon.Points.Skip(1), true) }, true) });
					break;
				case Polyline pl:
					if (pl.Points.Count < 2)
						continue;
					geometry = new PathGeometry(new[] { new PathFigure(pl.Points[0], new PathSegment[] { new PolyLineSegment(pl.Points.Skip(1), true) }, false) });
					break;
				case Ellipse ellipse:
					width = (double.IsNaN(ellipse.Width) ? 0.0 : ellipse.Width);
					height = (double.IsNaN(ellipse.Height) ? 0.0 : ellipse.Height);
					geometry = new EllipseGeometry(new Rect(0.0, 0.0, width, height));
					break;
				case Rectangle rectangle:
					width = (double.IsNaN(rectangle.Width) ? 0.0 : rectangle.Width);
					height = (double.IsNaN(rectangle.Height) ? 0.0 : rectangle.Height);
					geometry = new RectangleGeometry(new Rect(0.0, 0.0, width, height), rectangle.RadiusX, rectangle.RadiusY);
					break;
				case Line line:
					geometry = new LineGeometry(new Point(line.X1, line.Y1), new Point(line.X2, line.Y2));
					break;
				case Path path:
					if (path.Data == null)
						continue;
					geometry = path.Data.Clone();
					break;
			}
			if (geometry == null)
			{
				continue;
			}
			if (width <= 0.0 || height <= 0.0)
			{
				Rect bounds = geometry.Bounds;
				if (!bounds.IsEmpty)
				{
					width = Math.Max(width, bounds.Right);
					height = Math.Max(height, bounds.Bottom);
				}
			}
			// The transform moves the origin to zero, applies the render transform, and moves it
			// back. It then adds Canvas.Left and Top, with NaN treated as 0, so the points end up
			// in canvas coordinates.
			Matrix transform = Matrix.Identity;
			if (shape.RenderTransform != null && !shape.RenderTransform.Value.IsIdentity)
			{
				Point renderTransformOrigin = shape.RenderTransformOrigin;
				transform.Translate((0.0 - renderTransformOrigin.X) * width, (0.0 - renderTransformOrigin.Y) * height);
				transform.Append(shape.RenderTransform.Value);
				transform.Translate(renderTransformOrigin.X * width, renderTransformOrigin.Y * height);
			}
			double left = Canvas.GetLeft(shape);
			double top = Canvas.GetTop(shape);
			transform.Translate(double.IsNaN(left) ? 0.0 : left, double.IsNaN(top) ? 0.0 : top);
			// Flattening with an absolute tolerance of 0.2 replaces curves with line segments.
			// After this, only polyline and line segments are expected.
			PathGeometry pathGeometry = geometry.GetFlattenedPathGeometry(0.2, ToleranceType.Absolute);
			SwatchShape item = new SwatchShape
			{
				Fill = shape.Fill,
				Stroke = shape.Stroke,
				StrokeThickness = shape.StrokeThickness,
				Opacity = shape.Opacity,
				Dash = shape.StrokeDashArray
			};
			foreach (PathFigure figure in pathGeometry.Figures)
			{
				List<Point> figurePoints = new List<Point> { transform.Transform(figure.StartPoint) };
				foreach (PathSegment segment in figure.Segments)
				{
					if (segment is PolyLineSegment polyLineSegment)
					{
						foreach (Point point in polyLineSegment.Points)
						{
							figurePoints.Add(transform.Transform(point));
						}
						continue;
					}
					if (segment is LineSegment lineSegment)
					{
						figurePoints.Add(transform.Transform(lineSegment.Point));
					}
				}
				if (figurePoints.Count >= 2)
				{
					item.Figures.Add(figurePoints);
					// Ellipse and rectangle geometries are always marked closed, whatever the
					// flattened figure reports.
					item.Closed.Add(figure.IsClosed || geometry is EllipseGeometry || geometry is RectangleGeometry);
				}
			}
			if (item.Figures.Count > 0)
			{
				list.Add(item);
			}
		}
		return list;
	}

	/// <summary>
	/// Closed figures are clipped to the box from (ox,oy) to (ox+w,oy+h), and a figure with fewer
	/// than three points left after clipping is dropped. Open figures are not clipped. Each
	/// resulting shape becomes a Path that keeps the captured fill, stroke, opacity and dash.
	/// </summary>
	internal static List<UIElement> WarpShapes(List<SwatchShape> shapes, PatternCage cage, double w, double h, double ox = 0.0, double oy = 0.0)
	{
		List<UIElement> list = new List<UIElement>(shapes.Count);
		// Each edge is cut so that no piece spans more than 1.2% of the width or height. An edge
		// spanning half the width gives ceil(0.5 / 0.012) = 42 pieces, which lets straight lines
		// bend with the cage.
		const double maxSegment = 0.012;
		foreach (SwatchShape shape in shapes)
		{
			// Even-odd filling lets overlapping figures of one shape leave holes.
			PathGeometry pathGeometry = new PathGeometry
			{
				FillRule = FillRule.EvenOdd
			};
			for (int fi = 0; fi < shape.Figures.Count; fi++)
			{
				List<Point> points = shape.Figures[fi];
				bool closed = shape.Closed[fi];
				if (closed)
				{
					List<(double, double)> clipped = PatternCage.ClipToRect(points.Select((Point q) => (q.X, q.Y)).ToList(), ox, oy, ox + w, oy + h);
					if (clipped.Count < 3)
						continue;
					points = clipped.Select((((double, double) q) => new Point(q.Item1, q.Item2))).ToList();
				}
				List<Point> warped = new List<Point>();
				int count = points.Count;
				// A closed figure also walks the edge from its last point back to the first. Each
				// edge only emits its start and interior points, so an open figure must add its
				// end point afterwards.
				int edges = (closed ? count : (count - 1));
				for (int i = 0; i < edges; i++)
				{
					Point point = points[i];
					Point next = points[(i + 1) % count];
					int pieces = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(next.X - point.X) / w, Math.Abs(next.Y - point.Y) / h) / maxSegment));
					for (int j = 0; j < pieces; j++)
					{
						Point pt = new Point(point.X + (next.X - point.X) * j / pieces, point.Y + (next.Y - point.Y) * j / pieces);
						warped.Add(BilinearCage(pt));
					}
				}
				if (!closed)
				{
					warped.Add(BilinearCage(points[count - 1]));
				}
				if (warped.Count >= 2)
				{
					pathGeometry.Figures.Add(new PathFigure(warped[0], new PathSegment[] { new PolyLineSegment(warped.Skip(1), true) }, closed));
				}
			}
			Path path;
			path = new Path
			{
				Data = pathGeometry,
				Fill = shape.Fill,
				Stroke = shape.Stroke,
				StrokeThickness = shape.StrokeThickness,
				Opacity = shape.Opacity,
				StrokeDashArray = shape.Dash
			};
			list.Add(path);
		}
		return list;

		// Normalises the point to the 0..1 box with y pointing up, maps it through the cage, then
		// flips y back and scales the result to canvas units.
		Point BilinearCage(Point p)
		{
			(double x, double y) = cage.Map((p.X - ox) / w, 1.0 - (p.Y - oy) / h);
			return new Point(ox + x * w, oy + (1.0 - y) * h);
		}
	}

	internal static void DrawFreedAreas(Canvas canvas, PatternCage cage, double w, double h, double ox, double oy, bool showPlain)
	{
		// Nothing is drawn unless the cage frees an area and is either cut open or asked to show
		// plain areas. The freed polygons come in unit coordinates and are scaled with y flipped.
		// Plain areas get a tinted, dashed polygon, while cut-open areas get only a dark outline
		// with a transparent fill.
		if (!cage.FreesArea || (!cage.CutOpen && !showPlain))
		{
			return;
		}
		foreach (List<(double X, double Y)> item in cage.FreedAreas(0.0, 0.0, 1.0, 1.0))
		{
			PointCollection points = new PointCollection(item.Select(((double X, double Y) q) => new Point(ox + q.X * w, oy + (1.0 - q.Y) * h)));
			Shape shape;
			if (!cage.CutOpen)
			{
				shape = new Polygon
				{
					Points = points,
					Fill = FreedTint,
					Stroke = FreedEdge,
					StrokeThickness = 0.8,
					StrokeDashArray = new DoubleCollection { 3.0, 2.0 },
					IsHitTestVisible = false
				};
			}
			else
			{
				shape = new Polygon
				{
					Points = points,
					Fill = Brushes.Transparent,
					Stroke = FrozenBrush(Color.FromRgb(19, 38, 75)),
					StrokeThickness = 1.2,
					IsHitTestVisible = false
				};
			}
			canvas.Children.Add(shape);
		}
	}

	/// <summary>
	/// Non-shape children are kept in their original order. The warped paths are then appended
	/// after them, so the non-shape elements now sit below every shape.
	/// </summary>
	private static void CageWarpCanvas(Canvas canvas, PatternCage cage, double w, double h)
	{
		List<SwatchShape> shapes = CaptureCanvas(canvas);
		List<UIElement> list = canvas.Children.Cast<UIElement>().Where((UIElement c) => !(c is Shape)).ToList();
		canvas.Children.Clear();
		foreach (UIElement item in list)
		{
			canvas.Children.Add(item);
		}
		foreach (UIElement item2 in WarpShapes(shapes, cage, w, h))
		{
			canvas.Children.Add(item2);
		}
	}

	/// <summary>
	/// Each cage row and column is drawn as a polyline of 41 samples taken along the cage mapping,
	/// followed by one handle per grid point. Big handles are thicker, hit-testable and show a hand
	/// cursor. Only those handles are returned, each tagged with its (column, row) index. Edge
	/// handles get a pale pink fill.
	/// </summary>
	internal static List<FrameworkElement> DrawCageOverlay(Canvas canvas, PatternCage cage, double w, double h, double margin, bool bigHandles)
	{
		List<FrameworkElement> list = [];
		Brush stroke = (bigHandles ? CageRed : CageRedFaint);
		double thickness = (bigHandles ? 1.6 : 0.8);
		for (int r = 0; r < cage.Rows; r++)
		{
			// Rows and columns are spread evenly over 0..1; PatternCage keeps at least two of
			// each, so the divisor is never zero.
			double t = (double)r / (cage.Rows - 1);
			Shape shape = new Polyline
			{
				Points = new PointCollection(Enumerable.Range(0, 41).Select(delegate(int i)
				{
					(double x, double y) = cage.Map(i / 40.0, t);
					return new Point(margin + x * w, margin + (1.0 - y) * h);
				})),
				Stroke = stroke,
				StrokeThickness = thickness,
				IsHitTestVisible = false
			};
			canvas.Children.Add(shape);
		}
		for (int r = 0; r < cage.Cols; r++)
		{
			double s = (double)r / (cage.Cols - 1);
			Shape shape = new Polyline
			{
				Points = new PointCollection(Enumerable.Range(0, 41).Select(delegate(int i)
				{
					(double x, double y) = cage.Map(s, i / 40.0);
					return new Point(margin + x * w, margin + (1.0 - y) * h);
				})),
				Stroke = stroke,
				StrokeThickness = thickness,
				IsHitTestVisible = false
			};
			canvas.Children.Add(shape);
		}
		double radius = (bigHandles ? 7.0 : 2.2);
		for (int r2 = 0; r2 < cage.Rows; r2++)
		{
			for (int c = 0; c < cage.Cols; c++)
			{
				var (s2, t2) = cage.Handle(c, r2);
				bool isHitTestVisible = false;
				Shape shape = new Ellipse
				{
					Width = radius * 2.0,
					Height = radius * 2.0,
					StrokeThickness = (bigHandles ? 2.2 : 1.0),
					Stroke = CageRed,
					Fill = (cage.IsEdge(c, r2) ? FrozenBrush(Color.FromRgb(255, 236, 240)) : Brushes.White),
					IsHitTestVisible = (bigHandles && !isHitTestVisible),
					Tag = (c, r2),
					Cursor = ((bigHandles && !isHitTestVisible) ? Cursors.Hand : null)
				};
				// The handle is offset by its radius so the ellipse is centred on the mapped
				// point.
				Canvas.SetLeft(shape, margin + s2 * w - radius);
				Canvas.SetTop(shape, margin + (1.0 - t2) * h - radius);
				canvas.Children.Add(shape);
				if (bigHandles && !isHitTestVisible)
				{
					list.Add(shape);
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Setting `_linesClosed` makes `DrawingEdited` ignore later events. The handler is removed
	/// inside Revit context, because it was registered on the Revit application.
	/// </summary>
	private void CloseDrawing()
	{
		_linesClosed = true;
		InvalidateLineLayout();
		if (_watchingDrawing)
		{
			ToolManager.RunInRevitContext(delegate(Autodesk.Revit.UI.UIApplication app)
			{
				app.Application.DocumentChanged -= DrawingEdited;
			});
		}
	}
	private void DrawingEdited(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
	{
		// Only changes in this window's document count, and only when an added, modified or
		// deleted id is one of the watched drawing ids. The layout is invalidated in every such
		// case. The preview is only rebuilt and refreshed for custom pattern types.
		if (_linesClosed || !e.GetDocument().Equals(_doc))
		{
			return;
		}
		if (!_drawingIds.Overlaps(e.GetModifiedElementIds()) && !_drawingIds.Overlaps(e.GetDeletedElementIds()) && !_drawingIds.Overlaps(e.GetAddedElementIds()))
		{
			return;
		}
		InvalidateLineLayout();
		if (!IsCustomType(CurrentPatternTypeName()))
		{
			return;
		}
		ClearModelPreview();
		CustomChanged();
		QueueLines(LineAction.Refresh);
	}

	private void ForgetLineSources()
	{
		_drawingIds.Clear();
		_lineSources.Clear();
		_boundarySources.Clear();
		InvalidateLineLayout();
	}

	/// <summary>
	/// Pending work is cancelled and both version counters move on, so any number captured before
	/// this call no longer matches. The cached layout and its stamp are dropped.
	/// </summary>
	private void InvalidateLineLayout()
	{
		_lineWork?.Cancel();
		_lineVersion++;
		_fastPreviewVersion++;
		_lineLayout = null;
		_lineStamp = null;
	}

	private void DrawingSettingsChanged()
	{
		InvalidateLineLayout();
		CustomChanged();
		// Lines are only requeued when native lines are on, exactly one face is selected, and
		// there are line sources or custom shapes.
		if (CustomDef.NativeLines && SelectedFaces.Count == 1 && (_lineSources.Count > 0 || CustomDef.Shapes.Count > 0))
		{
			ClearModelPreview();
			QueueLines(LineAction.Refresh);
		}
	}

	private void QueueLines(LineAction action)
	{
		_lineWork?.Cancel();
		// The queued work receives the version current at queue time. If the Revit context cannot
		// run it, the summary shows the lines-required message instead.
		int version = ++_lineVersion;
		if (!ToolManager.RunInRevitContext(delegate(Autodesk.Revit.UI.UIApplication app)
		{
			RunLines(app, action, version);
		}))
		{
			UpdateCustomSummary("pattern.lines_required");
		}
	}

	private void LineFailure(string message)
	{
		// Clears the cached layout and the model preview before showing the message, so no stale
		// lines stay visible with the error.
		InvalidateLineLayout();
		ClearModelPreview();
		CustomChanged();
		UpdateCustomSummary(message);
	}

	/// <summary>
	/// The exception messages are localisation keys. The method needs exactly one selected face, a
	/// valid host element in the given document, and a planar face behind the reference.
	/// </summary>
	private PlanarFace DrawingFace(Document doc)
	{
		if (SelectedFaces.Count != 1)
		{
			throw new InvalidOperationException("pattern.lines_require_face");
		}
		FaceSelectionItem faceSelectionItem = SelectedFaces[0];
		if (faceSelectionItem.HostElement?.IsValidObject != true || !doc.Equals(faceSelectionItem.HostElement.Document))
		{
			throw new InvalidOperationException("pattern.lines_reselect");
		}
		return faceSelectionItem.HostElement.GetGeometryObjectFromReference(faceSelectionItem.FaceReference) as PlanarFace ?? throw new InvalidOperationException("pattern.lines_planar");
	}

	private DrawingSnapshot Snapshot(Document doc, HashSet<ElementId> watched = null)
	{
		PatternGenerator.LabFrame frame = PatternGenerator.BuildLabFrame(DrawingFace(doc));
		// Boundary sources are only counted and read in tile mode with boundary sizing. At most
		// 10000 sources are allowed. The 50000-point budget is passed by ref, so both ReadCurves
		// calls draw from one shared budget.
		bool flag = CustomDef.Mode == CustomMode.Tile && CustomDef.Sizing == TileSizing.Boundary;
		if (_lineSources.Count + (flag ? _boundarySources.Count : 0) > 10000)
		{
			throw new InvalidOperationException($"pattern.lines_limit {10000}");
		}
		int remainingPoints = 50000;
		List<List<V2>> outer = ReadCurves(doc, frame, _lineSources, ref remainingPoints, watched);
		List<List<V2>> boundary = (flag ? ReadCurves(doc, frame, _boundarySources, ref remainingPoints, watched) : []);
		using MemoryStream memoryStream = new MemoryStream();
		using BinaryWriter writer = new BinaryWriter(memoryStream);
		// The stable face reference and the frame's four vectors come first, so the hash changes
		// when the face or its frame changes.
		writer.Write(SelectedFaces[0].FaceReference.ConvertToStableRepresentation(doc));
		XYZ[] array = new XYZ[4] { frame.O, frame.R, frame.U, frame.N };
		for (int i = 0; i < array.Length; i++)
		{
			XYZ xYZ = array[i];
			writer.Write(xYZ.X);
			writer.Write(xYZ.Y);
			writer.Write(xYZ.Z);
		}
		// Each path is written as its count followed by its X,Y pairs. A count is never negative,
		// so the closing -1 marks where one group ends, and paths cannot shift between the three
		// groups without changing the hash.
		void Paths(IEnumerable<List<V2>> paths)
		{
			foreach (List<V2> item in paths)
			{
				writer.Write(item.Count);
				foreach (V2 item2 in item)
				{
					writer.Write(item2.X);
					writer.Write(item2.Y);
				}
			}
			writer.Write(-1);
		}
		Paths([frame.Outer, .. frame.Openings]);
		Paths(outer);
		Paths(boundary);
		// The stream is rewound so the hash covers every byte written since the start. Equal
		// inputs give the same hex string.
		memoryStream.Position = 0L;
		return new DrawingSnapshot(Convert.ToHexString(SHA256.HashData(memoryStream)), frame, outer, boundary);
	}

}
