using Xunit;
using System.Numerics;
using DalvaLia.Gltf;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Scenes;
using Vertex = SharpGLTF.Geometry.VertexBuilder<SharpGLTF.Geometry.VertexTypes.VertexPositionNormal, SharpGLTF.Geometry.VertexTypes.VertexTexture1, SharpGLTF.Geometry.VertexTypes.VertexEmpty>;

namespace Pixy.Tests;

public class GltfReaderTests
{
    internal static string WriteQuadGlb(string directory, Matrix4x4 placement, Vector4 colour)
    {
        var mesh = new MeshBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty>("quad");
        var material = new MaterialBuilder("red").WithDoubleSide(true).WithBaseColor(colour);
        var primitive = mesh.UsePrimitive(material, 3);
        Vertex V(float x, float y) => new(new VertexPositionNormal(new Vector3(x, y, 0), Vector3.UnitZ), new VertexTexture1(new Vector2(x, y)));
        primitive.AddTriangle(V(0, 0), V(1, 0), V(1, 1));
        primitive.AddTriangle(V(0, 0), V(1, 1), V(0, 1));
        var scene = new SceneBuilder();
        scene.AddRigidMesh(mesh, placement);
        string path = Path.Combine(directory, "quad.glb");
        scene.ToGltf2().SaveGLB(path);
        return path;
    }

    [Fact]
    public void Load_ReadsTheNodePlacedTrianglesAndTheirMaterial()
    {
        string dir = Directory.CreateTempSubdirectory("pixy-gltf").FullName;
        var colour = new Vector4(0.8f, 0.1f, 0.1f, 1f);
        string path = WriteQuadGlb(dir, Matrix4x4.CreateTranslation(10, 0, 0), colour);

        GltfModel model = GltfReader.Load(path);

        GltfPrimitive quad = Assert.Single(model.Primitives);
        Assert.Equal(2, quad.TriangleCount);
        Assert.Equal(4, quad.VertexCount);
        Assert.Equal(colour, quad.BaseColor);
        Assert.Equal(new Vector3(10, 0, 0), model.Min);
        Assert.Equal(new Vector3(11, 1, 0), model.Max);
        Assert.NotNull(quad.Uvs);
    }

    [Fact]
    public void Load_RejectsFilesWithoutGeometryOrNotGltf()
    {
        string dir = Directory.CreateTempSubdirectory("pixy-gltf").FullName;
        string junk = Path.Combine(dir, "junk.glb");
        File.WriteAllText(junk, "not a model");
        Assert.Throws<GltfException>(() => GltfReader.Load(junk));
        Assert.Throws<GltfException>(() => GltfReader.Load(Path.Combine(dir, "missing.glb")));
    }
}
