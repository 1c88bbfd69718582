// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB.DirectContext3D;

/// <summary>A vertex with position, normal and colour (the colour packed into one float).</summary>
public class VertexPositionNormalColored
{
    public VertexPositionNormalColored(XYZ position, XYZ normal, ColorWithTransparency color)
    {
        Position = position;
        Normal = normal;
        Color = color;
    }

    public XYZ Position { get; }
    public XYZ Normal { get; }
    public ColorWithTransparency Color { get; }

    public static int GetSizeInFloats() => 7;

    internal float[] Floats() => new[] { (float)Position.X, (float)Position.Y, (float)Position.Z, (float)Normal.X, (float)Normal.Y, (float)Normal.Z, Pack(Color) };

    internal static float Pack(ColorWithTransparency c) =>
        BitConverter.Int32BitsToSingle((int)((c.GetRed() & 0xFF) | (c.GetGreen() & 0xFF) << 8 | (c.GetBlue() & 0xFF) << 16 | (255 - (c.GetTransparency() & 0xFF)) << 24));
}

/// <summary>A vertex with position and colour.</summary>
public class VertexPositionColored
{
    public VertexPositionColored(XYZ position, ColorWithTransparency color)
    {
        Position = position;
        Color = color;
    }

    public XYZ Position { get; }
    public ColorWithTransparency Color { get; }

    public static int GetSizeInFloats() => 4;

    internal float[] Floats() => new[] { (float)Position.X, (float)Position.Y, (float)Position.Z, VertexPositionNormalColored.Pack(Color) };
}

/// <summary>Writes position-normal-colour vertices into a mapped buffer.</summary>
public class VertexStreamPositionNormalColored
{
    private readonly Action<float[]> _write;

    internal VertexStreamPositionNormalColored(Action<float[]> write) { _write = write; }

    public void AddVertex(VertexPositionNormalColored vertex) => _write(vertex.Floats());
}

/// <summary>Writes position-colour vertices into a mapped buffer.</summary>
public class VertexStreamPositionColored
{
    private readonly Action<float[]> _write;

    internal VertexStreamPositionColored(Action<float[]> write) { _write = write; }

    public void AddVertex(VertexPositionColored vertex) => _write(vertex.Floats());
}

/// <summary>A triangle by three vertex indices.</summary>
public class IndexTriangle
{
    public IndexTriangle(int index0, int index1, int index2)
    {
        Index0 = index0;
        Index1 = index1;
        Index2 = index2;
    }

    public int Index0 { get; }
    public int Index1 { get; }
    public int Index2 { get; }

    public static int GetSizeInShortInts() => 3;
}

/// <summary>A line by two vertex indices.</summary>
public class IndexLine
{
    public IndexLine(int index0, int index1)
    {
        Index0 = index0;
        Index1 = index1;
    }

    public int Index0 { get; }
    public int Index1 { get; }

    public static int GetSizeInShortInts() => 2;
}

/// <summary>Writes triangles into a mapped index buffer.</summary>
public class IndexStreamTriangle
{
    private readonly Action<int[]> _write;

    internal IndexStreamTriangle(Action<int[]> write) { _write = write; }

    public void AddTriangle(IndexTriangle triangle) => _write(new[] { triangle.Index0, triangle.Index1, triangle.Index2 });
}

/// <summary>Writes lines into a mapped index buffer.</summary>
public class IndexStreamLine
{
    private readonly Action<int[]> _write;

    internal IndexStreamLine(Action<int[]> write) { _write = write; }

    public void AddLine(IndexLine line) => _write(new[] { line.Index0, line.Index1 });
}
