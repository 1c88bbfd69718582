using System.Windows.Media.Imaging;

namespace Tortabex;

/// <summary>
/// Image to Blocks' analysis off the UI thread: the cleaned black and white mask of an image, and
/// the grid cells of a mask that get a block.
/// </summary>
internal static class ImageToBlocksPixelAnalyzer
{
    /// <summary>
    /// The mask of a frozen image: ink black, the rest white. A pixel whose 8 neighbours disagree
    /// with it by at least the majority share (0.75 = 6 of 8) takes their value, so lone specks and
    /// pinholes drop out.
    /// </summary>
    internal static BitmapSource Analyze(BitmapSource source, bool invert, int threshold, double majority, CancellationToken cancel)
    {
        byte[] pixels = ImageToBlocksVision.Pixels(source);
        int width = source.PixelWidth, height = source.PixelHeight;
        var ink = new bool[width * height];
        for (int p = 0; p < ink.Length; p++)
            ink[p] = ImageToBlocksVision.Dark(pixels, p * 4, threshold, invert);

        for (int y = 0; y < height; y++)
        {
            cancel.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                int neighbours = 0, differ = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if ((dx == 0 && dy == 0) || nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                        neighbours++;
                        if (ink[ny * width + nx] != ink[y * width + x]) differ++;
                    }
                bool value = ink[y * width + x];
                if (neighbours > 0 && differ >= majority * neighbours) value = !value;
                byte v = value ? (byte)0 : (byte)255;
                int i = (y * width + x) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
                pixels[i + 3] = 255;
            }
        }
        return ImageToBlocksVision.Mask(pixels, width, height);
    }

    /// <summary>
    /// The cells (column, row; row by row) of a bx by by grid laid over the image that get a block.
    /// Average and Squares take a cell whose pixels are at least half ink; Circles counts only the
    /// pixels inside the cell's inscribed circle; Exact makes blocks from regions, so it takes the
    /// cells holding any ink.
    /// </summary>
    internal static List<(int X, int Y)> CollectActiveCells(byte[] pixels, int width, int height, int stride, int bx, int by,
        int threshold, bool invert, BlockMode mode)
    {
        var cells = new List<(int X, int Y)>();
        if (bx < 1 || by < 1 || width < 1 || height < 1) return cells;
        for (int cy = 0; cy < by; cy++)
            for (int cx = 0; cx < bx; cx++)
            {
                int x0 = cx * width / bx, x1 = Math.Max(x0 + 1, (cx + 1) * width / bx);
                int y0 = cy * height / by, y1 = Math.Max(y0 + 1, (cy + 1) * height / by);
                x1 = Math.Min(x1, width);
                y1 = Math.Min(y1, height);
                double centreX = (x0 + x1) / 2.0, centreY = (y0 + y1) / 2.0;
                double radius = Math.Min(x1 - x0, y1 - y0) / 2.0;
                int counted = 0, ink = 0;
                for (int y = y0; y < y1; y++)
                    for (int x = x0; x < x1; x++)
                    {
                        if (mode == BlockMode.Circles)
                        {
                            double dx = x + 0.5 - centreX, dy = y + 0.5 - centreY;
                            if (dx * dx + dy * dy > radius * radius) continue;
                        }
                        counted++;
                        if (ImageToBlocksVision.Dark(pixels, y * stride + x * 4, threshold, invert)) ink++;
                    }
                bool active = mode == BlockMode.Exact ? ink > 0 : counted > 0 && ink * 2 >= counted;
                if (active) cells.Add((cx, cy));
            }
        return cells;
    }
}
