// Stand-in for SharpGLTF.Toolkit (not served here): the mesh builders Pixy's exporter fills with triangles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;

namespace SharpGLTF.Geometry
{
    public struct VertexBuilder<TvG, TvM, TvS> : IEquatable<VertexBuilder<TvG, TvM, TvS>>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        public TvG Geometry;
        public TvM Material;
        public TvS Skinning;

        public VertexBuilder(TvG geometry, TvM material)
        {
            Geometry = geometry;
            Material = material;
            Skinning = default;
        }

        public Vector3 Position => Geometry.GetPosition();

        public bool Equals(VertexBuilder<TvG, TvM, TvS> other)
            => EqualityComparer<TvG>.Default.Equals(Geometry, other.Geometry)
               && EqualityComparer<TvM>.Default.Equals(Material, other.Material);

        public override bool Equals(object obj) => obj is VertexBuilder<TvG, TvM, TvS> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Geometry, Material);
    }

    /// <summary>A mesh the scene builder can write into a model.</summary>
    public interface IMeshBuilder<TMaterial>
    {
        string Name { get; }

        Mesh WriteTo(ModelRoot model, Func<TMaterial, Material> materials);
    }

    public class MeshBuilder<TvG, TvM, TvS> : IMeshBuilder<MaterialBuilder>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        private readonly Dictionary<MaterialBuilder, PrimitiveBuilder<TvG, TvM, TvS>> _primitives = new();

        public MeshBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; set; }

        public IReadOnlyCollection<PrimitiveBuilder<TvG, TvM, TvS>> Primitives => _primitives.Values;

        /// <summary>The primitive drawing with this material; only triangles (3) are built.</summary>
        public PrimitiveBuilder<TvG, TvM, TvS> UsePrimitive(MaterialBuilder material, int primitiveVertexCount = 3)
        {
            if (primitiveVertexCount != 3) throw new NotSupportedException("Only triangle primitives are built.");
            if (!_primitives.TryGetValue(material, out var primitive))
                _primitives[material] = primitive = new PrimitiveBuilder<TvG, TvM, TvS>(material);
            return primitive;
        }

        /// <summary>Null when no primitive holds a triangle (glTF allows no empty mesh).</summary>
        public Mesh WriteTo(ModelRoot model, Func<MaterialBuilder, Material> materials)
        {
            if (_primitives.Values.All(p => p.Triangles.Count == 0)) return null;
            var mesh = model.CreateMesh(Name);
            foreach (var primitive in _primitives.Values)
            {
                if (primitive.Triangles.Count == 0) continue;
                primitive.WriteTo(mesh.CreatePrimitive(), model, materials(primitive.Material));
            }
            return mesh;
        }
    }

    public class PrimitiveBuilder<TvG, TvM, TvS>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        private readonly List<VertexBuilder<TvG, TvM, TvS>> _vertices = new();
        private readonly Dictionary<VertexBuilder<TvG, TvM, TvS>, int> _lookup = new();
        private readonly List<(int A, int B, int C)> _triangles = new();

        internal PrimitiveBuilder(MaterialBuilder material)
        {
            Material = material;
        }

        public MaterialBuilder Material { get; }

        public IReadOnlyList<VertexBuilder<TvG, TvM, TvS>> Vertices => _vertices;

        public IReadOnlyList<(int A, int B, int C)> Triangles => _triangles;

        /// <summary>Adds a triangle, sharing equal vertices; a triangle whose corners collapse is skipped.</summary>
        public (int A, int B, int C) AddTriangle(VertexBuilder<TvG, TvM, TvS> a, VertexBuilder<TvG, TvM, TvS> b, VertexBuilder<TvG, TvM, TvS> c)
        {
            int ia = Use(a), ib = Use(b), ic = Use(c);
            if (ia == ib || ib == ic || ic == ia) return (-1, -1, -1);
            _triangles.Add((ia, ib, ic));
            return (ia, ib, ic);
        }

        private int Use(VertexBuilder<TvG, TvM, TvS> vertex)
        {
            if (!_lookup.TryGetValue(vertex, out int index))
            {
                index = _vertices.Count;
                _vertices.Add(vertex);
                _lookup[vertex] = index;
            }
            return index;
        }

        internal void WriteTo(MeshPrimitive primitive, ModelRoot model, Material material)
        {
            primitive.DrawPrimitiveType = PrimitiveType.TRIANGLES;
            primitive.Material = material;

            var positions = _vertices.Select(v => v.Geometry.GetPosition()).ToArray();
            primitive.SetVertexAccessor("POSITION", VertexAccessor(model, MemoryMarshal.AsBytes(positions.AsSpan()).ToArray(), positions.Length, DimensionType.VEC3));

            if (_vertices[0].Geometry.TryGetNormal(out _))
            {
                var normals = _vertices.Select(v => { v.Geometry.TryGetNormal(out var n); return n; }).ToArray();
                primitive.SetVertexAccessor("NORMAL", VertexAccessor(model, MemoryMarshal.AsBytes(normals.AsSpan()).ToArray(), normals.Length, DimensionType.VEC3));
            }

            if (_vertices[0].Material.MaxTextCoords > 0)
            {
                var uvs = _vertices.Select(v => v.Material.GetTexCoord(0)).ToArray();
                primitive.SetVertexAccessor("TEXCOORD_0", VertexAccessor(model, MemoryMarshal.AsBytes(uvs.AsSpan()).ToArray(), uvs.Length, DimensionType.VEC2));
            }

            var indices = _triangles.SelectMany(t => new[] { (uint)t.A, (uint)t.B, (uint)t.C }).ToArray();
            var indexView = model.UseBufferView(MemoryMarshal.AsBytes(indices.AsSpan()).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
            var indexAccessor = model.CreateAccessor();
            indexAccessor.SetIndexData(indexView, 0, indices.Length, IndexEncodingType.UNSIGNED_INT);
            primitive.SetIndexAccessor(indexAccessor);
        }

        private static Accessor VertexAccessor(ModelRoot model, byte[] bytes, int count, DimensionType dimensions)
        {
            var view = model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER);
            var accessor = model.CreateAccessor();
            accessor.SetVertexData(view, 0, count, dimensions, EncodingType.FLOAT, false);
            return accessor;
        }
    }
}
