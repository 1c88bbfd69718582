using System.Collections.Generic;

namespace Tortabex.PatternLab
{
    /// <summary>
    /// One curve: an outer boundary plus optional inner-loop boundaries.
    /// A simple piece has no inner loops.
    /// </summary>
    public sealed class LabPiece
    {
        /// <summary>
        /// Points are in the same panel coordinates as the settings, Y up.
        /// </summary>
        public List<V2> Pts;                                   // outer boundary
        public List<List<V2>> InnerLoops;                      // nested loops
        public double Depth = 1.0;                             // depth 0–1
        public int Layer;
        /// <summary>
        /// InnerLoops stays null here, which marks a simple piece.
        /// </summary>
        public LabPiece(List<V2> pts, double depth = 1, int layer = 0)
        { Pts = pts; Depth = depth; Layer = layer; }
    }
}
