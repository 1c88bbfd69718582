namespace Tortabex.Tools.GeometryBender;

/// <summary>Messages of the bend path and map.</summary>
internal static class Tr
{
    internal const string BenderPathSelfIntersects = "The path crosses or touches itself.";
    internal const string BenderPointNotFinite = "A path point is not a finite position.";
    internal const string BenderPathNeedsTwoPoints = "The path needs at least two distinct points.";
    internal const string BenderPathFoldback = "The path turns back on itself.";
    internal const string BenderDistanceOutOfRange = "The distance lies outside the path.";
    internal const string BenderNonFiniteSettings = "A bend setting or the source frame is not a finite number.";
    internal const string BenderDegenerateSettings = "The bend settings leave nothing to bend: check the range, scales and intensity.";
    internal const string BenderNotRigid = "This bend is not a rigid move.";
    internal const string BenderNonFiniteMap = "The bend mapped a point to a non-finite position.";
}

/// <summary>Messages of the automatic bend frame.</summary>
internal static class Response
{
    internal const string m10 = "The selection has no geometry to bend.";
    internal const string m11 = "The selection has no length to bend along.";
}

/// <summary>Messages of the bend computation.</summary>
internal static class Strings
{
    internal const string BendNoOpenFile = "Nothing is selected to bend.";
    internal const string BendTooManySlices = "The bend would cut the model into too many pieces. Use fewer segments or a shorter path.";
    internal const string BendDegenerate = "Part of the bend folds flat at a sharp path corner.";
    internal const string BendNone = "nothing of the model lies on the path.";
    internal const string BendNote = "Bent by slicing the model along the path.";
}
