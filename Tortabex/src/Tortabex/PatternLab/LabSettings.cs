using System;
using System.Collections.Generic;

namespace Tortabex.PatternLab
{
    /// <summary>Everything one Lab run needs. All distances feet; Y up.</summary>
    public sealed class LabSettings
    {
        /// <summary>
        /// Defaults give a 10 × 5 ft panel with 1 ft cells.
        /// </summary>
        public string Pattern = PatternLabCatalog.Names[0];
        public double Width = 10, Height = 5;      // rectangle W × H along local X/Y
        public double CellFt = 1.0;                // uniform cell size

        // Rib (bead) width.
        public double RibFt = 66.0 / 1000.0;
        public double Variation = 0.7;
        public int Seed = 7;

        public LabDriver Driver = LabDriver.Point;
        // The Driver origin as a 0–1 position over the rectangle (0.5,0.5 = center).
        public double DriverX = 0.5, DriverY = 0.5;
        public double DriverAngleDeg = 0;     // Line: direction (0 = along X)
        /// <summary>
        /// Expected in 0–1; each driver maps it to its own reach or width.
        /// </summary>
        public double DriverReach = 0.5;      // falloff reach / band width
        public bool Invert;                   // flip the density
        public string Text = bva.epy.ow();
        public string ImagePath;              // Image driver source

        public CustomPatternDefinition Custom;
        /// <summary>
        /// This is read by the pattern code, not by the field drivers.
        /// </summary>
        public double CustomFade;

        // The rectangle's outline, its own openings and its floor-datum lines
        // (wall coordinates, Y up).
        public List<V2> Outer;
        public List<List<V2>> Openings;
        public List<double> FloorLines;

        // true = solid fills, false = hole panel.
        public bool AsSolids = false;

        public int MaxPieces = 6000;

        public PatternCage Cage;
        internal double ShortCurveFt;

        public string OpenAreaZoning;
        public double[] OpenAreaTargets;

        /// <summary>The Shadows driver's density provider, supplied by the
        /// renderer. Null keeps the fake-shadow fallback.</summary>
        public Func<double, double, double> ShadowField;

        public bool LowDetail;

        public bool CoversOpenings => Pattern == bva.epy.zV();

        public string MotifGrid = bva.epy.ok();
        public string Motif = bva.epy.ol();
        public string MotifDrive = bva.epy.om();
    }
}
