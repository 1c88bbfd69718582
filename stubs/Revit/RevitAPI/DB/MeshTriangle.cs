// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>One triangle of a mesh.</summary>
public class MeshTriangle : APIObject
{
    private readonly IReadOnlyList<XYZ> _vertices;
    private readonly int[] _indices;

    internal MeshTriangle(IReadOnlyList<XYZ> vertices, int a, int b, int c)
    {
        _vertices = vertices;
        _indices = new[] { a, b, c };
    }

    public XYZ get_Vertex(int index) => _vertices[_indices[index]];
    public int get_Index(int index) => _indices[index];
}
