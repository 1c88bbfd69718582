/*
 * Loads a glTF or GLB file and flattens it into a GltfModel whose positions are already in world
 * space. Load walks the default scene, or the first scene, depth-first. Each node's mesh is read
 * with that node's world matrix, and each mesh primitive becomes one GltfPrimitive with its
 * indices, optional UVs, optional colors and base color material. Primitives without positions or
 * triangles are dropped, and failures while reading optional attributes or textures are swallowed.
 * Load then rejects files with no triangles and computes the bounding box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace DalvaLia.Gltf;

/// <summary>
/// Reads a .glb or .gltf file into a GltfModel. The scene graph is walked and every node's
/// world transform applied, so instanced meshes land in their correct place instead of
/// stacked at the origin.
/// </summary>
public static class GltfReader
{
    /// <summary>
    /// Throws GltfException for a missing file, an unreadable file or a file with no triangles.
    /// Bounds are computed only after the geometry check, so Min and Max always come from real
    /// vertices.
    /// </summary>
    public static GltfModel Load(string path)
    {
        if (!File.Exists(path))
            throw new GltfException("File not found: " + path);

        ModelRoot root;
        try
        {
            // TryFix asks the loader to repair some spec violations rather than reject the file
            // outright.
            root = ModelRoot.Load(path, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix });
        }
        catch (Exception ex)
        {
            // Any loader exception is wrapped, so callers only need to catch GltfException, with
            // the cause kept as the inner exception.
            throw new GltfException("Not a readable glTF or GLB file. " + ex.Message, ex);
        }

        var model = new GltfModel();
        Scene scene = root.DefaultScene ?? root.LogicalScenes.FirstOrDefault();
        if (scene != null)
        {
            foreach (Node node in scene.VisualChildren) Visit(node, model, root);
        }
        else
        {
            // With no scene, every logical mesh is read once at the identity transform, so node
            // placement and instancing are not applied.
            foreach (Mesh mesh in root.LogicalMeshes) ReadMesh(mesh, Matrix4x4.Identity, model, root);
        }

        if (!model.HasGeometry)
            throw new GltfException("The file contains no triangle geometry.");

        ComputeBounds(model);
        return model;
    }

    /// <summary>
    /// A mesh referenced by several nodes is read once per node, so each instance becomes a
    /// separate set of primitives placed by its own world matrix.
    /// </summary>
    private static void Visit(Node node, GltfModel model, ModelRoot root)
    {
        if (node.Mesh != null)
            ReadMesh(node.Mesh, node.WorldMatrix, model, root);

        foreach (Node child in node.VisualChildren)
            Visit(child, model, root);
    }

    private static void ReadMesh(Mesh mesh, Matrix4x4 world, GltfModel model, ModelRoot root)
    {
        // A mirroring transform (negative determinant) flips triangle winding, so swap the
        // second and third index of every triangle to keep faces pointing outward.
        bool flipWinding = world.GetDeterminant() < 0f;

        foreach (MeshPrimitive primitive in mesh.Primitives)
        {
            // A null result means the primitive had no positions or no triangles, and it is
            // skipped.
            GltfPrimitive? built = ReadPrimitive(primitive, world, flipWinding, mesh.Name, model, root);
            if (built != null) model.Primitives.Add(built);
        }
    }

    private static GltfPrimitive? ReadPrimitive(MeshPrimitive primitive, Matrix4x4 world,
        bool flipWinding, string meshName, GltfModel model, ModelRoot root)
    {
        if (!TryGetVector3(primitive, "POSITION", out IList<Vector3> rawPositions) || rawPositions.Count == 0)
            return null;

        // Indices are read before positions are transformed, so a primitive without triangles is
        // discarded without that work.
        int[] indices = ReadIndices(primitive, flipWinding);
        if (indices.Length == 0) return null;

        var positions = new double[rawPositions.Count * 3];
        for (int i = 0; i < rawPositions.Count; i++)
        {
            // The full affine matrix is applied, including translation; for example, a node
            // translated by (1,0,0) moves a local vertex (0,0,0) to (1,0,0).
            Vector3 p = Vector3.Transform(rawPositions[i], world);
            int j = i * 3;
            positions[j] = p.X;
            positions[j + 1] = p.Y;
            positions[j + 2] = p.Z;
        }

        // UVs and colors come back null when the attribute is missing, unreadable or shorter than
        // the vertex count.
        var built = new GltfPrimitive
        {
            Positions = positions,
            Indices = indices,
            Uvs = ReadUvs(primitive, rawPositions.Count),
            Colors = ReadColors(primitive, rawPositions.Count),
            Name = string.IsNullOrWhiteSpace(meshName) ? "Mesh" : meshName,
        };

        ApplyMaterial(primitive, built, model, root);
        return built;
    }

    /// <summary>
    /// Returns the triangle list as a flat array of index triplets. Any exception during
    /// enumeration discards the indices gathered so far and returns an empty array, so the caller
    /// drops the whole primitive.
    /// </summary>
    private static int[] ReadIndices(MeshPrimitive primitive, bool flipWinding)
    {
        var indices = new System.Collections.Generic.List<int>();
        try
        {
            foreach (var tri in primitive.GetTriangleIndices())
            {
                int a = tri.A, b = tri.B, c = tri.C;
                // Swapping the last two indices reverses the winding, so triangle (0,1,2) is
                // stored as (0,2,1).
                if (flipWinding)
                {
                    indices.Add(a);
                    indices.Add(c);
                    indices.Add(b);
                }
                else
                {
                    indices.Add(a);
                    indices.Add(b);
                    indices.Add(c);
                }
            }
        }
        catch (Exception)
        {
            return Array.Empty<int>();
        }
        return indices.ToArray();
    }

    private static double[]? ReadUvs(MeshPrimitive primitive, int vertexCount)
    {
        try
        {
            var accessor = primitive.GetVertexAccessor("TEXCOORD_0");
            if (accessor == null) return null;
            IList<Vector2> uvs = accessor.AsVector2Array();
            // A UV list shorter than the position list is treated as absent, which avoids
            // out-of-range reads in the loop below.
            if (uvs == null || uvs.Count < vertexCount) return null;

            var flat = new double[vertexCount * 2];
            for (int i = 0; i < vertexCount; i++)
            {
                flat[i * 2] = uvs[i].X;
                flat[i * 2 + 1] = uvs[i].Y;
            }
            return flat;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static double[]? ReadColors(MeshPrimitive primitive, int vertexCount)
    {
        try
        {
            var accessor = primitive.GetVertexAccessor("COLOR_0");
            if (accessor == null) return null;
            IList<Vector4> rgba = accessor.AsColorArray(1f);
            if (rgba == null || rgba.Count < vertexCount) return null;

            var flat = new double[vertexCount * 4];
            for (int i = 0; i < vertexCount; i++)
            {
                Vector4 c = rgba[i];
                int j = i * 4;
                flat[j] = c.X;
                flat[j + 1] = c.Y;
                flat[j + 2] = c.Z;
                flat[j + 3] = c.W;
            }
            return flat;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the base color factor and, if one exists, the base color texture. Texture bytes go
    /// into the shared model.Images dictionary rather than onto the primitive.
    /// </summary>
    private static void ApplyMaterial(MeshPrimitive primitive, GltfPrimitive target, GltfModel model, ModelRoot root)
    {
        try
        {
            Material material = primitive.Material;
            if (material == null) return;

            MaterialChannel? channel = material.FindChannel("BaseColor");
            if (channel == null) return;

            // This runs before any texture lookup, so a material whose texture fails to load still
            // keeps its color factor.
            target.BaseColor = channel.Value.Color;

            Image image = channel.Value.Texture?.PrimaryImage;
            if (image == null) return;

            int index = image.LogicalIndex;
            // Images are cached by logical index: the first primitive that references an image
            // stores its bytes, and later primitives reuse them.
            if (!model.Images.ContainsKey(index))
            {
                MemoryImage bytes = image.Content;
                byte[] data = bytes.Content.ToArray();
                // Empty image content is not stored, which leaves ImageIndex at -1 for this
                // primitive.
                if (data.Length > 0) model.Images[index] = data;
            }

            if (model.Images.ContainsKey(index)) target.ImageIndex = index;
        }
        catch (Exception)
        {
            // An unreadable or unsupported texture just falls back to the flat base color.
        }
    }

    /// <summary>
    /// Returns false when the accessor is missing, its conversion returns null or it throws; values
    /// is then null.
    /// </summary>
    private static bool TryGetVector3(MeshPrimitive primitive, string name, out System.Collections.Generic.IList<Vector3>? values)
    {
        values = null;
        try
        {
            var accessor = primitive.GetVertexAccessor(name);
            if (accessor == null) return false;
            values = accessor.AsVector3Array();
            return values != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void ComputeBounds(GltfModel model)
    {
        // These start at extreme sentinels, and the first vertex replaces both ends of each axis.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

        foreach (GltfPrimitive p in model.Primitives)
        {
            double[] v = p.Positions;
            for (int i = 0; i < v.Length; i += 3)
            {
                if (v[i] < minX) minX = v[i];
                if (v[i] > maxX) maxX = v[i];
                if (v[i + 1] < minY) minY = v[i + 1];
                if (v[i + 1] > maxY) maxY = v[i + 1];
                if (v[i + 2] < minZ) minZ = v[i + 2];
                if (v[i + 2] > maxZ) maxZ = v[i + 2];
            }
        }

        // The bounds are narrowed back to float to fit Vector3.
        model.Min = new Vector3((float)minX, (float)minY, (float)minZ);
        model.Max = new Vector3((float)maxX, (float)maxY, (float)maxZ);
    }
}

/// <summary>
/// The single exception type that Load throws for missing, unreadable or geometry-free files.
/// </summary>
public class GltfException : Exception
{
    public GltfException(string message, Exception inner = null) : base(message, inner) { }
}
