// Stand-in for SharpGLTF.Toolkit (not served here): the vertex types Pixy's exporter builds meshes from.
using System.Numerics;

namespace SharpGLTF.Geometry.VertexTypes
{
    /// <summary>Position part of a vertex.</summary>
    public interface IVertexGeometry
    {
        Vector3 GetPosition();
        bool TryGetNormal(out Vector3 normal);
    }

    /// <summary>Material part of a vertex (texture coordinates).</summary>
    public interface IVertexMaterial
    {
        int MaxTextCoords { get; }
        Vector2 GetTexCoord(int index);
    }

    /// <summary>Skinning part of a vertex.</summary>
    public interface IVertexSkinning
    {
    }

    public struct VertexPositionNormal : IVertexGeometry
    {
        public Vector3 Position;
        public Vector3 Normal;

        public VertexPositionNormal(Vector3 position, Vector3 normal)
        {
            Position = position;
            Normal = normal;
        }

        public Vector3 GetPosition() => Position;

        public bool TryGetNormal(out Vector3 normal)
        {
            normal = Normal;
            return true;
        }
    }

    public struct VertexTexture1 : IVertexMaterial
    {
        public Vector2 TexCoord;

        public VertexTexture1(Vector2 uv)
        {
            TexCoord = uv;
        }

        public int MaxTextCoords => 1;

        public Vector2 GetTexCoord(int index) => TexCoord;
    }

    public struct VertexEmpty : IVertexMaterial, IVertexSkinning
    {
        public int MaxTextCoords => 0;

        public Vector2 GetTexCoord(int index) => Vector2.Zero;
    }
}
