namespace Tortabex
{
    /// <summary>
    /// Результат заливки поверхности элементами: сколько элементов создано, сколько пропущено,
    /// а также факт незаполненного материала и сработавшего минимума толщины.
    /// </summary>
    public class SurfacePatternResult
    {
        /// <summary>
        /// Counts of created elements and skipped pieces from one surface fill.
        /// </summary>
        public int CreatedElementCount { get; set; }
        public int SkippedPieceCount { get; set; }
        /// <summary>
        /// Flags that the fill finished but material or thickness did not come out as requested.
        /// </summary>
        public bool MaterialAssignmentFailed { get; set; }
        public bool ThicknessClampedToMinimum { get; set; }
    }
}
