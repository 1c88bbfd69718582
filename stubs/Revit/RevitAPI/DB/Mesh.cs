// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A triangle mesh: vertices and index triples.</summary>
public class Mesh : GeometryObject
{
    private readonly List<XYZ> _vertices;
    private readonly List<int> _indices;

    internal Mesh(List<XYZ> vertices, List<int> indices)
    {
        _vertices = vertices;
        _indices = indices;
    }

    public IList<XYZ> Vertices => new List<XYZ>(_vertices);
    public int NumTriangles => _indices.Count / 3;
    public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
    public bool IsClosed { get; internal set; }

    public MeshTriangle get_Triangle(int index) =>
        new MeshTriangle(_vertices, _indices[3 * index], _indices[3 * index + 1], _indices[3 * index + 2]);

    public Mesh get_Transformed(Transform transform) =>
        new Mesh(_vertices.Select(transform.OfPoint).ToList(), new List<int>(_indices)) { MaterialElementId = MaterialElementId };

    internal double Area
    {
        get
        {
            double area = 0;
            for (int i = 0; i < NumTriangles; i++)
            {
                var t = get_Triangle(i);
                area += (t.get_Vertex(1) - t.get_Vertex(0)).CrossProduct(t.get_Vertex(2) - t.get_Vertex(0)).GetLength() / 2;
            }
            return area;
        }
    }
}
