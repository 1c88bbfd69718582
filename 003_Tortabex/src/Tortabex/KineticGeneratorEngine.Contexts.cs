using Autodesk.Revit.DB;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        /// <summary>What a mesh batch needs to build its panels: the two materials, the options and the report it counts into.</summary>
        private struct MeshBuildState
        {
            public ElementId smid;
            public ElementId mmid;
            public KineticGeneratorOptions options;
            public KineticGenerationReport res;
        }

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
