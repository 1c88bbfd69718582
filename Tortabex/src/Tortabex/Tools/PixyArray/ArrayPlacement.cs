using Autodesk.Revit.DB;

namespace Tortabex.Tools.PixyArray
{
    /// <summary>One copy's placement: offset, frame, rotation and scale.</summary>
    public sealed class ArrayPlacement
    {
        public XYZ Offset { get; set; } = XYZ.Zero;
        /// <summary>Full rotation/scale frame applied around the relocated source origin.</summary>
        internal Transform Frame { get; set; } = Transform.Identity;
        public double RotationRad { get; set; } = 0;
        public double Scale { get; set; } = 1.0;
        /// <summary>
        /// The placement that stands for the original element, not a new copy.
        /// </summary>
        public bool IsSource { get; set; } = false;
    }

    /// <summary>Commit summary. <see cref="LastError"/> keeps the first error reported.</summary>
    public sealed class ArrayResult
    {
        public int CopiesCreated { get; set; }
        public int CopiesFailed { get; set; }

        /// <summary>Number of copies whose scale was skipped.</summary>
        public int ScaleSkipped { get; set; }

        /// <summary>Number of converted copies.</summary>
        public int CopiesConverted { get; set; }
        public string LastError { get; set; }

        /// <summary>
        /// Blank messages are ignored, and later errors never overwrite the first, so the summary
        /// reports the earliest failure.
        /// </summary>
        public void SetError(string error)
        {
            if (string.IsNullOrWhiteSpace(error)) return;
            if (!string.IsNullOrEmpty(LastError)) return;
            LastError = error;
        }
    }
}
