using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tortabex;

/// <summary>
/// Image to Blocks' pixel work: Bgra32 pixels, tones, the black and white mask, the dark regions
/// traced from it for Exact mode, and the per-block depth.
/// </summary>
internal static class ImageToBlocksVision
{
    internal readonly record struct Pt(double X, double Y);

    internal enum SegKind { Line, Arc }

    /// <summary>One piece of a fitted contour; Mid is a point on it (the arc's middle for an arc).</summary>
    internal readonly record struct ContourSegment(Pt Start, Pt Mid, Pt End, SegKind Kind);

    /// <summary>
    /// One 4-connected dark region. Spans are its pixel runs (row, first x, last x) in scan
    /// order; OuterPoints and InnerPoints are the pixel-corner rings of its outline and holes;
    /// Outer and Holes are the same rings fitted within the tolerance.
    /// </summary>
    internal sealed class Region
    {
        public List<(int Row, int X0, int X1)> Spans = new();
        public int PixelCount;
        public List<Pt> OuterPoints;
        public List<List<Pt>> InnerPoints = new();
        public List<ContourSegment> Outer;
        public List<List<ContourSegment>> Holes = new();
    }

    /// <summary>The image's pixels as Bgra32, four bytes a pixel, rows packed.</summary>
    internal static byte[] Pixels(BitmapSource image)
    {
        BitmapSource source = image.Format == PixelFormats.Bgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int stride = source.PixelWidth * 4;
        var pixels = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    /// <summary>
    /// Brightness 0 (black) to 255 (white) of the Bgra32 pixel at byte offset i, laid over white
    /// so transparent pixels read as background.
    /// </summary>
    internal static double Tone(byte[] pixels, int i)
    {
        double luma = 0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2];
        double alpha = i + 3 < pixels.Length ? pixels[i + 3] / 255.0 : 1.0;
        return 255.0 - alpha * (255.0 - luma);
    }

    /// <summary>True where the pixel at byte offset i counts as dark (ink) for this threshold.</summary>
    internal static bool Dark(byte[] pixels, int i, int threshold, bool invert) => (Tone(pixels, i) < threshold) != invert;

    /// <summary>
    /// The black and white mask: ink pixels black, the rest white, all opaque. dark counts the
    /// black pixels.
    /// </summary>
    internal static BitmapSource Process(BitmapSource source, bool invert, int threshold, out int dark)
    {
        byte[] pixels = Pixels(source);
        dark = 0;
        for (int i = 0; i + 3 < pixels.Length; i += 4)
        {
            bool ink = Dark(pixels, i, threshold, invert);
            if (ink) dark++;
            byte v = ink ? (byte)0 : (byte)255;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
            pixels[i + 3] = 255;
        }
        return Mask(pixels, source.PixelWidth, source.PixelHeight);
    }

    internal static BitmapSource Mask(byte[] pixels, int width, int height)
    {
        BitmapSource mask = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        mask.Freeze();
        return mask;
    }

    /// <summary>Ink flags (row-major, width by height) of a processed black and white mask.</summary>
    internal static bool[] GridFromProcessed(BitmapSource mask)
    {
        byte[] pixels = Pixels(mask);
        var grid = new bool[mask.PixelWidth * mask.PixelHeight];
        for (int p = 0; p < grid.Length; p++)
            grid[p] = Tone(pixels, p * 4) < 128.0;
        return grid;
    }

    /// <summary>
    /// Extrusion depth of one block between min and max. A depth-map ink (0 light to 1 dark) sets
    /// it directly; otherwise a randomized block takes a value fixed by its seed, so the same cell
    /// gets the same depth on every run; otherwise it is max.
    /// </summary>
    internal static double DepthFor(int seed, double min, double max, bool randomize, double? ink = null)
    {
        if (max <= min) return min;
        if (ink.HasValue) return min + (max - min) * Math.Clamp(ink.Value, 0.0, 1.0);
        if (!randomize) return max;
        return min + (max - min) * new Random(seed).NextDouble();
    }

    /// <summary>
    /// The dark regions of a width by height ink grid, 4-connected, each with its outline and
    /// holes traced on pixel corners and fitted within tolerance (in pixels).
    /// </summary>
    internal static List<Region> ExtractRegions(bool[] grid, int width, int height, double tolerance)
    {
        var label = new int[width * height];
        var regions = new List<Region>();
        var stack = new Stack<int>();
        for (int start = 0; start < grid.Length; start++)
        {
            if (!grid[start] || label[start] != 0) continue;
            var region = new Region();
            regions.Add(region);
            int id = regions.Count;
            label[start] = id;
            stack.Push(start);
            var pixels = new List<int>();
            while (stack.Count > 0)
            {
                int p = stack.Pop();
                pixels.Add(p);
                int x = p % width, y = p / width;
                if (x > 0) Visit(p - 1);
                if (x < width - 1) Visit(p + 1);
                if (y > 0) Visit(p - width);
                if (y < height - 1) Visit(p + width);
            }
            pixels.Sort();
            region.PixelCount = pixels.Count;
            foreach (int p in pixels)
            {
                int x = p % width, y = p / width;
                int last = region.Spans.Count - 1;
                if (last >= 0 && region.Spans[last].Row == y && region.Spans[last].X1 == x - 1)
                    region.Spans[last] = (y, region.Spans[last].X0, x);
                else
                    region.Spans.Add((y, x, x));
            }

            void Visit(int q)
            {
                if (grid[q] && label[q] == 0)
                {
                    label[q] = id;
                    stack.Push(q);
                }
            }
        }

        for (int r = 0; r < regions.Count; r++)
        {
            Region region = regions[r];
            foreach (List<Pt> ring in Rings(label, width, height, r + 1))
            {
                if (Area(ring) > 0)
                {
                    region.OuterPoints = ring;
                    region.Outer = Fit(ring, tolerance);
                }
                else
                {
                    region.InnerPoints.Add(ring);
                    region.Holes.Add(Fit(ring, tolerance));
                }
            }
        }
        return regions;
    }

    /// <summary>
    /// Mean tone of the region's pixels and, with a palette, the palette level most of them are
    /// closest to (-1 without one).
    /// </summary>
    internal static (double Tone, int Level) Sample(Region region, byte[] pixels, int width, int levels, Func<byte, byte, byte, int> closest)
    {
        double sum = 0;
        int count = 0;
        int[] votes = levels > 0 && closest != null ? new int[levels] : null;
        foreach (var (row, x0, x1) in region.Spans)
            for (int x = x0; x <= x1; x++)
            {
                int i = (row * width + x) * 4;
                sum += Tone(pixels, i);
                count++;
                if (votes != null) votes[closest(pixels[i + 2], pixels[i + 1], pixels[i])]++;
            }
        int level = -1;
        if (votes != null)
            for (int k = 0; k < votes.Length; k++)
                if (votes[k] > 0 && (level < 0 || votes[k] > votes[level])) level = k;
        return (count == 0 ? 255.0 : sum / count, level);
    }

    // Boundary rings of one labelled region on pixel corners, the region kept on the left of
    // each directed edge (image y runs down), so the outline has positive shoelace area and holes
    // negative. Where two region pixels touch only diagonally the ring turns so they stay apart.
    private static IEnumerable<List<Pt>> Rings(int[] label, int width, int height, int id)
    {
        bool In(int x, int y) => x >= 0 && y >= 0 && x < width && y < height && label[y * width + x] == id;
        // Directed edges keyed by their start corner; a corner can start two edges at a diagonal touch.
        var edges = new Dictionary<(int, int), List<(int, int)>>();
        void Add(int ax, int ay, int bx, int by)
        {
            if (!edges.TryGetValue((ax, ay), out var list)) edges[(ax, ay)] = list = new List<(int, int)>(1);
            list.Add((bx, by));
        }
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if (!In(x, y)) continue;
                if (!In(x, y - 1)) Add(x + 1, y, x, y);         // top edge, right to left
                if (!In(x - 1, y)) Add(x, y, x, y + 1);         // left edge, downwards
                if (!In(x, y + 1)) Add(x, y + 1, x + 1, y + 1); // bottom edge, left to right
                if (!In(x + 1, y)) Add(x + 1, y + 1, x + 1, y); // right edge, upwards
            }

        foreach (var first in edges.Keys.OrderBy(k => k.Item2).ThenBy(k => k.Item1).ToList())
        {
            while (edges.ContainsKey(first))
            {
                var ring = new List<Pt>();
                (int, int) at = first;
                (int dx, int dy) heading = (0, 0);
                while (edges.TryGetValue(at, out var outs))
                {
                    (int, int) next = outs[0];
                    if (outs.Count > 1)
                    {
                        // Take the sharpest turn towards the region's side so diagonal pixels part.
                        next = outs.OrderBy(o => Turn(heading, (o.Item1 - at.Item1, o.Item2 - at.Item2))).First();
                    }
                    outs.Remove(next);
                    if (outs.Count == 0) edges.Remove(at);
                    ring.Add(new Pt(at.Item1, at.Item2));
                    heading = (next.Item1 - at.Item1, next.Item2 - at.Item2);
                    at = next;
                    if (at == first) break;
                }
                yield return ring;
            }
        }
    }

    // Ranks a change of direction: a turn to the region's side (left in this frame) first.
    private static int Turn((int dx, int dy) from, (int dx, int dy) to)
    {
        int cross = from.dx * to.dy - from.dy * to.dx;
        return cross < 0 ? 0 : cross == 0 ? 1 : 2;
    }

    // Shoelace area in image axes (y down), positive for the outline as traced above.
    private static double Area(List<Pt> ring)
    {
        double a = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            Pt p = ring[i], q = ring[(i + 1) % ring.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return -a / 2;
    }

    // Fits a closed pixel ring with straight segments that stay within tolerance of the corners
    // they replace (Douglas-Peucker, split at the two corners farthest apart).
    private static List<ContourSegment> Fit(List<Pt> ring, double tolerance)
    {
        var corners = new List<Pt>();
        for (int i = 0; i < ring.Count; i++)
        {
            Pt a = ring[(i + ring.Count - 1) % ring.Count], b = ring[i], c = ring[(i + 1) % ring.Count];
            if ((b.X - a.X) * (c.Y - b.Y) != (b.Y - a.Y) * (c.X - b.X)) corners.Add(b);
        }
        if (corners.Count < 3) corners = new List<Pt>(ring);
        int far = 0;
        double best = -1;
        for (int i = 1; i < corners.Count; i++)
        {
            double d = Dist(corners[0], corners[i]);
            if (d > best) { best = d; far = i; }
        }
        var keep = new bool[corners.Count];
        keep[0] = keep[far] = true;
        Simplify(corners, 0, far, tolerance, keep);
        Simplify(corners, far, corners.Count, tolerance, keep);
        var kept = corners.Where((_, i) => keep[i]).ToList();
        var segments = new List<ContourSegment>(kept.Count);
        for (int i = 0; i < kept.Count; i++)
        {
            Pt s = kept[i], e = kept[(i + 1) % kept.Count];
            segments.Add(new ContourSegment(s, new Pt((s.X + e.X) / 2, (s.Y + e.Y) / 2), e, SegKind.Line));
        }
        return segments;
    }

    private static void Simplify(List<Pt> pts, int from, int to, double tolerance, bool[] keep)
    {
        Pt a = pts[from], b = pts[to % pts.Count];
        int index = -1;
        double worst = tolerance;
        for (int i = from + 1; i < to; i++)
        {
            double d = SegmentDistance(pts[i], a, b);
            if (d > worst) { worst = d; index = i; }
        }
        if (index < 0) return;
        keep[index] = true;
        Simplify(pts, from, index, tolerance, keep);
        Simplify(pts, index, to, tolerance, keep);
    }

    private static double Dist(Pt a, Pt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double SegmentDistance(Pt p, Pt a, Pt b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, len = vx * vx + vy * vy;
        if (len == 0) return Dist(p, a);
        double t = Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len, 0, 1);
        return Dist(p, new Pt(a.X + t * vx, a.Y + t * vy));
    }
}
