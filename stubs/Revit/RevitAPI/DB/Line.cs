// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A straight line; its parameter is the distance from its origin.</summary>
public class Line : Curve
{
    private Line(XYZ origin, XYZ direction, double start, double end, bool bound)
    {
        Origin = origin;
        Direction = direction;
        Start = start;
        End = end;
        IsBound = bound;
    }

    public XYZ Origin { get; }
    public XYZ Direction { get; }

    public override double Length => IsBound ? End - Start : double.PositiveInfinity;

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        double length = endpoint1.DistanceTo(endpoint2);
        if (length < 1.0 / 256.0)
            throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
        return new Line(endpoint1, (endpoint2 - endpoint1) / length, 0, length, true);
    }

    public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, 1, false);

    protected override XYZ PointAt(double t) => Origin + Direction * t;

    protected override Curve Copy() => new Line(Origin, Direction, Start, End, IsBound);

    public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));

    public override System.Collections.Generic.IList<XYZ> Tessellate() => new System.Collections.Generic.List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

    public override Curve CreateTransformed(Transform transform) =>
        new Line(transform.OfPoint(Origin), transform.OfVector(Direction).Normalize(), Start * transform.OfVector(Direction).GetLength(), End * transform.OfVector(Direction).GetLength(), IsBound);
}
