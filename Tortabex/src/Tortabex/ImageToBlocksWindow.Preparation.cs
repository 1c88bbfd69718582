/*
 * Converts a thresholded image mask into Revit block geometry, laid on an optional picked face,
 * and builds the preview from it. Prepare either traces exact regions or picks grid cells, then
 * makes, clips, checks and records one solid set per block. PreviewItems resolves the face first,
 * because that call also refreshes GenFaceRef, which Prepare's report and Place rely on. In family
 * mode every block becomes a temporary family instance inside a sub-transaction that is always
 * rolled back, and only its captured geometry is kept. The traced regions are cached in _regions
 * and keyed by the mask object and the fit tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex;

public partial class ImageToBlocksWindow : System.Windows.Window {
	List<BlockItem> Prepare(RunReport report, Autodesk.Revit.DB.Face face, bool materialize,
		ImageBlockProgress progress = null) {
		var m = Mask(GenInvertColors, GenThreshold);
		int pw = m.PixelWidth, ph = m.PixelHeight;
		// The tiny epsilon stops a quotient that floating point computes as 29.9999999999 from
		// truncating to 29 instead of 30.
		int cols = (int)(GenOutputWidth / GenBlockSize + 1e-9), rows = (int)(GenOutputHeight / GenBlockSize + 1e-9);
		double tol = _doc.Application.ShortCurveTolerance;
		report.Source =
			$"{Resolution ?? $"{pw}x{ph}px WxH"} · {(face == null ? "no face" : face.GetType().Name + " · " + GenFaceRef.ElementId.Value + " · " + GenMappingMode)} · {GenMode}  {cols}x{rows}";
		// Exact mode is exempt because it plans from traced regions, not cells; the long product
		// keeps a huge cols*rows from overflowing int.
		if (GenMode != BlockMode.Exact && (cols < 1 || rows < 1 || (long)cols * rows > 100000))
			throw new InvalidOperationException($"Settings would create {cols}x{rows} blocks; the limit is 100000.");
		// In grid modes the surface spans whole blocks only, so width 1.05 with block size 0.1
		// gives 10 columns over 1.0, and the remainder is dropped.
		var surface = new ImageBlockSurface(face,
			GenMode == BlockMode.Exact ? GenOutputWidth : cols * GenBlockSize,
			GenMode == BlockMode.Exact ? GenOutputHeight : rows * GenBlockSize, GenPixelThickness, tol,
			GenMappingMode == ImageToBlocksMappingMode.ScaleToFit, pw, ph);
		List<(int, int)> active = null;
		if (GenMode == BlockMode.Exact) {
			// The fit tolerance is the short-curve tolerance measured in pixels, clamped to
			// 0.2–0.8, so a ratio of 1.5 becomes 0.8.
			double rt = Math.Clamp(tol / surface.PixelSize(pw, ph), 0.2, 0.8);
			// Regions are retraced only when the mask instance or the exact tolerance value
			// changes; otherwise the cached list is reused.
			if (!ReferenceEquals(_regionMask, m) || _fitTolerance != rt) {
				_regions = ImageToBlocksVision.ExtractRegions(ImageToBlocksVision.GridFromProcessed(m), pw, ph, rt);
				_regionMask = m;
				_fitTolerance = rt;
			}

			report.Regions = _regions.Count;
			report.Holes = _regions.Sum(r => r.InnerPoints.Count);
			report.Planned = _regions.Count;
		}
		else {
			active = ActiveCells(m, cols, rows, GenMode);
			report.Planned = active.Count;
		}

		// This cap applies to every mode and is checked before any geometry is built.
		if (report.Planned > 5000) throw new InvalidOperationException("One generation may create at most 5000 blocks.");
		report.AnalysisMs = report.Clock.ElapsedMilliseconds;
		var result = new List<BlockItem>();
		long curvedFaces = 0;
		// k indexes _regions in exact mode and the active cell list otherwise, because active is
		// null exactly in exact mode.
		for (int k = 0; k < report.Planned; k++) {
			progress?.Update("Creating block geometry", k, report.Planned);
			CheckCancel();
			var region = active == null ? _regions[k] : null;
			int x = 0, y = 0;
			if (active != null) (x, y) = active[k];
			string label = region != null ? $"E {region.Spans[0].Item1},{region.Spans[0].Item2}" : $"X {x},{y}";
			double ink = 0;
			int slot = -1;
			int seed;
			if (region == null) {
				// Sample the whole cell, not only its centre.
				ink = GenDepthMap?.Ink(x / (double)cols, y / (double)rows, (x + 1.0) / cols, (y + 1.0) / rows) ?? 0;
				slot = CellColorIndex(x, y, cols, rows);
				// The seed is the row-major cell index, for example x=2, y=1 with 10 columns gives
				// 12, so each cell always gets the same randomized depth.
				seed = y * cols + x;
			}
			else {
				if (GenColorMap != null || GenDepthMap != null) (ink, slot) = Sample(region, pw);
				seed = region.Spans[0].Item1 * pw + region.Spans[0].Item2;
			}

			// Only the direct-solid placement varies depth; family placement uses a fixed depth of
			// twice the short-curve tolerance.
			double depth = GenPlacementIdx == 0
				? ImageToBlocksVision.DepthFor(seed, tol * 2, GenPixelThickness, GenRandomizeThickness,
					GenDepthMap != null ? ink : null)
				: tol * 2;
			ElementId material = materialize ? MaterialFor(slot) : GenMaterialId;
			try {
				Solid solid;
				try {
					solid = region == null
						? CellSolid(surface, x, y, cols, rows, depth, material)
						: RegionSolid(region, surface, pw, ph, depth, material);
				}
				catch (Exception ex) when (region != null && GeometryError(ex)) {
					report.InvalidContours++;
					throw;
				}

				// A null result means clipping left nothing, which the preview reports as smaller
				// than minimum.
				solid = surface.Clip(solid, region == null, out bool clipped);
				if (solid == null) {
					report.Skipped++;
					continue;
				}

				// Base faces are sorted largest first, and the largest one defines the block's
				// frame.
				var faces = Bases(solid, surface.Normal).OrderByDescending(f => f.Area).ToList();
				XYZ mapped = region == null ? surface.Point((x + 0.5) / cols, (y + 0.5) / rows) : null;
				var (origin, tangent, normal) = surface.Frame(faces.First(), mapped);
				List<GeometryObject> parts;
				if (surface.Curved) {
					parts = faces.Select<PlanarFace, GeometryObject>(f => surface.Lift(f, depth, material))
						.ToList();
				}
				else {
					// An unclipped flat block keeps its solid whole; a clipped one is rebuilt face
					// by face.
					parts = clipped
						? faces.Select<PlanarFace, GeometryObject>(f => FlatFacePart(f, surface, depth, material)).ToList()
						: new() { solid };
				}

				// The rebuilt parts must match the clipped volume within max(1e-10, 1e-7 of it);
				// for volume 2.0 the allowed gap is 2e-7.
				if (!surface.Curved && clipped && Math.Abs(parts.Cast<Solid>().Sum(s => s.Volume) - solid.Volume) >
				    Math.Max(1e-10, solid.Volume * 1e-7)) {
					throw new InvalidOperationException(
						"Volume verification failed while preserving the contour-fit block. No dimension precision was sacrificed to force an exact-area match.");
				}

				if (surface.Curved) {
					surface.CheckOverlap(parts.Cast<Solid>());
					curvedFaces += parts.Cast<Solid>().Sum(s => s.Faces.Size);
				}

				result.Add(new BlockItem(label, parts, origin, tangent, normal, depth, slot, material,
					clipped));
				if (clipped) report.Clipped++;
			}
			catch (Exception ex) when (GeometryError(ex)) {
				report.Failed++;
				report.Problem(label, ex.Message);
			}

			// Both limits are checked after each block, so one overrun aborts the whole run rather
			// than skipping a block.
			if (surface.OverlapBudgetExceeded)
				throw new InvalidOperationException(
					"Curved overlap verification exceeded 2 seconds. Reduce the output area or block count; geometry was preserved, not changed.");
			if (curvedFaces > 150000)
				throw new InvalidOperationException(
					"Curved overlap verification examined the size safety limit of 150 000 faces. Reduce the output area or block count.");
		}

		return result;
	}

	Autodesk.Revit.DB.Face ResolveFace() {
		// The face is parsed again from its stable representation on each call, so a deleted or
		// changed face is caught here.
		if (!GenUseFace) return null;
		GenFaceRef = Reference.ParseFromStableRepresentation(_doc, _faceStable);
		return _doc.GetElement(GenFaceRef.ElementId)?.GetGeometryObjectFromReference(GenFaceRef) as Autodesk.Revit.DB.Face
		       ?? throw new InvalidOperationException("Face no longer exists. Pick a solid face.");
	}

	FamilySymbol FamilyType(Autodesk.Revit.DB.Face face) {
		// Placement 0 builds direct solids and needs no family type.
		if (GenPlacementIdx == 0) return null;
		var method = _doc.GetElement(GenFamilySymId) as FamilySymbol ??
		             throw new InvalidOperationException("Generic Model family instance type no longer exists.");
		var placement = method.Family.FamilyPlacementType;
		// A work-plane-based family is accepted on any face; a one-level-based family only on a
		// planar face whose normal is +Z. With no face this always throws.
		if (face != null && (placement == FamilyPlacementType.WorkPlaneBased || (placement == FamilyPlacementType.OneLevelBased &&
			    face is PlanarFace planar && planar.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ))))
		{
			if (!method.IsActive) {
				// The type is activated and the document regenerated before any instance is
				// created from it.
				method.Activate();
				_doc.Regenerate();
			}

			return method;
		}

		throw new InvalidOperationException(
			"Family instances are generated only on a selected horizontal face or an unhosted Generic Model family.");
	}

	/// <summary>
	/// Walks nested instances recursively and yields only solids with positive volume and at least
	/// one face.
	/// </summary>
	static IEnumerable<Solid> FamilySolids(GeometryElement geom) {
		if (geom == null) yield break;
		foreach (var g in geom) {
			if (g is Solid solid) {
				if (solid.Volume > 0 && solid.Faces.Size > 0) yield return solid;
			}
			else if (g is GeometryInstance instance) {
				foreach (var nested in FamilySolids(instance.GetInstanceGeometry()))
					yield return nested;
			}
		}
	}

	(FamilyInstance instance, List<GeometryObject> geometry) Place(BlockItem item, FamilySymbol family,
		FinFaceFootprint footprint) {
		FamilyInstance instance;
		// A work-plane-based family is hosted on the picked face through GenFaceRef; any other
		// family is placed on the nearest level and then corrected.
		if (family.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased) {
			instance = _doc.Create.NewFamilyInstance(GenFaceRef, item.Anchor, item.Tangent, family);
		}
		else {
			var level = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
				.OrderBy(l => LevelDistance(l, item)).First();
			instance = _doc.Create.NewFamilyInstance(item.Anchor, family, level,
				Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
			var location = instance.Location as LocationPoint ?? throw new InvalidOperationException(
				"The generated family instance has no insertion point.");
			// The move makes up for any offset the level placement applied to the insertion point.
			ElementTransformUtils.MoveElement(_doc, instance.Id, item.Anchor - location.Point);
			// Rotates about the vertical through the anchor so the family's rotation matches the
			// tangent; tangent (0,1,0) at rotation 0 gives a turn of π/2.
			double turn = Math.Atan2(item.Tangent.Y, item.Tangent.X) - location.Rotation;
			if (Math.Abs(turn) > 1e-8) {
				ElementTransformUtils.RotateElement(_doc, instance.Id,
					Line.CreateBound(item.Anchor, item.Anchor + XYZ.BasisZ), turn);
			}
		}

		// Every path must leave the insertion point within short-curve tolerance of the anchor.
		if (instance.Location is not LocationPoint final ||
		    final.Point.DistanceTo(item.Anchor) > _doc.Application.ShortCurveTolerance)
			throw new InvalidOperationException("The generated family instance did not land on its assigned slot.");
		if (item.Material != ElementId.InvalidElementId) {
			var materials = instance.Parameters.Cast<Parameter>()
				.Where(p => !p.IsReadOnly && p.StorageType == StorageType.ElementId &&
				            p.Definition.GetDataType() == SpecTypeId.Reference.Material).ToList();
			// Exactly one writable material parameter must exist, and it must read back the value
			// just set.
			if (materials.Count != 1 || !materials[0].Set(item.Material) ||
			    !materials[0].AsElementId().Equals(item.Material))
				throw new InvalidOperationException("The Generic Model material parameter was not applied.");
		}

		// Regeneration comes before reading geometry so that the move, rotation and material are
		// reflected.
		_doc.Regenerate();
		var solids = FamilySolids(instance.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }))
			.ToList();
		var frame = FinFaceFootprint.Frame(item.Anchor, item.Tangent, item.Normal.CrossProduct(item.Tangent));
		if (solids.Count == 0 || solids.Any(s => OutsideCell(s, footprint, frame)))
			throw new InvalidOperationException("The Generic Model did not fit inside the generation cell.");
		return (instance,
			solids.Select(s => SolidUtils.CreateTransformed(s, Transform.Identity))
				.OfType<GeometryObject>()
				.ToList());
	}

	internal List<BlockItem> PreviewItems() {
		var report = new RunReport();
		var face = ResolveFace();
		using var transaction = new Transaction(_doc, "Pixy Image to Blocks Preview");
		bool materialize = GenPlacementIdx != 0;
		try {
			// A transaction is opened only in family mode; solid mode runs Prepare without one.
			if (materialize && transaction.Start() != TransactionStatus.Started)
				throw new InvalidOperationException("Could not start preview transaction.");
			if (materialize) BeginColorRun();
			var items = Prepare(report, face, materialize);
			if (materialize) {
				var family = FamilyType(face);
				var fp = new FinFaceFootprint(face, 0);
				var placed = new List<BlockItem>();
				foreach (var item in items) {
					CheckCancel();
					using var sub = new SubTransaction(_doc);
					if (sub.Start() != TransactionStatus.Started)
						throw new InvalidOperationException("Could not start block preview.");
					try {
						// Each instance exists only inside its sub-transaction; the copied item
						// keeps just its captured geometry.
						placed.Add(item with { Geometry = Place(item, family, fp).geometry });
					}
					catch (Exception ex) when (GeometryError(ex)) {
						report.Failed++;
						// Failed placements are reported and left out of the returned list.
						report.Problem(item.Slot, ex.Message);
					}
					finally {
						if (sub.RollBack() != TransactionStatus.RolledBack)
							throw new InvalidOperationException("Could not reliably clean temporary preview objects.");
					}
				}

				items = placed;
			}

			PreviewNotes =
				$"{report.Skipped} smaller than minimum · {report.Failed} failed\r\n{report.FirstProblem}";
			return items;
		}
		finally {
			// Whatever the outcome, a started preview transaction is rolled back, and a failed
			// rollback is raised as an error.
			if (transaction.GetStatus() == TransactionStatus.Started &&
			    transaction.RollBack() != TransactionStatus.RolledBack)
				throw new InvalidOperationException("Could not reliably clean temporary preview objects.");
		}
	}

	public List<GeometryObject> ComputePreviewGeometry() {
		// Flattens every block's parts into one list for display.
		return PreviewItems().SelectMany(item => item.Geometry).ToList();
	}
}
