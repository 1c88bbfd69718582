// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>An edge of a solid: its curve and the (up to two) faces it bounds.</summary>
public class Edge : GeometryObject
{
    private readonly Curve _curve;
    private readonly List<(Face Face, bool Flipped)> _faces = new List<(Face, bool)>();

    internal Edge(Curve curve) { _curve = curve; }

    internal void AddFace(Face face, bool flipped) => _faces.Add((face, flipped));

    public Reference Reference { get; internal set; }

    public Curve AsCurve() => _curve.Clone();

    public Curve AsCurveFollowingFace(Face face) => IsFlippedOnFace(face) ? _curve.CreateReversed() : _curve.Clone();

    public Face GetFace(int index) => index < _faces.Count ? _faces[index].Face : null;

    public bool IsFlippedOnFace(Face face) => _faces.Any(f => f.Face == face && f.Flipped);

    public IList<XYZ> Tessellate() => _curve.Tessellate();

    public IList<UV> TessellateOnFace(Face face) => _curve.Tessellate().Select(face.ParametersOf).ToList();

    public XYZ Evaluate(double param) => _curve.Evaluate(param, true);
}
