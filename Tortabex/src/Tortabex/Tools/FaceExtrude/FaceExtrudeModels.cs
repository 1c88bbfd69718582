using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Tortabex.Tools.FaceExtrude
{
    /// <summary>Settings for splitting, shaping and extruding picked faces.</summary>
    public sealed class FaceExtrudeOptions
    {
        public SegmentPattern Pattern { get; set; }
        /// <summary>
        /// Grid cell counts across and down the face; a value of 1 or less on both axes means the
        /// face is used whole.
        /// </summary>
        public int Horizontal { get; set; } = 6;
        public int Vertical { get; set; } = 4;
        public double GapFt { get; set; }
        public bool KeepPartialSegments { get; set; } = true;

        public bool OutlineEnabled { get; set; }
        /// <summary>
        /// Fraction of the original outline size to keep, for example 0.9 gives a shape 90% as
        /// large.
        /// </summary>
        public double OutlineScale { get; set; } = 0.9;
        public bool InsetEnabled { get; set; }
        public double InsetFt { get; set; }
        public bool RotateEnabled { get; set; }
        public double RotateDegrees { get; set; } = 15;
        public double SmoothRadiusFt { get; set; }

        public bool ExtrudeEnabled { get; set; } = true;
        public double DepthFt { get; set; } = 0.5;
        public bool FlipDirection { get; set; }
        public bool TiltEnabled { get; set; }
        public double TiltDegrees { get; set; } = 20;
        public SegmentCap Cap { get; set; }
        public double BevelFt { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        public bool ChamferEnabled { get; set; }
        public double ChamferFt { get; set; }
        public double ChamferHeightFt { get; set; }
        public bool ThinOutEnabled { get; set; }
        /// <summary>
        /// Fraction of segments to drop when thinning is on, for example 0.25 with 20 segments
        /// removes about 5.
        /// </summary>
        public double ThinOutFraction { get; set; } = 0.25;

        public VariationMode Variation { get; set; }
        public GradientOrigin Origin { get; set; }
        public double VariationAmount { get; set; } = 0.6;
        /// <summary>
        /// Default of 1 means no pinch is applied to the variation falloff.
        /// </summary>
        public double Pinch { get; set; } = 1;
        /// <summary>
        /// The same seed always reproduces the same random variation across runs.
        /// </summary>
        public int Seed { get; set; } = 1;
        public bool VaryDepth { get; set; } = true;
        public bool VarySize { get; set; }
        public bool VaryRotation { get; set; }
        public bool VaryTilt { get; set; }

        /// <summary>
        /// Lets the results be combined rather than kept as separate elements.
        /// </summary>
        public bool MergeResults { get; set; }

        /// <summary>True when the face is not split into a grid.</summary>
        public bool IsWholeFace => Horizontal <= 1 && Vertical <= 1;
    }

    /// <summary>
    /// One extruded piece produced from a picked face.
    /// </summary>
    public sealed class FaceExtrudeOutput
    {
        public ElementId SourceId { get; set; } = ElementId.InvalidElementId;
        public string SourceName { get; set; }
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public List<Solid> Solids { get; } = new List<Solid>();

        // ---- geometry diagnostics ----
        public double MaxFlatnessDeviationFt { get; set; }
        public int SegmentsConsidered { get; set; }
        public int SegmentsDropped { get; set; }

        /// <summary>The centerline/boundary curves actually extruded,
        /// after smoothing. Exposed for preview.</summary>
        public List<Curve> Curves { get; } = new List<Curve>();

        /// <summary>How many segments were partial and got trimmed rather
        /// than discarded (only meaningful with KeepPartialSegments on).</summary>
        public int SegmentsTrimmed { get; set; }

        /// <summary>Stable reference (Reference.ConvertToStableRepresentation)
        /// of the host face this output was extruded from.</summary>
        public string FaceStableRef { get; set; }

        /// <summary>
        /// Populated inside the assembly only, so callers cannot change which hosts and faces an
        /// output is tied to.
        /// </summary>
        internal List<ElementId> HostIds { get; } = new List<ElementId>();
        internal List<string> FaceKeys { get; } = new List<string>();
    }

    public sealed class FaceExtrudeResult
    {
        public int ElementsCreated { get; set; }
        public int SegmentsFailed { get; set; }
        public List<ElementId> Created { get; } = new List<ElementId>();
        public string LastError { get; private set; }

        /// <summary>Stores the first non-empty error only, so the first
        /// real failure is never overwritten.</summary>
        public void SetError(string error)
        {
            // Blank errors are ignored and a later error never replaces the first one recorded.
            if (string.IsNullOrWhiteSpace(error) || !string.IsNullOrEmpty(LastError)) return;
            LastError = error;
        }
    }
}
