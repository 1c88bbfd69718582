namespace Tortabex
{
    /// <summary>
    /// How an opening opens in the pattern animation, by name; the names are opaque tokens (each
    /// its own name), and PresetId names the one opening preset an animation gets.
    /// </summary>
    internal static class OpeningPatterns
    {
        public const string RemovableDoor = nameof(RemovableDoor);
        public const string RemovablePanel = nameof(RemovablePanel);
        public const string HingedDoor = nameof(HingedDoor);
        public const string HingedWindow = nameof(HingedWindow);
        public const string HingedGate = nameof(HingedGate);
        public const string PivotedDoor = nameof(PivotedDoor);
        public const string SlidingDoor = nameof(SlidingDoor);
        public const string FoldingDoor = nameof(FoldingDoor);
        public const string Drawer = nameof(Drawer);
        public const string PresetId = nameof(PresetId);
    }

    /// <summary>
    /// The fade origins the animation places by corner, as PatternOptions.FadeOrigin names them
    /// (the same tokens its origin coordinates map to: top left, top right, bottom left, bottom right).
    /// </summary>
    internal static class AvailablePatternFades
    {
        public static string CenterLeft => bva.epy.nv();
        public static string CenterRight => bva.epy.nW();
        public static string BottomLeft => bva.epy.RE();
        public static string BottomRight => bva.epy.Rd();
    }
}
