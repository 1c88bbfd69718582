using System.Numerics;
using DalvaLia.Core;
using DalvaLia.Gltf;
using DalvaLia.Meshing;
using Xunit;

namespace Pixy.Tests;

public class GroupPreparerTests
{
    [Theory]
    [InlineData(ColorMode.None, false)]
    [InlineData(ColorMode.Average, true)]
    [InlineData(ColorMode.Palette, true)]
    public void Prepare_ColoursTheGroupFromTheBaseColourUnlessColourIsOff(ColorMode mode, bool coloured)
    {
        string glb = GltfReaderTests.WriteQuadGlb(Directory.CreateTempSubdirectory("pixy-prep").FullName,
            Matrix4x4.Identity, new Vector4(0.5f, 0.25f, 1f, 1f));
        var settings = new Settings { ColorMode = mode };

        PreparedModel prepared = GroupPreparer.Prepare(GltfReader.Load(glb), settings);

        PreparedGroup group = Assert.Single(prepared.Groups);
        Assert.Equal(2, prepared.ReducedTriangles);
        Assert.Equal(coloured, group.Color.HasValue);
        if (coloured) Assert.Equal(new Rgb(0.5, 0.25, 1.0), group.Color!.Value);
        Assert.Equal(new Vector3(0, 0, 0), prepared.Min);
        Assert.Equal(new Vector3(1, 1, 0), prepared.Max);
    }
}
