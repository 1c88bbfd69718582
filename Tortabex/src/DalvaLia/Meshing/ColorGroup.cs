/*
 * Defines an RGB colour with double channels, and a group that pairs one colour and an opacity
 * with an array of indices.
 */
namespace DalvaLia.Meshing;
public readonly struct Rgb
{
    public double R { get; }
    public double G { get; }
    public double B { get; }
    public Rgb(double r, double g, double b) { R = r; G = g; B = b; }
    /// <summary>
    /// Shared mid grey with all three channels set to 0.75.
    /// </summary>
    public static readonly Rgb DefaultGrey = new(0.75, 0.75, 0.75);
}
public sealed class ColorGroup
{
    public Rgb Color { get; set; }

    // Opacity of the whole group (0 = invisible, 1 = opaque).
    public double Alpha { get; set; } = 1.0;
    public int[] Indices { get; set; }
}
