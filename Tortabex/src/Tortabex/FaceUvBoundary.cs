/*
 * Turns a Revit face's edge loops into UV polygons, then tests points against them or reshapes
 * them. TraceLoop tessellates each loop, projects it onto the face and removes repeated points.
 * Loop 0 from GetEdgesAsCurveLoops is taken as the outer boundary and every later loop as a hole.
 * IsInsideFace combines these through the even-odd test in PointInPolygon, and StableSeed hashes
 * integers into a repeatable non-negative seed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>
    /// Gets the real boundary of a Revit face in its UV space.
    /// </summary>
    public static class FaceUvBoundary
    {
        /// <summary>
        /// Returns null instead of throwing for a null face, a face without loops, any Revit
        /// exception, or a first loop that traces to fewer than three distinct points.
        /// </summary>
        public static List<UV> GetOuterBoundary(Face face)
        {
            if (face == null) return null;
            try
            {
                var loops = face.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count == 0) return null;
                return TraceLoop(face, loops[0]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Never returns null; an exception stops the scan but keeps the holes already traced, and
        /// loops that trace to fewer than three points are skipped.
        /// </summary>
        public static List<List<UV>> GetHoles(Face face)
        {
            var result = new List<List<UV>>();
            if (face == null) return result;
            try
            {
                var loops = face.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count < 2) return result;
                for (int i = 1; i < loops.Count; i++)
                {
                    var hole = TraceLoop(face, loops[i]);
                    if (hole != null) result.Add(hole);
                }
            }
            catch
            {
                // Holes are optional.
            }
            return result;
        }

        private static List<UV> TraceLoop(Face face, CurveLoop loop)
        {
            if (loop == null) return null;

            var raw = new List<UV>();
            foreach (Curve curve in loop)
            {
                foreach (var xyz in curve.Tessellate())
                {
                    // Projecting back onto the face puts the polygon in the face's own UV
                    // parameters; points the projection misses are dropped.
                    var projection = face.Project(xyz);
                    if (projection != null)
                        raw.Add(projection.UVPoint);
                }
            }

            // Repeats are removed across the whole loop, not just between neighbours, which covers
            // the shared endpoint of consecutive curves.
            var seen = new HashSet<(long, long)>();
            var points = new List<UV>(raw.Count);
            foreach (var uv in raw)
            {
                // Keys snap to a 1E-4 grid, so U 0.12344 gives 1234 and 0.12346 gives 1235, and
                // only points in the same cell merge.
                long u = (long)Math.Round(uv.U / 1E-4);
                long v = (long)Math.Round(uv.V / 1E-4);
                if (seen.Add((u, v))) points.Add(uv);
            }

            return points.Count < 3 ? null : points;
        }

        public static bool PointInPolygon(UV point, List<UV> polygon)
        {
            if (point == null || polygon == null || polygon.Count < 3) return false;

            bool inside = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                // Even-odd ray cast toward +U: each straddling edge flips the state, and
                // horizontal edges never pass this test, so the division below never divides by
                // zero.
                if ((pi.V > point.V) != (pj.V > point.V))
                {
                    double x = ((pj.U - pi.U) * (point.V - pi.V) / (pj.V - pi.V)) + pi.U;
                    if (point.U <= x) inside = !inside;
                }
                j = i;
            }
            return inside;
        }

        public static bool IsInsideFace(UV point, List<UV> outer, List<List<UV>> holes)
        {
            // A missing outer boundary accepts every point without checking holes.
            if (outer == null || outer.Count < 3) return true;
            if (!PointInPolygon(point, outer)) return false;

            if (holes != null)
            {
                foreach (var hole in holes)
                {
                    if (PointInPolygon(point, hole)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves every corner of a polygon along the normal of its corner bisector by the given offset.
        /// </summary>
        public static List<UV> OffsetPolygon(List<UV> uvPoints, double offsetDist)
        {
            if (uvPoints == null) return null;
            int n = uvPoints.Count;
            // Below three points the same list instance is returned, not a copy.
            if (n < 3) return uvPoints;

            var result = new List<UV>();
            for (int i = 0; i < n; i++)
            {
                var prev = uvPoints[(i - 1 + n) % n];
                var cur = uvPoints[i];
                var next = uvPoints[(i + 1) % n];

                double d1x = cur.U - prev.U, d1y = cur.V - prev.V;
                double d2x = next.U - cur.U, d2y = next.V - cur.V;
                double l1 = Math.Sqrt(d1x * d1x + d1y * d1y);
                double l2 = Math.Sqrt(d2x * d2x + d2y * d2y);

                if (l1 > 0 && l2 > 0)
                {
                    double n1x = d1x / l1, n1y = d1y / l1;
                    double n2x = d2x / l2, n2y = d2y / l2;
                    // This is the sum of the unit edge directions turned a quarter turn left. At
                    // corner (1,0) of the counter-clockwise square (0,0),(1,0),(1,1),(0,1) it
                    // gives (-1,1)/√2, pointing inward. Each corner moves exactly offsetDist.
                    double bx = -(n1y + n2y), by = (n1x + n2x);
                    double len = Math.Sqrt(bx * bx + by * by);
                    // A zero sum means the path doubles back, so that corner stays put, as it does
                    // when a neighbour coincides with it.
                    if (len > 0)
                    {
                        bx /= len; by /= len;
                        result.Add(new UV(cur.U + bx * offsetDist, cur.V + by * offsetDist));
                        continue;
                    }
                }
                result.Add(cur);
            }
            return result;
        }

        public static int StableSeed(params int[] values)
        {
            unchecked
            {
                // 32-bit FNV-1a over each value's four bytes, low byte first; null or empty input
                // yields the masked offset basis, 18652613.
                uint h = 2166136261u;
                if (values != null)
                {
                    foreach (var value in values)
                    {
                        uint u = (uint)value;
                        for (int i = 0; i < 4; i++)
                        {
                            h ^= (byte)(u & 0xFF);
                            h *= 16777619u;
                            u >>= 8;
                        }
                    }
                }
                return (int)(h & 0x7FFFFFFF);
            }
        }
    }
}
