using System.Collections.Generic;
using System.Numerics;

namespace DalvaLia.Gltf;

/// <summary>
/// One drawable unit: a triangle list plus its material.
/// </summary>
public sealed class GltfPrimitive
{
    /// <summary>World-space vertex positions, x0,y0,z0,x1,y1,z1...</summary>
    public double[] Positions { get; set; } = null!;

    /// <summary>Vertex texture coordinates as u0,v0,u1,v1... or null when the mesh has none.</summary>
    public double[] Uvs { get; set; }

    /// <summary>RGBA vertex colors as r0,g0,b0,a0,r1... or null when the mesh has none.</summary>
    public double[] Colors { get; set; }

    /// <summary>Triangles as index triplets into the position array.</summary>
    public int[] Indices { get; set; } = null!;

    /// <summary>Linear base color factor; white when the primitive has no material.</summary>
    public Vector4 BaseColor { get; set; } = Vector4.One;

    /// <summary>
    /// Logical index of the embedded base color texture, or -1 when none. The bytes live
    /// in GltfModel.Images so one image shared by many materials is stored once.
    /// </summary>
    public int ImageIndex { get; set; } = -1;

    public string Name { get; set; } = "Mesh";

    /// <summary>
    /// Integer division ignores a trailing partial triplet, so 7 indices count as 2 triangles; a
    /// null array counts as 0.
    /// </summary>
    public int TriangleCount => Indices is null ? 0 : Indices.Length / 3;

    /// <summary>
    /// Three doubles make one vertex, so 9 values give 3 vertices.
    /// </summary>
    public int VertexCount => Positions is null ? 0 : Positions.Length / 3;
}

/// <summary>
/// The whole asset, already flattened through the scene graph.
/// </summary>
public sealed class GltfModel
{
    public List<GltfPrimitive> Primitives { get; } = new();

    /// <summary>Embedded image bytes keyed by logical image index, for materials to reference.</summary>
    public Dictionary<int, byte[]> Images { get; } = new();

    /// <summary>
    /// Min and Max are set by GltfReader only after every primitive is added. They are the
    /// world-space corners of the axis-aligned box.
    /// </summary>
    public Vector3 Min { get; set; }

    public Vector3 Max { get; set; }

    /// <summary>
    /// This is summed on every read and never cached, so it always matches the current Primitives
    /// list.
    /// </summary>
    public int TriangleCount
    {
        get
        {
            int n = 0;
            foreach (GltfPrimitive p in Primitives) n += p.TriangleCount;
            return n;
        }
    }

    /// <summary>True when the file contained at least one drawable triangle.</summary>
    public bool HasGeometry => TriangleCount > 0;
}
