namespace DalvaLia.Revit
{
    /// <summary>
    /// The knobs the user turns in the export options dialog. Plain data — the
    /// dialog edits it, <see cref="GlbExportSettings.Clone"/> snapshots it, and
    /// the queue hands a snapshot to whichever job should run with it.
    /// </summary>
    public sealed class GlbExportSettings
    {
        /// <summary>
        /// A fresh instance exports with these defaults: Draco compression, the Y-up flip, normals,
        /// recentring, colour materials, medium detail and links included.
        /// </summary>
        private GlbCompression compression = GlbCompression.Draco;
        private bool flipYz = true;
        private bool exportNormals = true;
        private bool relocateToOrigin = true;
        private GlbMaterialMode materialMode = GlbMaterialMode.Colors;
        private double uvScaleU = 1.0;
        private double uvScaleV = 1.0;
        private bool uvSquareTiles = true;
        private GlbDetail detail = GlbDetail.Medium;
        private bool includeLinks = true;

        /// <summary>
        /// Only GlbFormat.Gltf selects the text form when saving. Every other value writes GLB.
        /// </summary>
        public GlbFormat Format { get; set; }

        public GlbCompression Compression
        {
            get => compression;
            set => compression = value;
        }

        /// <summary>Revit is Z-up; glTF is Y-up. On means the file opens the way
        /// the building sits in Revit instead of lying on its back in Blender.</summary>
        public bool FlipYz
        {
            get => flipYz;
            set => flipYz = value;
        }

        public bool ExportNormals
        {
            get => exportNormals;
            set => exportNormals = value;
        }

        /// <summary>Centre the export on its own world bounding box, so the origin
        /// sits under the model instead of near Revit's project origin.</summary>
        public bool RelocateToOrigin
        {
            get => relocateToOrigin;
            set => relocateToOrigin = value;
        }

        public GlbUnit Unit { get; set; }

        public GlbMaterialMode MaterialMode
        {
            get => materialMode;
            set => materialMode = value;
        }

        // --- global UV override. Default is identity: what you export is what
        //     shows in the views. ---

        public bool UvOverrideScale { get; set; }
        public double UvScaleU { get => uvScaleU; set => uvScaleU = value; }
        public double UvScaleV { get => uvScaleV; set => uvScaleV = value; }
        public double UvOffsetU { get; set; }
        public double UvOffsetV { get; set; }
        public double UvRotationDegrees { get; set; }
        public bool UvFlipV { get; set; }
        public bool UvSquareTiles { get => uvSquareTiles; set => uvSquareTiles = value; }

        /// <summary>Tessellation fineness. Higher means more triangles per fitting.</summary>
        public GlbDetail Detail { get => detail; set => detail = value; }

        /// <summary>One record per element instead of merged geometry.
        /// <see cref="ExportProperties"/> carries each element's parameters and
        /// needs this split.</summary>
        public bool SplitByElement { get; set; }
        /// <summary>
        /// Normalise turns SplitByElement on whenever this is set, whatever the dialog left it at.
        /// </summary>
        public bool ExportProperties { get; set; }

        public bool IncludeLinks { get => includeLinks; set => includeLinks = value; }

        /// <summary>A copy whose changes do not reach the settings it came from.</summary>
        public GlbExportSettings Clone() => (GlbExportSettings)MemberwiseClone();

        /// <summary>The scale factor applied on top of Revit's internal foot units.</summary>
        public double UnitScale
        {
            get
            {
                // The factor converts from feet, so 10 ft at Millimeters gives 10 × 304.8 = 3048.
                // A unit not listed here falls back to the metre factor.
                switch (Unit)
                {
                    case GlbUnit.Meters: return 0.3048;
                    case GlbUnit.Centimeters: return 30.48;
                    case GlbUnit.Millimeters: return 304.8;
                    case GlbUnit.Feet: return 1.0;
                    case GlbUnit.Inches: return 12.0;
                    default: return 0.3048;
                }
            }
        }

        /// <summary>Cheap sanity pass before an export run: keep a malformed
        /// number out of the exporter and make invalid combinations well-defined
        /// rather than exotic.</summary>
        public void Normalise()
        {
            // A scale of zero, a negative scale or NaN falls back to identity 1.0, so -2 becomes
            // 1.0. Offsets and rotation only have to be finite, so their sign is kept.
            if (double.IsNaN(UvScaleU) || UvScaleU <= 0) UvScaleU = 1.0;
            if (double.IsNaN(UvScaleV) || UvScaleV <= 0) UvScaleV = 1.0;
            if (double.IsNaN(UvOffsetU) || double.IsInfinity(UvOffsetU)) UvOffsetU = 0.0;
            if (double.IsNaN(UvOffsetV) || double.IsInfinity(UvOffsetV)) UvOffsetV = 0.0;
            if (double.IsNaN(UvRotationDegrees) || double.IsInfinity(UvRotationDegrees)) UvRotationDegrees = 0.0;

            // Properties are per element, so they need the split path.
            if (ExportProperties && !SplitByElement) SplitByElement = true;
        }
    }
}
