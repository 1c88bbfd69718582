using Autodesk.Revit.DB;
using Tortabex;
using Xunit;

// Image to Blocks, Kinetic and Fin computations, on images and options made here.
public class KineticTests
{
    // A width by height Bgra32 image, white, with the pixels ink() names black.
    private static byte[] Image(int width, int height, Func<int, int, bool> ink)
    {
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                byte v = ink(x, y) ? (byte)0 : (byte)255;
                int i = (y * width + x) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
                pixels[i + 3] = 255;
            }
        return pixels;
    }

    // The top face (z = 0.5) of an 8 by 4 ft slab.
    private static PlanarFace Wall()
    {
        XYZ[] c = { new(0, 0, 0), new(8, 0, 0), new(8, 4, 0), new(0, 4, 0) };
        var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList());
        Solid slab = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, 0.5);
        return slab.Faces.Cast<Face>().OfType<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ));
    }

    [Fact]
    public void ImageToBlocks_lays_a_block_on_each_grid_cell_the_image_inks()
    {
        // 8x4 image, ink in the left half and in the bottom-right pixel block: a 4x2 grid of 2 ft
        // blocks on an 8 by 4 ft face.
        byte[] pixels = Image(8, 4, (x, y) => x < 4 || (x >= 6 && y >= 2));

        var cells = ImageToBlocksPixelAnalyzer.CollectActiveCells(pixels, 8, 4, 32, 4, 2, 128, invert: false, BlockMode.Squares);
        var basis = FaceUvBasis.FromPlanarFace(Wall());
        ImageToBlocksUvLayout.ComputeMappedUvRange(basis, 8, 4, ImageToBlocksMappingMode.ScaleToFit,
            out double u0, out double u1, out double v0, out double v1);
        var blocks = ImageToBlocksMeshBuilder.BuildMeshChunks(basis, u0, u1, v0, v1, 4, 2, 0.25, cells, ElementId.InvalidElementId)
            .Cast<Solid>().ToList();

        Assert.Equal(new List<(int, int)> { (0, 0), (1, 0), (0, 1), (1, 1), (3, 1) }, cells);
        Assert.Equal(5, blocks.Count);
        Assert.All(blocks, b => Assert.Equal(2 * 2 * 0.25, b.Volume, 6));
        // Each block stands on the face over its own cell: cell (3, 1) covers x 6..8, y 2..4.
        var last = blocks[4].GetBoundingBox();
        XYZ min = last.Transform.OfPoint(last.Min), max = last.Transform.OfPoint(last.Max);
        Assert.True(min.IsAlmostEqualTo(new XYZ(6, 2, 0.5)) && max.IsAlmostEqualTo(new XYZ(8, 4, 0.75)), $"{min} {max}");
    }

    [Fact]
    public void ImageToBlocks_cells_follow_invert_and_the_shape_of_the_mode()
    {
        byte[] pixels = Image(8, 4, (x, y) => x < 4);
        var inverted = ImageToBlocksPixelAnalyzer.CollectActiveCells(pixels, 8, 4, 32, 4, 2, 128, invert: true, BlockMode.Average);
        Assert.Equal(new List<(int, int)> { (2, 0), (3, 0), (2, 1), (3, 1) }, inverted);

        // Only the corners of a 4x4 cell are ink: Squares needs half the cell (4 of 16 is not),
        // a circle leaves the corners out, Exact takes any ink.
        byte[] corners = Image(4, 4, (x, y) => (x == 0 || x == 3) && (y == 0 || y == 3));
        Assert.Empty(ImageToBlocksPixelAnalyzer.CollectActiveCells(corners, 4, 4, 16, 1, 1, 128, false, BlockMode.Squares));
        Assert.Empty(ImageToBlocksPixelAnalyzer.CollectActiveCells(corners, 4, 4, 16, 1, 1, 128, false, BlockMode.Circles));
        Assert.Single(ImageToBlocksPixelAnalyzer.CollectActiveCells(corners, 4, 4, 16, 1, 1, 128, false, BlockMode.Exact));
    }

    [Fact]
    public void ImageToBlocks_exact_mode_traces_regions_with_their_holes()
    {
        // A 5x5 ring (one hole in the middle) and a lone pixel that only touches it diagonally.
        bool Ink(int x, int y) => (x < 5 && y < 5 && !(x == 2 && y == 2)) || (x == 5 && y == 5);
        var grid = new bool[7 * 7];
        for (int p = 0; p < grid.Length; p++) grid[p] = Ink(p % 7, p / 7);

        var regions = ImageToBlocksVision.ExtractRegions(grid, 7, 7, 0.5);

        Assert.Equal(2, regions.Count);
        var ring = regions[0];
        Assert.Equal(24, ring.PixelCount);
        Assert.Equal((0, 0, 4), ring.Spans[0]);
        Assert.Single(ring.InnerPoints);
        Assert.Equal(4, ring.Outer.Count);      // the square outline fits to four straight sides
        Assert.Single(ring.Holes);
        Assert.Equal(4, ring.Holes[0].Count);
        Assert.Equal(1, regions[1].PixelCount);
        Assert.Equal(4, regions[1].OuterPoints.Count);
    }

    [Fact]
    public void ImageToBlocks_depth_takes_the_ink_then_a_seeded_random_then_the_full_depth()
    {
        Assert.Equal(1.5, ImageToBlocksVision.DepthFor(7, 1, 2, randomize: true, ink: 0.5));
        double random = ImageToBlocksVision.DepthFor(23, 1, 2, randomize: true);
        Assert.InRange(random, 1, 2);
        Assert.Equal(random, ImageToBlocksVision.DepthFor(23, 1, 2, randomize: true));
        Assert.Equal(2, ImageToBlocksVision.DepthFor(23, 1, 2, randomize: false));
        Assert.Equal(1, ImageToBlocksVision.DepthFor(23, 1, 0.5, randomize: true));
    }
}

public class FinTests
{
    // The front face (y = 0, facing -Y) of a 10 ft long, 4 ft high, 1 ft thick wall.
    internal static PlanarFace WallFront()
    {
        XYZ[] c = { new(0, 0, 0), new(10, 0, 0), new(10, 1, 0), new(0, 1, 0) };
        var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList());
        Solid wall = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, 4);
        return wall.Faces.Cast<Face>().OfType<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(-XYZ.BasisY));
    }

    [Fact]
    public void Fins_stand_along_the_run_at_their_width_and_spacing()
    {
        // 1 ft fins 1 ft apart on a 10 ft run: five fins, the full 4 ft high, 0.1 ft deep.
        var options = new FinGeneratorOptions { PanelWidthCm = 30.48, PanelSpacingCm = 30.48, PanelDepthCm = 3.048, EdgeMarginCm = 0 };
        var fins = new List<FinGeneratorEngine.FinPanelInfo>();

        var solids = FinGeneratorEngine.ComputePanelSolidsForFace(WallFront(), options, 0.005, 0.0025,
            out int dropped, out int failed, out _, fins);

        Assert.Equal((5, 0, 0), (solids.Count, dropped, failed));
        Assert.Equal(new[] { 0.5, 2.5, 4.5, 6.5, 8.5 }, fins.Select(f => Math.Round(f.EdgeCenter.X, 6)));
        // Each hangs from the top of the wall, on its face.
        Assert.All(fins, f => Assert.True(f.EdgeCenter.IsAlmostEqualTo(new XYZ(f.EdgeCenter.X, 0, 4)), f.EdgeCenter.ToString()));
        Assert.All(fins, f => Assert.Equal(4, f.HeightFt, 6));
        Assert.All(solids, s => Assert.Equal(1 * 0.1 * 4, s.Volume, 6));
    }
}

public class FinRuleTests
{
    private static FinGeneratorOptions Foot() =>
        new() { PanelWidthCm = 30.48, PanelSpacingCm = 30.48, PanelDepthCm = 3.048, EdgeMarginCm = 0 };

    private static List<FinGeneratorEngine.FinPanelInfo> Lay(FinGeneratorOptions options)
    {
        var fins = new List<FinGeneratorEngine.FinPanelInfo>();
        FinGeneratorEngine.ComputePanelSolidsForFace(FinTests.WallFront(), options, 0.005, 0.0025, out _, out _, out _, fins);
        return fins;
    }

    [Fact]
    public void Fin_count_follows_the_run_the_margins_and_the_limit()
    {
        Assert.Equal(0, FinGeneratorEngine.CandidateCount(0.5, 1, 2));   // narrower than one fin
        Assert.Equal(1, FinGeneratorEngine.CandidateCount(1, 1, 2));
        Assert.Equal(5, FinGeneratorEngine.CandidateCount(10, 1, 2));

        var margins = Foot();
        margins.EdgeMarginCm = 30.48;                                    // 8 ft of run left
        Assert.Equal(new[] { 1.5, 3.5, 5.5, 7.5 }, Lay(margins).Select(f => Math.Round(f.EdgeCenter.X, 6)));

        var limited = Foot();
        limited.Limit = 2;
        Assert.Equal(2, Lay(limited).Count);
    }

    [Fact]
    public void Fin_height_follows_the_generating_area_and_its_side()
    {
        var options = Foot();
        options.EnableHeight = true;
        options.Handles = new() { new() { Position = 0, Height = 0.25 }, new() { Position = 1, Height = 0.25 } };
        // The area takes the lower quarter, so fins hang from the top over the other 3 ft.
        var above = Lay(options);
        Assert.All(above, f => Assert.Equal(3, f.HeightFt, 6));
        Assert.All(above, f => Assert.Equal(4, f.EdgeCenter.Z, 6));

        // Below: the area itself is filled, standing up from the bottom.
        options.GeneratingAreaBelow = true;
        var below = Lay(options);
        Assert.All(below, f => Assert.Equal(1, f.HeightFt, 6));
        Assert.All(below, f => Assert.Equal(0, f.EdgeCenter.Z, 6));
        Assert.All(below, f => Assert.True(f.HeightAxis.IsAlmostEqualTo(XYZ.BasisZ)));
    }

    [Fact]
    public void Fin_rotation_presets_turn_fins_within_the_angle()
    {
        Assert.Equal(0, FinGeneratorEngine.CalculatePresetRotationOffset(3, 5, "None", 60, 1));
        Assert.Equal(new[] { 0.0, 15, 30, 45, 60 }, Enumerable.Range(0, 5).Select(i => FinGeneratorEngine.CalculatePresetRotationOffset(i, 5, "Linear", 60, 1)));
        Assert.Equal(new[] { 60.0, -60, 60 }, Enumerable.Range(0, 3).Select(i => FinGeneratorEngine.CalculatePresetRotationOffset(i, 3, "Alternating", 60, 1)));
        double scattered = FinGeneratorEngine.CalculatePresetRotationOffset(2, 5, FinGeneratorEngine.ScatteredRotationPreset, 60, 7);
        Assert.InRange(scattered, -60, 60);
        Assert.Equal(scattered, FinGeneratorEngine.CalculatePresetRotationOffset(2, 5, FinGeneratorEngine.ScatteredRotationPreset, 60, 7));

        // A quarter turn stands the last fin edge-on: its 1 ft width now reaches out of the wall.
        var options = Foot();
        options.EnableRotation = true;
        options.RotationPreset = "Linear";
        options.RotationMaxAngleDeg = 90;
        var fins = new List<FinGeneratorEngine.FinPanelInfo>();
        var solids = FinGeneratorEngine.ComputePanelSolidsForFace(FinTests.WallFront(), options, 0.005, 0.0025, out _, out _, out _, fins);
        Assert.Equal(Math.PI / 2, fins[4].RotationRad, 9);
        var box = solids[4].GetBoundingBox();
        double reach = box.Transform.OfPoint(box.Max).Y - box.Transform.OfPoint(box.Min).Y;
        Assert.Equal(1, reach, 6);
    }

    [Fact]
    public void Fin_options_are_refused_without_surfaces_or_with_sizes_out_of_range()
    {
        var options = Foot();
        Assert.False(options.TryValidate(out string message));
        Assert.Contains("surface", message);

        options.Faces.Add(new FinGeneratorFaceSelection { StableFaceReference = "wall" });
        Assert.True(options.TryValidate(out _));
        options.PanelWidthCm = 0.1;
        Assert.False(options.TryValidate(out _));
        options.PanelWidthCm = 30;
        options.PanelSpacingCm = -1;
        Assert.False(options.TryValidate(out _));
    }
}

public class KineticRegionTests
{
    private static List<Tortabex.PatternLab.V2> Square(double x0, double y0, double x1, double y1) =>
        new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };

    [Fact]
    public void Kinetic_cells_are_kept_whole_inside_the_facade_clipped_at_its_edge_and_dropped_outside()
    {
        // A 2 by 2 ft facade as two triangles.
        var facade = new KineticFacadeRegion(new List<List<Tortabex.PatternLab.V2>>
        {
            new() { new(0, 0), new(2, 0), new(2, 2) },
            new() { new(0, 0), new(2, 2), new(0, 2) },
        }, 0.001);

        Assert.Null(facade.Intersect(Square(0.5, 0.5, 1.5, 1.5)));
        var edge = facade.Intersect(Square(1.5, 0, 2.5, 1));
        Assert.Equal(0.5, edge.Sum(p => Math.Abs(Tortabex.PatternLab.Geo.SignedArea(p))), 9);
        Assert.Empty(facade.Intersect(Square(3, 3, 4, 4)));
    }
}
