/*
 * Indexes a face's triangles in a median-split bounding-box tree, then answers per convex cell
 * whether the triangles cover it whole. The constructor builds the tree once; Intersect walks it
 * for each cell, clipping only triangles whose leaf box overlaps the cell and summing the clipped
 * areas for the coverage test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortabex.PatternLab;

namespace Tortabex
{
    /// <summary>
    /// A kd-tree of triangles approximating one selected face. Coverage of a
    /// cell by the triangles decides whether the cell is taken whole.
    /// </summary>
    internal sealed class KineticFacadeRegion
    {
        /// <summary>
        /// Internal nodes have Left and Right set and Triangles null; leaves hold eight or fewer
        /// triangles and no children, which is how Visit tells them apart.
        /// </summary>
        private sealed class Node
        {
            internal (double MinX, double MinY, double MaxX, double MaxY) Box;
            internal Node Left, Right;
            internal List<List<V2>> Triangles;
        }

        private readonly Node root;
        private readonly double tolerance;

        internal KineticFacadeRegion(List<List<V2>> triangles, double tolerance)
        {
            this.tolerance = tolerance;
            if (triangles.Count == 0)
            {
                throw new InvalidOperationException(bva.epy.amL());
            }
            root = Index(triangles);
        }

        private static Node Index(List<List<V2>> triangles)
        {
            var boxes = triangles.Select(PatternLab.Geo.Bounds).ToList();
            var node = new Node
            {
                Box = (boxes.Min(b => b.Item1), boxes.Min(b => b.Item2), boxes.Max(b => b.Item3), boxes.Max(b => b.Item4))
            };
            // Nine triangles split at mid = 4 into leaves of four and five, so recursion ends once
            // a slice has eight or fewer.
            if (triangles.Count <= 8)
            {
                node.Triangles = triangles;
                return node;
            }
            // Splits along the wider side of the box, using Y when width equals height; triangles
            // are ordered by the sum of their vertex coordinates on that axis.
            bool x = node.Box.Item3 - node.Box.Item1 > node.Box.Item4 - node.Box.Item2;
            var ordered = triangles.OrderBy(t => x ? t.Sum(p => p.X) : t.Sum(p => p.Y)).ToList();
            int mid = ordered.Count / 2;
            node.Left = Index(ordered.GetRange(0, mid));
            node.Right = Index(ordered.GetRange(mid, ordered.Count - mid));
            return node;
        }

        /// <summary>
        /// The triangles intersected with a convex cell, or null when the clips
        /// reassemble the whole cell. Coverage is tested against a small fraction
        /// of the cell rather than the tolerance alone.
        /// </summary>
        internal List<List<V2>> Intersect(List<V2> cell)
        {
            cell = PatternLab.Geo.EnsureCcw(cell);
            var box = PatternLab.Geo.Bounds(cell);
            double cellArea = PatternLab.Geo.SignedArea(cell);
            // A cell no larger than tolerance squared yields an empty list, not null, so it is
            // never taken whole.
            if (cellArea <= tolerance * tolerance)
            {
                return new List<List<V2>>();
            }
            var pieces = new List<List<V2>>();
            double covered = 0;

            void Visit(Node n)
            {
                if (n.Box.Item1 >= box.Item3 || n.Box.Item3 <= box.Item1 ||
                    n.Box.Item2 >= box.Item4 || n.Box.Item4 <= box.Item2)
                {
                    return;
                }
                if (n.Triangles == null)
                {
                    Visit(n.Left);
                    Visit(n.Right);
                    return;
                }
                foreach (var triangle in n.Triangles)
                {
                    var piece = PatternLab.Geo.ClipConvex(triangle, cell);
                    if (piece.Count < 3)
                    {
                        continue;
                    }
                    piece = PatternLab.Geo.Clean(piece, tolerance);
                    double area = Math.Abs(PatternLab.Geo.SignedArea(piece));
                    // Re-checked after Clean, which may drop vertices; slivers at or below
                    // tolerance squared are neither returned nor counted.
                    if (piece.Count >= 3 && area > tolerance * tolerance)
                    {
                        pieces.Add(piece);
                        covered += area;
                    }
                }
            }

            Visit(root);
            // With tolerance 0.01 and a cell of area 4, slack is max(1e-4, 4e-12) = 1e-4; a cell
            // of area 1e9 raises it to 1e-3.
            double slack = Math.Max(tolerance * tolerance, cellArea * 1e-12);
            return Math.Abs(covered - cellArea) <= slack ? null : pieces;
        }
    }
}
