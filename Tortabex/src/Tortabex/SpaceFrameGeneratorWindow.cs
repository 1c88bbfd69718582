using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>The Space frame tool's window: its frame settings and the frame solids they give.</summary>
    public partial class SpaceFrameGeneratorWindow
    {
        public sealed class FrameSettings
        {
            public string Pattern { get; set; } = SpaceFrameGenerator.PatternNames[0];
            public int U { get; set; } = 10;
            public int V { get; set; } = 10;
            public double LayerH { get; set; } = 3.0;
            public string ProfileType { get; set; } = PixyStrings.Rectangular;
            public double WidthFt { get; set; } = SpaceFrameGenerator.MmToFt(60);
            public double DepthFt { get; set; } = SpaceFrameGenerator.MmToFt(60);
            public double RadiusFt { get; set; } = SpaceFrameGenerator.MmToFt(30);
            public double OffsetFt { get; set; }
            public bool Mero { get; set; }
            public double MeroRadiusFt { get; set; } = SpaceFrameGenerator.MmToFt(80);
            public bool Panels { get; set; }
            public double PanelThicknessFt { get; set; } = SpaceFrameGenerator.MmToFt(20);
        }

        /// <summary>
        /// The frame the settings build on each face (members, nodes, panels), as the preview builds
        /// it. elements counts every solid; the list handed back stops at MaxMembersPerFace and
        /// capped says so.
        /// </summary>
        public static List<Solid> ComputeFrameSolids(IReadOnlyList<Face> faces, FrameSettings settings,
            out int elements, out bool capped)
        {
            var solids = new List<Solid>();
            elements = 0;
            foreach (Face face in faces)
            {
                var grid = SpaceFrameGenerator.GenerateUvGrid(face, settings.U, settings.V);
                var edges = SpaceFrameGenerator.GeneratePattern(settings.Pattern, grid, settings.U, settings.V, face, settings.LayerH);
                edges = SpaceFrameGenerator.CleanupNodes(SpaceFrameGenerator.ClipEdgesToFace(face, edges, 0));
                var built = SpaceFrameGenerator.BuildPreviewSolidsForFace(face, edges, grid, settings.U, settings.V,
                    settings.Pattern, settings.WidthFt, settings.DepthFt, settings.OffsetFt, settings.ProfileType,
                    settings.RadiusFt, settings.Mero, settings.MeroRadiusFt, settings.Panels, settings.PanelThicknessFt);
                elements += built.Count;
                solids.AddRange(built);
            }
            capped = solids.Count > SpaceFrameGenerator.MaxMembersPerFace;
            return capped ? solids.GetRange(0, SpaceFrameGenerator.MaxMembersPerFace) : solids;
        }
    }
}
