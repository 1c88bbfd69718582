// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.DirectContext3D;

/// <summary>
/// The state of the view being drawn. There is no graphics device here: the host sets the camera,
/// rectangle and pass, and each flushed buffer is recorded in <see cref="Flushed"/>.
/// </summary>
public static class DrawContext
{
    public static Camera Camera { get; set; }
    public static Rectangle ViewRectangle { get; set; } = new Rectangle(0, 0, 0, 0);
    public static bool TransparentPass { get; set; }

    /// <summary>The flushes so far: primitive type and count.</summary>
    public static IList<(PrimitiveType Type, int Count)> Flushed { get; } = new List<(PrimitiveType, int)>();

    public static Camera GetCamera() => Camera;
    public static Rectangle GetViewRectangle() => ViewRectangle;
    public static bool IsTransparentPass() => TransparentPass;

    public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
        VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
    {
        if (vertexBuffer == null || !vertexBuffer.IsValid() || indexBuffer == null || !indexBuffer.IsValid())
            throw new Autodesk.Revit.Exceptions.ArgumentException("The buffers are not valid.");
        Flushed.Add((primitiveType, primitiveCount));
    }
}

/// <summary>The camera of the view being drawn.</summary>
public class Camera : APIObject
{
    public XYZ EyePosition { get; set; } = XYZ.Zero;
    public XYZ ViewDirection { get; set; } = XYZ.BasisY;
    public XYZ UpDirection { get; set; } = XYZ.BasisZ;
    public ProjectionMethod ProjectionMethod { get; set; } = ProjectionMethod.Parallel;
    public double HorizontalExtent { get; set; }
    public double VerticalExtent { get; set; }
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
    public double TargetDistance { get; set; }
    public double NearDistance { get; set; }
}
