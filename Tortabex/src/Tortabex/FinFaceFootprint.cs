/*
 * Decides whether a rectangle laid in a local frame fits on a Revit face, and what stops it if
 * not. The constructor reads the face's edge loops twice: as parameter-space segments, which
 * TrySpan uses to measure a run across the outline, and as model-space boundary curves tagged by
 * winding, which Check uses. CheckSolid reduces a solid to its extent on a frame's x and y axes
 * and hands that rectangle to Check. Check grows the rectangle by the margin and then tests that
 * its center lies on the face, that a curved face stays close and nearly parallel, and that no
 * boundary curve crosses it. Frame builds the transforms that these methods take.
 */
namespace Tortabex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;

    internal sealed class FinFaceFootprint
    {
        /// <summary>
        /// None means the rectangle passed every test; each other value names the first test that
        /// failed.
        /// </summary>
        internal enum Limit { None, Boundary, Opening, Curvature }

        private readonly Face face;
        /// <summary>
        /// Added to every side of the rectangle before Check tests it.
        /// </summary>
        private readonly double margin;
        // The face's parameter-space outline, in no particular orientation: each
        // edge carries its own tessellation.
        private readonly List<(UV a, UV b)> guides = new List<(UV a, UV b)>();
        // The boundary curves that decide, and whether each winds against its loop.
        // Reversed boundaries face the opposite way and read as openings there.
        private readonly List<(Curve curve, bool reversed)> edges = new List<(Curve, bool)>();
        /// <summary>
        /// Tolerance for the on-plane test and for pulling the rectangle's sides inward.
        /// </summary>
        private const double Epsilon = 1e-7;

        internal FinFaceFootprint(Face face, double margin)
        {
            this.face = face;
            this.margin = margin;
            foreach (EdgeArray loop in face.EdgeLoops)
                foreach (Edge edge in loop)
                {
                    // Consecutive samples become segments, so an edge that yields a single sample
                    // adds none.
                    var samples = edge.TessellateOnFace(face);
                    for (int i = 1; i < samples.Count; i++) guides.Add((samples[i - 1], samples[i]));
                }

            IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
            // Check needs at least one boundary curve in model space, so a face without loops is
            // rejected here.
            if (loops.Count == 0)
                throw new InvalidOperationException("Cannot fit a receptacle to a face whose boundary has no geometry.");

            foreach (CurveLoop loop in loops)
            {
                // Coedges read against the sense of their loop, not the face's:
                // a hole wound with the outline would turn an opening into a limit.
                bool reversed = face is PlanarFace planar && !loop.IsCounterclockwise(planar.FaceNormal);
                foreach (Curve curve in loop)
                    if (curve.IsBound) edges.Add((curve, reversed));
                    else if (curve.IsCyclic)
                        for (int i = 0; i < 2; i++)
                        {
                            Curve half = curve.Clone();
                            half.MakeBound(i * curve.Period / 2.0, (i + 1) * curve.Period / 2.0);
                            edges.Add((half, reversed));
                        }
                    else throw new InvalidOperationException(
                        "Cannot fit a receptacle to an unbounded boundary curve.");
            }
        }

        // The run across the outline that holds at the station and at either
        // side of it, half a width away.
        internal bool TrySpan(bool alongU, double station, double halfWidth,
            out double lo, out double hi)
        {
            // The result is the overlap of the three runs, for example [0, 4], [1, 5] and [0.5, 3]
            // give lo 1 and hi 3.
            lo = double.NegativeInfinity; hi = double.PositiveInfinity;
            foreach (double offset in new[] { -halfWidth, 0d, halfWidth })
            {
                double center = station + offset;
                // Only the outermost crossings are kept, so a hole between them does not split the
                // run. If no segment covers the center, these stay infinite with highest below
                // lowest, and the method returns false.
                double lowest = double.PositiveInfinity, highest = double.NegativeInfinity;
                foreach ((UV a, UV b) in guides)
                {
                    double along0 = alongU ? a.U : a.V, along1 = alongU ? b.U : b.V;
                    double across0 = alongU ? a.V : a.U, across1 = alongU ? b.V : b.U;
                    // Segments that do not cover the center coordinate are skipped, with a small
                    // tolerance at their ends.
                    if (center < Math.Min(along0, along1) - 1e-9
                        || center > Math.Max(along0, along1) + 1e-9) continue;
                    // A segment running straight across contributes both of its ends.
                    if (Math.Abs(along0 - along1) < 1e-12)
                    {
                        lowest = Math.Min(lowest, Math.Min(across0, across1));
                        highest = Math.Max(highest, Math.Max(across0, across1));
                        continue;
                    }
                    // Linear interpolation along the segment; the clamp keeps the tolerance slack
                    // from stepping past its ends.
                    double across = across0
                        + Math.Clamp((center - along0) / (along1 - along0), 0d, 1d)
                        * (across1 - across0);
                    lowest = Math.Min(lowest, across);
                    highest = Math.Max(highest, across);
                }
                lo = Math.Max(lo, lowest); hi = Math.Min(hi, highest);
            }
            return hi > lo;
        }

        internal static Transform Frame(XYZ origin, XYZ width, XYZ height)
        {
            Transform frame = Transform.Identity;
            frame.Origin = origin;
            frame.BasisX = width; frame.BasisY = height;
            // The normal that completes a right frame.
            frame.BasisZ = width.CrossProduct(height).Normalize();
            return frame;
        }

        // Tests the solid's extent on the frame's own 2D axes against the face.
        internal Limit CheckSolid(Solid solid, Transform frame)
        {
            // Every edge of a faceted fin is a chord, so its end points are the
            // silhouette and what stands between them is inside it.
            Transform inverse = frame.Inverse;
            if (solid.Faces.Cast<Face>().All(f => f is PlanarFace)
                && solid.Edges.Cast<Edge>().All(e => e.AsCurve() is Line))
            {
                // Evaluate uses normalized parameters, so 0 and 1 are each edge's two ends.
                XYZ[] ends = solid.Edges.Cast<Edge>()
                    .SelectMany(e => new[] { inverse.OfPoint(e.Evaluate(0)),
                        inverse.OfPoint(e.Evaluate(1)) }).ToArray();
                return Check(frame, ends.Min(p => p.X), ends.Max(p => p.X),
                    ends.Min(p => p.Y), ends.Max(p => p.Y));
            }

            // Curved edges are sampled by tessellation instead; local z is ignored by Check.
            XYZ[] local = solid.Edges.Cast<Edge>().SelectMany(e => e.Tessellate())
                .Select(p => inverse.OfPoint(p)).ToArray();
            if (local.Length == 0)
            {
                // Nothing tessellated: fall back to the corners of the solid's
                // bounding box in the frame.
                using Solid moved = SolidUtils.CreateTransformed(solid, frame.Inverse);
                using BoundingBoxXYZ box = moved.GetBoundingBox();
                // Builds the eight corners of the moved solid's box, which are already in frame
                // coordinates.
                local = new[] { box.Min.X, box.Max.X }
                    .SelectMany(x => new[] { box.Min.Y, box.Max.Y },
                        (x, y) => new { x, y })
                    .SelectMany(v => new[] { box.Min.Z, box.Max.Z },
                        (v, z) => box.Transform.OfPoint(new XYZ(v.x, v.y, z)))
                    .ToArray();
            }
            return Check(frame, local.Min(p => p.X), local.Max(p => p.X),
                local.Min(p => p.Y), local.Max(p => p.Y));
        }

        internal Limit Check(Transform frame, double left, double right,
            double bottom, double top)
        {
            left -= margin; right += margin; bottom -= margin; top += margin;
            Transform inverse = frame.Inverse;
            XYZ Local(double x, double y, double z = 0) =>
                frame.OfPoint(new XYZ(x, y, z));
            bool curved = !(face is PlanarFace);
            // Curved-face tolerance: 1% of the shorter side, kept between 0.00328 and 0.0328. A
            // shorter side of 2 gives 0.02, and a side of 0.1 gives 0.001, which is raised to
            // 0.00328.
            double reach = Math.Max(0.00328, Math.Min(0.0328,
                0.01 * Math.Min(right - left, top - bottom)));

            IntersectionResult at = face.Project(Local((left + right) / 2,
                (bottom + top) / 2));
            // On a planar face the center must also lie on the plane within Epsilon, or the frame
            // is off the face.
            if (at == null || !face.IsInside(at.UVPoint) || (!curved
                && at.XYZPoint.DistanceTo(Local((left + right) / 2, (bottom + top) / 2))
                    > Epsilon))
                return Limit.Boundary;
            // On curved faces each point of a 3×3 grid must project inside the face. It must also
            // land within reach and where the normal is within about 10° of the frame normal, with
            // either sign.
            if (curved)
                foreach (double x in new[] { left, (left + right) / 2, right })
                    foreach (double y in new[] { bottom, (bottom + top) / 2, top })
                    {
                        XYZ touch = Local(x, y);
                        IntersectionResult result = face.Project(touch);
                        if (result == null || !face.IsInside(result.UVPoint))
                            return Limit.Boundary;
                        if (touch.DistanceTo(result.XYZPoint) > reach
                            || Math.Abs(face.ComputeNormal(result.UVPoint)
                                .DotProduct(frame.BasisZ)) < 0.985)
                            return Limit.Curvature;
                    }

            // The boundary is tested inset by the tolerance: a loop that meets
            // the cut exactly is meeting the host at its own edge.
            left += Epsilon; right -= Epsilon; bottom += Epsilon; top -= Epsilon;
            // A margin or inset that leaves no area reports Boundary.
            if (left >= right || bottom >= top) return Limit.Boundary;
            Solid cut = null;
            try
            {
                foreach ((Curve curve, bool reversed) in edges)
                {
                    // Lines are clipped against the rectangle in frame x and y; their local z is
                    // not tested.
                    if (curve is Line && curve.IsBound)
                    {
                        XYZ a = inverse.OfPoint(curve.GetEndPoint(0));
                        XYZ b = inverse.OfPoint(curve.GetEndPoint(1));
                        double t0 = 0, t1 = 1;
                        if (!Overlaps(a.X, b.X, left, right, ref t0, ref t1)) continue;
                        if (!Overlaps(a.Y, b.Y, bottom, top, ref t0, ref t1)) continue;
                    }
                    else
                    {
                        // Other curves are tested against a box extruded through the frame plane,
                        // built once and reused, then disposed in finally.
                        if (cut == null)
                        {
                            // Profile bounds how far any curve reaches from the frame origin, so a
                            // box this deep on both sides catches every curve that crosses the
                            // rectangle.
                            double depth = Math.Max(1, edges.Max(e => Profile(e.curve)));
                            XYZ[] corners =
                            {
                                Local(left, bottom, -depth), Local(right, bottom, -depth),
                                Local(right, top, -depth), Local(left, top, -depth)
                            };
                            using CurveLoop ring = CurveLoop.Create(
                                Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(
                                    corners[i], corners[(i + 1) % 4])).ToList());
                            cut = GeometryCreationUtilities.CreateExtrusionGeometry(
                                new[] { ring }, frame.BasisZ, 2 * depth);
                        }
                        using SolidCurveIntersectionOptions options =
                            new SolidCurveIntersectionOptions();
                        using SolidCurveIntersection hits = cut.IntersectWithCurve(curve, options);
                        if (hits.SegmentCount == 0) continue;
                    }
                    // The first crossing curve decides, so when both an opening and the outline
                    // cross, loop order chooses the result.
                    return reversed ? Limit.Opening : Limit.Boundary;
                }
                return Limit.None;
            }
            finally { cut?.Dispose(); }

            double Profile(Curve curve) => curve.Length
                + curve.Evaluate(0.5, true).DistanceTo(frame.Origin);
        }

        /// <summary>
        /// Narrows the parameter range [t0, t1] of segment a→b to where its coordinate lies within
        /// [lo, hi]. For example, a=0, b=10, lo=2 and hi=5 give t0 0.2 and t1 0.5, which is true.
        /// Calling it again for the other axis narrows the same range further.
        /// </summary>
        private static bool Overlaps(double a, double b, double lo, double hi,
            ref double t0, ref double t1)
        {
            // A segment with no extent on this axis overlaps only if its fixed coordinate lies
            // inside the bounds.
            if (Math.Abs(b - a) < 1e-14) return a >= lo && a <= hi;
            double p = (lo - a) / (b - a), q = (hi - a) / (b - a);
            t0 = Math.Max(t0, Math.Min(p, q));
            t1 = Math.Min(t1, Math.Max(p, q));
            return t0 <= t1;
        }
    }
}
