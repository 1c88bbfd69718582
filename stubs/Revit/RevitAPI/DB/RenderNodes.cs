// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A node of an export walk.</summary>
public abstract class RenderNode : APIObject
{
    public string NodeName { get; protected set; } = string.Empty;
}

/// <summary>The view being exported; the context may set the tessellation detail (0..15).</summary>
public class ViewNode : RenderNode
{
    internal ViewNode(ElementId viewId) { ViewId = viewId; }

    public ElementId ViewId { get; }
    public int LevelOfDetail { get; set; } = 8;
}

/// <summary>The material of the geometry that follows.</summary>
public class MaterialNode : RenderNode
{
    internal MaterialNode(ElementId materialId, Color color, double transparency)
    {
        MaterialId = materialId;
        Color = color;
        Transparency = transparency;
    }

    public ElementId MaterialId { get; }
    public Color Color { get; }
    public double Transparency { get; }
    public bool HasOverriddenAppearance => false;
}

/// <summary>A placed instance of a type's geometry.</summary>
public class InstanceNode : RenderNode
{
    private readonly Transform _transform;

    internal InstanceNode(Transform transform) { _transform = transform; }

    public Transform GetTransform() => _transform;
}

/// <summary>A linked model.</summary>
public class LinkNode : RenderNode
{
    private readonly Transform _transform;
    private readonly Document _document;

    internal LinkNode(Transform transform, Document document) { _transform = transform; _document = document; }

    public Transform GetTransform() => _transform;
    public Document GetDocument() => _document;
}

/// <summary>A face about to be exported.</summary>
public class FaceNode : RenderNode
{
    private readonly Face _face;

    internal FaceNode(Face face) { _face = face; }

    public Face GetFace() => _face;
}

/// <summary>A rich photorealistic content item (none are walked here).</summary>
public class RPCNode : RenderNode
{
}

/// <summary>A light (none are walked here).</summary>
public class LightNode : RenderNode
{
}

/// <summary>One facet of a polymesh, by its three point indices.</summary>
public class PolymeshFacet : APIObject
{
    public PolymeshFacet(int v1, int v2, int v3)
    {
        V1 = v1;
        V2 = v2;
        V3 = v3;
    }

    public int V1 { get; }
    public int V2 { get; }
    public int V3 { get; }
    public IList<int> GetVertices() => new List<int> { V1, V2, V3 };
}

/// <summary>Triangles of one face: points, normals, UVs and facets.</summary>
public class PolymeshTopology : APIObject
{
    private readonly List<XYZ> _points, _normals;
    private readonly List<UV> _uvs;
    private readonly List<PolymeshFacet> _facets;

    internal PolymeshTopology(List<XYZ> points, List<XYZ> normals, List<UV> uvs, List<PolymeshFacet> facets, DistributionOfNormals distribution)
    {
        _points = points;
        _normals = normals;
        _uvs = uvs;
        _facets = facets;
        DistributionOfNormals = distribution;
    }

    public DistributionOfNormals DistributionOfNormals { get; }
    public int NumberOfPoints => _points.Count;
    public int NumberOfFacets => _facets.Count;
    public int NumberOfNormals => _normals.Count;
    public int NumberOfUVs => _uvs.Count;
    public IList<XYZ> GetPoints() => new List<XYZ>(_points);
    public IList<XYZ> GetNormals() => new List<XYZ>(_normals);
    public IList<UV> GetUVs() => new List<UV>(_uvs);
    public IList<PolymeshFacet> GetFacets() => new List<PolymeshFacet>(_facets);
    public XYZ GetPoint(int index) => _points[index];
    public XYZ GetNormal(int index) => _normals[index];
    public UV GetUV(int index) => _uvs[index];
}
