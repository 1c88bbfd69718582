namespace Tortabex.PatternLab;

/// <summary>Why a drawn custom shape can't be used (CustomShape.Problem).</summary>
internal static class ShapeMessages
{
    public static string ClosedTooFewPoints() => "A closed shape needs at least 3 distinct points.";
    public static string OpenTooFewPoints() => "A line needs at least 2 distinct points.";
    public static string EllipseTooSmall() => "The circle or arc is too small (radius under 0.5 mm).";
    public static string ArcTooShort() => "The arc sweeps less than 1 degree.";
    public static string TooThin() => "The shape is too thin (under 0.5 mm across).";
    public static string LineTooShort() => "The line is too short (under 0.5 mm).";
    public static string StrokeTooThin() => "The line's stroke width must be more than 0.1 mm.";
}
