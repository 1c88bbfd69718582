/*
 * Converts a floor into a snapped planar region and back. Read accepts only flat, horizontal top
 * faces. It chains their edges into loops, unions the areas and snaps the result to a 1e-6 grid,
 * and it keeps the native edge curves. Buildable drops sliver polygons and holes, and CheckRegion
 * compares an expected footprint with a produced one. Loops turns a polygon back into curve loops
 * and restores arcs that match the kept curves, which Create then uses to build a floor at the
 * recorded offset. CopyProperties carries the workset, parameters and phases across, and
 * DeleteVerified removes the originals only if nothing unexpected goes with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.Precision;
using Tortabex.Tools;

namespace Tortabex;

/// A floor's footprint as a region: the union of its planar top faces. The native
/// boundary curves are kept so that arcs can be re-emitted when the floor is rebuilt.
internal sealed class FloorProfile
{
    /// <summary>
    /// Shared geometry factory that Buildable uses when it rebuilds a polygon with fewer holes.
    /// </summary>
    internal static readonly GeometryFactory Factory = new NetTopologySuite.Geometries.GeometryFactory();
    /// <summary>
    /// A scale of 1e6 rounds every coordinate to a multiple of 1e-6, so 1.2345678 becomes 1.234568.
    /// </summary>
    private static readonly PrecisionModel Grid = new(1e6);

    /// Snap every vertex to a 1e-6 grid.
    internal static Geometry Snap(Geometry g)
    {
        // Rounds each coordinate to the grid and returns a valid geometry, so parts that meet
        // after rounding are merged or collapsed.
        return GeometryPrecisionReducer.Reduce(g, Grid);
    }
    /// <summary>
    /// Set by Read to the snapped union of the top faces. It may be a single polygon or a
    /// collection, which Polygons flattens.
    /// </summary>
    internal Geometry Region;
    internal ElementId Level;
    /// <summary>
    /// Height above the level, read from the floor's own parameter and reapplied by Create.
    /// </summary>
    internal double Offset;
    /// <summary>
    /// True only when the structural parameter exists and equals 1; a missing parameter gives
    /// false.
    /// </summary>
    internal bool Structural;
    /// <summary>
    /// Every edge of every accepted top face, unchained and in face order. Loops receives these as
    /// the originals used to recognise arcs.
    /// </summary>
    internal readonly List<Curve> Native = [];

    /// Flatten a region into its non-empty polygons.
    internal static IEnumerable<Polygon> Polygons(Geometry g)
    {
        // Empty polygons are skipped, and geometry that is neither a polygon nor a collection
        // yields nothing.
        if (g is Polygon p)
        {
            if (!p.IsEmpty) yield return p;
        }
        else if (g is GeometryCollection c)
        {
            // Recursion handles multipolygons and nested collections, because both are geometry
            // collections.
            foreach (var part in c.Geometries)
            foreach (var pp in Polygons(part)) yield return pp;
        }
    }

    /// A slab whose top is not one horizontal plane has no single level to raise it to;
    /// such slabs are refused.
    internal static FloorProfile Read(Autodesk.Revit.DB.Floor floor)
    {
        var profile = new FloorProfile
        {
            Level = floor.LevelId,
            Offset = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(),
            Structural = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1,
        };
        // Grouped floors and floors in a design option are refused before any geometry is read.
        if (floor.GroupId != ElementId.InvalidElementId || floor.DesignOption != null)
            throw new InvalidOperationException(
                $"Floor {floor.Id} belongs to a group or design option. A copy cannot " +
                "enter or share a group without the source, and the replacement would " +
                "join the group instead; ungroup or exit the option first.");
        var parts = new List<Geometry>();
        double? top = null;
        foreach (var r in HostObjectUtils.GetTopFaces(floor))
        {
            // Rejects a face that is not planar, one whose normal is more than about 0.0026
            // degrees off +Z (a dot of 0.999999999 gives an angle near 4.5e-5 rad), or one whose
            // height differs by over 1e-6 from the face before it. A downward normal gives a
            // negative dot and is also rejected.
            if (floor.GetGeometryObjectFromReference(r) is not PlanarFace face
                || face.FaceNormal.DotProduct(XYZ.BasisZ) < 0.999999999
                || top is not null && Math.Abs(face.Origin.Z - top.Value) > 1e-6)
                throw new InvalidOperationException(
                    $"Floor {floor.Id} has a top face that is not flat and horizontal. A " +
                    "slab like that is an in-place solid with no single level to raise " +
                    "it to, and the shape of its edges is lost either way. Verify the " +
                    "source model.");
            // Each later face is compared with the height of the face just before it.
            top = face.Origin.Z;
            var edges = face.GetEdgesAsCurveLoops()
                .SelectMany(l => (IEnumerable<Curve>)l)
                .ToList();
            // The native curves are stored before chaining, so the original arcs stay available to
            // Loops.
            profile.Native.AddRange(edges);
            // Edges are chained with the application's vertex tolerance, and each face's area is
            // collected separately.
            var loops = PlanRegion.Chain(edges, floor.Document.Application.VertexTolerance);
            parts.Add(PlanRegion.FromLoops(loops, 1e-6).Area);
        }
        if (parts.Count == 0)
            throw new InvalidOperationException(
                $"Floor {floor.Id} has no exposed top face; the slab may be " +
                "fully inside another element.");
        // The union merges faces that share edges into one region before snapping.
        profile.Region = Snap(UnaryUnionOp.Union(parts));
        // Snapping can collapse or pinch the union, so an invalid or empty result is refused.
        if (!profile.Region.IsValid || profile.Region.IsEmpty)
            throw new InvalidOperationException(
                "The floor has top faces that overlap or touch only at a " +
                "point; no single footprint to place. The slab may be split across " +
                "levels or carry an invisible split; redraw it as one boundary.");
        return profile;
    }

    /// Polygons and holes that vanish when shrunk by the build tolerance are dropped as
    /// slivers.
    internal static List<Polygon> Buildable(IEnumerable<Polygon> polygons, double tolerance)
    {
        var result = new List<Polygon>();
        foreach (var p in polygons)
        {
            // Shrinking by the tolerance removes any polygon narrower than twice the tolerance.
            // For example, a strip 0.001 wide vanishes at a tolerance of 0.002.
            if (p is null || p.IsEmpty || p.Buffer(-tolerance).IsEmpty) continue;
            // Each hole is tested on its own by turning its ring into a polygon and shrinking that
            // polygon.
            var keep = p.InteriorRings.Cast<LinearRing>()
                .Where(h => !Factory.CreatePolygon(h).Buffer(-tolerance).IsEmpty)
                .ToArray();
            // The original polygon is reused when every hole survives. Otherwise it is rebuilt
            // from the unchanged exterior ring and the kept holes.
            result.Add(keep.Length == p.NumInteriorRings ? p : Factory.CreatePolygon((LinearRing)p.ExteriorRing, keep));
        }
        return result;
    }

    /// <summary>
    /// Throws when the expected region is empty, when the actual one is invalid, or when their
    /// symmetric difference exceeds the larger of 1e-7 and 1e-5 of the expected area. For an area
    /// of 500 the limit is 0.005; for an area of 0.001 the 1e-7 floor applies.
    /// </summary>
    internal static void CheckRegion(Geometry expected, Geometry actual)
    {
        var missing = expected.IsEmpty
            || !actual.IsValid
            || expected.SymmetricDifference(actual).Area
                > Math.Max(1e-7, expected.Area * 1e-5);
        if (missing)
            throw new InvalidOperationException(
                "The level's geometry no longer covers the slab's footprint, so the " +
                "slab is deleted rather than duplicated. The level surface is probably " +
                "one of the shapes FloorGeometry.Planes cannot project — typically a " +
                "Face-based floor hosted on an in-place solid, or a combination of " +
                "several small surfaces — and the whole-slab check then falls back to " +
                "comparing floor shapes against the surface's own profile. Verify the " +
                "source model.");
    }

    /// Boundary loops of the new floor at height z. A run of vertices that lies on a
    /// source arc becomes one arc when the arc through its ends and middle vertex keeps
    /// the source radius; every other edge becomes a line.
    internal static List<CurveLoop> Loops(Polygon region, double z, double tolerance,
        IReadOnlyList<Curve> originals)
    {
        var loops = new List<CurveLoop>();
        // The exterior ring is handled first, so the first loop returned is the outer boundary and
        // the holes follow.
        foreach (var ring in new[] { region.ExteriorRing }.Concat(region.InteriorRings))
        {
            var pts = new List<Coordinate>();
            // The closing coordinate that rings repeat is dropped, and so is any vertex within the
            // tolerance of the one kept before it.
            foreach (var c in ring.Coordinates.Take(ring.Coordinates.Length - 1))
                if (pts.Count == 0 || pts[^1].Distance(c) > tolerance) pts.Add(c);
            // The last vertex may coincide with the first.
            while (pts.Count > 1 && pts[^1].Distance(pts[0]) <= tolerance) pts.RemoveAt(pts.Count - 1);
            // Fewer than three distinct vertices cannot bound an area.
            if (pts.Count < 3)
                throw new InvalidOperationException(
                    "A footprint edge collapsed below the host API's short-curve tolerance.");
            // The ring is closed again so that the last edge runs from the final vertex back to
            // the first.
            pts.Add(pts[0]);
            var p = pts.ToArray();
            // Lifts a plan vertex to height z.
            XYZ At(int u) => new(p[u].X, p[u].Y, z);
            var loop = new CurveLoop();
            // i moves to next, which is one vertex ahead for a line or several ahead for an arc.
            for (int i = 0; i < p.Length - 1;)
            {
                var a = At(i);
                var b = At(i + 1);
                if (a.DistanceTo(b) <= tolerance)
                    throw new InvalidOperationException(
                        "An edge endpoint coincides inside the host API's tolerance; " +
                        "no cuttable edge remains.");
                Arc arc = null;
                int next = i + 1;
                // Each native arc is tried in turn, and the first one that fits is used.
                foreach (var source in originals.OfType<Arc>())
                {
                    // The vertex is lifted to the arc's own height, because z can differ from the
                    // source face height. It counts as on the arc within 2e-6.
                    bool On(int k)
                    {
                        var pk = new XYZ(p[k].X, p[k].Y, source.Center.Z);
                        return source.Distance(pk) < 2e-6;
                    }
                    // At least three consecutive vertices, i, i+1 and i+2, must lie on the arc.
                    if (next + 1 >= p.Length || !On(i) || !On(next) || !On(next + 1))
                        continue;
                    int m = next + 1;
                    while (m + 1 < p.Length && On(m + 1) && At(m + 1).DistanceTo(a) > tolerance) m++;
                    if (At(m).DistanceTo(a) <= tolerance) continue;
                    // The arc passes through the start, the end and the middle vertex. With i=0
                    // and m=4, the middle vertex is index 2.
                    var scaled = Arc.Create(a, At(m), At((i + m) / 2));
                    // A run whose fitted radius differs from the source by more than 1e-5 is left
                    // to the next source arc. If no arc fits, the edge becomes a line.
                    if (Math.Abs(scaled.Radius - source.Radius) <= 1e-5)
                    {
                        arc = scaled;
                        next = m;
                        break;
                    }
                }
                loop.Append(arc ?? (Curve)Line.CreateBound(a, b));
                i = next;
            }
            loops.Add(loop);
        }
        // Once all loops are built, the boundary check runs on them as a whole.
        if (!BoundaryValidation.IsValidHorizontalBoundary(loops))
            throw new InvalidOperationException(
                "The new floor's boundary does not form a valid horizontal loop.");
        return loops;
    }

    /// Creates a floor from the polygon on the level and restores its height offset.
    internal static Autodesk.Revit.DB.Floor Create(Document doc, Polygon polygon, ElementId type,
        ElementId level, double offset, bool structural, IReadOnlyList<Curve> native)
    {
        // Loops are built at z=0 because the floor is placed on its level, and the offset is
        // applied afterwards through the parameter.
        var loops = Loops(polygon, 0.0, doc.Application.ShortCurveTolerance, native);
        // Created with no slope arrow and zero slope.
        var floor = Autodesk.Revit.DB.Floor.Create(doc, loops, type, level, structural, null, 0.0);
        var p = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
        // The offset is set only when it differs by more than 1e-8. It is then read back, and a
        // refused or unchanged value throws.
        if (Math.Abs(p.AsDouble() - offset) > 1e-8)
        {
            if (!p.Set(offset) || Math.Abs(p.AsDouble() - offset) > 1e-8)
                throw new InvalidOperationException(
                    "The height of the new floor could not be restored.");
        }
        return floor;
    }

    /// Carry over the workset, the settable user parameter values, the Comments value
    /// and the phases. Tortabex's own parameters are skipped.
    internal static void CopyProperties(Autodesk.Revit.DB.Floor source, Autodesk.Revit.DB.Floor target)
    {
        // The workset is moved only in a workshared document when it differs. The new WorksetId is
        // read back to confirm the move.
        if (source.Document.IsWorkshared && !source.WorksetId.Equals(target.WorksetId))
        {
            var p = target.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (p is null || p.IsReadOnly || !p.Set(source.WorksetId.IntegerValue)
                || !target.WorksetId.Equals(source.WorksetId))
                throw new InvalidOperationException(
                    "The workset of the new floor could not be restored.");
        }
        foreach (Parameter p in source.Parameters)
        {
            // Read-only and valueless parameters are skipped, along with those the IsPixyParameter
            // check flags.
            if (p.IsReadOnly || !p.HasValue || Bim.ZalnoNiaParameters.IsPixyParameter(p))
                continue;
            // Of the built-in parameters only Comments is copied.
            if (p.Id.Value < 0 && p.Id.Value != (long)BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                continue;
            // A parameter is matched by definition. It is skipped when the target lacks it, cannot
            // set it, or stores a different type.
            var counterpart = target.get_Parameter(p.Definition);
            if (counterpart is null || counterpart.IsReadOnly || counterpart.StorageType != p.StorageType)
                continue;
            // A null string is written as an empty one, and a storage type with no value counts as
            // copied.
            var ok = p.StorageType switch
            {
                StorageType.Integer => counterpart.Set(p.AsInteger()),
                StorageType.Double => counterpart.Set(p.AsDouble()),
                StorageType.ElementId => counterpart.Set(p.AsElementId()),
                StorageType.String => counterpart.Set(p.AsString() ?? ""),
                _ => true,
            };
            // A single refused value aborts the whole copy.
            if (!ok)
                throw new InvalidOperationException(
                    "This value could not be copied onto the new floor: " + p.Definition.Name);
        }
        // Phases are assigned only when they differ from the target's.
        if (source.CreatedPhaseId != target.CreatedPhaseId)
            target.CreatedPhaseId = source.CreatedPhaseId;
        if (source.DemolishedPhaseId != target.DemolishedPhaseId)
            target.DemolishedPhaseId = source.DemolishedPhaseId;
    }

    /// Deletes the original floors; fails when the deletion takes any categorized element
    /// beyond the floors and their sketches, or leaves a new floor invalid.
    internal static void DeleteVerified(Document doc, List<Autodesk.Revit.DB.Floor> originals, List<Autodesk.Revit.DB.Floor> created)
    {
        var ids = originals.Select(f => f.Id).ToList();
        // The allowed set holds the floors themselves plus each floor's sketch, sketch plane and
        // sketch elements.
        var allowed = new HashSet<ElementId>();
        foreach (var f in originals)
        {
            // A floor that already carries the stamp is refused before anything is deleted.
            if (Bim.ZalnoNiaStorage.ReadOwn(f) is not null)
                throw new InvalidOperationException(
                    "A floor already carries the Tortabex provenance stamp. Choose intersecting " +
                    "levels only; a recovery run deletes its floors by id and leaves adopted " +
                    "floors in place.");
            if (f.Pinned)
                throw new InvalidOperationException(
                    $"Floor {f.Id} is pinned. Pinning freezes every dependent element — a " +
                    "grid or ruled reference line on the same sketch plane included — and " +
                    "blocks deletion; unpin the floor before running.");
            allowed.Add(f.Id);
            if (doc.GetElement(f.SketchId) is Autodesk.Revit.DB.Sketch sketch)
            {
                allowed.Add(sketch.Id);
                allowed.Add(sketch.SketchPlane.Id);
                allowed.UnionWith(sketch.GetAllElements());
            }
        }
        // Category names of the dependents are kept only for the error message.
        var names = new Dictionary<ElementId, string>();
        foreach (var f in originals)
            foreach (var id in f.GetDependentElements(null))
            {
                if (allowed.Contains(id)) continue;
                var e = doc.GetElement(id);
                if (e is null) continue;
                // Uncategorized dependents are allowed. Categorized ones stay outside the allowed
                // set, so their deletion fails the check.
                if (e.Category is null) allowed.Add(id);
                else names[id] = e.Category.Name;
            }
        // Delete returns every removed id, including elements removed along with the floors.
        var deleted = doc.Delete(ids);
        // Any deleted id outside the allowed set fails the run. Ids with no recorded name appear
        // as "unknown" in the message.
        var unexpected = deleted.Where(id => !allowed.Contains(id)).ToList();
        if (unexpected.Count > 0)
            throw new InvalidOperationException(
                $"Deleting the original floors would also delete {unexpected.Count} " +
                $"unrelated dependent element(s) ({string.Join(", ", unexpected.Select(id => names.TryGetValue(id, out var n) ? n : "unknown").Distinct().Take(4))}). " +
                "The host object owns or exposes unrelated dependents. Redraw this " +
                "floor as an ordinary floor or finish the owner/destination workflow first.");
        // Every original must appear among the deleted ids, and every new floor must still be
        // valid.
        if (!ids.All(deleted.Contains) || created.Any(f => !f.IsValidObject))
            throw new InvalidOperationException(
                "The final Revit regeneration did not confirm the exact copy-and-delete " +
                "plan. Review the model for an active edit or detached dependent before saving.");
    }

}
