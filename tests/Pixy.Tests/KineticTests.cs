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

    [Fact]
    public void ImageToBlocks_lays_a_block_on_each_grid_cell_the_image_inks()
    {
        // 8x4 image, ink in the left half and in the bottom-right pixel block: a 4x2 grid.
        byte[] pixels = Image(8, 4, (x, y) => x < 4 || (x >= 6 && y >= 2));

        var cells = ImageToBlocksPixelAnalyzer.CollectActiveCells(pixels, 8, 4, 32, 4, 2, 128, invert: false, BlockMode.Squares);

        Assert.Equal(new List<(int, int)> { (0, 0), (1, 0), (0, 1), (1, 1), (3, 1) }, cells);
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
