/*
 * Holds the Curved Pattern window's saved values as plain settable properties with no logic of
 * their own: picked face references, created element ids, window position, pattern parameters and
 * the last modeless selection.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>
    /// Stores the state of the Curved Pattern window for persistence between runs
    /// </summary>
    public class CurvedPatternWindowState
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them at once; a setter
        /// can still replace either with null.
        /// </summary>
        public List<string> LastSelectedFaceStableRefs { get; set; } = new List<string>();
        public List<ElementId> CreatedElements { get; set; } = new List<ElementId>();
        /// <summary>
        /// Top and Left start at -1 rather than 0, and nothing here checks their range.
        /// </summary>
        public double WindowTop { get; set; } = -1;
        public double WindowLeft { get; set; } = -1;
        
        // Parameters persistence
        public int PatternTypeIndex { get; set; }
        public bool IsVoidMode { get; set; }
        public bool IsSolidMode { get; set; }
        public double SolidScale { get; set; }
        public double OpeningScale { get; set; }
        public double Thickness { get; set; }
        public bool EnableFading { get; set; }
        public int FadeOriginIndex { get; set; }
        public double FadeIntensity { get; set; }
        /// <summary>
        /// The fade angle is kept as text and is not parsed or validated in this class.
        /// </summary>
        public string FadeAngle { get; set; }
        public bool ReverseFade { get; set; }
        public bool RandomizeThickness { get; set; }
        public double RandomizeThicknessAmount { get; set; }

        // Modeless interaction state
        public ElementId LastSelectedWallId { get; set; }
        public string LastSelectedFaceStableRef { get; set; }
        public string SelectedMaterialId { get; set; }
        public string MaterialButtonText { get; set; }
    }
}
