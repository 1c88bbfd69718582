using RevitPano.Stitch;
using Xunit;

namespace Pixy.Tests;

public class PanoStitchTests
{
    private static FaceImage Solid(byte shade)
    {
        var bgra = new byte[8 * 8 * 4];
        for (int i = 0; i < bgra.Length; i += 4) { bgra[i] = shade; bgra[i + 3] = 255; }
        return new FaceImage(bgra, 8, 8);
    }

    private static byte At(byte[] pano, int width, int col, int row) => pano[(row * width + col) * 4];

    [Fact]
    public void Stitch_PutsEachCubeFaceInItsDirectionAroundTheCentreAzimuth()
    {
        var faces = Enumerable.Range(0, 6).Select(i => Solid((byte)(10 * (i + 1)))).ToArray();
        const int width = 64, middle = 16;

        byte[] north = EquirectStitcher.Stitch(faces, width, 90.0, 0.0);
        Assert.Equal(width * width / 2 * 4, north.Length);
        Assert.Equal(10, At(north, width, width / 2, middle));      // centre column: north
        Assert.Equal(20, At(north, width, 3 * width / 4, middle));  // a quarter turn right: east
        Assert.Equal(40, At(north, width, width / 4, middle));      // a quarter turn left: west
        Assert.Equal(30, At(north, width, 0, middle));              // the seam: south
        Assert.Equal(50, At(north, width, 5, 0));                   // zenith: up face
        Assert.Equal(60, At(north, width, 5, width / 2 - 1));       // nadir: down face

        byte[] east = EquirectStitcher.Stitch(faces, width, 90.0, Math.PI / 2);
        Assert.Equal(20, At(east, width, width / 2, middle));
    }
}
