using Autodesk.Revit.DB;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tortabex.Tools
{
    /// <summary>
    /// The horizontal footprint of one slab contour built from its closed loops. The plane comes from
    /// the first loop: its origin is that loop's first point and its unit normal is the largest cross
    /// product of the direction to the farthest point with the directions to the other points.
    /// </summary>
    sealed class PlanRegion
    {
        readonly Geometry area;
        readonly int loopCount;
        readonly XYZ origin;
        readonly XYZ normal;

        /// <summary>Symmetric difference of all loops: a loop inside another cuts a hole.</summary>
        internal Geometry Area => area;

        /// <summary>Number of closed loops.</summary>
        internal int LoopCount => loopCount;

        /// <summary>Height of the plane at a point of that footprint.</summary>
        internal double Height(double x, double y) => origin.Z - ((x - origin.X) * normal.X + (y - origin.Y) * normal.Y) / normal.Z;

        PlanRegion(Geometry area, XYZ origin, XYZ normal, int loops)
        {
            this.area = area;
            this.origin = origin;
            this.normal = normal;
            loopCount = loops;
        }

        /// <summary>
        /// Chains the tessellated curves end to end into closed loops. Ends within
        /// <paramref name="tolerance"/> join, a curve is reversed when its far end meets the chain,
        /// and points closer than the tolerance to their predecessor are dropped.
        /// </summary>
        internal static List<List<XYZ>> Chain(IEnumerable<Curve> curves, double tolerance)
        {
            List<List<XYZ>> chains = curves.Select(c => c.Tessellate().ToList()).ToList();

            // Rejects empty input and caps the edge and point counts, since every join step scans
            // all remaining chains.
            if (chains.Count is 0 or > 5000 || chains.Sum(p => (long) p.Count) is > 100000)
            {
                throw new InvalidOperationException(SlabLoopExtractor.TooLarge);
            }

            if (chains.Any(p => p.Count < 2))
            {
                throw new InvalidOperationException(SlabLoopExtractor.UngeometricEdge);
            }

            List<List<XYZ>> loops = new List<List<XYZ>>();

            while (chains.Count > 0)
            {
                List<XYZ> chain = chains[^1];
                chains.RemoveAt(chains.Count - 1);

                // A chain counts as closed once its two ends meet within the tolerance; until then
                // it grows by one curve per pass.
                while (chain[0].DistanceTo(chain[^1]) > tolerance)
                {
                    XYZ tail = chain[^1];
                    List<(List<XYZ> chain, int index)> hits = chains
                        .Select((p, i) => (chain: p, index: i))
                        .Where(x => x.chain[0].DistanceTo(tail) <= tolerance || x.chain[^1].DistanceTo(tail) <= tolerance)
                        .Take(2)
                        .ToList();

                    // Exactly one neighbour may meet the tail; none leaves the loop open and two
                    // make the branch ambiguous.
                    if (hits.Count != 1)
                    {
                        throw new InvalidOperationException(hits.Count == 0 ? SlabLoopExtractor.UnclosedLoop : SlabLoopExtractor.AmbiguousLoop);
                    }

                    (List<XYZ> next, int spent) = hits[0];
                    chains.RemoveAt(spent);

                    // The joined curve starts at the tail unless its far end was the match, in
                    // which case it is flipped.
                    if (next[0].DistanceTo(tail) > tolerance)
                    {
                        next.Reverse();
                    }

                    // The first point repeats the tail, so it is skipped.
                    chain.AddRange(next.Skip(1));
                }

                // The last point duplicates the first once closed, so it is dropped.
                chain.RemoveAt(chain.Count - 1);

                List<XYZ> loop = new List<XYZ>();

                foreach (XYZ point in chain)
                {
                    // Points within the tolerance of the previous kept point collapse, so a run of
                    // near points keeps only its first.
                    if (loop.Count == 0 || loop[^1].DistanceTo(point) > tolerance)
                    {
                        loop.Add(point);
                    }
                }

                // Fewer than three distinct points cannot bound an area.
                if (loop.Count < 3)
                {
                    throw new InvalidOperationException(SlabLoopExtractor.UnclosedLoop);
                }

                loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// Builds the footprint from closed loops by symmetric difference, so a loop inside another
        /// cuts a hole and a loop inside that hole fills again. All loops must lie in one non-vertical
        /// plane and must neither touch nor cross each other.
        /// </summary>
        internal static PlanRegion FromLoops(List<List<XYZ>> loops, double tolerance)
        {
            if (loops.Count == 0 || loops.Any(l => l.Count < 3))
            {
                throw new InvalidOperationException(SlabLoopExtractor.UnclosedLoop);
            }

            XYZ origin = loops[0][0];
            // The farthest point from the origin gives a long base vector, so the cross products
            // below stay well conditioned.
            XYZ first = loops[0].OrderByDescending(p => p.DistanceTo(origin)).First() - origin;
            // The largest cross product picks the point farthest off that base line; collinear
            // points give a zero vector here.
            XYZ normal = loops[0].Select(p => first.CrossProduct(p - origin)).OrderByDescending(n => n.GetLength()).First().Normalize();

            // A near-zero Z would blow up the division in Height, so vertical planes are refused.
            if (Math.Abs(normal.Z) < 1e-6)
            {
                throw new InvalidOperationException(SlabLoopExtractor.NonHorizontal);
            }

            Geometry area = null;
            List<Geometry> rings = new List<Geometry>();

            foreach (List<XYZ> loop in loops)
            {
                // Every point of every loop must lie within the tolerance of the first loop's
                // plane.
                if (loop.Any(p => Math.Abs((p - origin).DotProduct(normal)) > tolerance))
                {
                    throw new InvalidOperationException(SlabLoopExtractor.NonPlanar);
                }

                // Only X and Y are kept; the plane is restored through Height.
                Polygon polygon = new Polygon(new LinearRing(loop.Append(loop[0]).Select(p => new Coordinate(p.X, p.Y)).ToArray()));

                // A self-intersecting ring or one smaller than a tolerance-sized square is treated
                // as not closed.
                if (!polygon.IsValid || polygon.Area <= tolerance * tolerance)
                {
                    throw new InvalidOperationException(SlabLoopExtractor.UnclosedLoop);
                }

                // Touching or crossing rings would make the symmetric difference produce slivers
                // instead of clean holes.
                if (rings.Any(r => r.Intersects(polygon.Boundary)))
                {
                    throw new InvalidOperationException(SlabLoopExtractor.CrossingRings);
                }

                rings.Add(polygon.Boundary);
                // For example, a 10 by 10 loop holding a 4 by 4 loop yields area 84.
                area = area == null ? polygon : area.SymmetricDifference(polygon);
            }

            return new PlanRegion(area, origin, normal, loops.Count);
        }
    }
}
