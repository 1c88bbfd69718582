/*
 * Holds the generated hole and solid pieces plus readout fields. IsPanel is true exactly when
 * there is at least one hole.
 */
using System.Collections.Generic;

namespace Tortabex.PatternLab
{
    /// <summary>The realized pattern plus its readout values.</summary>
    public sealed class LabResult
    {
        public List<LabPiece> Holes = new List<LabPiece>();
        public List<LabPiece> Solids = new List<LabPiece>();
        public bool IsPanel
        {
            get { return Holes.Count > 0; }
        }
        public bool CellEnlarged;
        public int OmittedAtLimit;
        public double UsedCellFt;
        public string Warning;

        public List<System.ValueTuple<V2, V2>> SwatchLines = new List<System.ValueTuple<V2, V2>>();
        public List<LabPiece> PanelRegions;
    }
}
