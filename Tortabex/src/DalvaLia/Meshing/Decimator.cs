/*
 * Reduces a triangle mesh by snapping vertices to a cubic grid over its bounding box and fusing
 * every vertex in a cell into one. Decimate picks a starting grid resolution, runs ClusterPass,
 * and bisects the resolution on the resulting triangle count for up to maxPasses tries, keeping
 * the result IsCloser prefers. ClusterPass averages positions and each MeshAttribute stream over a
 * cell's vertices, then rebuilds the index list through the vertex remap. It drops triangles whose
 * corners fell into fewer than three cells. When no reduction is needed or none succeeds, the
 * input arrays come back unchanged.
 */
using System;
using System.Collections.Generic;

namespace DalvaLia.Meshing
{
    /// <summary>One per-vertex attribute to carry through decimation (UV, RGBA colour...).</summary>
    public sealed class MeshAttribute
    {
        /// <summary>
        /// Flat array holding Components values per vertex; vertex v's values start at
        /// v*Components.
        /// </summary>
        public double[] Values { get; }
        public int Components { get; }

        public MeshAttribute(double[] values, int components)
        {
            Values = values;
            Components = components;
        }
    }

    public sealed class DecimateResult
    {
        public double[] Positions { get; set; }
        public int[] Indices { get; set; }
        public MeshAttribute[] Attributes { get; set; }

        /// <summary>
        /// Both counts are derived from the flat arrays, at three entries per triangle and three
        /// coordinates per vertex.
        /// </summary>
        public int TriangleCount => Indices.Length / 3;
        public int VertexCount => Positions.Length / 3;
    }

    /// <summary>
    /// Vertex-cluster decimation.
    ///
    /// The mesh is gridded over its own bounding box; every vertex in a cell is fused
    /// into one, and attributes (UV, colour) are averaged alongside. Triangles that
    /// collapse, or that now reference the same cell twice, are culled.
    ///
    /// <para>
    /// The grid resolution is searched, bisecting toward the target triangle count.
    /// </para>
    /// </summary>
    public static class Decimator
    {
        /// <param name="attributes">Attribute streams to carry through.</param>
        /// <param name="maxPasses">Maximum number of search passes.</param>
        public static DecimateResult Decimate(double[] positions, int[] indices, int targetTriangles, IReadOnlyList<MeshAttribute> attributes = null, int maxPasses = 5)
        {
            attributes ??= Array.Empty<MeshAttribute>();
            // Returned whenever nothing is reduced; it holds the caller's own position and index
            // arrays.
            var identity = new DecimateResult { Positions = positions, Indices = indices, Attributes = AsArray(attributes) };

            int start = indices.Length / 3;
            if (start <= targetTriangles || start == 0) return identity;

            ComputeBounds(positions, out double[] low, out double extent);
            // A zero extent (all vertices at one point) or a negative one (no positions, so the
            // bounds keep their start values) would give an unusable cell size.
            if (extent <= 0) return identity;

            // Start where a near-uniform distribution of `target` triangles over the
            // surface would put its cells; the search corrects from there.
            int divisions = Math.Max(4, (int)Math.Sqrt(targetTriangles / 2.0));

            // hi is the coarse bound and lo the fine bound of the search. Example: a target of
            // 5000 starts at sqrt(2500) = 50 divisions, with lo at 400.
            int hi = 2;    // too coarse -> too few triangles
            int lo = Math.Max(8, divisions * 8); // too fine -> too many

            DecimateResult best = null;
            int bestCount = 0;

            for (int pass = 0; pass < maxPasses; pass++)
            {
                var candidate = ClusterPass(positions, indices, attributes, divisions, low, extent / divisions);
                int count = candidate.TriangleCount;

                // A pass that leaves no triangles is never kept; the first non-empty pass is kept
                // outright and later ones only if IsCloser prefers them.
                if (count > 0 && (best == null || IsCloser(count, bestCount, targetTriangles)))
                {
                    best = candidate;
                    bestCount = count;
                }
                // Stops early once the count is within 72% to 104% of the target, for example 3600
                // to 5200 for a target of 5000.
                if (count >= targetTriangles * 0.72 && count <= targetTriangles * 1.04) break;

                // Too many triangles means the grid is too fine, so the current resolution becomes
                // the fine bound. Example, target 5000: 50 divisions giving 9000 triangles sets lo
                // to 50, and the next try is (2 + 50) / 2 = 26.
                if (count > targetTriangles) lo = divisions;
                else hi = divisions;

                int mid = (hi + lo) / 2;
                // Once the bounds are adjacent the midpoint stops moving, and another pass would
                // only repeat the same grid.
                if (mid == divisions) break;
                if (mid < 2) break;
                divisions = mid;
            }

            // If every pass left zero triangles, the input is returned.
            return best ?? identity;
        }

        private static DecimateResult ClusterPass(double[] positions, int[] indices, IReadOnlyList<MeshAttribute> attributes, int divisions, double[] low, double cellSize)
        {
            double inverse = 1.0 / cellSize;
            // Row stride for flattening (ix, iy, iz) into one key; coordinates run 0 to divisions,
            // below the stride, so distinct cells get distinct keys. Example with 4 divisions: the
            // stride is 6, and cell (1,2,3) becomes 1 + 2*6 + 3*36 = 121.
            long extent = divisions + 2;
            long extentSq = extent * extent;
            double originX = low[0], originY = low[1], originZ = low[2];

            int vertexCount = positions.Length / 3;
            var cellToVertex = new Dictionary<long, int>(Math.Min(vertexCount, 65536));
            var remap = new int[vertexCount];

            var sums = new List<double>(vertexCount);
            var attributeSums = new List<double>[attributes.Count];
            for (int a = 0; a < attributes.Count; a++) attributeSums[a] = new List<double>(vertexCount * attributes[a].Components);
            var counts = new List<int>(vertexCount);

            for (int v = 0; v < vertexCount; v++)
            {
                int k = v * 3;
                double x = positions[k], y = positions[k + 1], z = positions[k + 2];

                // Offsets from the minimum are non-negative, so the cast to long floors each cell
                // coordinate.
                long cell = (long)((x - originX) * inverse) + (long)((y - originY) * inverse) * extent + (long)((z - originZ) * inverse) * extentSq;

                if (!cellToVertex.TryGetValue(cell, out int merged))
                {
                    // Merged vertices are numbered in the order their cells are first met; the
                    // first vertex seeds its cell's position and attribute sums.
                    merged = counts.Count;
                    cellToVertex[cell] = merged;

                    sums.Add(x);
                    sums.Add(y);
                    sums.Add(z);
                    for (int a = 0; a < attributes.Count; a++)
                    {
                        var attribute = attributes[a];
                        int at = v * attribute.Components;
                        for (int c = 0; c < attribute.Components; c++) attributeSums[a].Add(attribute.Values[at + c]);
                    }
                    counts.Add(1);
                }
                else
                {
                    int m = merged * 3;
                    sums[m] += x;
                    sums[m + 1] += y;
                    sums[m + 2] += z;

                    for (int a = 0; a < attributes.Count; a++)
                    {
                        var attribute = attributes[a];
                        int at = v * attribute.Components;
                        int m2 = merged * attribute.Components;
                        var acc = attributeSums[a];
                        for (int c = 0; c < attribute.Components; c++) acc[m2 + c] += attribute.Values[at + c];
                    }
                    counts[merged]++;
                }
                // Every input vertex is mapped, including those no triangle uses, so they still
                // shift their cell's average and can yield an unreferenced output vertex.
                remap[v] = merged;
            }

            // Average everything.
            for (int c = 0; c < counts.Count; c++)
            {
                int n = counts[c];
                // A count of one already holds its own values; otherwise the result is the mean of
                // the fused vertices, not the cell centre.
                if (n <= 1) continue;
                double scale = n;

                int k = c * 3;
                sums[k] /= scale;
                sums[k + 1] /= scale;
                sums[k + 2] /= scale;

                for (int a = 0; a < attributes.Count; a++)
                {
                    int components = attributes[a].Components;
                    int at = c * components;
                    var acc = attributeSums[a];
                    for (int j = 0; j < components; j++) acc[at + j] /= scale;
                }
            }

            // Rebuild the triangle list, dropping anything that degenerated.
            var outIndices = new List<int>(indices.Length);
            for (int i = 0; i < indices.Length; i += 3)
            {
                int a = remap[indices[i]], b = remap[indices[i + 1]], c = remap[indices[i + 2]];
                // A triangle survives only if its corners land in three different cells; corner
                // order is kept, so winding is preserved.
                if (a != b && b != c && a != c)
                {
                    outIndices.Add(a);
                    outIndices.Add(b);
                    outIndices.Add(c);
                }
            }

            var outAttributes = new MeshAttribute[attributes.Count];
            for (int a = 0; a < attributes.Count; a++) outAttributes[a] = new MeshAttribute(attributeSums[a].ToArray(), attributes[a].Components);

            return new DecimateResult { Positions = sums.ToArray(), Indices = outIndices.ToArray(), Attributes = outAttributes };
        }

        private static bool IsCloser(int candidate, int current, int target)
        {
            bool candidateOver = candidate > target;
            bool currentOver = current > target;
            // A count under the target beats one over it whatever the distances: for a target of
            // 1000, 950 beats 1100, but 1010 loses to 900. On the same side the smaller distance
            // wins, and a tie keeps the current result.
            if (candidateOver != currentOver) return !candidateOver;
            return Math.Abs(candidate - target) < Math.Abs(current - target);
        }

        private static void ComputeBounds(double[] positions, out double[] low, out double extent)
        {
            low = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var high = new[] { double.MinValue, double.MinValue, double.MinValue };

            for (int i = 0; i < positions.Length; i += 3)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    double value = positions[i + axis];
                    if (value < low[axis]) low[axis] = value;
                    if (value > high[axis]) high[axis] = value;
                }
            }
            extent = Math.Max(high[0] - low[0], Math.Max(high[1] - low[1], high[2] - low[2]));
        }

        private static MeshAttribute[] AsArray(IReadOnlyList<MeshAttribute> attributes)
        {
            var result = new MeshAttribute[attributes.Count];
            for (int i = 0; i < attributes.Count; i++) result[i] = attributes[i];
            return result;
        }
    }
}
