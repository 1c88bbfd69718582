using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.Bim;
using Tortabex.Tools.Booleans;
using NetTopologySuite;
using NetTopologySuite.Geometries;

namespace Tortabex.Tools.FaceExtrude;

/// <summary>
/// Computation behind the Face Extrude tool.
///
/// ComputeOutputs splits every picked face into a grid of segments in the face's UV space,
/// classifies each segment against the face outline (NetTopologySuite polygons), and builds one
/// solid per segment (or its outline curves). Segments that straddle the face edge are trimmed
/// by intersecting them with an extrusion of the face's own edge loops. Apply writes the solids
/// as DirectShapes, ApplyCurves writes the curves as model curves.
/// </summary>
public static class FaceExtrudeEngine
{
    /// <summary>
    /// MinVolume also serves as the general length and angle tolerance in this class.
    /// </summary>
    private const double MinVolume = 1e-9;
    private const double MinDepth = 0.0001;
    private const double MinEdge = 0.0001;

    /// <summary>Maximum number of grid segments per face; larger grids are refused with a note.</summary>
    public const int MaxSegmentsPerFace = 4000;

    /// <summary>The most faces processed per run; picking more is refused with a note.</summary>
    public const int MaxFaces = 60;

    /// <summary>How a segment footprint sits relative to the face outline in UV space.</summary>
    private enum SegmentFit
    {
        Inside = 0,
        Straddling = 1,
        Outside = 2
    }

    /// <summary>
    /// Computes the extrude result for every picked face. Problems are collected into the note rather
    /// than thrown, so one bad face cannot sink the whole run. The note also reports the worst face
    /// flatness deviation when it is too large.
    /// </summary>
    public static List<FaceExtrudeOutput> ComputeOutputs(Document doc,
        IList<Reference> references, FaceExtrudeOptions options, out string note)
    {
        note = null;
        var results = new List<FaceExtrudeOutput>();
        if (doc == null || references == null || references.Count == 0 || options == null)
            return results;

        // Depth only matters for solids. Curves-only output ignores it.
        if (options.ExtrudeEnabled && options.DepthFt < MinDepth)
        {
            note = "Polish size is too small; enter a larger size.";
            return results;
        }

        var notes = new List<string>();

        if (references.Count > MaxFaces)
        {
            note = $"Too many faces: {references.Count} picked, at most {MaxFaces}.";
            return results;
        }

        foreach (var reference in references)
        {
            Element element;
            Face face;
            try
            {
                element = doc.GetElement(reference);
                face = element?.GetGeometryObjectFromReference(reference) as Face;
            }
            catch (Exception ex)
            {
                notes.Add("Could not read a picked face: " + ex.Message);
                continue;
            }

            if (face == null)
            {
                notes.Add("A picked face could not be read.");
                continue;
            }

            var one = BuildForFace(face, element, options, out string problem);
            // Identical problems from several faces are reported once.
            if (!String.IsNullOrEmpty(problem) && !notes.Contains(problem))
                notes.Add(problem);
            if (one == null)
                continue;

            one.HostIds.Add(element.Id);
            one.FaceStableRef = reference.ConvertToStableRepresentation(doc);
            one.FaceKeys.Add(one.FaceStableRef);
            // Faces that yielded nothing are left out, so the result count matches what can be
            // applied.
            if (one.Solids.Count > 0 || one.Curves.Count > 0)
                results.Add(one);
        }

        // All segments of all picked faces are unioned into one body. The union is adopted only
        // when it yields exactly one volume; otherwise the separate segments are kept.
        if (options.ExtrudeEnabled && options.MergeResults && results.Count > 0)
        {
            // The count is taken before merging, because the merge replaces the outputs.
            int before = results.Sum(o => o.Solids.Count);
            results = MergeAll(results);
            notes.Add(results.Count == 1 && results[0].Solids.Count == 1
                ? $"Merged the swarm into one surface from {before} segments."
                : $"Could not merge the swarm into one surface from {before} segments; applied separately.");
        }

        double maxDeviation = results.Count == 0 ? 0 : results.Max(o => o.MaxFlatnessDeviationFt);
        // 0.0016 ft is about 0.49 mm. Smaller deviations are not reported.
        if (maxDeviation > 0.0016)
        {
            double deviationMm = UnitUtils.ConvertFromInternalUnits(maxDeviation, UnitTypeId.Millimeters);
            notes.Add($"Some faces are not flat enough to reflow as polish (flattest is off by {deviationMm:0.#} mm)"
                + "; pick planar faces for the best result.");
        }

        if (notes.Count > 0)
            note = String.Join("; ", notes);

        return results;
    }

    /// <summary>Computes the segments of one (possibly non-planar) face.</summary>
    private static FaceExtrudeOutput BuildForFace(Face face, Element element,
        FaceExtrudeOptions options, out string note)
    {
        note = null;
        var output = new FaceExtrudeOutput
        {
            SourceId = element.Id,
            SourceName = element.Name,
            CategoryId = element.Category?.Id ?? ElementId.InvalidElementId
        };

        var boundary = FaceUvBoundary.GetOuterBoundary(face);
        var holes = FaceUvBoundary.GetHoles(face);
        if (boundary == null || boundary.Count < 3)
        {
            note = "The picked face has no usable boundary.";
            return output;
        }

        var segments = BuildSegments(face, options, out string segmentNote);
        if (!String.IsNullOrEmpty(segmentNote))
            note = segmentNote;
        if (segments.Count == 0)
        {
            note ??= "The picked face is empty according to these settings.";
            return output;
        }

        // The face outline minus its holes, in UV space.
        var outline = UvPolygon(boundary);
        foreach (var hole in holes)
            outline = outline.Difference(UvPolygon(hole));
        if (!outline.IsValid)
        {
            note = "Could not resolve the picked face against its holes.";
            return output;
        }

        // Sort segments into inside / straddling; outside segments are skipped, straddling ones
        // only when partial segments are kept.
        var keep = new List<Tuple<List<UV>, bool>>();
        int straddling = 0;
        foreach (var segment in segments)
        {
            var poly = UvPolygon(segment);
            // Covers keeps segments that lie wholly on the outline, edges included. The DE-9IM
            // pattern "T********" only asks whether the two interiors overlap, so a segment that
            // merely touches the outline along an edge or at a corner counts as outside.
            var fit = outline.Covers(poly) ? SegmentFit.Inside
                : outline.Relate(poly, "T********") ? SegmentFit.Straddling
                : SegmentFit.Outside;
            if (fit == SegmentFit.Outside)
                continue;
            bool partial = fit == SegmentFit.Straddling;
            if (partial)
            {
                if (!options.KeepPartialSegments)
                    continue;
                straddling++;
            }
            keep.Add(Tuple.Create(segment, partial));
        }
        output.SegmentsConsidered = keep.Count;
        if (keep.Count == 0)
        {
            note ??= "Every grid segment falls outside and was removed.";
            return output;
        }

        // A trim solid is only needed when straddling segments are kept.
        bool needsTrim = straddling > 0;
        // The trim solid is built only when it is needed, since it costs a boolean per straddling
        // segment.
        Solid trimSolid = needsTrim ? BuildFaceTrimSolid(face, options) : null;
        if (needsTrim && trimSolid == null)
            note = Add(note, "Could not build the trim solid for the face grid.");

        // Deterministic order: seed-driven drop / scale decisions consume a seeded sequence per segment.
        var random = new Random(FaceUvBoundary.StableSeed(new[] { options.Seed, options.Horizontal,
            options.Vertical, (int)options.Pattern }));
        var bounds = face.GetBoundingBox();
        double maxDeviation = 0;
        int failedSolids = 0;
        foreach (var pair in keep)
        {
            var rawPoly = pair.Item1;
            bool partial = pair.Item2;

            // A straddling segment cannot be built without a trim solid.
            if (partial && trimSolid == null)
            {
                failedSolids++;
                continue;
            }

            // Both rolls are drawn for every segment, so the sequence does not depend on the drop decision.
            double dropRoll = random.NextDouble();
            double offsetRoll = random.NextDouble();
            if (options.ThinOutEnabled && dropRoll < Clamp01(options.ThinOutFraction))
            {
                output.SegmentsDropped++;
                continue;
            }

            double factor = VariationFactor(rawPoly, bounds, options, offsetRoll);

            var baseLoops = Footprints(face, rawPoly, factor, options,
                partial ? trimSolid : null,
                out XYZ direction, out XYZ normal, out double depth, out double deviation);
            if (baseLoops == null || baseLoops.Count == 0)
            {
                failedSolids++;
                continue;
            }

            if (partial)
                output.SegmentsTrimmed++;
            if (deviation > maxDeviation)
                maxDeviation = deviation;

            foreach (var loops in baseLoops)
            {
                if (loops is null || loops.Count == 0)
                    continue;

                // Curves-only output mode: keep the footprint loops as curves.
                if (!options.ExtrudeEnabled)
                {
                    foreach (var loop in loops) foreach (var curve in loop) output.Curves.Add(curve);
                    continue;
                }

                var solid = Assemble(loops, direction, normal, depth, options);
                if (solid != null && solid.Volume > 0 && solid.Faces.Size > 0)
                    output.Solids.Add(solid);
                else
                    failedSolids++;
            }
        }

        if (failedSolids > 0)
            note = Add(note, $"{failedSolids} segments could not form a solid.");
        if (!(face is PlanarFace))
            note = Add(note, "Curved faces are approximated by planar grid lines.");

        output.MaxFlatnessDeviationFt = maxDeviation;
        return output;
    }

    /// <summary>Builds an NTS Polygon from the UV boundary/hole ring.</summary>
    private static Geometry UvPolygon(IList<UV> points)
    {
        // The first point is appended again because NTS rings must be closed.
        var ring = points.Append(points[0]).Select(p => new Coordinate(p.U, p.V)).ToArray();
        return new Polygon(new LinearRing(ring));
    }

    /// <summary>
    /// Extrusion of a planar face's edge loops along its normal, reaching well past both sides of
    /// the face; used to trim straddling segments. Returns null for non-planar faces or on failure.
    /// </summary>
    private static Solid BuildFaceTrimSolid(Face face, FaceExtrudeOptions options)
    {
        try
        {
            if (face is not PlanarFace pf)
                return null;
            var edges = face.GetEdgesAsCurveLoops();
            if (edges == null || edges.Count == 0)
                return null;

            var normal = pf.FaceNormal;
            // The trim extrusion has to reach past every segment's depth and chamfer, so it adds a
            // 10 ft margin. Depth 1 ft with chamfer height 0.2 ft gives thickness 11.2 ft.
            double thickness = options.DepthFt + options.ChamferHeightFt + 10.0;
            var tube = new List<CurveLoop>();
            // The loops are moved back by one thickness and then extruded by two, which centres
            // the trim solid on the face plane, e.g. from -11.2 ft to +11.2 ft along the normal.
            var translate = Transform.CreateTranslation(normal.Multiply(-thickness));
            foreach (var boundary in edges)
                tube.Add(CurveLoop.CreateViaTransform(boundary, translate));
            var trimSolid = GeometryCreationUtilities.CreateExtrusionGeometry(tube, normal, thickness * 2.0);

            if (trimSolid != null && trimSolid.Volume > MinVolume)
                return trimSolid;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>Appends a note to existing notes, separated by "; ".</summary>
    private static string Add(string existing, string addition)
    {
        if (String.IsNullOrWhiteSpace(addition))
            return existing;
        if (!String.IsNullOrWhiteSpace(existing))
            return existing + "; " + addition;
        return addition;
    }

    private static List<List<UV>> BuildSegments(Face face, FaceExtrudeOptions options, out string note)
    {
        note = null;
        var segments = new List<List<UV>>();

        var bounds = face.GetBoundingBox();
        double minU = bounds.Min.U, maxU = bounds.Max.U;
        double minV = bounds.Min.V, maxV = bounds.Max.V;

        int h = Math.Max(1, options.Horizontal);
        int v = Math.Max(1, options.Vertical);
        // The count is checked before any geometry is built, so an oversized grid is refused
        // without cost. Hexagons use the same column and row bounds as the loops below, e.g. h =
        // 10, v = 10 gives (ceil(13.33) + 2) * 12 = 16 * 12 = 192.
        double total = options.Pattern switch
        {
            SegmentPattern.Triangle => 2.0 * h * v,
            SegmentPattern.Hexagon => (Math.Ceiling(h / 0.75) + 2.0) * (v + 2.0),
            _ => (double)h * v
        };
        if (total > MaxSegmentsPerFace)
        {
            note = $"Grid {h}x{v} = {total:0} segments exceeds the per-face maximum of {MaxSegmentsPerFace:0}.";
            return segments;
        }

        double stepU = (maxU - minU) / h;
        double stepV = (maxV - minV) / v;

        switch (options.Pattern)
        {
            case SegmentPattern.Triangle:
                for (int i = 0; i < h; i++)
                {
                    for (int j = 0; j < v; j++)
                    {
                        double u0 = minU + i * stepU;
                        double vc = minV + j * stepV;
                        var p00 = new UV(u0, vc);
                        var p10 = new UV(u0 + stepU, vc);
                        var p11 = new UV(u0 + stepU, vc + stepV);
                        var p01 = new UV(u0, vc + stepV);
                        // The diagonal alternates in a checker pattern by (i + j) parity, so
                        // neighbouring cells do not all split the same way.
                        if ((i + j) % 2 == 0)
                        {
                            segments.Add(new List<UV> { p00, p10, p11 });
                            segments.Add(new List<UV> { p00, p11, p01 });
                        }
                        else
                        {
                            segments.Add(new List<UV> { p00, p10, p01 });
                            segments.Add(new List<UV> { p10, p11, p01 });
                        }
                    }
                }
                break;
            case SegmentPattern.Diamond:
                for (int i = 0; i < h; i++)
                {
                    for (int j = 0; j < v; j++)
                    {
                        double u = minU + (i + 0.5) * stepU;
                        double vc = minV + (j + 0.5) * stepV;
                        segments.Add(new List<UV>
                        {
                            new UV(u, vc - stepV * 0.5),
                            new UV(u + stepU * 0.5, vc),
                            new UV(u, vc + stepV * 0.5),
                            new UV(u - stepU * 0.5, vc)
                        });
                    }
                }
                break;
            case SegmentPattern.Hexagon:
                {
                    double rx = stepU * 0.5;
                    double ry = stepV * 0.5;
                    // Hexagons are stepU wide (rx = stepU / 2) and their columns are 0.75 of that
                    // width apart. Odd columns shift half a row in V so neighbouring cells
                    // interlock.
                    double cols = stepU * 0.75;
                    // One extra column, together with the inclusive loop bounds and the start half
                    // a row below minV, adds a ring of cells around the bounds so the face edge is
                    // covered.
                    int columnCount = (int)Math.Ceiling((maxU - minU) / cols) + 1;
                    int rowCount = v + 1;
                    for (int col = 0; col <= columnCount; col++)
                    {
                        for (int row = 0; row <= rowCount; row++)
                        {
                            double cu = minU + col * cols;
                            // Rows start half a row below minV so the first row of centres sits on
                            // the bounds edge.
                            double cv = minV - stepV * 0.5 + row * stepV + (col % 2 == 1 ? stepV * 0.5 : 0);
                            var hex = new List<UV>();
                            for (int k = 0; k < 6; k++)
                            {
                                double a = Math.PI / 3.0 * k;
                                hex.Add(new UV(cu + rx * Math.Cos(a), cv + ry * Math.Sin(a)));
                            }

                            segments.Add(hex);
                        }
                    }

                    break;
                }
            default:
                for (int i = 0; i < h; i++)
                {
                    for (int j = 0; j < v; j++)
                    {
                        double u0 = minU + i * stepU;
                        double vc = minV + j * stepV;
                        segments.Add(new List<UV>
                        {
                            new UV(u0, vc),
                            new UV(u0 + stepU, vc),
                            new UV(u0 + stepU, vc + stepV),
                            new UV(u0, vc + stepV)
                        });
                    }
                }
                break;
        }

        return segments;
    }

    private static double SignedArea(List<UV> polygon)
    {
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            sum += p.U * q.V - q.U * p.V;
        }

        return sum * 0.5;
    }

    private static double VariationFactor(List<UV> segment, BoundingBoxUV bb,
        FaceExtrudeOptions options, double randomRoll)
    {
        if (options.Variation == VariationMode.None)
            return 1.0;

        double amount = Clamp01(options.VariationAmount);
        // Random mode gives a factor between 1 - amount and 1, e.g. amount 0.4 with roll 0.5 gives
        // 0.8.
        if (options.Variation == VariationMode.Random)
            return Math.Max(0.0, 1.0 - amount * randomRoll);

        // The gradient factor is 1 - amount * d^pinch. With amount 0.5, d = 0.5 and pinch 2 that
        // is 1 - 0.5 * 0.25 = 0.875. A larger pinch keeps segments near the origin closer to full
        // size.
        double d = NormalisedDistance(Centroid(segment), bb, options.Origin);
        // The 0.1 floor keeps the exponent positive, so d = 0 always maps to a factor of 1.
        double pinch = Math.Max(0.1, options.Pinch);
        return Math.Max(0.0, 1.0 - amount * Math.Pow(d, pinch));
    }

    private static UV Centroid(List<UV> polygon)
    {
        double u = 0, v = 0;
        foreach (var p in polygon)
        {
            u += p.U;
            v += p.V;
        }

        return new UV(u / polygon.Count, v / polygon.Count);
    }

    private static double NormalisedDistance(UV point, BoundingBoxUV bb, GradientOrigin origin)
    {
        // A face that is flat in U or V would otherwise cause a division by zero.
        double du = Math.Max(MinVolume, bb.Max.U - bb.Min.U);
        double dv = Math.Max(MinVolume, bb.Max.V - bb.Min.V);
        double u = (point.U - bb.Min.U) / du;
        double v = (point.V - bb.Min.V) / dv;
        return origin switch
        {
            GradientOrigin.Top => 1 - v,
            GradientOrigin.Bottom => v,
            GradientOrigin.Left => u,
            GradientOrigin.Right => 1 - u,
            GradientOrigin.TopLeft => Clamp01(Distance(u, v, 0, 1) / Math.Sqrt(2)),
            GradientOrigin.TopRight => Clamp01(Distance(u, v, 1, 1) / Math.Sqrt(2)),
            GradientOrigin.BottomLeft => Clamp01(Distance(u, v, 0, 0) / Math.Sqrt(2)),
            GradientOrigin.BottomRight => Clamp01(Distance(u, v, 1, 0) / Math.Sqrt(2)),
            _ => Clamp01(Distance(u, v, 0.5, 0.5) / Math.Sqrt(0.5))
        };
    }

    private static double Distance(double u, double v, double cu, double cv)
        => Math.Sqrt((u - cu) * (u - cu) + (v - cv) * (v - cv));

    private static double Clamp01(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

    /// <summary>
    /// Builds the footprint loops of one grid segment in model space. The segment's UV points are
    /// evaluated on the face, flattened onto their best-fit plane, then shrunk by gap / inset, scaled,
    /// rotated, and the extrude direction optionally tilted. Straddling segments are trimmed against
    /// the face trim solid. Reports the extrude direction, plane normal, depth and the flatness deviation.
    ///
    /// Returns null when the segment cannot form a non-degenerate base ring.
    /// </summary>
    private static List<List<CurveLoop>> Footprints(Face face, List<UV> segment, double factor,
        FaceExtrudeOptions options, Solid trimSolid,
        out XYZ direction, out XYZ normal, out double depth, out double deviation)
    {
        direction = null;
        normal = null;
        depth = 0;
        deviation = 0;

        try
        {
            // Half the gap goes to each neighbour; an inset shrinks the footprint further.
            double gap = options.GapFt * 0.5;
            if (options.InsetEnabled)
                gap += Math.Abs(options.InsetFt);

            var pts = new List<XYZ>();
            foreach (var p in segment)
                pts.Add(face.Evaluate(p));
            if (pts.Count < 3)
                return null;

            // Fit a plane through the evaluated points and flatten every point onto it.
            var centroid = Average(pts);
            var faceNormal = BestFitNormal(pts, centroid);
            if (faceNormal is null || faceNormal.IsZeroLength())
                return null;
            // Extrusion direction follows the face normal at the segment's UV centroid.
            if (faceNormal.DotProduct(face.ComputeNormal(Centroid(segment))) < 0)
                faceNormal = -faceNormal;
            normal = faceNormal;
            // Deviation is sampled at the edge midpoints and the UV centroid as well as at the
            // corners, because a curved face can bulge between corners that are themselves
            // coplanar.
            foreach (var probe in segment.Select((uv, i) => (uv + segment[(i + 1) % segment.Count]) * 0.5).Append(Centroid(segment)))
                deviation = Math.Max(deviation, Math.Abs((face.Evaluate(probe) - centroid).DotProduct(normal)));
            var flat = new List<XYZ>(pts.Count);
            foreach (var p in pts)
            {
                // The signed height above the fit plane is subtracted to flatten each point. Its
                // absolute value also counts towards the reported deviation.
                double h = (p - centroid).DotProduct(normal);
                deviation = Math.Max(deviation, Math.Abs(h));
                flat.Add(p - normal.Multiply(h));
            }

            // The gap offset must really shrink the footprint, otherwise the segment is dropped.
            if (gap > MinVolume)
            {
                var offsetLoops = LoopFrom(flat);
                if (offsetLoops is null
                    || OffsetLoop(offsetLoops, normal, -gap) is not { } innerLoop
                    || LoopArea(innerLoop, normal) >= LoopArea(offsetLoops, normal))
                    return null;
                // The start points of the offset curves become the new corners, so the later scale
                // and rotate steps work on plain points.
                flat = innerLoop.Select(c => c.GetEndPoint(0)).ToList();
            }

            // Scale about the footprint centroid; optional variation scales by its factor.
            double sizeFactor = options.OutlineEnabled
                ? Math.Max(0.02, options.OutlineScale) : 1.0;
            if (options.VarySize)
                sizeFactor *= Math.Max(0.02, factor);
            // Scaling is skipped when the factor is effectively 1, so unvaried footprints keep
            // their exact points.
            if (Math.Abs(sizeFactor - 1.0) > MinVolume)
            {
                var pivot = Average(flat);
                for (int i = 0; i < flat.Count; i++)
                    flat[i] = pivot + (flat[i] - pivot).Multiply(sizeFactor);
            }

            if (options.RotateEnabled)
            {
                double rotation = options.RotateDegrees * (options.VaryRotation ? factor : 1.0)
                    * Math.PI / 180.0;
                if (Math.Abs(rotation) > MinVolume)
                {
                    var pivot = Average(flat);
                    var rotate = Transform.CreateRotationAtPoint(normal, rotation, pivot);
                    for (int i = 0; i < flat.Count; i++)
                        flat[i] = rotate.OfPoint(flat[i]);
                }
            }

            // Tilt turns the extrude direction about the footprint's first edge.
            direction = options.FlipDirection ? normal.Negate() : normal;
            if (options.TiltEnabled)
            {
                double tilt = options.TiltDegrees * (options.VaryTilt ? factor : 1.0)
                    * Math.PI / 180.0;
                if (Math.Abs(tilt) > MinVolume)
                {
                    // Tilt rotates about the footprint's first edge after scaling and rotation, so
                    // the tilt axis follows the rotated footprint.
                    var edge = flat[1] - flat[0];
                    if (!edge.IsZeroLength())
                    {
                        var axis = edge.Normalize();
                        var tiltTransform = Transform.CreateRotation(axis, tilt);
                        var tilted = tiltTransform.OfVector(direction);
                        if (!tilted.IsZeroLength())
                            direction = tilted.Normalize();
                    }
                }
            }

            // Depth variation reuses the same factor as size, rotation and tilt. With a gradient,
            // all four change together.
            depth = options.DepthFt * (options.VaryDepth ? factor : 1.0);
            if (options.ExtrudeEnabled && depth < MinDepth)
                return null;

            var start = options.SmoothRadiusFt > 1e-6
                ? RoundedLoopFrom(flat, options.SmoothRadiusFt)
                : LoopFrom(flat);
            if (start is null)
                return null;

            // Inside segments keep one footprint. A trimmed segment may split into several pieces,
            // each with its own hole loops.
            if (trimSolid == null)
                return [[start]];

            return TrimFootprint(start, direction, trimSolid);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trims a footprint loop against the face trim solid: a thin extrusion of the loop is intersected
    /// with the trim solid, and the loops of every planar face pointing against the extrude direction
    /// (the trimmed footprint) are returned. Returns null when the intersection is empty or degenerate.
    /// </summary>
    private static List<List<CurveLoop>> TrimFootprint(CurveLoop baseLoop, XYZ direction, Solid trimSolid)
    {
        try
        {
            Solid upper = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { baseLoop }, direction, 0.02);
            if (upper == null || upper.Volume <= MinVolume)
                return null;

            Solid overlap;
            try
            {
                overlap = BooleanOperationsUtils.ExecuteBooleanOperation(upper, trimSolid,
                    BooleanOperationsType.Intersect);
            }
            catch
            {
                return null;
            }

            if (overlap == null || overlap.Volume <= MinVolume)
                return null;

            // The bottom faces of the trimmed slab are the trimmed footprints.
            var results = new List<List<CurveLoop>>();
            var planeNormal = baseLoop.GetPlane().Normal;
            var outward = planeNormal.DotProduct(direction) > 0 ? planeNormal.Negate() : planeNormal;
            foreach (Face f in overlap.Faces)
            {
                // Only planar faces within about 2.6 degrees of the footprint plane normal, on the
                // side away from the extrude direction, count as bottoms. The slab's side walls
                // are excluded this way.
                if (f is PlanarFace pf && pf.FaceNormal.DotProduct(outward) >= 0.999)
                {
                    var loops = f.GetEdgesAsCurveLoops();
                    if (loops != null && loops.Count > 0)
                        results.Add(loops.ToList());
                }
            }

            return results.Count > 0 ? results : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns a footprint (one outer ring plus any hole rings) into a closed solid. Several rings are
    /// extruded together only with a planar cap and without chamfer or smoothing; otherwise the
    /// optional chamfer is blended and unioned with the body built by BuildBody.
    /// </summary>
    private static Solid Assemble(List<CurveLoop> baseLoops, XYZ direction, XYZ normal, double depth,
        FaceExtrudeOptions options)
    {
        if (baseLoops is null || baseLoops.Count == 0)
            return null;

        var start = baseLoops[0];
        if (baseLoops.Count > 1)
        {
            // Footprints with holes can only be extruded straight. Blends, lofts and offsets here
            // work on one ring, so any cap other than planar, a chamfer or smoothing gives no
            // solid.
            if (options.Cap != SegmentCap.Flat || options.ChamferEnabled || options.SmoothRadiusFt > 1e-6)
                return null;

            try
            {
                var combined = GeometryCreationUtilities.CreateExtrusionGeometry(
                    baseLoops, direction, depth,
                    new SolidOptions(options.MaterialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
                if (combined != null && combined.Volume > MinVolume)
                    return combined;
            }
            catch
            {
            }

            return null;
        }

        // Optional chamfer: a blend from the footprint to an inset ring, with the body built on top of it.
        Solid chamferBrush = null;
        var baseLoop = start;
        double remaining = depth;
        if (options.ChamferEnabled && options.ChamferFt > MinVolume
            && options.ChamferHeightFt > MinVolume)
        {
            // The chamfer takes at most 90 % of the depth, so at least 10 % is left for the body
            // above it.
            double dChamfer = Math.Min(options.ChamferHeightFt, depth * 0.9);
            var moved = OffsetLoop(start, normal, -options.ChamferFt);
            if (moved != null && dChamfer > MinVolume)
            {
                var chamferTop = CurveLoop.CreateViaTransform(moved,
                    Transform.CreateTranslation(direction.Multiply(dChamfer)));
                chamferBrush = TryBlend(start, chamferTop, options.MaterialId);
                if (chamferBrush is not null)
                {
                    baseLoop = chamferTop;
                    remaining = depth - dChamfer;
                }
            }
        }

        // A requested chamfer that could not be built yields no solid rather than an unchamfered one.
        if (options.ChamferEnabled && options.ChamferFt > MinVolume
            && chamferBrush is null)
            return null;

        if (remaining < MinDepth)
            return null;

        var baseSolid = BuildBody(baseLoop, direction, normal, remaining, options);
        if (baseSolid is null)
            return null;

        if (chamferBrush is null)
            return baseSolid;

        try
        {
            var merged = BooleanOperationsUtils.ExecuteBooleanOperation(
                chamferBrush, baseSolid, BooleanOperationsType.Union);
            if (merged is not null && merged.Volume > MinVolume)
                return merged;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Builds the body of a segment above the optional chamfer: a point cap, a rounded top (with the
    /// bevel as top inset), a bevelled blend, or a plain extrusion.
    /// </summary>
    private static Solid BuildBody(CurveLoop start, XYZ direction, XYZ normal, double depth,
        FaceExtrudeOptions options)
    {
        if (options.Cap == SegmentCap.Point)
            return BuildToPoint(start, direction, depth, options.MaterialId);

        // Smoothing replaces the bevel blend; a bevel cap only narrows the rounded top.
        if (options.SmoothRadiusFt > 1e-6)
        {
            // With smoothing, the bevel does not get its own blend. It only narrows the flat top
            // that the rounding starts from.
            double topInset = options.Cap == SegmentCap.Bevel ? Math.Max(0.0, options.BevelFt) : 0.0;
            if (BuildRoundedBody(start, direction, normal, depth, topInset, options.SmoothRadiusFt, options.MaterialId) is { } rounded)
                return rounded;
            return null;
        }

        if (options.Cap == SegmentCap.Bevel && options.BevelFt > MinVolume)
        {
            var inner = OffsetLoop(start, normal, -options.BevelFt);
            if (inner != null)
            {
                var topLoop = CurveLoop.CreateViaTransform(inner,
                    Transform.CreateTranslation(direction.Multiply(depth)));
                if (TryBlend(start, topLoop, options.MaterialId) is { } blend)
                    return blend;
            }
            return null;
        }

        try
        {
            var extrusion = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { start },
                direction, depth,
                new SolidOptions(options.MaterialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
            return extrusion != null && extrusion.Volume > MinVolume ? extrusion : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Loft through the base ring, a straight wall up to the start of the rounding, and three rings
    /// at 30, 60 and 90 degrees of a quarter round of the given radius (limited to 45 % of the depth).
    /// Returns null when a ring cannot be offset or the loft fails.
    /// </summary>
    private static Solid BuildRoundedBody(CurveLoop baseLoop, XYZ direction, XYZ normal, double depth,
        double topInset, double radius, ElementId materialId)
    {
        try
        {
            // The rounding takes at most 45 % of the depth, so the straight wall below keeps at
            // least 55 %.
            double dArc = Math.Min(radius, depth * 0.45);
            if (dArc < 1e-6)
                return null;
            double deep = depth - dArc;

            var loops = new List<CurveLoop> { baseLoop };

            // The top inset is spread over the straight wall in proportion to its height. Inset
            // 0.1 ft, depth 1 ft and dArc 0.3 ft give deep 0.7 ft and topOffset 0.07 ft.
            double topOffset = topInset * (depth > MinVolume ? deep / depth : 0.0);
            var flatTop = topOffset > MinVolume
                ? OffsetLoop(baseLoop, normal, -topOffset) : baseLoop;
            if (flatTop == null)
                return null;
            loops.Add(CurveLoop.CreateViaTransform(flatTop,
                Transform.CreateTranslation(direction.Multiply(deep))));

            foreach (double degrees in new[] { 30.0, 60.0, 90.0 })
            {
                // Each ring is a point on a quarter circle. At 30 degrees it sits 0.5 * dArc above
                // the wall and 0.134 * dArc inside it. At 90 degrees it is dArc up and dArc in,
                // which is the top of the round.
                double t = degrees * Math.PI / 180.0;
                double height = deep + dArc * Math.Sin(t);
                double offset = topOffset + dArc * (1.0 - Math.Cos(t));
                // Every ring is offset from the base loop rather than from the ring below it, so
                // small offset errors do not add up.
                var midLoop = OffsetLoop(baseLoop, normal, -offset);
                if (midLoop == null)
                    return null;
                loops.Add(CurveLoop.CreateViaTransform(midLoop,
                    Transform.CreateTranslation(direction.Multiply(height))));
            }

            var loft = GeometryCreationUtilities.CreateLoftGeometry(loops,
                new SolidOptions(materialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
            return loft != null && loft.Volume > MinVolume ? loft : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Point cap: a tessellated pyramid from the tessellated ring to one apex at `direction*depth`
    /// above the ring centroid, closed by a fan of triangles to the centroid at the base.
    /// </summary>
    private static Solid BuildToPoint(CurveLoop loop, XYZ direction, double depth, ElementId materialId)
    {
        try
        {
            var pts = new List<XYZ>();
            foreach (var curve in loop)
            {
                IList<XYZ> tess;
                try { tess = curve.Tessellate(); }
                catch { tess = null; }

                if (tess is { Count: > 1 })
                    for (int i = 0; i < tess.Count - 1; i++) pts.Add(tess[i]);
                else
                    pts.Add(curve.GetEndPoint(0));
            }

            if (pts.Count < 3)
                return null;

            var apex = Average(pts) + direction.Multiply(depth);

            // Salvage lets the builder return whatever geometry it can when the triangles do not
            // close exactly.
            var builder = new TessellatedShapeBuilder { Target = TessellatedShapeBuilderTarget.Solid, Fallback = TessellatedShapeBuilderFallback.Salvage };
            builder.OpenConnectedFaceSet(true);

            int addedFaces = 0;
            var centroid = Average(pts);
            for (int i = 0; i < pts.Count; i++)
            {
                var p0 = pts[i];
                var p1 = pts[(i + 1) % pts.Count];

                // Base fan triangle to the ring centroid.
                if (AddTriangle(builder, centroid, p1, p0, materialId))
                    addedFaces++;

                // Side triangle to the apex.
                if (AddTriangle(builder, p0, p1, apex, materialId))
                    addedFaces++;
            }

            // With no accepted triangle, the builder would have nothing to close.
            if (addedFaces == 0)
                return null;

            builder.CloseConnectedFaceSet();
            builder.Build();

            var result = builder.GetBuildResult();
            var objects = result.GetGeometricalObjects();
            return objects?.OfType<Solid>().FirstOrDefault(s => s.Volume > MinVolume);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds a triangle to a tessellated builder; returns false for degenerate triangles or faces
    /// the builder rejects.
    /// </summary>
    private static bool AddTriangle(TessellatedShapeBuilder builder, XYZ a, XYZ b, XYZ c, ElementId materialId)
    {
        // A triangle with two coincident corners has no area, so it is never handed to the
        // builder.
        if (a.DistanceTo(b) < MinVolume || b.DistanceTo(c) < MinVolume || c.DistanceTo(a) < MinVolume)
            return false;

        try
        {
            var face = new TessellatedFace(new List<XYZ> { a, b, c }, materialId ?? ElementId.InvalidElementId);
            if (!face.IsValidObject)
                return false;

            builder.AddFace(face);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Blend solid between two rings; null when the blend fails or has no volume.</summary>
    private static Solid TryBlend(CurveLoop bottom, CurveLoop top, ElementId materialId)
    {
        try
        {
            var result = GeometryCreationUtilities.CreateBlendGeometry(bottom, top, null,
                new SolidOptions(materialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
            return result != null && result.Volume > MinVolume ? result : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Offsets a planar loop by `distance` (negative shrinks). Both signs are tried, because which one
    /// shrinks depends on the loop's orientation; the candidate whose area change matches the sign of
    /// `distance` is returned, otherwise null.
    /// </summary>
    private static CurveLoop OffsetLoop(CurveLoop loop, XYZ normal, double distance)
    {
        if (loop is null || Math.Abs(distance) < MinVolume)
            return loop;

        double areaBefore = LoopArea(loop, normal);
        // CreateViaOffset shrinks or grows depending on the loop's winding. Trying both signs and
        // comparing areas avoids having to know the winding.
        foreach (var signed in new[] { distance, -distance })
        {
            CurveLoop candidate;
            try { candidate = CurveLoop.CreateViaOffset(loop, signed, normal); }
            catch { continue; }

            if (candidate is null || candidate.NumberOfCurves() < 3)
                continue;

            double areaAfter = LoopArea(candidate, normal);
            if (areaAfter < MinVolume)
                continue;

            // The candidate is kept only when it grew for a positive distance or shrank for a
            // negative one.
            if (areaAfter > areaBefore == distance > 0)
                return candidate;
        }
        return null;
    }

    /// <summary>Area of a tessellated closed loop, projected onto the plane of the normal.</summary>
    private static double LoopArea(CurveLoop loop, XYZ normal)
    {
        try
        {
            var pts = new List<XYZ>();
            foreach (var curve in loop)
            {
                var curveTess = curve.Tessellate();
                for (int i = 0; i < curveTess.Count - 1; i++)
                    pts.Add(curveTess[i]);
            }

            if (pts.Count < 3)
                return 0.0;

            var normalized = normal.Normalize();
            // The seed axis is chosen away from the normal, so the cross product never becomes
            // zero.
            XYZ seed = Math.Abs(normalized.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            var u = normalized.CrossProduct(seed).Normalize();
            var v = normalized.CrossProduct(u).Normalize();
            var origin = pts[0];
            double sum = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i] - origin;
                var b = pts[(i + 1) % pts.Count] - origin;
                // This is the shoelace sum in the plane's own u/v frame, measured from the first
                // point. The absolute value makes the result independent of winding.
                sum += a.DotProduct(u) * b.DotProduct(v) - b.DotProduct(u) * a.DotProduct(v);
            }

            return Math.Abs(sum) * 0.5;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// Builds a closed loop through the points with each corner replaced by an arc fillet of `radius`
    /// (clamped to 40 % of the shorter adjacent edge).
    /// </summary>
    private static CurveLoop RoundedLoopFrom(List<XYZ> points, double radius)
    {
        try
        {
            var filtered = new List<XYZ>();
            foreach (var p in points)
            {
                // Near-duplicate points are dropped, including a closing point equal to the first,
                // so every corner has two real edges to fillet.
                if (filtered.Count == 0 || p.DistanceTo(filtered[filtered.Count - 1]) > MinEdge)
                    filtered.Add(p);
            }
            if (filtered.Count > 1 && filtered[filtered.Count - 1].DistanceTo(filtered[0]) <= MinEdge)
                filtered.RemoveAt(filtered.Count - 1);

            int n = filtered.Count;
            if (n < 3)
                return null;

            var cutA = new XYZ[n];
            var cutB = new XYZ[n];
            var vertex = new XYZ[n];
            var isRounded = new bool[n];
            for (int i = 0; i < n; i++)
            {
                var pPrev = filtered[(i - 1 + n) % n];
                var pCur = filtered[i];
                var pNext = filtered[(i + 1) % n];
                var edgeIn = pCur - pPrev;
                var edgeOut = pNext - pCur;
                double lenPrev = edgeIn.GetLength();
                double lenNext = edgeOut.GetLength();
                if (lenPrev < MinEdge || lenNext < MinEdge)
                    continue;

                // The fillet radius is capped at 40 % of the shorter edge, so the two fillets on
                // one edge use at most 80 % of it and never overlap. Edges of 1 ft and 0.5 ft with
                // a radius of 0.3 ft give r = 0.2 ft.
                double r = Math.Min(radius, 0.4 * Math.Min(lenPrev, lenNext));
                if (r < MinEdge)
                    continue;

                cutA[i] = pCur - edgeIn.Multiply(r / lenPrev);
                cutB[i] = pCur + edgeOut.Multiply(r / lenNext);
                // This is the weighted mid-point of the two cut points and the corner, used as the
                // third point for Arc.Create. It lies between the cuts, on the inside of the
                // corner.
                vertex[i] = cutA[i].Multiply(0.25) + pCur.Multiply(0.5) + cutB[i].Multiply(0.25);
                isRounded[i] = true;
            }

            var loop = new CurveLoop();
            // The loop starts after corner 0's fillet, so that fillet is drawn last and ends
            // exactly on the start point.
            XYZ start = isRounded[0] ? cutB[0] : filtered[0];
            var cursor = start;
            int appended = 0;

            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;
                var target = isRounded[next] ? cutA[next] : filtered[next];
                if (target.DistanceTo(cursor) > MinEdge)
                {
                    loop.Append(Line.CreateBound(cursor, target));
                    cursor = target;
                    appended++;
                }

                if (!isRounded[next])
                    continue;

                // On wrap-around the arc ends on the exact start point, so the loop closes.
                var arcEnd = next == 0 ? start : cutB[next];
                if (arcEnd.DistanceTo(cursor) <= MinEdge)
                    continue;

                Curve arc;
                try
                {
                    arc = Arc.Create(cursor, arcEnd, vertex[next]);
                }
                catch
                {
                    // Collinear points: fall back to a straight line.
                    arc = Line.CreateBound(cursor, arcEnd);
                }

                loop.Append(arc);
                cursor = arcEnd;
                appended++;
            }

            if (cursor.DistanceTo(start) > MinEdge)
            {
                loop.Append(Line.CreateBound(cursor, start));
                appended++;
            }

            // A loop with fewer than three pieces, or one left open, cannot bound a solid.
            return appended >= 3 && !loop.IsOpen() ? loop : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Chains the points into a closed CurveLoop of lines, skipping zero-length edges.</summary>
    private static CurveLoop LoopFrom(List<XYZ> points)
    {
        try
        {
            var loop = new CurveLoop();
            int appended = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                if (a.DistanceTo(b) < MinEdge)
                    continue;
                loop.Append(Line.CreateBound(a, b));
                appended++;
            }

            // Zero-length edges are skipped, so fewer than three remaining edges means the points
            // collapsed.
            return appended >= 3 ? loop : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Arithmetic mean of the points.</summary>
    private static XYZ Average(List<XYZ> points)
    {
        double x = 0, y = 0, z = 0;
        foreach (var p in points)
        {
            x += p.X;
            y += p.Y;
            z += p.Z;
        }
        // Callers pass at least three points. An empty list would produce NaN coordinates.
        return new XYZ(x / points.Count, y / points.Count, z / points.Count);
    }

    /// <summary>
    /// Best-fit plane normal of a closed ring of points (Newell's method); null when the ring is degenerate.
    /// </summary>
    private static XYZ BestFitNormal(List<XYZ> points, XYZ centroid)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }

        var sum = new XYZ(x, y, z);
        return !sum.IsZeroLength() ? sum.Normalize() : null;
    }

    /// <summary>
    /// Unions all solids of all outputs into one output; returns the original outputs unless the
    /// union succeeds as exactly one volume.
    /// </summary>
    private static List<FaceExtrudeOutput> MergeAll(List<FaceExtrudeOutput> outputs)
    {
        var merged = BooleanEngine.UnionAll(outputs.SelectMany(o => o.Solids).ToList(), true, out _);
        // A union that still leaves separate volumes is discarded, because one DirectShape per
        // segment is then kept instead.
        if (merged == null || SolidUtils.SplitVolumes(merged).Count != 1)
            return outputs;

        // A merged body keeps the host's name and id only when every face came from one element.
        // Otherwise it has no single source.
        var hostIds = outputs.SelectMany(o => o.HostIds).Distinct().ToList();
        var combined = new FaceExtrudeOutput
        {
            SourceId = hostIds.Count == 1 ? hostIds[0] : ElementId.InvalidElementId,
            SourceName = hostIds.Count == 1 ? outputs[0].SourceName : "Merged faces",
            CategoryId = outputs.Select(o => o.CategoryId).Distinct().Count() == 1
                ? outputs[0].CategoryId : ElementId.InvalidElementId,
            MaxFlatnessDeviationFt = outputs.Max(o => o.MaxFlatnessDeviationFt),
            SegmentsConsidered = outputs.Sum(o => o.SegmentsConsidered),
            SegmentsTrimmed = outputs.Sum(o => o.SegmentsTrimmed),
            SegmentsDropped = outputs.Sum(o => o.SegmentsDropped)
        };
        combined.HostIds.AddRange(hostIds);
        combined.FaceKeys.AddRange(outputs.SelectMany(o => o.FaceKeys).Distinct());
        combined.Solids.Add(merged);
        return new List<FaceExtrudeOutput> { combined };
    }

    /// <summary>All solids of the outputs, for preview.</summary>
    public static IList<GeometryObject> ComputePreviewGeometry(IList<FaceExtrudeOutput> outputs)
    {
        var geometry = new List<GeometryObject>();
        if (outputs == null)
            return geometry;

        foreach (var output in outputs)
        {
            foreach (var solid in output.Solids)
                geometry.Add(solid);
        }

        return geometry;
    }

    /// <summary>All curves of the outputs, for preview.</summary>
    public static IList<Curve> ComputePreviewCurves(IList<FaceExtrudeOutput> outputs)
    {
        var curves = new List<Curve>();
        if (outputs == null)
            return curves;

        foreach (var output in outputs)
            curves.AddRange(output.Curves);

        return curves;
    }

    /// <summary>Writes the output curves as model curves, sharing sketch planes between coplanar curves.</summary>
    public static FaceExtrudeResult ApplyCurves(Document doc, IList<FaceExtrudeOutput> outputs)
    {
        var result = new FaceExtrudeResult();
        if (doc == null || outputs == null)
            return result;

        var planes = new Dictionary<string, SketchPlane>();
        foreach (var output in outputs)
        {
            foreach (var curve in output.Curves)
            {
                try
                {
                    var plane = SketchPlaneFor(doc, curve, planes);
                    if (plane == null)
                    {
                        result.SegmentsFailed++;
                        continue;
                    }

                    var modelCurve = doc.Create.NewModelCurve(curve, plane);
                    if (modelCurve == null)
                    {
                        result.SegmentsFailed++;
                        continue;
                    }

                    result.Created.Add(modelCurve.Id);
                    result.ElementsCreated++;
                }
                catch (Exception ex)
                {
                    result.SegmentsFailed++;
                    result.SetError(ex.Message);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// A sketch plane containing the curve's chord and a world axis, cached by normal and offset.
    /// </summary>
    private static SketchPlane SketchPlaneFor(Document doc, Curve curve, Dictionary<string, SketchPlane> cache)
    {
        try
        {
            var origin = curve.GetEndPoint(0);
            var chord = curve.GetEndPoint(1) - origin;
            if (chord.IsZeroLength())
                return null;

            // The plane holds the chord and a world axis that is not nearly parallel to it.
            // Straight curves always fit in it; curved ones must already lie in that plane.
            var axis = Math.Abs(chord.Normalize().Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            var normal = chord.CrossProduct(axis);
            if (normal.IsZeroLength())
                return null;
            normal = normal.Normalize();

            // The normal and the plane offset are rounded to 6 decimals, so coplanar curves
            // produce the same key and share one sketch plane.
            string key = Key(normal) + "|" + origin.DotProduct(normal).ToString("F6");
            // A cached plane may have been deleted since it was made. It is reused only while it
            // is still valid.
            if (cache.TryGetValue(key, out var cached) && cached.IsValidObject)
                return cached;

            var plane = Plane.CreateByNormalAndOrigin(normal, origin);
            var sketchPlane = SketchPlane.Create(doc, plane);
            cache[key] = sketchPlane;
            return sketchPlane;
        }
        catch
        {
            return null;
        }
    }

    private static string Key(XYZ v)
        => v.X.ToString("F6") + "," + v.Y.ToString("F6") + "," + v.Z.ToString("F6");

    /// <summary>Writes every output solid as its own DirectShape.</summary>
    public static FaceExtrudeResult Apply(Document doc, IList<FaceExtrudeOutput> outputs)
        => Apply(doc, outputs, null, null);

    private static void RegisterSegmentForBim(BimRun bim, Document doc, DirectShape shape,
        FaceExtrudeOutput output, FaceExtrudeOptions options, int index)
    {
        if (bim == null || shape == null)
            return;

        string hostUniqueId = PixyIdentity.UniqueIdOf(doc, output.SourceId);
        var spec = bim.Add(shape.Id, "FaceExtrudeSegment");
        // The variant records pattern and cap, for example "Hexagon/Bevel".
        spec.Variant = options == null ? null : options.Pattern.ToString() + "/" + options.Cap.ToString();
        spec.HostUniqueId = hostUniqueId;
        spec.SourceUniqueIds = PixyIdentity.JoinUniqueIds(doc, output.HostIds);
        spec.MaterialId = options?.MaterialId;
        spec.LogicalKey = PixyIdentity.LogicalKey(new object[]
        {
            "FaceExtrude",
            spec.SourceUniqueIds,
            string.Join("|", output.FaceKeys),
            options == null ? null : PixyIdentity.SettingsDigest(new object[]
                { options.Pattern, options.Horizontal, options.Vertical, options.Seed }),
            index
        });

        if (options != null)
        {
            // A fixed depth is recorded only when variation does not change it per segment.
            if (options.Variation == VariationMode.None || !options.VaryDepth)
                spec.Depth = options.DepthFt;
            // The seed matters only when thinning or variation uses random values, so it is stored
            // only then.
            if (options.ThinOutEnabled || options.Variation != VariationMode.None)
                spec.Seed = options.Seed;
            spec.Details = string.Format(CultureInfo.InvariantCulture,
                "Segment {0}, {1} pattern {2}x{3}, depth {4:0.###} ft, face reference {5}",
                index, options.Pattern, options.Horizontal, options.Vertical, options.DepthFt,
                output.FaceStableRef == null ? "missing" : "stored");
        }

        spec.With("FaceKeys", string.Join("|", output.FaceKeys))
            .With("FaceExtrudeSegment", index)
            .With("CategoryId", output.CategoryId?.Value);
    }

    internal static FaceExtrudeResult Apply(Document doc, IList<FaceExtrudeOutput> outputs,
        BimRun bim, FaceExtrudeOptions options)
    {
        var result = new FaceExtrudeResult();
        if (doc == null || outputs == null)
            return result;

        foreach (var output in outputs)
        {
            var categoryId = output.CategoryId;
            // Categories that DirectShape does not accept fall back to Generic Model.
            if (categoryId == ElementId.InvalidElementId || !DirectShape.IsValidCategoryId(categoryId, doc))
                categoryId = new ElementId(BuiltInCategory.OST_GenericModel);

            int index = 0;
            foreach (var solid in output.Solids)
            {
                // The index is 1-based and counts every solid, failed ones included. Names and BIM
                // keys therefore stay tied to the solid's position.
                index++;
                try
                {
                    var shape = DirectShape.CreateElement(doc, categoryId);
                    if (shape == null)
                    {
                        result.SegmentsFailed++;
                        continue;
                    }

                    shape.SetShape(new List<GeometryObject> { solid });
                    try
                    {
                        string name = string.IsNullOrWhiteSpace(output.SourceName)
                            ? "Face Extrude"
                            : output.SourceName + " Extrude";
                        // The index suffix keeps the names of several shapes from one source
                        // apart.
                        shape.SetName(output.Solids.Count > 1 ? name + "; " + index.ToString() : name);
                    }
                    catch
                    {
                    }

                    try
                    {
                        shape.ApplicationId = "Pixy";
                        shape.ApplicationDataId = "FaceExtrude";
                    }
                    catch
                    {
                    }

                    result.Created.Add(shape.Id);
                    result.ElementsCreated++;
                    RegisterSegmentForBim(bim, doc, shape, output, options, index);
                }
                catch (Exception ex)
                {
                    result.SegmentsFailed++;
                    result.SetError(ex.Message);
                }
            }
        }

        return result;
    }
}
