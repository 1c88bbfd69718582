namespace Tortabex.Tools.FaceExtrude
{
    /// <summary>The shape faces are split into, in the order of the pattern list.</summary>
    public enum SegmentPattern
    {
        Square,
        Triangle,
        Diamond,
        Hexagon
    }

    /// <summary>The end of an extruded segment, in the order of the cap list.</summary>
    public enum SegmentCap
    {
        Flat,
        Bevel,
        Point
    }

    /// <summary>How depth varies across the segments, in the order of the variation list.</summary>
    public enum VariationMode
    {
        None,
        Gradient,
        Random
    }

    /// <summary>Where a gradient variation starts, in the order of the origin list.</summary>
    public enum GradientOrigin
    {
        Center,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Top,
        Right,
        Bottom,
        Left
    }
}
