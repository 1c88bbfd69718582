namespace Tortabex.Tools.PathArray
{
    /// <summary>
    /// How copies are spaced along a path: by a distance in metres or by a count, and whether
    /// each copy turns with the path's tangent.
    /// </summary>
    public class PathCopySettings
    {
        public bool UseDistanceMode { get; set; }
        public double DistanceValue { get; set; }
        public int AmountValue { get; set; }
        public bool CopyRotation { get; set; }
    }
}
