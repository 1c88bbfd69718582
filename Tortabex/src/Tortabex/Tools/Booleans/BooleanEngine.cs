/*
 * Computes Revit boolean edits and writes them back to the model. ComputeOutputs gathers each
 * picked element's solids, rebuilding closed meshes as solids where it must, and checks them
 * against size limits. It then combines them by union, tool cut, intersect or split, or by a
 * cutter built from drawn lines, and returns per-target BooleanOutput pieces without touching the
 * document. Apply turns those pieces into DirectShapes, reads each one back to confirm its volume,
 * copies parameters, optionally records BIM data, and may delete the originals. Throughout, Usable
 * and SameVolume act as the checks that reject empty, degenerate or volume-losing results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Tortabex.Bim;

namespace Tortabex.Tools.Booleans;

/// <summary>
/// Stateless helpers; every method works only on its arguments, and the only shared values are the
/// constants below.
/// </summary>
public static class BooleanEngine
{
    /// <summary>
    /// Returns the Revit boolean result, or null with error set. A null error only means no
    /// exception was raised; callers still check the solid with Usable.
    /// </summary>
    public static Solid TryBoolean(
        Solid a,
        Solid b,
        BooleanOperationsType type,
        bool tolerant,
        out string error)
    {
        error = null;
        try
        {
            return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, type);
        }
        catch (Exception ex)
        {
            // Tolerant mode makes one retry. Union and intersect are symmetric, so the operands
            // are swapped. Difference is not, so both solids are moved until a's centroid sits at
            // the origin, and the result is moved back afterwards.
            if (tolerant)
            {
                try
                {
                    if (type != BooleanOperationsType.Difference)
                        return BooleanOperationsUtils.ExecuteBooleanOperation(b, a, type);
                    
                    Transform move = Transform.CreateTranslation(a.ComputeCentroid().Negate());
                    Solid result = BooleanOperationsUtils.ExecuteBooleanOperation(
                        SolidUtils.CreateTransformed(a, move),
                        SolidUtils.CreateTransformed(b, move),
                        type);
                    // A result with no faces is returned as is rather than transformed back.
                    return result.Faces.Size == 0
                        ? result
                        : SolidUtils.CreateTransformed(result, move.Inverse);
                }
                catch (Exception inner)
                {
                    error = inner.Message;
                }
            }

            // If the retry also failed, its message is kept; otherwise the original exception's
            // message is used.
            if (error == null)
                error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Folds the list left into one union, so each step merges the running result with the next
    /// solid. A null or empty list returns null with a null error. A one-item list returns that
    /// solid without any check.
    /// </summary>
    public static Solid UnionAll(IList<Solid> solids, bool tolerant, out string error)
    {
        error = null;
        if (solids == null || solids.Count == 0)
            return null;

        Solid result = solids[0];
        for (int i = 1; i < solids.Count; i++)
        {
            Solid next = TryBoolean(
                result,
                solids[i],
                BooleanOperationsType.Union,
                tolerant,
                out string nextError);
            // A true union can be no smaller than its larger operand and no larger than the sum of
            // both. For example, with a running volume of 10 and a next volume of 4, the result
            // must lie between 9.99999 and 14.000014, or the whole union fails.
            if (!Usable(next)
                || next.Volume < Math.Max(result.Volume, solids[i].Volume) * 0.999999
                || next.Volume > (result.Volume + solids[i].Volume) * 1.000001)
            {
                error = nextError ?? "Could not combine target shapes";
                return null;
            }

            result = next;
        }
        
        return result;
    }

    /// <summary>
    /// Appends the solid only when Usable accepts it.
    /// </summary>
    private static void Add(List<Solid> into, Solid solid)
    {
        if (Usable(solid))
            into.Add(solid);
    }

    /// <summary>
    /// A curve counts as closed when its two endpoints are less than 1e-6 internal units apart. A
    /// curve whose endpoints cannot be read counts as open.
    /// </summary>
    private static bool IsClosed(Curve curve)
    {
        try
        {
            return curve.GetEndPoint(0).DistanceTo(curve.GetEndPoint(1)) < 1e-6;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Appends a message with a "; " separator and ignores blank additions. For example, Join("A",
    /// "B") gives "A; B", and Join(null, "B") gives "B".
    /// </summary>
    private static string Join(string existing, string addition)
    {
        if (string.IsNullOrWhiteSpace(addition))
            return existing;
        
        return string.IsNullOrWhiteSpace(existing)
            ? addition
            : existing + "; " + addition;
    }

    private const string ApproximationNote =
        "Some geometry was only available as a mesh, so that part of the result is approximate.";

    /// <summary>
    /// The acceptance test for every solid in this class: it must be non-null, have at least one
    /// face and one edge, and have a finite, strictly positive volume.
    /// </summary>
    private static bool Usable(Solid solid)
    {
        return solid != null
               && solid.Faces.Size > 0
               && solid.Edges.Size > 0
               && double.IsFinite(solid.Volume)
               && solid.Volume > 0;
    }

    /// <summary>
    /// Relative comparison at one part per million of the larger magnitude. For example, 100 and
    /// 100.00005 match because their difference of 0.00005 is within 0.0001. NaN or infinite input
    /// never matches.
    /// </summary>
    private static bool SameVolume(double a, double b)
    {
        return double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-6;
    }

    /// <summary>
    /// The tangible shapes of something placed in the model: its exact solid, or, for a legacy mesh family,
    /// solids rebuilt from its mesh facets.
    /// Empty (never null) when there is no geometry at all. Elements whose geometry is purely open
    /// (lines, points, surfaces) can never become operands and also return empty.
    /// </summary>
    public static List<Solid> GetOperandSolids(Element element, out bool approximated)
    {
        // Same result as the private overload; only the failure message is dropped.
        return GetOperandSolids(element, out approximated, out _);
    }

    /// <summary>
    /// Reports failure through an empty list plus a message, never through an exception.
    /// </summary>
    private static List<Solid> GetOperandSolids(Element element, out bool approximated, out string failure)
    {
        failure = null;
        approximated = false;
        List<Solid> solids = new();
        if (element == null)
        {
            return solids;
        }
        try
        {
            // Fine detail and no references or hidden objects, so the solids are those that are
            // visibly modelled.
            Options options = new() { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine };
            GeometryElement geom = element.get_Geometry(options);
            if (geom == null)
            {
                return solids;
            }
            List<Mesh> meshes = [];
            Collect(geom, solids, meshes);
            if (meshes.Count > 0)
            {
                List<Solid> rebuilt = TryBuildSolidsFromMeshes(meshes);
                if (rebuilt == null || rebuilt.Count == 0)
                {
                    // If the element has any usable meshes but none can be rebuilt, the element
                    // yields nothing, even when it also had exact solids.
                    return [];
                }

                solids.AddRange(rebuilt);
                approximated = true;
            }
        }
        catch (Exception e)
        {
            // Errors thrown by Collect or by the mesh rebuild surface here as the failure text.
            failure = e.Message;
            return [];
        }
        return solids;
    }

    /// <summary>
    /// Walks the geometry tree, recursing into instances through their instance geometry. It sorts
    /// solids and meshes into the two lists; any other geometry type falls through the switch and
    /// is ignored.
    /// </summary>
    private static void Collect(GeometryElement geom, List<Solid> solids, List<Mesh> meshes)
    {
        foreach (GeometryObject go in geom)
        {
            switch (go)
            {
                case Solid solid:
                {
                    // Faceless solids are silently skipped. A solid that has faces but fails
                    // Usable stops the whole collection instead.
                    if (solid.Faces.Size <= 0)
                    {
                        break;
                    }

                    if (!Usable(solid))
                    {
                        throw new InvalidOperationException(
                            "The result contains a near-degenerate solid, so the Parts it would explode into "
                            + "do not add up to the host's volume");
                    }

                    solids.Add(solid);
                    break;
                }
                case Mesh mesh:
                {
                    if (mesh.NumTriangles > 0)
                    {
                        meshes.Add(mesh);
                    }

                    break;
                }
                case GeometryInstance inst:
                    Collect(inst.GetInstanceGeometry(), solids, meshes);
                    break;
            }
        }
    }

    /// <summary>
    /// Rebuilds one solid for each edge-connected group of triangles in each mesh. Any mesh that is
    /// not a closed, exactly shared surface throws rather than producing a partial result.
    /// </summary>
    private static List<Solid> TryBuildSolidsFromMeshes(IList<Mesh> meshes)
    {
        List<Solid> built = [];
        // The facet total across all meshes is summed as long and checked against MaxTriangles
        // before any work is done.
        if (meshes.Sum(m => (long)m.NumTriangles) > MaxTriangles)
        {
            throw new InvalidOperationException(
                $"Too much mesh geometry to rebuild as a solid (limit {MaxTriangles:#,##0} facets); use a massing or model-free family");
        }

        foreach (Mesh mesh in meshes)
        {
            // Vertices are merged only when their coordinates match exactly; no tolerance is
            // applied.
            Dictionary<(double, double, double), int> points = new();
            Dictionary<(int, int), List<int>> edges = [];
            List<int>[] neighbours = Enumerable.Range(0, mesh.NumTriangles).Select(_ => new List<int>()).ToArray();

            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle triangle = mesh.get_Triangle(i);
                int[] ids = Enumerable.Range(0, 3)
                    .Select(n =>
                    {
                        XYZ p = triangle.get_Vertex(n);
                        (double, double, double) key = (p.X, p.Y, p.Z);
                        if (!points.TryGetValue(key, out int id))
                        {
                            points.Add(key, id = points.Count);
                        }
                        return id;
                    })
                    .ToArray();
                // A triangle whose three corners collapse to fewer than three distinct vertex ids
                // is treated as degenerate.
                if (ids.Distinct().Count() != 3)
                {
                    throw new InvalidOperationException("The mesh contains a degenerate solid");
                }

                for (int edgeIndex = 0; edgeIndex < 3; edgeIndex++)
                {
                    int a = ids[edgeIndex];
                    int b = ids[(edgeIndex + 1) % 3];
                    (int Min, int Max) key = (Math.Min(a, b), Math.Max(a, b));
                    if (!edges.TryGetValue(key, out List<int> triangles))
                    {
                        edges[key] = triangles = [];
                    }

                    triangles.Add(i);
                }
            }

            foreach (List<int> triangles in edges.Values)
            {
                // A closed surface needs every edge shared by exactly two triangles. A count of
                // one means an open boundary; three or more means a non-manifold edge.
                if (triangles.Count != 2)
                {
                    throw new InvalidOperationException("The mesh is not a closed solid");
                }

                neighbours[triangles[0]].Add(triangles[1]);
                neighbours[triangles[1]].Add(triangles[0]);
            }

            // A breadth-first walk over shared edges. Each unvisited start triangle begins a new
            // connected component, and each component becomes one solid.
            HashSet<int> visited = [];
            for (int start = 0; start < mesh.NumTriangles; start++)
            {
                if (!visited.Add(start))
                {
                    continue;
                }

                using TessellatedShapeBuilder builder = new()
                {
                    Target = TessellatedShapeBuilderTarget.AnyGeometry,
                    Fallback = TessellatedShapeBuilderFallback.Mesh
                };
                builder.OpenConnectedFaceSet(true);

                Queue<int> queue = [];
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
                    MeshTriangle triangle = mesh.get_Triangle(current);
                    builder.AddFace(new TessellatedFace(
                        Enumerable.Range(0, 3).Select(triangle.get_Vertex).ToList(),
                        mesh.MaterialElementId));

                    foreach (int next in neighbours[current])
                    {
                        if (visited.Add(next))
                        {
                            queue.Enqueue(next);
                        }
                    }
                }

                builder.CloseConnectedFaceSet();
                builder.Build();
                TessellatedShapeBuilderResult result = builder.GetBuildResult();
                IList<GeometryObject> geometry = result.GetGeometricalObjects();
                // The builder may fall back to a mesh. Only a single usable Solid is accepted as
                // the component's result.
                if (geometry.Count != 1 || geometry[0] is not Solid solid || !Usable(solid))
                {
                    throw new InvalidOperationException("The mesh is not a manifold solid");
                }

                built.Add(solid);
            }
        }

        return built;
    }

    /// <summary>
    /// Also used by ComputeOutputs as the cap on the total face count of all picked solids.
    /// </summary>
    private const int MaxTriangles = 100_000;
    /// <summary>
    /// Caps both the number of drawn lines and the total number of source solids in one
    /// computation.
    /// </summary>
    private const int MaxOperands = 2_000;

    /// <summary>
    /// Largest number of targets, and of tools, one operation accepts.
    /// </summary>
    public const int MaxTargets = 300;

    // ---------- compute ----------------------------------------------------

    /// <summary>
    /// Builds one output per target (Union produces a single output). Nothing here changes the
    /// document; the caller decides whether to apply the results.
    /// </summary>
    public static List<BooleanOutput> ComputeOutputs(
        IList<Element> targets,
        IList<Element> tools,
        IList<Curve> curves,
        BooleanOptions options,
        out string note)
    {
        note = null;
        List<BooleanOutput> outputs = [];
        // Missing options or targets give an empty list with a null note.
        if (options == null || targets == null || targets.Count == 0)
        {
            return outputs;
        }

        // Only operations that work with existing geometry take tools; line-based operations ignore them.
        List<Element> operationTools = options.NeedsToolElements
            ? tools?.ToList() ?? []
            : [];
        int curveCount = curves?.Count ?? 0;
        // All three limits are checked before any geometry is read, so an oversized pick costs
        // nothing.
        if (targets.Count > MaxTargets || operationTools.Count > MaxTargets || curveCount > MaxOperands)
        {
            note = $"The pick has {targets.Count} targets, {operationTools.Count} tools and {curveCount} lines; more than "
                + $"{MaxTargets} elements or {MaxOperands} lines cannot be combined: pick fewer elements.";
            return outputs;
        }

        List<Element> all = [.. targets, .. operationTools];
        Dictionary<ElementId, List<Solid>> geometry = new();
        HashSet<ElementId> approximatedIds = [];
        int solidCount = 0;
        long faceCount = 0L;
        foreach (Element element in all)
        {
            // Invalid elements, link instances and ids already seen all stop the computation with
            // this same note.
            if (element?.IsValidObject != true || element is RevitLinkInstance || geometry.ContainsKey(element.Id))
            {
                note = "A pick can reference an element only once :the same item is in two places and was about to be cut with itself";
                return outputs;
            }

            List<Solid> solids = GetOperandSolids(element, out bool elementApproximated, out string failure);
            if (solids.Count == 0)
            {
                note = $"Element {element.Id}: {failure ?? "it has no tangible solid to clash against"}";
                return outputs;
            }

            if (elementApproximated)
            {
                approximatedIds.Add(element.Id);
            }

            // The total is cumulative over all elements. Exact faces and rebuilt facets both count
            // toward the same MaxTriangles limit.
            faceCount += solids.Sum(s => (long)s.Faces.Size);
            if (faceCount > MaxTriangles)
            {
                note = $"Too much geometry to combine inline (limit {MaxTriangles:#,##0} faces); pick fewer elements or use a massing component";
                return outputs;
            }

            solidCount += solids.Count;
            if (solidCount > MaxOperands)
            {
                note = $"Too much geometry to combine inline (limit {MaxOperands} source solids); pick fewer elements or use a massing component";
                return outputs;
            }

            geometry.Add(element.Id, solids);
        }

        bool approximated = approximatedIds.Count > 0;

        // Tools are combined once; each target's operation reuses the same solid.
        Solid unionSolid = null;
        if (options.NeedsToolElements)
        {
            // All solids of all tools are merged into one cutting solid. If that merge fails, no
            // target is processed.
            unionSolid = UnionAll(operationTools.SelectMany(t => geometry[t.Id]).ToList(), options.TolerantMode, out string unionError);
            if (!Usable(unionSolid))
            {
                note = unionError ?? "Could not combine the selected tools";
                return outputs;
            }
        }

        if (options.Operation == BooleanOp.Union)
        {
            // Union merges the solids of every target into one output. Its Source is the first
            // target, which Apply uses for category, name and parameters.
            Solid solid = UnionAll(targets.SelectMany(t => geometry[t.Id]).ToList(), options.TolerantMode, out string error);
            if (!Usable(solid))
            {
                note = error ?? "Could not combine the selected targets";
                return outputs;
            }

            BooleanOutput output = new() { Source = targets[0], Approximate = approximated};
            output.Inputs.UnionWith(targets.Select(t => t.Id));
            List<Solid> pieces = output.Solids;
            pieces.AddRange(options.ExplodeDisjoint ? Explode(solid) : [solid]);
            outputs.Add(output);
            if (approximated)
            {
                note = ApproximationNote + " " + string.Join(", ", approximatedIds);
            }
            
            return outputs;
        }

        Solid cutter = null; // cut by lines: closed polygon extrusion
        Plane plane = null;  // open-ended line: split every target along its line
        if (options.Operation == BooleanOp.CutByLines)
        {
            // Solids from all targets are flattened together so that measured depth spans the
            // whole pick.
            List<Solid> targetSolids = targets.SelectMany(t => geometry[t.Id]).ToList();
            // Exactly one drawn curve that is open selects a plane split. Anything else must form
            // a closed loop for an extruded cutter.
            if (curves != null && curves.Count == 1 && !IsClosed(curves[0]))
            {
                // One open-ended line is an infinite plane through it, like a cutting plane in a section.
                plane = BuildSlicePlane(curves[0]);
                if (plane == null)
                {
                    note = Join(note, "That line cannot define a split plane");
                    return outputs;
                }
            }
            else
            {
                cutter = BuildCutterFromCurves(curves, targetSolids, options, out string cutterNote);
                if (cutter == null)
                {
                    note = Join(note, cutterNote);
                    return outputs;
                }

                if (!string.IsNullOrEmpty(cutterNote))
                {
                    note = Join(note, cutterNote);
                }
            }
        }

        foreach (Element target in targets)
        {
            // The target's own solids are first merged into one, so each target is operated on as
            // a single body.
            Solid result = UnionAll(geometry[target.Id], options.TolerantMode, out string error);
            List<Solid> results = [];
            if (!Usable(result))
            {
                // A target that cannot be processed fails the whole edit.
                note = $"Target {target.Id}: {error ?? "Could not combine its solids"}";
                return [];
            }

            if (plane != null)
            {
                // The halves' volume must add up to the original, or the plane did not cut the whole solid.
                List<Solid> halves = SplitByPlane(result, plane);
                // Both halves must exist and together match the original volume. For example,
                // halves of 4 and 6 for a volume of 10 pass; a single half fails.
                if (halves.Count != 2 || !SameVolume(halves.Sum(s => s.Volume), result.Volume))
                {
                    note = $"Target {target.Id}: the line did not cut through it";
                    return [];
                }

                // The first half is the side kept by the plane as BuildSlicePlane oriented it.
                results.Add(halves[0]);
                if (options.KeepBothHalves)
                {
                    results.Add(halves[1]);
                }
            }
            else
            {
                // The drawn-line cutter takes precedence; otherwise the merged tools act as the
                // operand.
                Solid op = cutter ?? unionSolid;
                // The overlap is always computed and must be usable, so a target the operand does
                // not touch fails the whole edit.
                Solid overlap = TryBoolean(result, op, BooleanOperationsType.Intersect, options.TolerantMode, out string cutError);
                if (!Usable(overlap))
                {
                    note = cutError is null
                        ? $"Target {target.Id}: the cut failed"
                        : $"Target {target.Id}: {cutError}";
                    return [];
                }

                Solid remainder;
                if (options.Operation != BooleanOp.Intersect)
                {
                    remainder = TryBoolean(result, op, BooleanOperationsType.Difference, options.TolerantMode, out string keptError);
                    // Remainder plus overlap must equal the original. For example, 7 + 3 for a
                    // volume of 10 passes. A mismatch means material was lost or duplicated.
                    if (!Usable(remainder) || !SameVolume(remainder.Volume + overlap.Volume, result.Volume))
                    {
                        note = keptError is null
                        ? $"Target {target.Id}: could not save the removed portion"
                        : $"Target {target.Id}: {keptError}";
                        return [];
                    }

                    results.Add(remainder);
                }

                // Results by case: Intersect keeps the overlap only, Difference keeps the
                // remainder only, and Split keeps both. Line-based cuts keep both only with
                // KeepBothHalves.
                if (options.Operation == BooleanOp.Intersect
                    || options.Operation == BooleanOp.Split
                    || (options.KeepBothHalves && options.NeedsLines))
                {
                    results.Add(overlap);
                }
            }

            // An output is marked approximate if its target or any tool was rebuilt from a mesh.
            BooleanOutput output = new() { Source = target, Approximate = approximatedIds.Contains(target.Id) || operationTools.Any(t => approximatedIds.Contains(t.Id))};
            output.Inputs.Add(target.Id);
            output.Inputs.UnionWith(operationTools.Select(t => t.Id));
            foreach (Solid solid in results)
            {
                List<Solid> pieces = output.Solids;
                pieces.AddRange(options.ExplodeDisjoint ? Explode(solid) : [solid]);
            }

            // An output is kept only when it holds at least one piece.
            if (output.Solids.Count > 0)
            {
                outputs.Add(output);
            }
        }

        // The approximation notice lists the ids of every element that was rebuilt from a mesh.
        if (approximated)
        {
            note = Join(note, ApproximationNote + " " + string.Join(", ", approximatedIds));
        }

        return outputs;
    }

    /// <summary>
    /// Splits a solid on both sides of an (unbounded) plane, the way a section cuts a solid in two.
    /// A side with no volume (the plane missed the solid) is simply absent from the result.
    /// </summary>
    public static List<Solid> SplitByPlane(Solid solid, Plane plane)
    {
        // Null input gives an empty list, which ComputeOutputs treats as a line that did not cut.
        List<Solid> halves = [];
        if (solid == null || plane == null)
        {
            return halves;
        }

        // CutWithHalfSpace keeps one side of the plane, so cutting once with the line's own plane and once
        // with its reverse yields the two halves. Degenerate halves are skipped.
        foreach (Plane side in new[] { plane, Plane.CreateByNormalAndOrigin(plane.Normal.Negate(), plane.Origin) })
        {
            try
            {
                // Any exception on one side only drops that side; the other side is still tried.
                Solid half = BooleanOperationsUtils.CutWithHalfSpace(solid, side);
                if (Usable(half))
                {
                    halves.Add(half);
                }
            }
            catch
            {
                // This side simply has no volume
            }
        }
        return halves;
    }

    /// <summary>
    /// Splits a solid into its separate volumes. Falls back to the whole solid when it is already one piece.
    /// </summary>
    private static List<Solid> Explode(Solid solid)
    {
        // Returns a null solid as an empty list.
        List<Solid> pieces = [];
        if (solid == null)
        {
            return pieces;
        }

        try
        {
            // If SplitVolumes yields nothing, the method falls through and returns the original
            // solid as one piece.
            IList<Solid> split = SolidUtils.SplitVolumes(solid);
            if (split is { Count: > 0 })
            {
                // A valid explode must preserve the host volume; otherwise fail instead of writing out a
                // degenerate or duplicated piece.
                if (split.Any(s => !Usable(s)) || !SameVolume(split.Sum(s => s.Volume), solid.Volume))
                {
                    throw new InvalidOperationException(
                        "The resulting parts do not tile the host exactly, so the load back would corrupt the model");
                }

                return split.ToList();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the tiling check above, reaches the caller as this wrapped
            // exception, so no partial split is returned.
            throw new InvalidOperationException("The Part could not be split into separate parts", ex);
        }
        pieces.Add(solid);
        return pieces;
    }

    /// <summary>
    /// Extrudes the drawn closed loop into a cutter. The loop is offset first when an offset is set; in
    /// measured depth mode the cutter spans the picked solids along the loop's normal with a margin on
    /// both sides, otherwise it uses the given depth.
    /// </summary>
    public static Solid BuildCutterFromCurves(
        IList<Curve> curves,
        IList<Solid> targetSolids,
        BooleanOptions options,
        out string error)
    {
        error = null;
        if (curves == null || curves.Count == 0)
        {
            error = "No drawn closed polygon found";
            return null;
        }

        // On failure TryBuildLoop has already set error, so the method just returns null.
        CurveLoop loop = TryBuildLoop(curves, out error);
        if (loop == null)
        {
            return null;
        }

        XYZ normal;
        try
        {
            // The loop's plane supplies the extrusion direction. A loop with no plane, or one that
            // throws, is treated as not flat.
            normal = loop.GetPlane()?.Normal;
        }
        catch
        {
            normal = null;
        }

        if (normal == null || normal.IsZeroLength())
        {
            error = "The line does not enclose a flat area";
            return null;
        }

        // Offsets smaller than 1e-9 in magnitude are treated as zero and skip the offset step.
        if (Math.Abs(options.CutOffsetFt) > 1e-9)
        {
            try
            {
                loop = CurveLoop.CreateViaOffset(loop, options.CutOffsetFt, normal);
            }
            catch
            {
                error = "The line is too small to offset for a cutter";
                return null;
            }
        }
        // Outside measured mode the cutter runs CutDepthFt from the drawn plane toward the normal
        // only, with no shift.
        double depth = options.CutDepthFt;
        double offset = 0;
        if (options.DepthMode == CutDepthMode.ToNearestWall)
        {
            double span = MeasureSpanAlong(targetSolids, normal, out double minDistance);
            if (span <= 0)
            {
                error = "The picked objects could not be measured";
                return null;
            }

            // The margin is at least 1 unit or 5% of the span. For example, a span of 20 gives a
            // margin of 1 and a depth of 22, and a span of 100 gives a margin of 5 and a depth of
            // 110.
            double overshoot = Math.Max(1.0, span * 0.05);
            depth = span + overshoot * 2;
            XYZ origin = loop.GetPlane().Origin;
            // Slides the loop along the normal so it starts one margin before the nearest extent.
            // For example, with minDistance 5, origin·normal 12 and margin 1, the offset is -8, so
            // the extrusion covers 4 to 26 and encloses the solids at 5 to 25.
            offset = minDistance - origin.DotProduct(normal) - overshoot;
        }

        if (depth <= 0)
        {
            error = "The cutter depth must be greater than zero";
            return null;
        }

        try
        {
            // An exact zero shift reuses the loop itself instead of making a transformed copy.
            CurveLoop placed = offset == 0
                ? loop
                : CurveLoop.CreateViaTransform(loop, Transform.CreateTranslation(normal.Multiply(offset)));
            Solid cutter = GeometryCreationUtilities.CreateExtrusionGeometry([placed], normal, depth);
            if (!Usable(cutter))
            {
                error = "The shape could not be extruded into a cutting solid";
                return null;
            }

            return cutter;
        }
        catch (Exception ex)
        {
            error = "Cutter extrusion failed: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Measures how far the picked solids stretch along an axis, so the cutter can be sized to pass
    /// clean through them; also reports where they start, so the cutter can be positioned to overshoot
    /// on both sides. Measured from tessellated edges, so it slightly underestimates a curve's true
    /// extremes, which the overshoot margin the caller adds covers.
    /// </summary>
    private static double MeasureSpanAlong(IList<Solid> targetSolids, XYZ direction, out double minDistance)
    {
        // minDistance stays 0 whenever the span is reported as 0.
        minDistance = 0;
        if (targetSolids == null || targetSolids.Count == 0)
        {
            return 0;
        }

        double min = double.MaxValue;
        double max = double.MinValue;
        foreach (Solid solid in targetSolids)
        {
            foreach (Edge edge in solid.Edges)
            {
                Curve curve = edge.AsCurve();
                if (curve == null)
                {
                    continue;
                }

                foreach (XYZ p in curve.Tessellate())
                {
                    // Each tessellated edge point is projected onto the axis, and the method
                    // tracks the lowest and highest projection.
                    double d = p.DotProduct(direction);
                    if (d < min)
                    {
                        min = d;
                    }

                    if (d > max)
                    {
                        max = d;
                    }
                }
            }
        }

        // No points at all leave min above max, which the caller reads as unmeasurable.
        if (min > max)
        {
            return 0;
        }

        minDistance = min;
        return max - min;
    }

    /// <summary>
    /// Plan picks usually arrive as an unordered heap of line work. Revit accepts ordered, connected
    /// segments; ask it first, then reconstruct a closed path by endpoint connectivity before giving up.
    /// </summary>
    private static CurveLoop TryBuildLoop(IList<Curve> curves, out string error)
    {
        error = null;
        try
        {
            // Succeeds only when the input is already ordered and end to end; an open result also
            // falls through to the recovery below.
            CurveLoop loop = CurveLoop.Create(curves.ToList());
            if (loop != null && !loop.IsOpen())
            {
                return loop;
            }
        }
        catch
        {
            // The order recovery below handles unordered, connected lines.
        }

        try
        {
            List<Curve> ordered = OrderCurves(curves);
            if (ordered != null)
            {
                CurveLoop loop = CurveLoop.Create(ordered);
                if (loop != null && !loop.IsOpen())
                {
                    return loop;
                }
            }
        }
        catch
        {
            // Lines that do not connect fall through to the error below.
        }

        error = "The drawn lines do not form one closed shape";
        return null;
    }

    /// <summary>
    /// Chains curves greedily from the first one. At each step it takes the first remaining curve
    /// whose start or end lies within 1e-6 of the current end. Closure itself is left to the
    /// caller's IsOpen check.
    /// </summary>
    private static List<Curve> OrderCurves(IList<Curve> curves)
    {
        List<Curve> remaining = curves.ToList();
        if (remaining.Count == 0)
        {
            return null;
        }

        List<Curve> ordered = [remaining[0]];
        remaining.RemoveAt(0);
        XYZ end = ordered[0].GetEndPoint(1);
        while (remaining.Count > 0)
        {
            const double tolerance = 1e-6;
            int match = -1;
            bool reversed = false;
            for (int i = 0; i < remaining.Count; i++)
            {
                if (remaining[i].GetEndPoint(0).DistanceTo(end) < tolerance)
                {
                    match = i;
                    reversed = false;
                    break;
                }

                // Only an end match sets reversed. For example, with a current end at P and a
                // remaining curve running Q→P, the curve is reversed to P→Q so the chain continues
                // from Q.
                if (remaining[i].GetEndPoint(1).DistanceTo(end) < tolerance)
                {
                    match = i;
                    reversed = true;
                    break;
                }
            }

            if (match < 0)
            {
                // One curve that connects to nothing abandons the whole ordering.
                return null;
            }

            Curve curve = remaining[match];
            remaining.RemoveAt(match);
            if (reversed)
            {
                curve = curve.CreateReversed();
            }

            ordered.Add(curve);
            end = curve.GetEndPoint(1);
        }

        return ordered;
    }

    /// <summary>
    /// An unbounded split plane through one drawn straight line: vertical where the line allows it,
    /// so the plane always contains the whole line.
    /// </summary>
    public static Plane BuildSlicePlane(Curve curve)
    {
        // Arcs and other non-line curves cannot define a slice plane.
        if (curve is not Line line)
        {
            return null;
        }

        try
        {
            XYZ start = curve.GetEndPoint(0);
            XYZ direction = curve.GetEndPoint(1) - start;
            if (direction.IsZeroLength())
            {
                return null;
            }

            // Crossing with the Z axis gives a horizontal normal perpendicular to the line, so the
            // plane is vertical. For example, a line along X gives (0,-1,0), the XZ plane through
            // the start point.
            XYZ normal = direction.CrossProduct(XYZ.BasisZ);
            if (normal.IsZeroLength())
            {
                // A vertical line: take the normal from the X axis instead.
                normal = direction.CrossProduct(XYZ.BasisX);
            }

            // The returned plane passes through the line's start, and its normal is unit length.
            return normal.IsZeroLength() ? null : Plane.CreateByNormalAndOrigin(normal.Normalize(), start);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Flattens the pieces of all outputs into one list, in output order, for display. Null gives
    /// an empty list.
    /// </summary>
    public static IList<GeometryObject> ComputePreviewGeometry(IList<BooleanOutput> outputs)
    {
        List<GeometryObject> preview = [];
        if (outputs == null)
        {
            return preview;
        }

        foreach (BooleanOutput output in outputs)
        {
            foreach (Solid solid in output.Solids)
            {
                preview.Add(solid);
            }
        }

        return preview;
    }

    public static BooleanResult Apply(
        Document doc,
        IList<BooleanOutput> outputs,
        IList<Element> targets,
        IList<Element> tools,
        BooleanOptions options)
    {
        // Runs without BIM recording.
        return Apply(doc, outputs, targets, tools, options, null);
    }

    internal static BooleanResult Apply(
        Document doc,
        IList<BooleanOutput> outputs,
        IList<Element> targets,
        IList<Element> tools,
        BooleanOptions options,
        BimRun bim)
    {
        BooleanResult result = new();
        if (doc == null || outputs == null || options == null)
        {
            return result;
        }

        IList<Element> operationTools = options.NeedsToolElements ? tools : Array.Empty<Element>();
        List<Element> all = targets.Concat(operationTools).ToList();
        // Rejects the call unless every element is live and in this document, and the outputs'
        // Inputs exactly match the ids of the targets and operation tools. Every output must also
        // carry only usable solids.
        if (targets.Count > MaxTargets
            || all.Any(e => e?.IsValidObject != true || !e.Document.Equals(doc))
            || !outputs.SelectMany(o => o.Inputs).ToHashSet().SetEquals(all.Select(e => e.Id))
            || outputs.Any(o => o.Solids.Count == 0 || o.Solids.Any(s => !Usable(s))))
        {
            throw new InvalidOperationException("Boolean geometry input is missing or invalid");
        }

        string label = OperationLabel(options.Operation);
        foreach (BooleanOutput output in outputs)
        {
            string sourceIds = null;
            BimIfcClass ifc = null;
            if (bim != null)
            {
                // Source ids and the IFC class are worked out once per output and shared by all
                // its pieces.
                sourceIds = PixyIdentity.JoinUniqueIds(doc, ContributingSources(output, targets, tools, options).Select(e => e.Id));
                ifc = PixyIfc.FromSourceElement(output.Source);
            }

            int index = 0;
            foreach (Solid solid in output.Solids)
            {
                index++;
                try
                {
                    ElementId categoryId = output.Source?.Category?.Id ?? ElementId.InvalidElementId;
                    // The source's category is reused when DirectShape allows it; otherwise the
                    // piece goes to Generic Model.
                    if (categoryId == ElementId.InvalidElementId || !DirectShape.IsValidCategoryId(categoryId, doc))
                    {
                        categoryId = new ElementId(BuiltInCategory.OST_GenericModel);
                    }

                    DirectShape shape = DirectShape.CreateElement(doc, categoryId);
                    if (shape == null)
                    {
                        throw new InvalidOperationException("The result shape could not be created");
                    }

                    shape.SetShape(new List<GeometryObject> { solid });
                    // The document is regenerated so the new shape's geometry can be read back
                    // just below.
                    doc.Regenerate();
                    List<Solid> written = GetOperandSolids(shape, out bool rebuilt);
                    // The written shape must read back as exact solids with the computed volume. A
                    // failed read gives an empty list with volume 0, which also fails.
                    if (rebuilt || !SameVolume(written.Sum(s => s.Volume), solid.Volume))
                    {
                        throw new InvalidOperationException("The result shape did not keep the computed volume");
                    }

                    try
                    {
                        string name = output.Source?.Name;
                        // A named source gives, for example, "Wall 1 (cut)"; an unnamed one gives
                        // just the label.
                        shape.SetName(string.IsNullOrWhiteSpace(name) ? label : name + " (" + label.ToLowerInvariant() + ")");
                    }
                    catch
                    {
                        // The name is cosmetic.
                    }

                    try
                    {
                        shape.ApplicationId = "Pixy";
                        shape.ApplicationDataId = "Boolean";
                    }
                    catch
                    {
                        // The application tags are cosmetic.
                    }

                    if (output.Source != null)
                    {
                        CopyWritableParameters(output.Source, shape);
                    }

                    result.Created.Add(shape.Id);
                    result.ElementsCreated++;
                    if (bim != null)
                    {
                        BimElementSpec spec = bim.Add(shape.Id, "Boolean");
                        spec.Variant = label;
                        spec.SourceUniqueIds = sourceIds;
                        spec.Ifc = ifc;
                        // For example, "Split, piece 2 of 3, from Walls"; the piece part is
                        // omitted when the output has a single piece.
                        spec.Details = label
                            + (output.Solids.Count <= 1 ? "" : $", piece {index} of {output.Solids.Count}")
                            + (output.Source != null ? ", from " + (output.Source.Category?.Name ?? "element") : "");
                        spec.With("Operation", options.Operation.ToString())
                            .With("Piece", index)
                            .With("Approximate", output.Approximate.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Any failure on one piece stops all remaining work, including deletion of the
                    // originals.
                    throw new InvalidOperationException($"Could not create piece {index} of element {output.Source.Id}.", ex);
                }
            }
        }

        // The originals are deleted only after at least one shape has been created, and only when
        // keeping them is off.
        if (!options.KeepOriginals && result.ElementsCreated > 0)
        {
            DeleteOriginals(doc, targets, tools, options, result);
        }

        return result;
    }

    /// <summary>
    /// Union credits every target and tool. Other operations credit the output's own source plus
    /// the tools, when the operation uses tools. Null and invalid elements are filtered out.
    /// </summary>
    private static IEnumerable<Element> ContributingSources(
        BooleanOutput output,
        IList<Element> targets,
        IList<Element> tools,
        BooleanOptions options)
    {
        List<Element> sources = [];
        if (options.Operation == BooleanOp.Union)
        {
            sources.AddRange(targets ?? new List<Element>());
            sources.AddRange(tools ?? new List<Element>());
        }
        else
        {
            if (output.Source != null)
            {
                sources.Add(output.Source);
            }

            if (options.NeedsToolElements)
            {
                sources.AddRange(tools ?? new List<Element>());
            }
        }

        return sources.Where(e => e != null && e.IsValidObject);
    }

    private static void DeleteOriginals(
        Document doc,
        IList<Element> targets,
        IList<Element> tools,
        BooleanOptions options,
        BooleanResult result)
    {
        // Tools are deleted only when the operation used them; line-based cuts leave any picked
        // tools in place.
        List<ElementId> ids = [];
        foreach (Element target in targets ?? new List<Element>())
        {
            if (target?.Id != null)
            {
                ids.Add(target.Id);
            }
        }

        if (options.NeedsToolElements)
        {
            foreach (Element tool in tools ?? new List<Element>())
            {
                if (tool?.Id != null)
                {
                    ids.Add(tool.Id);
                }
            }
        }

        HashSet<ElementId> unique = ids.ToHashSet();
        // The set returned by Delete also includes dependents that were removed along with the
        // originals.
        ICollection<ElementId> deleted = doc.Delete(unique);
        // Every requested original must be gone, and every created shape must still exist
        // afterwards.
        if (!unique.IsSubsetOf(deleted) || result.Created.Any(id => doc.GetElement(id) == null))
        {
            throw new InvalidOperationException("Deleting the originals also removed part of the result");
        }
    }

    /// <summary>
    /// Summarises for a warning what deleting these elements would also remove. It returns null
    /// when there is nothing to report.
    /// </summary>
    public static string DescribeLosses(Document doc, IList<Element> elements)
    {
        if (doc == null || elements == null || elements.Count == 0)
        {
            return null;
        }

        int inserts = 0;
        int dependents = 0;
        foreach (Element element in elements)
        {
            if (element == null)
            {
                continue;
            }

            if (element is Wall wall)
            {
                try
                {
                    // Counts rectangular openings, embedded walls and shared embedded inserts,
                    // excluding shadows.
                    inserts += wall.FindInserts(true, false, true, true)?.Count ?? 0;
                }
                catch
                {
                    // Inserts are only counted for the warning.
                }
            }

            try
            {
                ICollection<ElementId> ids = element.GetDependentElements(null);
                if (ids != null)
                {
                    // The element's own id and then one more are removed from the count, with a
                    // floor of 0. For example, the set {self, A, B} counts 1.
                    dependents += Math.Max(0, ids.Count(id => id != element.Id) - 1);
                }
            }
            catch
            {
                // Dependents are only counted for the warning.
            }
        }

        if (inserts == 0 && dependents == 0)
        {
            return null;
        }

        List<string> parts = [];
        if (inserts > 0)
        {
            // For example, "2 hosted inserts" and "1 dependent element" are joined with a comma.
            parts.Add(inserts == 1 ? "1 hosted insert" : inserts.ToString() + " hosted inserts");
        }

        if (dependents > 0)
        {
            parts.Add(dependents == 1 ? "1 dependent element" : dependents.ToString() + " dependent elements");
        }

        return string.Join(", ", parts);
    }

    private static string OperationLabel(BooleanOp op)
    {
        switch (op)
        {
            case BooleanOp.Union:
                return "Union";
            // Difference and CutByLines share the label "Cut".
            case BooleanOp.Difference:
                return "Cut";
            case BooleanOp.Intersect:
                return "Intersect";
            case BooleanOp.Split:
                return "Split";
            case BooleanOp.CutByLines:
                return "Cut";
            default:
                return "Boolean";
        }
    }

    private static void CopyWritableParameters(Element source, Element target)
    {
        try
        {
            foreach (Parameter parameter in source.Parameters)
            {
                // Read-only parameters and those matched by ZalnoNiaParameters.IsPixyParameter are
                // skipped.
                if (parameter == null || parameter.IsReadOnly || ZalnoNiaParameters.IsPixyParameter(parameter))
                {
                    continue;
                }

                Definition definition = parameter.Definition;
                if (definition == null)
                {
                    continue;
                }

                Parameter copy = target.get_Parameter(definition);
                // Values copy only onto a writable parameter with the same definition and storage
                // type, and only when the source actually holds a value.
                if (copy == null || copy.IsReadOnly || copy.StorageType != parameter.StorageType || !parameter.HasValue)
                {
                    continue;
                }

                try
                {
                    switch (parameter.StorageType)
                    {
                        case StorageType.Double:
                            copy.Set(parameter.AsDouble());
                            break;
                        case StorageType.Integer:
                            copy.Set(parameter.AsInteger());
                            break;
                        case StorageType.String:
                            // A null string is written as empty.
                            copy.Set(parameter.AsString() ?? string.Empty);
                            break;
                        case StorageType.ElementId:
                            copy.Set(parameter.AsElementId());
                            break;
                    }
                }
                catch
                {
                    // A value the new shape refuses is skipped.
                }
            }
        }
        catch
        {
            // Parameters are copied on a best-effort basis.
        }
    }
}
