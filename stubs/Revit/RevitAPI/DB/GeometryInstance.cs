// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A type's geometry placed by a transform.</summary>
public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _symbolGeometry;

    internal GeometryInstance(GeometryElement symbolGeometry, Transform transform)
    {
        _symbolGeometry = symbolGeometry;
        Transform = transform;
    }

    public Transform Transform { get; }

    public GeometryElement GetSymbolGeometry() => _symbolGeometry;
    public GeometryElement GetSymbolGeometry(Transform transform) => _symbolGeometry.GetTransformed(transform);
    public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(Transform);
    public GeometryElement GetInstanceGeometry(Transform transform) => _symbolGeometry.GetTransformed(transform.Multiply(Transform));

    internal GeometryInstance Transformed(Transform transform) => new GeometryInstance(_symbolGeometry, transform.Multiply(Transform));
}
