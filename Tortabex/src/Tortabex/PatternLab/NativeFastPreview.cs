using System.Collections.Generic;

namespace Tortabex.PatternLab;

/// <summary>
/// The fast preview of a native (model line) drawing: the prepared layout over the whole frame,
/// holes cut through a panel depth thick and solid regions raised by the same depth.
/// </summary>
public static class NativeFastPreview
{
    public static float[] Build(LabResult prepared, FaceMap projection, double depth)
    {
        var frame = new List<V2> { new V2(0, 0), new V2(projection.W, 0), new V2(projection.W, projection.H), new V2(0, projection.H) };
        return FastPreview.Labyrinth(projection, frame, new List<List<V2>>(), prepared, null!, depth, depth,
            false, false, true, depth, 0);
    }
}
