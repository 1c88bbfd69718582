// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.DirectContext3D;

/// <summary>A vertex buffer of a size in floats; vertices are written through a stream while it is mapped.</summary>
public class VertexBuffer : IDisposable
{
    private readonly List<float> _data = new List<float>();
    private bool _disposed, _mapped;

    public VertexBuffer(int sizeInFloats) { SizeInFloats = sizeInFloats; }

    public int SizeInFloats { get; }
    internal IReadOnlyList<float> Data => _data;

    public bool IsValid() => !_disposed;

    public void Map(int mapSizeInFloats)
    {
        if (mapSizeInFloats > SizeInFloats) throw new Autodesk.Revit.Exceptions.ArgumentException("The map is larger than the buffer.");
        _mapped = true;
    }

    public void Unmap() => _mapped = false;

    public VertexStreamPositionNormalColored GetVertexStreamPositionNormalColored() => new VertexStreamPositionNormalColored(Write);
    public VertexStreamPositionColored GetVertexStreamPositionColored() => new VertexStreamPositionColored(Write);

    private void Write(float[] values)
    {
        if (!_mapped) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
        if (_data.Count + values.Length > SizeInFloats) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is full.");
        _data.AddRange(values);
    }

    public void Dispose() => _disposed = true;
}

/// <summary>An index buffer of a size in 16-bit indices; primitives are written through a stream while it is mapped.</summary>
public class IndexBuffer : IDisposable
{
    private readonly List<int> _data = new List<int>();
    private bool _disposed, _mapped;

    public IndexBuffer(int sizeInShortInts) { SizeInShortInts = sizeInShortInts; }

    public int SizeInShortInts { get; }
    internal IReadOnlyList<int> Data => _data;

    public bool IsValid() => !_disposed;

    public void Map(int mapSizeInShortInts)
    {
        if (mapSizeInShortInts > SizeInShortInts) throw new Autodesk.Revit.Exceptions.ArgumentException("The map is larger than the buffer.");
        _mapped = true;
    }

    public void Unmap() => _mapped = false;

    public IndexStreamTriangle GetIndexStreamTriangle() => new IndexStreamTriangle(Write);
    public IndexStreamLine GetIndexStreamLine() => new IndexStreamLine(Write);

    private void Write(int[] values)
    {
        if (!_mapped) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
        if (_data.Count + values.Length > SizeInShortInts) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is full.");
        foreach (var v in values) if (v < 0 || v > ushort.MaxValue) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("An index must fit 16 bits.");
        _data.AddRange(values);
    }

    public void Dispose() => _disposed = true;
}

/// <summary>The layout of a vertex buffer's vertices.</summary>
public class VertexFormat : IDisposable
{
    private bool _disposed;

    public VertexFormat(VertexFormatBits vertexFormatBits) { VertexFormatBits = vertexFormatBits; }

    public VertexFormatBits VertexFormatBits { get; }
    public bool IsValid() => !_disposed;
    public void Dispose() => _disposed = true;
}

/// <summary>How vertices of a format are shaded.</summary>
public class EffectInstance : IDisposable
{
    private bool _disposed;

    public EffectInstance(VertexFormatBits vertexFormatBits) { VertexFormatBits = vertexFormatBits; }

    public VertexFormatBits VertexFormatBits { get; }
    public bool IsValid() => !_disposed;
    public void Dispose() => _disposed = true;
}

[Flags]
public enum VertexFormatBits
{
    Position = 1,
    Normal = 2,
    Color = 4,
    PositionColored = Position | Color,
    PositionNormal = Position | Normal,
    PositionNormalColored = Position | Normal | Color,
}

public enum PrimitiveType
{
    LineList,
    PointList,
    TriangleList,
}
