/*
 * Holds the saved settings of a straight-pattern window as plain get/set properties: the lab state
 * as a JSON string, wall and pattern options, fading, randomization, the chosen material, saved
 * face selections and the window position.
 */
using System.Collections.Generic;

namespace Tortabex
{
    public class StraightPatternWindowState
    {
        /// <summary>
        /// The lab state stays an opaque string here, so this class does not depend on its layout.
        /// </summary>
        public string LabStateJson { get; set; }
        public string LastWallId { get; set; }
        public string PatternType { get; set; }
        public double Scale { get; set; }
        public string SpacingOrRotation { get; set; }
        public double WallThickness { get; set; }
        public bool PreferFamily { get; set; }
        public bool CreateHoles { get; set; }

        public bool EnableFading { get; set; }
        public int FadeOriginIndex { get; set; }
        public double FadeIntensity { get; set; }
        public string FadeAngle { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a fresh instance can be enumerated straight
        /// away.
        /// </summary>
        public List<SelectionStateItem> SavedSelections { get; set; } = new List<SelectionStateItem>();

        public bool RandomizePattern { get; set; }
        public double RandomizationStrength { get; set; }
        public bool RandomizeThickness { get; set; }
        public double ThicknessRandomizationStrength { get; set; }
        public string SelectedMaterialId { get; set; }
        public string MaterialButtonText { get; set; }
        /// <summary>
        /// Top and left start at -1 rather than the 0 the other numeric properties default to.
        /// </summary>
        public double WindowTop { get; set; } = -1;
        public double WindowLeft { get; set; } = -1;
    }

    /// <summary>
    /// A saved selection: a host element id and a stable reference to one of
    /// its faces.
    /// </summary>
    public class SelectionStateItem
    {
        public string HostElementId { get; set; }
        public string FaceStableRef { get; set; }
    }
}
