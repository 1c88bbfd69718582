/*
 * Turns Revit elements into bend-kernel data and turns kernel triangles back into Revit geometry.
 * Expand flattens a selection through groups and assemblies into element unique ids, and Capture
 * looks up such an id to tessellate the element into model-space triangles tagged with material
 * ids. ReadPath resolves curve, wall-base and wall-edge references into one ordered polyline and
 * may label every reference with a shared wall boundary. BuildShapes feeds triangles to a
 * TessellatedShapeBuilder and returns the built objects. V and X carry coordinates across the
 * boundary, and every rejected input throws InvalidOperationException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.Animation;

namespace Tortabex.Tools.GeometryBender;

/// <summary>Converts between Revit geometry and bend kernel data: element expansion, tessellation,
/// path reading and DirectShape geometry building.</summary>
internal static class BendRevitGeometry
{
    /// <summary>Converts a Revit point/vector to the kernel's vector.</summary>
    internal static Vec3 V(XYZ p) => new(p.X, p.Y, p.Z);

    /// <param name="p">Geometry kernel point/vector.</param>
    /// <returns>Revit point/vector with the same coordinates.</returns>
    internal static XYZ X(Vec3 p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Flattens the selection into the unique ids of the elements that get bent; groups and
    /// assemblies contribute only their members, never themselves.
    /// </summary>
    internal static List<string> Expand(Document doc, IEnumerable<ElementId> ids)
    {
        var result = new List<string>();
        // Shared across the recursion, so an element reached twice, directly or through several
        // containers, is added once and a cycle cannot recurse forever.
        var visited = new HashSet<long>();

        void Collect(ElementId id, int depth)
        {
            // Depth counts container levels: a top-level id is depth 0, a group member is depth 1,
            // and a 33rd nested level throws.
            if (depth > 32) throw new InvalidOperationException("Selected group nesting is too deep.");
            if (!visited.Add(id.Value)) return;
            Element e = doc.GetElement(id);
            // Ids that no longer resolve are skipped silently rather than failing the whole
            // selection.
            if (e == null) return;
            if (e is Group g) { foreach (var m in g.GetMemberIds()) Collect(m, depth + 1); return; }
            if (e is AssemblyInstance asm) { foreach (var m in asm.GetMemberIds()) Collect(m, depth + 1); return; }

            // Element types, view-specific elements and curve elements are rejected.
            if (e is ElementType || e.ViewSpecific || e is CurveElement)
                throw new InvalidOperationException(
                    e.Name + " is type, annotation, or view-specific geometry and cannot be bent.");
            result.Add(e.UniqueId);
            // The check runs after the add, so the 201st accepted element throws and no partial
            // list is returned.
            if (result.Count > 200)
                throw new InvalidOperationException(
                    "Select at most 200 visible element instances per bend operation.");
        }

        foreach (var id in ids) Collect(id, 0);
        return result;
    }

    /// <summary>Reads an element's model-space tessellation, following geometry instances and flipping
    /// triangle winding under mirrored transforms.</summary>
    internal static BendSource Capture(Document doc, string uid, int limit = 150_000)
    {
        // The uid is a Revit UniqueId string, such as those Expand returns.
        Element e = doc.GetElement(uid) ?? throw new InvalidOperationException("Selected element is missing.");
        if (e is RevitLinkInstance) throw new InvalidOperationException(
            "Link bending requires exposing the host external resource. Selected element is unchanged.");
        // Elements without a category are filed under Generic Models.
        var result = new BendSource { UniqueId = uid, Name = e.Name,
            Category = e.Category?.Id.Value ?? (long)BuiltInCategory.OST_GenericModel };
        var mats = e.GetMaterialIds(false);
        // Only an element with exactly one material uses that material as fallback; with zero or
        // several, the category material is used, or the invalid id when the category has none.
        ElementId fallbackMaterial = mats.Count == 1 ? mats.First() : (e.Category?.Material?.Id
            ?? ElementId.InvalidElementId);

        // Maps one triangle into model space with the accumulated transform and appends it,
        // choosing the given material when its id is non-negative and the element fallback
        // otherwise.
        void Triangle(XYZ a, XYZ b, XYZ c, Transform t, ElementId material)
        {
            Vec3 pa = V(t.OfPoint(a)), pb = V(t.OfPoint(b)), pc = V(t.OfPoint(c));
            // The cross-product length is twice the triangle area, so slivers and collapsed
            // triangles below that threshold are dropped before they are counted.
            if ((pb - pa).Cross(pc - pa).Length < 1e-10) return;
            // A negative-scale mirror reverses orientation without changing the represented surface.
            if (t.HasReflection) (pb, pc) = (pc, pb);
            result.Triangles.Add(new BendTriangle(pa, pb, pc,
                material != null && material.Value >= 0 ? material.Value : fallbackMaterial.Value));
            // Counted after the add, so with the default limit the 150,001st triangle throws.
            if (result.Triangles.Count > limit)
                throw new InvalidOperationException(
                    $"{e.Name} tessellates to more than {limit:N0} triangles; split it first.");
        }

        // Walks a geometry tree; t is the transform from the current level's coordinates to model
        // space.
        void Read(GeometryElement g, Transform t, int depth)
        {
            if (depth > 24)
                throw new InvalidOperationException("Element geometry instance nesting is too deep.");
            foreach (GeometryObject o in g)
            {
                if (o is GeometryInstance inst)
                {
                    using var symbol = inst.GetSymbolGeometry();
                    // Instance geometry is in symbol coordinates, so the instance transform is
                    // applied first and the parent transform after it, which Multiply composes as
                    // t × inst.Transform.
                    Read(symbol, t.Multiply(inst.Transform), depth + 1);
                    continue;
                }
                // Solids with no faces are skipped; they yield no triangles.
                if (o is Solid solid && solid.Faces.Size > 0)
                {
                    // Read every face independently so per-face paint overrides the element fallback;
                    // paint that cannot be read adds a note.
                    foreach (Face face in solid.Faces)
                    {
                        ElementId mat = face.MaterialElementId;
                        try
                        {
                            // A painted face overrides the face's own material.
                            if (doc.IsPainted(e.Id, face)) mat = doc.GetPaintedMaterial(e.Id, face);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                            // Only one paint note is kept, and it is not added when any note
                            // already exists, so repeated failures across faces do not pile up.
                            if (result.Notes.Count == 0) result.Notes.Add(BendI18n.T("note.paintUnknown"));
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                        {
                            if (result.Notes.Count == 0) result.Notes.Add(BendI18n.T("note.paintUnknown"));
                        }

                        using Mesh tm = face.Triangulate(1.0);
                        // Triangulate(1.0) asks for the coarsest level of detail Revit offers for
                        // the face.
                        for (int i = 0; i < tm.NumTriangles; i++)
                        {
                            var tr = tm.get_Triangle(i);
                            Triangle(tr.get_Vertex(0), tr.get_Vertex(1), tr.get_Vertex(2), t, mat);
                        }
                    }
                }
                else if (o is Mesh m)
                    for (int i = 0; i < m.NumTriangles; i++)
                    {
                        var tr = m.get_Triangle(i);
                        Triangle(tr.get_Vertex(0), tr.get_Vertex(1), tr.get_Vertex(2), t,
                            m.MaterialElementId);
                    }
            }
        }

        // Fine detail gives the densest representation; hidden objects are excluded so only
        // visible geometry is bent.
        var options = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false
        };
        using GeometryElement geom = e.get_Geometry(options);
        if (geom == null) throw new InvalidOperationException(e.Name + " has no tessellatable geometry.");
        // The top level is already in model coordinates, so reading starts with the identity
        // transform.
        Read(geom, Transform.Identity, 0);
        if (result.Triangles.Count == 0)
            throw new InvalidOperationException(e.Name + " produced no triangles.");
        return result;
    }

    /// <summary>Finds the single bottom curve of the wall's exterior face, oriented so the exterior face
    /// normal points to its left.</summary>
    private static Curve WallBase(Wall wall)
    {
        if (wall == null) throw new InvalidOperationException(
            "Exterior — Wall base accepts only a wall element side face.");
        // Exterior side-face references; a wall with zero or several of these is rejected below.
        var shells = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
        if (shells.Count != 1) throw new InvalidOperationException(
            "Exterior — Wall base needs exactly one exterior face. Selected element is unchanged.");
        if (!(wall.GetGeometryObjectFromReference(shells[0]) is Face face))
            throw new InvalidOperationException(
                "Exterior — Wall base could not resolve the wall's exterior face.");
        // Edges from every loop of the face, holes included, are candidates for the base.
        var edges = face.GetEdgesAsCurveLoops().SelectMany(loop => loop).ToList();
        // The lowest sampled Z over all edges defines the base height.
        double baseZ = edges.Min(edge => edge.Tessellate().Min(point => point.Z));
        // A base edge must lie entirely within 0.001 ft of that height, which leaves out the
        // vertical ends that merely touch it.
        var bottom = edges.Where(edge => edge.Tessellate()
            .All(point => Math.Abs(point.Z - baseZ) < 0.001)).ToList();
        if (bottom.Count != 1)
            throw new InvalidOperationException(
                "Exterior — Wall base needs one unambiguous exterior base curve.");

        var curve = bottom[0];
        // Parameter 0.5 with normalized true is the curve's midpoint by parameter.
        XYZ middle = curve.Evaluate(0.5, true);
        var projection = face.Project(middle) ?? throw new InvalidOperationException(
            "Exterior — Wall base could not bind its exterior base curve to the face.");
        var normal = face.ComputeNormal(projection.UVPoint);
        // A face normal with a vertical component means the face is sloped, so its bottom curve
        // cannot serve as a plan direction.
        if (Math.Abs(normal.Z) > 1e-3) throw new InvalidOperationException(
            "Exterior — Wall base's exterior curve is not horizontal.");
        var tangent = curve.ComputeDerivatives(0.5, true).BasisX;
        // BasisZ × tangent points to the left of travel in plan; for example, tangent +X gives +Y,
        // so a normal of +Y keeps the curve and a normal of -Y reverses it.
        return XYZ.BasisZ.CrossProduct(tangent).DotProduct(normal) >= 0
            ? curve : curve.CreateReversed();
    }

    /// <summary>Classifies a horizontal wall edge bounded by a horizontal planar cap as a top or bottom
    /// boundary and reports whether it must be reversed so the wall face normal points to its left.
    /// Returns null for any other edge.</summary>
    private static string? WallEdgeBoundary(Wall wall, Edge edge, Curve curve, out bool reverse)
    {
        reverse = false;
        if (wall == null || edge == null || curve == null) return null;
        var middle = curve.Evaluate(0.5, true);
        var tangent = curve.ComputeDerivatives(0.5, true).BasisX.Normalize();
        // Edges that rise or fall are never boundaries.
        if (Math.Abs(tangent.Z) > 1e-3) return null;
        var faces = new[] { edge.GetFace(0), edge.GetFace(1) };
        // The cap is whichever adjacent face is planar and faces almost straight up or down.
        var cap = faces.OfType<PlanarFace>()
            .FirstOrDefault(f => Math.Abs(f.FaceNormal.Z) > 0.999999);
        if (cap == null) return null;
        // The remaining face is the wall side whose normal drives the orientation.
        var wallFace = faces.FirstOrDefault(f => f != cap);
        var projection = wallFace?.Project(middle);
        if (projection == null) return null;
        var normal = wallFace!.ComputeNormal(projection.UVPoint);
        if (Math.Abs(normal.Z) > 1e-3) return null;
        // Same left-of-travel rule as WallBase: reverse is set when the side normal points to the
        // right of the edge direction.
        reverse = XYZ.BasisZ.CrossProduct(tangent).DotProduct(normal) < 0;
        return cap.FaceNormal.Z > 0 ? "top" : "bottom";
    }

    /// <summary>Reads model polylines from native curve elements, exterior wall bases and wall edges.
    /// Connected pieces are stitched into one directed path; branching or disconnected selections and
    /// unbound or zero-length curves are rejected.</summary>
    internal static Vec3[] ReadPath(Document doc, IReadOnlyList<BendPathReference> references)
    {
        var chains = new List<List<Vec3>>();
        // Keyed by list reference, so the label stays attached to a chain even after that list is
        // reversed in place below.
        var edgeBoundaries = new Dictionary<List<Vec3>, (string? Label, bool Reverse)>();
        foreach (var reference in references)
        {
            // Cleared first, so a label from an earlier call survives only when this call confirms
            // it.
            reference.WallBoundary = null;
            string? label = null;
            bool edgeReverse = false;
            var e = doc.GetElement(reference.UniqueId) ?? throw new InvalidOperationException(
                "Selected path has disappeared.");
            Curve? c;
            if (reference.ExteriorWallBase)
                c = WallBase(e as Wall);
            else if (!string.IsNullOrEmpty(reference.StableEdge))
            {
                var er = Reference.ParseFromStableRepresentation(doc, reference.StableEdge);
                var face = e.GetGeometryObjectFromReference(er) as Edge;
                c = face?.AsCurve();
                // A null edge or curve gives a null label; the bounds check below then rejects a
                // missing curve.
                label = WallEdgeBoundary(e as Wall, face, c!, out edgeReverse);
            }
            else c = (e as CurveElement)?.GeometryCurve;
            if (c == null || !c.IsBound || c.Length < 1e-6)
                throw new InvalidOperationException(
                    "Revit native line or exterior wall-base path must be non-closed and have positive length.");

            // Tessellate the curve adaptively: a span is split while its midpoint deviates from the chord
            // by more than .002 or the chord is longer than 1/64 of the curve, up to depth 12.
            var curveLength = c.Length;
            var points = new List<Vec3>();
            // Curves are sampled by normalized parameter, 0 at the start and 1 at the end.
            Vec3 P(double u) => V(c.Evaluate(u, true));
            void Sample(double u0, Vec3 a, double u1, Vec3 b, int depth)
            {
                var um = (u0 + u1) * 0.5;
                var m = P(um);
                // Example: a 64 ft straight line has a chord limit of 1 ft, so it halves six times
                // into 64 one-foot spans; a curve also splits while its sag exceeds .002.
                if (depth < 12 && ((m - (a + b) * .5).Length > .002
                    || (b - a).Length > curveLength / 64)) { Sample(u0, a, um, m, depth + 1);
                    Sample(um, m, u1, b, depth + 1); } else points.Add(b);
                if (points.Count > 4096) throw new InvalidOperationException(
                    "One path tessellates to more than 4096 samples; split it into native sections.");
            }
            // Each Sample call appends only its right endpoint, so the start point is added once
            // here.
            points.Add(P(0));
            Sample(0, points[0], 1, P(1), 0);
            chains.Add(points);
            edgeBoundaries[points] = (label, edgeReverse);
        }
        // A point shared by more than two chain ends is a branch and is rejected.
        if (chains.Count == 0) throw new InvalidOperationException("Bend path references are empty.");
        // Each chain contributes its start and end, so n chains give 2n endpoints.
        var endpoints = chains.SelectMany(p => new[] { p[0], p[^1] }).ToList();
        // Every endpoint also matches itself, so a count above 2 means three or more chain ends
        // meet at one spot.
        if (endpoints.Any(p => endpoints.Count(q => (p - q).Length < .003) > 2))
            throw new InvalidOperationException(
                "Bend path selections may meet only at endpoints.");
        // A free end matches only itself; the first chain having one starts the path.
        int first = chains.FindIndex(p => endpoints.Count(q => (p[0] - q).Length < .003) == 1
            || endpoints.Count(q => (p[^1] - q).Length < .003) == 1);
        // A closed path has no free endpoint; start at its first listed reference.
        if (first < 0) first = 0;
        var result = chains[first];
        chains.RemoveAt(first);
        // If the first chain ends at a free endpoint and more chains follow, reverse it so the free
        // end starts the path.
        bool endpointReference = endpoints.Count(q => (result[^1] - q).Length < .003) == 1 && chains.Count > 0;
        if (endpointReference) result.Reverse();
        var firstBoundary = edgeBoundaries[result];
        string? boundary = firstBoundary.Label;
        // reverse means the final path must be flipped to keep the wall face on its left;
        // reversing the first chain inverts its stored flag.
        bool reverse = endpointReference != firstBoundary.Reverse;
        while (chains.Count > 0)
        {
            // Chains are attached greedily to whichever one touches the current tail; a chain
            // touching neither end of the tail means a gap, which is rejected.
            int next = chains.FindIndex(p => (p[0] - result[^1]).Length < .003
                || (p[^1] - result[^1]).Length < .003);
            if (next < 0) throw new InvalidOperationException(
                "Selected route must be one open connected native model line path.");
            var p = chains[next];
            chains.RemoveAt(next);
            // A chain that meets the tail with its end is flipped so it continues forward.
            bool flip = (p[^1] - result[^1]).Length < .003;
            var level = edgeBoundaries[p];
            // The shared label survives only when every chain has the same label and the same
            // orientation relative to the path; one mismatch clears it for good.
            if (level.Label != boundary || (level.Reverse != flip) != reverse) boundary = null;
            if (flip) p.Reverse();
            // The first point duplicates the tail point, so it is skipped.
            result.AddRange(p.Skip(1));
        }
        if (result.Count > 8192) throw new InvalidOperationException(
            "One path tessellates to more than 8192 points; split it into native sections.");
        if (boundary != null)
        {
            // Flipping the whole path is done only for a consistent wall boundary; otherwise the
            // stitched direction stands.
            if (reverse) result.Reverse();
            foreach (var reference in references) reference.WallBoundary = boundary;
        }
        return result.ToArray();
    }

    /// <summary>Builds DirectShape-ready geometry from bend triangles, resolving each material id once and
    /// rejecting out-of-range or degenerate faces. Each TessellatedFace is disposed after it is added.</summary>
    internal static IList<GeometryObject> BuildShapes(Document doc, IEnumerable<BendTriangle> triangles)
    {
        // Caches each raw material value once, so repeated materials cost one lookup.
        var mats = new Dictionary<long, ElementId>();
        using var builder = new TessellatedShapeBuilder();
        builder.OpenConnectedFaceSet(true);
        foreach (var t in triangles)
        {
            // Values that do not resolve to a Material element become the invalid id rather than
            // failing.
            if (!mats.TryGetValue(t.Material, out ElementId mat))
                mats[t.Material] = mat = doc.GetElement(new ElementId(t.Material)) is Autodesk.Revit.DB.Material
                    ? new ElementId(t.Material) : ElementId.InvalidElementId;
            var pts = new List<XYZ> { X(t.A), X(t.B), X(t.C) };
            // Each vertex must lie inside Revit's coordinate limits before a face is made from it.
            if (pts.Any(p => !XYZ.IsWithinLengthLimits(p)))
                throw new InvalidOperationException(
                    "Tiny pose/deformation produced a coordinate beyond Revit's 196 ft limit.");
            using var face = new TessellatedFace(pts, mat);
            // The builder rejects faces it cannot use, so a collapsed triangle throws here instead
            // of being dropped silently.
            if (!builder.DoesFaceHaveEnoughLoopsAndVertices(face))
                throw new InvalidOperationException(
                    "Tiny pose/deformation produced an unusable degenerate commit triangle.");
            builder.AddFace(face);
        }
        builder.CloseConnectedFaceSet();
        // AnyGeometry with a Mesh fallback accepts a mesh result when the triangles do not close
        // into a solid.
        builder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
        builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
        builder.Build();
        var shapes = builder.GetBuildResult().GetGeometricalObjects();
        // An empty result, for instance from no input triangles, throws rather than committing an
        // empty shape.
        if (shapes.Count == 0) throw new InvalidOperationException("No geometry to commit.");
        return shapes;
    }
}
