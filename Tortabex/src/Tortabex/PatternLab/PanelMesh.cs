using System.Collections.Generic;
using System.Linq;

namespace Tortabex.PatternLab;

/// <summary>
/// A panel outline (with voids) as a faceted triangle mesh: no edge longer than the facet size,
/// so a curved face map can bend it, split into connected chunks of at most a given triangle
/// count, each with its boundary edges for the side walls.
/// </summary>
public sealed class PanelMesh
{
    public List<V2> Verts { get; private set; } = new();
    /// <summary>Three vertex indices per triangle, counter-clockwise.</summary>
    public List<int> Tris { get; private set; } = new();
    /// <summary>Triangle ids of each chunk.</summary>
    public List<List<int>> Chunks { get; } = new();
    /// <summary>Each chunk's boundary edges, in their triangle's winding.</summary>
    public List<List<(int A, int B)>> ChunkEdges { get; } = new();

    public static PanelMesh Build(List<V2> outer, List<List<V2>> holes, int maxTrisPerChunk, double facet)
    {
        var mesh = new PanelMesh();
        if (outer == null || outer.Count < 3) return mesh;
        var idx = Earcut.Triangulate(Geo.EnsureCcw(new List<V2>(outer)), holes, out var verts);
        if (idx.Count == 0) return mesh;

        var tm = new TriMesh(verts);
        var uses = new Dictionary<long, int>();
        for (int i = 0; i + 2 < idx.Count; i += 3)
        {
            tm.AddOriented(idx[i], idx[i + 1], idx[i + 2]);
            foreach (long k in new[] { TriMesh.Key(idx[i], idx[i + 1]), TriMesh.Key(idx[i + 1], idx[i + 2]), TriMesh.Key(idx[i + 2], idx[i]) })
                uses[k] = uses.TryGetValue(k, out int n) ? n + 1 : 1;
        }
        // Outline and void edges (used by one triangle) stay where they are.
        foreach (var (k, n) in uses) if (n == 1) tm.Fixed.Add(k);
        if (facet > 0) { tm.SplitLongEdges(facet); tm.LegalizeAll(); }
        mesh.Verts = verts;
        mesh.Tris = tm.Export();

        int count = mesh.Tris.Count / 3;
        var byEdge = new Dictionary<long, List<int>>();
        for (int t = 0; t < count; t++)
            for (int e = 0; e < 3; e++)
            {
                long k = TriMesh.Key(mesh.Tris[3 * t + e], mesh.Tris[3 * t + (e + 1) % 3]);
                if (!byEdge.TryGetValue(k, out var list)) byEdge[k] = list = new List<int>();
                list.Add(t);
            }
        var chunkOf = Enumerable.Repeat(-1, count).ToArray();
        int limit = System.Math.Max(1, maxTrisPerChunk);
        for (int seed = 0; seed < count; seed++)
        {
            if (chunkOf[seed] >= 0) continue;
            var chunk = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(seed); chunkOf[seed] = mesh.Chunks.Count;
            while (queue.Count > 0 && chunk.Count < limit)
            {
                int t = queue.Dequeue();
                chunk.Add(t);
                for (int e = 0; e < 3; e++)
                    foreach (int n in byEdge[TriMesh.Key(mesh.Tris[3 * t + e], mesh.Tris[3 * t + (e + 1) % 3])])
                        if (chunkOf[n] < 0) { chunkOf[n] = mesh.Chunks.Count; queue.Enqueue(n); }
            }
            // Triangles queued past the limit go back to the pool for the next chunk.
            foreach (int t in queue) chunkOf[t] = -1;
            mesh.Chunks.Add(chunk);
            if (queue.Count > 0) seed = -1;
        }
        foreach (var chunk in mesh.Chunks)
        {
            var member = new HashSet<int>(chunk);
            var edges = new List<(int A, int B)>();
            foreach (int t in chunk)
                for (int e = 0; e < 3; e++)
                {
                    int a = mesh.Tris[3 * t + e], b = mesh.Tris[3 * t + (e + 1) % 3];
                    if (byEdge[TriMesh.Key(a, b)].Count(member.Contains) == 1) edges.Add((a, b));
                }
            mesh.ChunkEdges.Add(edges);
        }
        return mesh;
    }
}
