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
