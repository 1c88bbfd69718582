namespace RevitPano.Stitch;

/// <summary>A direction or point in Revit's world frame (X east, Y north, Z up).</summary>
public readonly struct Vec3
{
    public Vec3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static double Dot(in Vec3 a, in Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vec3 Cross(in Vec3 a, in Vec3 b)
        => new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}

/// <summary>One square cube face as BGRA pixels, rows top to bottom.</summary>
public sealed class FaceImage
{
    public FaceImage(byte[] bgra, int width, int height)
    {
        Bgra = bgra;
        Width = width;
        Height = height;
    }

    public byte[] Bgra { get; }
    public int Width { get; }
    public int Height { get; }
}

/// <summary>
/// The six cube faces a panorama is captured as, in capture order: north, east, south, west
/// (the horizon ring, each with Z up), then up and down. Right = Forward × Up.
/// </summary>
public static class CubeFaces
{
    public static readonly (Vec3 Forward, Vec3 Up)[] Directions =
    {
        (new Vec3(0, 1, 0), new Vec3(0, 0, 1)),
        (new Vec3(1, 0, 0), new Vec3(0, 0, 1)),
        (new Vec3(0, -1, 0), new Vec3(0, 0, 1)),
        (new Vec3(-1, 0, 0), new Vec3(0, 0, 1)),
        (new Vec3(0, 0, 1), new Vec3(0, -1, 0)),
        (new Vec3(0, 0, -1), new Vec3(0, 1, 0)),
    };
}
