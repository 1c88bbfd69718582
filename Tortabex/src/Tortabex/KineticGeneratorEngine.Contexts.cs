using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        // The fade drivers, in the order of KineticToolSettings' driver choice; their names are that
        // schema's hidden tokens (bva.epy), so the companion's choice finds its driver. Read on use,
        // so DriverNames (another piece) never sees them before they are set.
        internal static string UsualSun => bva.epy.Rf();
        internal static string UsualWind => bva.epy.nx();
        internal static string UsualRain => bva.epy.aBB();
        internal static string UsualTemp => bva.epy.aII();
        internal static string UsualNoise => bva.epy.aBb();
        internal static string UsualOccupancy => bva.epy.oZ();
        internal static string UsualUser => bva.epy.ox();
        internal static string UsualParameter => bva.epy.aBC();

        /// <summary>What a mesh batch needs to build its panels: the two materials, the options and the report it counts into.</summary>
        private struct MeshBuildState
        {
            public ElementId smid;
            public ElementId mmid;
            public KineticGeneratorOptions options;
            public KineticGenerationReport res;
        }

        /// <summary>
        /// The state a trimmed-triangle pass works in: the face's local frame, the trim mask and
        /// the tolerance, the triangles kept, the rings in order, and the counts of omitted
        /// triangles and trim checks.
        /// </summary>
        private sealed partial class Generation
        {
            internal PlanarBasis basis;
            internal Solid mask;
            internal double tolerance;
            internal int omitted;
            internal int checks;
            internal List<List<PatternLab.V2>> triangles = new();
            internal List<List<PatternLab.V2>> ordered = new();

            internal PatternLab.V2 ToLocal(XYZ p)
            {
                XYZ d = p - basis.Origin;
                return new PatternLab.V2(d.DotProduct(basis.UAxis), d.DotProduct(basis.VAxis));
            }
        }

        /// <summary>Whether two rings overlap: a vertex of one inside the other, or their edges crossing.</summary>
        private static bool RingsOverlap(List<PatternLab.V2> a, List<PatternLab.V2> b) =>
            a.Exists(v => PatternLab.Geo.PointInPolygon(v, b)) || b.Exists(v => PatternLab.Geo.PointInPolygon(v, a)) ||
            PatternLab.Geo.CrossesContour(a, b);

        /// <summary>A regular UV grid (origin, cell size) and the corner jitter that moves its points.</summary>
        private struct GridContext
        {
            public double uMin;
            public double vMin;
            public double cw;
            public double ch;
            public CornerJitter jitter;
        }
    }
}
