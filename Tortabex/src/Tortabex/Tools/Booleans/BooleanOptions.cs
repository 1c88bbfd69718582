using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Tortabex.Tools.Booleans
{
    /// <summary>
    /// User settings for one Boolean run.
    /// </summary>
    public sealed class BooleanOptions
    {
        /// <summary>
        /// Difference is the default operation.
        /// </summary>
        public BooleanOp Operation { get; set; } = BooleanOp.Difference;

        /// <summary>
        /// When true, the elements consumed by the operation remain in the model.
        /// </summary>
        public bool KeepOriginals { get; set; }

        public bool ExplodeDisjoint { get; set; }

        /// <summary>
        /// Tolerant mode is on unless the user turns it off.
        /// </summary>
        public bool TolerantMode { get; set; } = true;

        public CutDepthMode DepthMode { get; set; } = CutDepthMode.Fixed;

        /// <summary>
        /// Cut depth in feet.
        /// </summary>
        public double CutDepthFt { get; set; } = 3.0;

        /// <summary>
        /// Offset in feet, zero by default.
        /// </summary>
        public double CutOffsetFt { get; set; }

        public bool KeepBothHalves { get; set; }

        /// <summary>
        /// These operations act against tool elements, while CutByLines relies on lines.
        /// </summary>
        public bool NeedsToolElements => Operation is BooleanOp.Difference or BooleanOp.Intersect or BooleanOp.Split;

        public bool NeedsLines => Operation == BooleanOp.CutByLines;
    }

    /// <summary>
    /// The geometry one target produced. Inputs names the elements the run consumed for it;
    /// Solids are the resulting geometry.
    /// </summary>
    public sealed class BooleanOutput
    {
        public Element Source { get; set; }

        /// <summary>
        /// Element ids are held in a set, so adding one twice keeps a single entry.
        /// </summary>
        internal HashSet<ElementId> Inputs { get; } = new HashSet<ElementId>();

        public List<Solid> Solids { get; } = new List<Solid>();

        /// <summary>
        /// The Solids are an approximation rather than an exact result.
        /// </summary>
        internal bool Approximate { get; set; }
    }

    /// <summary>
    /// What the executor reports back: created element ids, per-operation failure and skip counts.
    /// LastError keeps the first failure's message.
    /// </summary>
    public sealed class BooleanResult
    {
        public List<ElementId> Created { get; } = new List<ElementId>();

        public int ElementsCreated { get; set; }

        public int OperationsFailed { get; set; }

        public int TargetsSkipped { get; set; }

        /// <summary>
        /// Number of results that were approximated as a mesh.
        /// </summary>
        public int MeshApproximated { get; set; }

        public string LastError { get; private set; }

        public void SetError(string error)
        {
            // Blank messages are ignored and only the first non-empty message is kept, so later
            // failures never overwrite it.
            if (!string.IsNullOrWhiteSpace(error) && string.IsNullOrEmpty(LastError))
            {
                LastError = error;
            }
        }
    }
}
