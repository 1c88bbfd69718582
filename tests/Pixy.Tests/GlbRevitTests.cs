using System.Numerics;
using Autodesk.Revit.DB;
using DalvaLia.Gltf;
using DalvaLia.Meshing;
using DalvaLia.Revit;
using DalvaLia.Services;
using Xunit;
using ColorMode = DalvaLia.Core.ColorMode;
using Settings = DalvaLia.Core.Settings;

namespace Pixy.Tests;

/// <summary>GLB in and out of a model on the Revit stand-in: GltfReader + ShapeBuilder, then the GLB export.</summary>
public class GlbRevitTests
{
    private static (Document Doc, ElementId Red) NewDocument()
    {
        var doc = new Document { Title = "Test" };
        using var tx = new Transaction(doc, "setup");
        tx.Start();
        var red = Material.Create(doc, "Red");
        ((Material)doc.GetElement(red)).Color = new Color(255, 0, 0);
        tx.Commit();
        return (doc, red);
    }

    private static DirectShape PlaceGlb(Document doc, string glb, ElementId material, BuildStats stats, Point3 origin = default)
    {
        GltfModel model = GltfReader.Load(glb);
        var groups = model.Primitives
            .Select(p => new GeometryGroup { MaterialId = material, Positions = p.Positions, Indices = p.Indices })
            .ToList();
        var placement = new Placement(model.Min, model.Max, origin);
        using var tx = new Transaction(doc, "place");
        tx.Start();
        var shape = ShapeBuilder.CreateDirectShape(doc, ShapeBuilder.Build(groups, placement, false, stats), "OST_GenericModel", "quad");
        tx.Commit();
        return shape;
    }

    [Fact]
    public void ShapeBuilder_TurnsAGlbIntoAPlacedDirectShape()
    {
        var (doc, red) = NewDocument();
        string glb = GltfReaderTests.WriteQuadGlb(Directory.CreateTempSubdirectory("pixy-shape").FullName, Matrix4x4.Identity, Vector4.One);
        var stats = new BuildStats();

        DirectShape shape = PlaceGlb(doc, glb, red, stats);

        Assert.Equal(2, stats.Faces);
        Assert.Equal(1, stats.Batches);
        Assert.Same(shape, doc.GetElement(shape.Id));
        Assert.Equal("quad", shape.Name);
        var mesh = Assert.IsType<Mesh>(Assert.Single(shape.get_Geometry(new Options())));
        Assert.Equal(2, mesh.NumTriangles);
        // One glTF metre is 3.28 ft; the quad stands up from the origin (glTF Y is Revit Z).
        Assert.Equal(Placement.FeetPerMetre, mesh.Vertices.Max(v => v.Z), 6);
    }

    [Fact]
    public void ShapeBuilder_SkipsDegenerateTrianglesAndEmptyBatches()
    {
        var stats = new BuildStats();
        var flat = new GeometryGroup { Positions = new double[] { 0, 0, 0, 1, 0, 0, 2, 0, 0 }, Indices = new[] { 0, 1, 2 } };
        var placement = new Placement(Vector3.Zero, Vector3.One, Point3.Zero);

        var built = ShapeBuilder.Build(new[] { flat }, placement, false, stats);

        Assert.Empty(built);
        Assert.Equal(1, stats.SkippedDegenerate);
        Assert.Equal(0, stats.Batches);
        Assert.Throws<InvalidOperationException>(() => ShapeBuilder.CreateDirectShape(new Document(), built, null, "none"));
    }

    [Fact]
    public void ShapePlacer_PlacesAPreparedGenerationFittedAtItsOriginWithItsColourMaterial()
    {
        var (doc, _) = NewDocument();
        string glb = GltfReaderTests.WriteQuadGlb(Directory.CreateTempSubdirectory("pixy-place").FullName,
            Matrix4x4.Identity, new Vector4(0.5f, 0.25f, 1f, 1f));
        var settings = new Settings { ColorMode = ColorMode.Average, FitSize = true, FitSizeMm = 1000 };
        var job = new GenerationJob { Label = "Quad", ElementName = "Tortabex Quad", Prepared = GroupPreparer.Prepare(GltfReader.Load(glb), settings) };
        var materials = new MaterialFactory(doc, "Tortabex");

        PlacementResult result;
        using (var tx = new Transaction(doc, "Generate Here"))
        {
            tx.Start();
            result = ShapePlacer.Place(doc, settings, job, new Point3(10, 0, 0), materials);
            tx.Commit();
        }

        Assert.True(result.Succeeded);
        var shape = Assert.IsType<DirectShape>(doc.GetElement(result.ElementId));
        Assert.Equal("Tortabex Quad", shape.Name);
        Assert.Equal(2, result.Triangles);
        Assert.Equal(1, result.Materials);
        Assert.Equal(1, materials.CreatedMaterials);
        // The largest side is fitted to 1000 mm; the flat quad has no depth.
        Assert.Equal(1000, result.SizeMm.X, 6);
        Assert.Equal(0, result.SizeMm.Y, 6);
        Assert.Equal(1000, result.SizeMm.Z, 6);
        // Centred on its footprint at the origin: half the fitted width either side of x = 10 ft.
        var mesh = Assert.IsType<Mesh>(Assert.Single(shape.get_Geometry(new Options())));
        Assert.Equal(10 + 1000 / 304.8 / 2, mesh.Vertices.Max(v => v.X), 6);
        Assert.Equal(10 - 1000 / 304.8 / 2, mesh.Vertices.Min(v => v.X), 6);
    }

    [Fact]
    public void Settings_KeepAnExportChoiceSavedOnAFreshInstall()
    {
        try
        {
            // No settings file yet: the defaults are loaded, the user turns compression off and saves.
            Settings fresh = Settings.Load();
            fresh.GlbExport.Compression = GlbCompression.None;
            Assert.True(fresh.Save());

            Assert.Equal(GlbCompression.None, Settings.Load().GlbExport.Compression);
        }
        finally
        {
            File.Delete(Settings.SettingsPath);
        }
    }

    private static (Document Doc, View3D View, string Dir) ModelWithQuadInView()
    {
        var (doc, red) = NewDocument();
        string dir = Directory.CreateTempSubdirectory("pixy-export").FullName;
        PlaceGlb(doc, GltfReaderTests.WriteQuadGlb(dir, Matrix4x4.Identity, Vector4.One), red, new BuildStats(), new Point3(100, 50, 10));
        using var tx = new Transaction(doc, "view");
        tx.Start();
        var view = View3D.CreateIsometric(doc, new ViewFamilyType(doc, "3D", ViewFamily.ThreeDimensional).Id);
        tx.Commit();
        return (doc, view, dir);
    }

    [Fact]
    public void Export_RelocatedSitsOnTheOriginCentredOnItsFootprint()
    {
        var (doc, view, dir) = ModelWithQuadInView();
        string output = Path.Combine(dir, "centred.glb");

        RevitGlbExporter.Export(doc, new RevitGlbExporter.ExportOptions { View = view, Settings = new GlbExportSettings() }, output);

        GltfModel back = GltfReader.Load(output);
        Assert.Equal(0.0, back.Min.Y, 4);
        Assert.Equal(-0.5, back.Min.X, 4);
        Assert.Equal(0.5, back.Max.X, 4);
    }

    [Fact]
    public void Export_WritesTheViewsGeometryAndMaterialsToAGlbGltfReaderReads()
    {
        var (doc, red) = NewDocument();
        string dir = Directory.CreateTempSubdirectory("pixy-export").FullName;
        PlaceGlb(doc, GltfReaderTests.WriteQuadGlb(dir, Matrix4x4.Identity, Vector4.One), red, new BuildStats());
        View3D view;
        using (var tx = new Transaction(doc, "view"))
        {
            tx.Start();
            view = View3D.CreateIsometric(doc, new ViewFamilyType(doc, "3D", ViewFamily.ThreeDimensional).Id);
            tx.Commit();
        }
        string output = Path.Combine(dir, "export.glb");
        var settings = new GlbExportSettings { RelocateToOrigin = false };

        GlbExportResult result = RevitGlbExporter.Export(doc, new RevitGlbExporter.ExportOptions { View = view, Settings = settings }, output);

        Assert.Equal(2, result.Triangles);
        Assert.Equal(1, result.Materials);
        GltfModel back = GltfReader.Load(output);
        GltfPrimitive quad = Assert.Single(back.Primitives);
        Assert.Equal(2, quad.TriangleCount);
        // Pure red in sRGB stays (1, 0, 0) in linear light.
        Assert.Equal(new Vector4(1, 0, 0, 1), quad.BaseColor);
        // Revit feet back to glTF metres, Y up: the quad spans 1 m wide and 1 m high again.
        Assert.Equal(1.0, back.Max.Y - back.Min.Y, 4);
        Assert.Equal(1.0, back.Max.X - back.Min.X, 4);
    }

    [Fact]
    public void Export_Rules_BimAxesInMillimetres_NoMaterials_AndAViewWithNothingRefused()
    {
        var (doc, view, dir) = ModelWithQuadInView();
        string output = Path.Combine(dir, "bim.glb");
        var settings = new GlbExportSettings { FlipYz = false, RelocateToOrigin = false, Unit = GlbUnit.Millimeters, MaterialMode = GlbMaterialMode.None };

        RevitGlbExporter.Export(doc, new RevitGlbExporter.ExportOptions { View = view, Settings = settings }, output);

        GltfModel back = GltfReader.Load(output);
        // Z stays up and feet become millimetres: the 1 m quad placed at (100, 50, 10) ft stands
        // 1000 mm tall from 3048 mm.
        Assert.Equal(10 * 304.8, back.Min.Z, 1);
        Assert.Equal(10 * 304.8 + 1000, back.Max.Z, 1);
        Assert.Equal(50 * 304.8, back.Min.Y, 1);
        // The red material is not carried; the neutral grey stands in for it.
        Assert.Equal(new Vector4(0.72f, 0.72f, 0.72f, 1f), Assert.Single(back.Primitives).BaseColor);

        var empty = new Document { Title = "Empty" };
        View3D emptyView;
        using (var tx = new Transaction(empty, "view"))
        {
            tx.Start();
            emptyView = View3D.CreateIsometric(empty, new ViewFamilyType(empty, "3D", ViewFamily.ThreeDimensional).Id);
            tx.Commit();
        }
        string nothing = Path.Combine(dir, "nothing.glb");
        Assert.Throws<GlbExportException>(() => RevitGlbExporter.Export(empty, new RevitGlbExporter.ExportOptions { View = emptyView }, nothing));
        Assert.False(File.Exists(nothing));
    }
}
