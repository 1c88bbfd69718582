// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Walks a view's elements for an export context: each element's solids, meshes and type
/// instances are handed on as material and polymesh nodes, face by face.
/// </summary>
public class CustomExporter : IDisposable
{
    private readonly Document _document;
    private readonly IExportContext _context;

    public CustomExporter(Document document, IExportContext context)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        _context = context ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(context));
    }

    public bool ShouldStopOnError { get; set; } = true;
    public bool IncludeGeometricObjects { get; set; }

    public void Export(View view)
    {
        if (!_context.Start()) return;
        try
        {
            if (_context.OnViewBegin(new ViewNode(view.Id)) == RenderNodeAction.Proceed)
            {
                foreach (var element in new FilteredElementCollector(_document, view.Id).WhereElementIsNotElementType().ToElements())
                {
                    if (_context.IsCanceled()) break;
                    try
                    {
                        if (_context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                            Walk(element.get_Geometry(new Options { View = view }), element);
                        _context.OnElementEnd(element.Id);
                    }
                    catch (Exception) when (!ShouldStopOnError) { }
                }
            }
            _context.OnViewEnd(view.Id);
        }
        finally
        {
            _context.Finish();
        }
    }

    public void Export(IList<ElementId> viewIds)
    {
        foreach (var id in viewIds)
            if (_document.GetElement(id) is View view) Export(view);
    }

    private void Walk(IEnumerable<GeometryObject> geometry, Element element)
    {
        if (geometry == null) return;
        foreach (var obj in geometry)
        {
            switch (obj)
            {
                case GeometryInstance instance:
                    var node = new InstanceNode(instance.Transform);
                    if (_context.OnInstanceBegin(node) == RenderNodeAction.Proceed) Walk(instance.GetSymbolGeometry(), element);
                    _context.OnInstanceEnd(node);
                    break;
                case Solid solid:
                    foreach (Face face in solid.Faces)
                    {
                        var faceNode = new FaceNode(face);
                        if (_context.OnFaceBegin(faceNode) == RenderNodeAction.Proceed)
                        {
                            Material(face.MaterialElementId, element);
                            _context.OnPolymesh(Polymesh(face.Triangulate(), face));
                        }
                        _context.OnFaceEnd(faceNode);
                    }
                    break;
                case Mesh mesh:
                    Material(mesh.MaterialElementId, element);
                    _context.OnPolymesh(Polymesh(mesh, null));
                    break;
            }
        }
    }

    private void Material(ElementId materialId, Element element)
    {
        if (materialId == ElementId.InvalidElementId)
            materialId = element.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
        var material = _document.GetElement(materialId) as Material;
        _context.OnMaterial(new MaterialNode(materialId, material?.Color ?? new Color(128, 128, 128), (material?.Transparency ?? 0) / 100.0));
    }

    private static PolymeshTopology Polymesh(Mesh mesh, Face face)
    {
        var points = mesh.Vertices.ToList();
        var facets = new List<PolymeshFacet>();
        for (int i = 0; i < mesh.NumTriangles; i++)
        {
            var t = mesh.get_Triangle(i);
            facets.Add(new PolymeshFacet(t.get_Index(0), t.get_Index(1), t.get_Index(2)));
        }
        var uvs = face != null ? points.Select(face.ParametersOf).ToList() : points.Select(p => new UV(p.X, p.Y)).ToList();
        if (face != null)
            return new PolymeshTopology(points, points.Select((p, i) => face.ComputeNormal(uvs[i])).ToList(), uvs, facets, DistributionOfNormals.AtEachPoint);
        var normals = facets.Select(f => (points[f.V2] - points[f.V1]).CrossProduct(points[f.V3] - points[f.V1]).Normalize()).ToList();
        return new PolymeshTopology(points, normals, uvs, facets, DistributionOfNormals.OnEachFacet);
    }

    public void Dispose() { }
}
