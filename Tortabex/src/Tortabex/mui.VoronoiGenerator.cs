/*
 * Builds approximate Voronoi cells over a rectangular UV region by sampling rays, rather than by
 * an exact construction. GenerateRandomSeeds makes repeatable seed points from a fixed random
 * seed. GenerateVoronoi then shoots 32 rays from each seed and bisects each ray's length to find
 * the farthest in-bounds point still nearest that seed. It wraps those points in a gift-wrapping
 * hull and clamps them to the rectangle. Cells whose polygon has fewer than three vertices are not
 * added to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>
    /// تولیدکننده نمودارهای Voronoi برای استفاده در الگوهای آفست
    /// Voronoi Diagram Generator for Offset Patterns
    /// </summary>
    public class VoronoiGenerator
    {
        /// <summary>
        /// سلول Voronoi
        /// </summary>
        public class VoronoiCell
        {
            public UV SeedPoint { get; set; }
            public List<UV> Vertices { get; set; } = new List<UV>();
            public List<VoronoiEdge> Edges { get; set; } = new List<VoronoiEdge>();
        }
        
        /// <summary>
        /// لبه Voronoi
        /// </summary>
        public class VoronoiEdge
        {
            public UV Start { get; set; }
            public UV End { get; set; }
        }
        
        /// <summary>
        /// نتیجه تولید Voronoi
        /// </summary>
        public class VoronoiResult
        {
            public List<VoronoiCell> Cells { get; set; } = new List<VoronoiCell>();
            public List<VoronoiEdge> Edges { get; set; } = new List<VoronoiEdge>();
        }
        
        /// <summary>
        /// تولید نمودار Voronoi برای یک الگوی تصادفی
        /// Note: This is a conceptual implementation - actual Voronoi would use Fortune's algorithm
        /// </summary>
        public static VoronoiResult GenerateVoronoi(
            List<UV> seedPoints,
            double uMin, double uMax,
            double vMin, double vMax)
        {
            var result = new VoronoiResult();
            
            foreach (var seed in seedPoints)
            {
                // Dropped cells leave gaps, so a cell's index in result.Cells need not match its
                // seed's index in seedPoints.
                var cell = new VoronoiCell { SeedPoint = seed };
                
                // ایجاد نقاط برای سلول Voronoi
                var edgePoints = new List<UV>();
                var numAngles = 32; // تعداد زاویه برای ایجاد چندضلعی
                // The longer side of the region is the starting upper bound for every ray. For a
                // 10 by 4 region this is 10, which is enough to reach past the rectangle in any
                // direction from an inside seed.
                var maxRadius = Math.Max(uMax - uMin, vMax - vMin);
                
                for (int i = 0; i < numAngles; i++)
                {
                    double angle = 2 * Math.PI * i / numAngles;
                    
                    // جستجوی شعاع مناسب برای نقاط Voronoi
                    double minRadius = 0;
                    double maxRadiusLocal = maxRadius;
                    // If no tested radius passes, the ray contributes the seed itself, which the
                    // hull then treats like any other point.
                    UV bestPoint = seed;
                    
                    // Twenty halvings shrink the search interval to maxRadius / 2^20. With
                    // maxRadius 10, that is about 0.0000095.
                    for (int iter = 0; iter < 20; iter++)
                    {
                        double testRadius = (minRadius + maxRadiusLocal) / 2;
                        double u = seed.U + testRadius * Math.Cos(angle);
                        double v = seed.V + testRadius * Math.Sin(angle);
                        
                        var testPoint = new UV(u, v);
                        
                        // بررسی اینکه آیا این نقطه به هیچ بذر دیگری نزدیک‌تر نیست
                        if (u >= uMin && u <= uMax && v >= vMin && v <= vMax)
                        {
                            // A test point at exactly equal distance from this seed and another
                            // still counts as this seed's, because only a strictly smaller
                            // distance rejects it.
                            bool isCloser = true;
                            double minDist = DistanceSquared(testPoint, seed);
                            
                            foreach (var other in seedPoints)
                            {
                                if (other != seed && DistanceSquared(testPoint, other) < minDist)
                                {
                                    isCloser = false;
                                    break;
                                }
                            }
                            
                            if (isCloser)
                            {
                                // Bisection is valid because the cell clipped to the rectangle is
                                // convex and contains its seed. Along each ray, the accepted
                                // points therefore form one interval that starts at the seed, and
                                // moving outward on success or inward on failure converges to its
                                // end.
                                minRadius = testRadius;
                                bestPoint = testPoint;
                            }
                            else
                            {
                                maxRadiusLocal = testRadius;
                            }
                        }
                        else
                        {
                            // A test point outside the rectangle shrinks the upper bound, so edge
                            // points stay inside the region before any clipping.
                            maxRadiusLocal = testRadius;
                        }
                    }
                    
                    edgePoints.Add(bestPoint);
                }
                
                // ایجاد چندضلعی از نقاط
                cell.Vertices = CreateConvexHull(edgePoints);
                
                // فیلتر کردن نقاط خارج از محدوده
                cell.Vertices = ClipToRectangle(cell.Vertices, uMin, uMax, vMin, vMax);
                
                // Clamping keeps the vertex count of the hull, so this check drops only hulls that
                // came out with fewer than three points.
                if (cell.Vertices.Count >= 3)
                {
                    result.Cells.Add(cell);
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// محاسبه مجذور فاصله بین دو نقطه
        /// </summary>
        private static double DistanceSquared(UV p1, UV p2)
        {
            double du = p1.U - p2.U;
            double dv = p1.V - p2.V;
            return du * du + dv * dv;
        }
        
        /// <summary>
        /// ایجاد پوسته محدب از نقاط
        /// </summary>
        private static List<UV> CreateConvexHull(List<UV> points)
        {
            // Lists of fewer than three points are returned as they are, without building a new
            // list.
            if (points.Count < 3) return points;
            
            // پوسته محدب با الگوریتم Jarvis March
            var hull = new List<UV>();
            
            // یافتن نقطه با کمترین U
            var minIdx = 0;
            // The point with the smallest U always lies on the hull, so wrapping starts there and
            // stops when it comes back to it.
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].U < points[minIdx].U)
                    minIdx = i;
            }
            
            // ساختن پوسته
            var vertex = minIdx;
            do
            {
                hull.Add(points[vertex]);
                
                var next = (vertex + 1) % points.Count;
                for (int i = 0; i < points.Count; i++)
                {
                    // The candidate is replaced whenever point i lies clockwise of it as seen from
                    // the current vertex, so each step picks the most clockwise point. Collinear
                    // points give zero and do not replace the candidate, so which of them is kept
                    // depends on list order.
                    if (CrossProduct(points[vertex], points[i], points[next]) > 0)
                    {
                        next = i;
                    }
                }
                vertex = next;
            } while (vertex != minIdx);
            
            return hull;
        }
        
        /// <summary>
        /// محصول برداری
        /// </summary>
        private static double CrossProduct(UV o, UV a, UV b)
        {
            // The result is positive when b lies counterclockwise of a around o, negative when
            // clockwise, and zero when the three points are collinear. For example, o = (0, 0), a
            // = (1, 0) and b = (0, 1) gives 1.
            return (a.U - o.U) * (b.V - o.V) - (a.V - o.V) * (b.U - o.U);
        }
        
        /// <summary>
        /// فیلتر کردن نقاط به محدوده مشخص
        /// </summary>
        private static List<UV> ClipToRectangle(List<UV> vertices, 
            double uMin, double uMax, double vMin, double vMax)
        {
            var clipped = new List<UV>();
            
            foreach (var vertex in vertices)
            {
                // Each coordinate is clamped separately, so a point outside the region moves onto
                // the nearest border and no vertex is removed.
                double u = Math.Max(uMin, Math.Min(uMax, vertex.U));
                double v = Math.Max(vMin, Math.Min(vMax, vertex.V));
                clipped.Add(new UV(u, v));
            }
            
            return clipped;
        }
        
        /// <summary>
        /// تولید نقاط تصادفی برای Voronoi
        /// </summary>
        public static List<UV> GenerateRandomSeeds(
            int count, 
            double uMin, double uMax,
            double vMin, double vMax,
            int seed = 42)
        {
            // A fixed seed gives the same point sequence on every call. The default of 42 matches
            // the default of PatternOptions.Seed.
            var random = new Random(seed);
            var seeds = new List<UV>();
            
            for (int i = 0; i < count; i++)
            {
                // NextDouble returns values in [0, 1), so u falls in [uMin, uMax) and v falls in
                // [vMin, vMax).
                double u = uMin + (uMax - uMin) * random.NextDouble();
                double v = vMin + (vMax - vMin) * random.NextDouble();
                seeds.Add(new UV(u, v));
            }
            
            return seeds;
        }
    }
}
