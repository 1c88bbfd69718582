// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Builds geometry from planar polygons. Each face is triangulated; a closed face set, or one
/// opened as not solid (an open shell), becomes a Solid when the target allows it, otherwise (or
/// when the target is Mesh) the triangles become a Mesh; Abort gives nothing when a solid cannot be made.
/// </summary>
public class TessellatedShapeBuilder : IDisposable
{
    private readonly List<List<TessellatedFace>> _sets = new List<List<TessellatedFace>>();
    private readonly HashSet<List<TessellatedFace>> _shells = new HashSet<List<TessellatedFace>>();
    private List<TessellatedFace> _open;
    private TessellatedShapeBuilderResult _result;

    public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
    public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
    public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    public bool IsValidObject => true;

    public void OpenConnectedFaceSet(bool isSolid)
    {
        if (_open != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A face set is already open.");
        _open = new List<TessellatedFace>();
        if (!isSolid) _shells.Add(_open);
    }

    public bool DoesFaceHaveEnoughLoopsAndVertices(TessellatedFace face) => face != null && face.Loops.Count > 0 && face.Loops.All(l => l.Count >= 3);

    public void AddFace(TessellatedFace face)
    {
        if (_open == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No face set is open.");
        if (!DoesFaceHaveEnoughLoopsAndVertices(face)) throw new Autodesk.Revit.Exceptions.ArgumentException("The face needs at least one loop of three vertices.");
        _open.Add(face);
    }

    public void CloseConnectedFaceSet()
    {
        if (_open == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No face set is open.");
        _sets.Add(_open);
        _open = null;
    }

    public void Clear()
    {
        _sets.Clear();
        _shells.Clear();
        _open = null;
        _result = null;
    }

    public void Build()
    {
        if (_open != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A face set is still open.");
        var objects = new List<GeometryObject>();
        var outcome = TessellatedShapeBuilderOutcome.Solid;
        foreach (var set in _sets)
        {
            bool closed = IsClosed(set) || _shells.Contains(set);
            if (Target != TessellatedShapeBuilderTarget.Mesh && closed)
            {
                objects.Add(new Solid(set.SelectMany(Faces)) { GraphicsStyleId = GraphicsStyleId });
                continue;
            }
            if (Target == TessellatedShapeBuilderTarget.Solid && Fallback == TessellatedShapeBuilderFallback.Abort)
            {
                outcome = TessellatedShapeBuilderOutcome.Nothing;
                objects.Clear();
                break;
            }
            outcome = TessellatedShapeBuilderOutcome.Mesh;
            objects.AddRange(set.GroupBy(f => f.MaterialId).Select(g => ToMesh(g.ToList())));
        }
        _result = new TessellatedShapeBuilderResult(objects, outcome);
    }

    public TessellatedShapeBuilderResult GetBuildResult() =>
        _result ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Build has not been called.");

    public void Dispose() { }

    private IEnumerable<Face> Faces(TessellatedFace face)
    {
        var points = face.Loops[0];
        XYZ normal = XYZ.Zero;
        for (int i = 0; i < points.Count; i++) normal += points[i].CrossProduct(points[(i + 1) % points.Count]);
        XYZ x = (points[1] - points[0]).Normalize();
        XYZ y = normal.Normalize().CrossProduct(x);
        var loops = face.Loops.Select(loop => CurveLoop.Create(loop.Select((p, i) => (Curve)Line.CreateBound(p, loop[(i + 1) % loop.Count])).ToList()));
        yield return new PlanarFace(points[0], x, y, loops) { MaterialElementId = face.MaterialId };
    }

    private Mesh ToMesh(List<TessellatedFace> faces)
    {
        var vertices = new List<XYZ>();
        var indices = new List<int>();
        foreach (var face in faces)
        {
            var mesh = Faces(face).First().Triangulate();
            int offset = vertices.Count;
            vertices.AddRange(mesh.Vertices);
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                var t = mesh.get_Triangle(i);
                indices.AddRange(new[] { offset + t.get_Index(0), offset + t.get_Index(1), offset + t.get_Index(2) });
            }
        }
        return new Mesh(vertices, indices) { MaterialElementId = faces[0].MaterialId, GraphicsStyleId = GraphicsStyleId };
    }

    /// <summary>Closed when every polygon side is met by exactly one opposite side.</summary>
    private static bool IsClosed(List<TessellatedFace> faces)
    {
        var sides = new Dictionary<(string, string), int>();
        string Key(XYZ p) => $"{Math.Round(p.X, 6)}|{Math.Round(p.Y, 6)}|{Math.Round(p.Z, 6)}";
        foreach (var face in faces)
            foreach (var loop in face.Loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    var side = (Key(loop[i]), Key(loop[(i + 1) % loop.Count]));
                    sides[side] = sides.TryGetValue(side, out int n) ? n + 1 : 1;
                }
        return sides.Count > 0 && sides.All(s => s.Value == 1 && sides.TryGetValue((s.Key.Item2, s.Key.Item1), out int back) && back == 1);
    }
}

/// <summary>One planar polygon (outer loop first, then holes) with its material.</summary>
public class TessellatedFace : APIObject
{
    public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        : this(new List<IList<XYZ>> { outerLoopVertices }, materialId) { }

    public TessellatedFace(IList<IList<XYZ>> loops, ElementId materialId)
    {
        Loops = loops.Select(l => (IList<XYZ>)l.ToList()).ToList();
        MaterialId = materialId ?? ElementId.InvalidElementId;
    }

    public ElementId MaterialId { get; }
    public bool IsValidObject => true;
    internal IList<IList<XYZ>> Loops { get; }
}

/// <summary>What a build produced.</summary>
public class TessellatedShapeBuilderResult : APIObject
{
    private readonly List<GeometryObject> _objects;

    internal TessellatedShapeBuilderResult(List<GeometryObject> objects, TessellatedShapeBuilderOutcome outcome)
    {
        _objects = objects;
        Outcome = outcome;
    }

    public TessellatedShapeBuilderOutcome Outcome { get; }
    public bool HasInvalidData => false;
    public IList<GeometryObject> GetGeometricalObjects() => new List<GeometryObject>(_objects);
}

public enum TessellatedShapeBuilderOutcome
{
    Nothing,
    Mesh,
    SolidOrShell,
    Solid,
}
