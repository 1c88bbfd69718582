/*
 * A mutable settings object for one pattern run. It holds the shape name, geometric sizes, fade
 * and randomisation inputs, lab drawing and soft relief parameters, and run data such as the Revit
 * element, wall ids and material. Nearly every member is a get/set over a backing field with its
 * own default. A few members are aliases that read and write another property, so setting either
 * changes both. CloneForFace gives each face its own copy, but the copy is shallow, so
 * reference-typed members stay shared with the original. IsNativeDrawing and CustomPattern parse
 * LabCustomJson again on every read.
 */
using Autodesk.Revit.DB;

namespace Tortabex
{
    public class PatternOptions
    {
        // ==================== شکل و الگو ====================
        private string _patternType = bva.epy.NN();

        public string PatternType
        {
            get { return _patternType; }
            set { _patternType = value; }
        }

        // ==================== پارامترهای هندسی ====================
        private double _scale = 1.0; // مقیاس
        /// <summary>
        /// HoleSize returns this same value, so changing the scale also changes the explorer's hole
        /// size.
        /// </summary>
        public double Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        private double _spacing = 10.0; // فاصله
        public double Spacing
        {
            get { return _spacing; }
            set { _spacing = value; }
        }

        private double _rotationAngle = 0.0; // زاویه چرخش (درجه)
        public double RotationAngle
        {
            get { return _rotationAngle; }
            set { _rotationAngle = value; }
        }

        private double _wallThickness = 0.2; // ضخامت دیوار (فوت)
        public double WallThickness
        {
            get { return _wallThickness; }
            set { _wallThickness = value; }
        }

        private double _margin = 5.0; // حاشیه (فوت)
        public double Margin
        {
            get { return _margin; }
            set { _margin = value; }
        }

        // ==================== تنظیمات اجرا ====================
        private bool _preferFamily = false;
        public bool PreferFamily
        {
            get { return _preferFamily; }
            set { _preferFamily = value; }
        }

        private bool _createHoles = false;
        public bool CreateHoles
        {
            get { return _createHoles; }
            set { _createHoles = value; }
        }

        private bool _enableFading = false;
        /// <summary>
        /// FadeEnabled reads and writes this flag, so both names always agree.
        /// </summary>
        public bool EnableFading
        {
            get { return _enableFading; }
            set { _enableFading = value; }
        }

        private double _fadeOriginX = 0.5;
        /// <summary>
        /// FadeOriginX and FadeOriginY are also read and written as one named position through
        /// FadeOrigin. The default pair (0.5, 0.5) matches none of the six named pairs in
        /// GetFadeOriginString, so it reads back as the fallback name.
        /// </summary>
        public double FadeOriginX
        {
            get { return _fadeOriginX; }
            set { _fadeOriginX = value; }
        }

        private double _fadeOriginY = 0.5;
        public double FadeOriginY
        {
            get { return _fadeOriginY; }
            set { _fadeOriginY = value; }
        }

        private double _fadeRadius = 0.3;
        /// <summary>
        /// FadeIntensity is an alias for this value; writing either one changes both.
        /// </summary>
        public double FadeRadius
        {
            get { return _fadeRadius; }
            set { _fadeRadius = value; }
        }

        private double _fadeAngle = 0.0;
        public double FadeAngle
        {
            get { return _fadeAngle; }
            set { _fadeAngle = value; }
        }

        private bool _fadeReverse = false;
        public bool FadeReverse
        {
            get { return _fadeReverse; }
            set { _fadeReverse = value; }
        }

        private string _openAreaZoning;
        /// <summary>
        /// Null until assigned; no default is given here.
        /// </summary>
        public string OpenAreaZoning
        {
            get { return _openAreaZoning; }
            set { _openAreaZoning = value; }
        }

        private double[] _openAreaTargets;
        /// <summary>
        /// Null by default. Because CloneForFace copies only the array reference, changing an
        /// element through a face copy also changes it in the original options.
        /// </summary>
        public double[] OpenAreaTargets
        {
            get { return _openAreaTargets; }
            set { _openAreaTargets = value; }
        }

        // ==================== تنظیمات Voronoi ====================
        private int _seed = 42;
        public int Seed
        {
            get { return _seed; }
            set { _seed = value; }
        }

        private bool _randomizePattern = false;
        public bool RandomizePattern
        {
            get { return _randomizePattern; }
            set { _randomizePattern = value; }
        }

        private double _randomizationStrength = 0.5;
        public double RandomizationStrength
        {
            get { return _randomizationStrength; }
            set { _randomizationStrength = value; }
        }

        private bool _randomizeThickness = false;
        public bool RandomizeThickness
        {
            get { return _randomizeThickness; }
            set { _randomizeThickness = value; }
        }

        private double _thicknessRandomizationStrength = 1.0;
        public double ThicknessRandomizationStrength
        {
            get { return _thicknessRandomizationStrength; }
            set { _thicknessRandomizationStrength = value; }
        }

        // ==================== داده‌های اجرا ====================
        private Element _element;
        /// <summary>
        /// Null until a caller assigns it. Face copies point at the same Element object as the
        /// original.
        /// </summary>
        public Element Element
        {
            get { return _element; }
            set { _element = value; }
        }

        private string _wallId;
        public string WallId
        {
            get { return _wallId; }
            set { _wallId = value; }
        }

        private ElementId _materialId = ElementId.InvalidElementId;
        /// <summary>
        /// Starts as InvalidElementId rather than null, so comparing against InvalidElementId shows
        /// whether a material has been chosen.
        /// </summary>
        public ElementId MaterialId
        {
            get { return _materialId; }
            set { _materialId = value; }
        }

        private string _lastWallId;
        /// <summary>
        /// Stored beside WallId as a separate field; nothing in this class copies one into the
        /// other.
        /// </summary>
        public string LastWallId
        {
            get { return _lastWallId; }
            set { _lastWallId = value; }
        }

        /// <summary>
        /// MemberwiseClone copies every field, including the hidden backing fields of the
        /// auto-properties below. Numbers, flags and strings become independent per copy. Element,
        /// MaterialId, OpenAreaTargets and PreparedDrawing are references, so the copy shares those
        /// objects with the original.
        /// </summary>
        public PatternOptions CloneForFace()
        {
            return (PatternOptions)MemberwiseClone();
        }

        private double _labCellCm = 30.0;
        public double LabCellCm
        {
            get { return _labCellCm; }
            set { _labCellCm = value; }
        }

        private double _labRibCm = 2.0;
        public double LabRibCm
        {
            get { return _labRibCm; }
            set { _labRibCm = value; }
        }

        private double _labVariation = 70.0;
        public double LabVariation
        {
            get { return _labVariation; }
            set { _labVariation = value; }
        }

        private string _labDriver = bva.epy.Rf();
        public string LabDriver
        {
            get { return _labDriver; }
            set { _labDriver = value; }
        }

        private double _labDriverX = 35.0;
        public double LabDriverX
        {
            get { return _labDriverX; }
            set { _labDriverX = value; }
        }

        private double _labDriverY = 50.0;
        public double LabDriverY
        {
            get { return _labDriverY; }
            set { _labDriverY = value; }
        }

        private double _labDriverAngle = 0.0;
        public double LabDriverAngle
        {
            get { return _labDriverAngle; }
            set { _labDriverAngle = value; }
        }

        private double _labDriverReach = 50.0;
        public double LabDriverReach
        {
            get { return _labDriverReach; }
            set { _labDriverReach = value; }
        }

        private double _labCustomFade = 0.0;
        public double LabCustomFade
        {
            get { return _labCustomFade; }
            set { _labCustomFade = value; }
        }

        private string _labText = bva.epy.ow();
        public string LabText
        {
            get { return _labText; }
            set { _labText = value; }
        }

        private string _labImagePath;
        public string LabImagePath
        {
            get { return _labImagePath; }
            set { _labImagePath = value; }
        }

        private bool _labInvert;
        public bool LabInvert
        {
            get { return _labInvert; }
            set { _labInvert = value; }
        }

        private double _labDepthCm = 15.0;
        public double LabDepthCm
        {
            get { return _labDepthCm; }
            set { _labDepthCm = value; }
        }

        private int _labSeed = 7;
        public int LabSeed
        {
            get { return _labSeed; }
            set { _labSeed = value; }
        }

        private string _cageData;
        public string CageData
        {
            get { return _cageData; }
            set { _cageData = value; }
        }

        private string _labMotifGrid = bva.epy.ok();
        public string LabMotifGrid
        {
            get { return _labMotifGrid; }
            set { _labMotifGrid = value; }
        }

        private string _labMotif = bva.epy.ol();
        public string LabMotif
        {
            get { return _labMotif; }
            set { _labMotif = value; }
        }

        private string _labMotifDrive = bva.epy.om();
        public string LabMotifDrive
        {
            get { return _labMotifDrive; }
            set { _labMotifDrive = value; }
        }

        private string _labCustomJson = null;
        /// <summary>
        /// Null by default. CustomPattern and IsNativeDrawing both parse this text on each read, so
        /// they always reflect its current value.
        /// </summary>
        public string LabCustomJson
        {
            get { return _labCustomJson; }
            set { _labCustomJson = value; }
        }

        private PatternLab.LabResult _preparedDrawing;
        /// <summary>
        /// Internal and null until set. Face copies made by CloneForFace share the same LabResult
        /// object.
        /// </summary>
        internal PatternLab.LabResult PreparedDrawing
        {
            get { return _preparedDrawing; }
            set { _preparedDrawing = value; }
        }

        /// <summary>
        /// For a PatternType that the catalog does not call custom, the result is always false. For
        /// a custom type, the result is true if a prepared drawing is present, or if the parsed
        /// definition has NativeLines set. When Parse returns null, the ?. and ?? make that case
        /// false rather than throwing.
        /// </summary>
        internal bool IsNativeDrawing =>
            PatternLab.PatternLabCatalog.IsCustom(PatternType)
                ? (PreparedDrawing != null ||
                   (PatternLab.CustomPatternDefinition.Parse(LabCustomJson)?.NativeLines ?? false))
                : false;

        private string _depthStyle = bva.epy.pR();
        public string DepthStyle
        {
            get { return _depthStyle; }
            set { _depthStyle = value; }
        }

        private double _softDepthCm = 15.0;
        public double SoftDepthCm
        {
            get { return _softDepthCm; }
            set { _softDepthCm = value; }
        }

        private double _softRoundCm = 6.0;
        public double SoftRoundCm
        {
            get { return _softRoundCm; }
            set { _softRoundCm = value; }
        }

        private double _softGapCm = 20.0;
        public double SoftGapCm
        {
            get { return _softGapCm; }
            set { _softGapCm = value; }
        }

        private int _softDetail = 1;
        public int SoftDetail
        {
            get { return _softDetail; }
            set { _softDetail = value; }
        }

        private int _softFlutes;
        public int SoftFlutes
        {
            get { return _softFlutes; }
            set { _softFlutes = value; }
        }

        private double _softFluteCm = 4.0;
        public double SoftFluteCm
        {
            get { return _softFluteCm; }
            set { _softFluteCm = value; }
        }

        private string _softTile = bva.epy.cD();
        public string SoftTile
        {
            get { return _softTile; }
            set { _softTile = value; }
        }

        private double _softJointCm = 1.5;
        public double SoftJointCm
        {
            get { return _softJointCm; }
            set { _softJointCm = value; }
        }

        private bool _softEdges;
        public bool SoftEdges
        {
            get { return _softEdges; }
            set { _softEdges = value; }
        }

        private double _edgeRoundness = 0.6;
        public double EdgeRoundness
        {
            get { return _edgeRoundness; }
            set { _edgeRoundness = value; }
        }

        private double _edgeSoftness = 1.0;
        public double EdgeSoftness
        {
            get { return _edgeSoftness; }
            set { _edgeSoftness = value; }
        }

        // ==================== aliases ====================
        public bool FadeEnabled
        {
            get { return EnableFading; }
            set { EnableFading = value; }
        }

        /// <summary>The custom drawing as a definition: LabCustomJson read and written as one.</summary>
        public PatternLab.CustomPatternDefinition CustomPattern
        {
            // Each get parses LabCustomJson again. Setting null stores null in LabCustomJson,
            // because value?.ToJson() yields null.
            get { return PatternLab.CustomPatternDefinition.Parse(LabCustomJson); }
            set { LabCustomJson = value?.ToJson(); }
        }

        /// <summary>A copy for one face: CloneForFace under the name the live preview calls.</summary>
        public PatternOptions Clone() => CloneForFace();

        /// <summary>The pattern's name as the explorer reads it: PatternType under another name.</summary>
        public string Pattern => PatternType;

        /// <summary>The hole size of an explorer layout: the scale under another name.</summary>
        public double HoleSize => Scale;

        // Circle layout inputs of the explorer; zero leaves each at the layout's own default.
        public double HoleBias { get; set; }
        /// <summary>
        /// These auto-properties default to zero and are carried into face copies like every other
        /// field.
        /// </summary>
        public double DistanceBetweenCircles { get; set; }
        public double StarburstCenterLift { get; set; }

        // Fade animation inputs. A zero thickness keeps the pattern's own thickness; a centre
        // power of 1 orders pieces by plain distance from the origin.
        public string FadeStyle { get; set; } = string.Empty;
        /// <summary>
        /// FadeStyle starts as an empty string rather than null, so callers can compare or trim it
        /// without a null check.
        /// </summary>
        public double FadeThicknessCm { get; set; }
        public double FadeOpacityMin { get; set; }
        public double FadeCenterPower { get; set; } = 1.0;
        public bool FadeDoors { get; set; }
        public bool FadeGlobalRange { get; set; }

        // Soft relief animation inputs: the relief depth scale and the fade feather in cells.
        public double SoftDepthScale { get; set; } = 1.0;
        public double SoftFadeCells { get; set; }

        /// <summary>
        /// The name is worked out from FadeOriginX and FadeOriginY on every read and written back
        /// into them on every set. Because several names map to the same pair, the name read back
        /// can differ from the one written. For example, setting the name compared against RE()
        /// stores (0, 0), which then reads back as the nv() name.
        /// </summary>
        public string FadeOrigin
        {
            get { return GetFadeOriginString(); }
            set { SetFadeOriginFromString(value); }
        }

        public double FadeIntensity
        {
            get { return FadeRadius; }
            set { FadeRadius = value; }
        }

        /// <summary>
        /// Checks run top to bottom with exact double equality, and the first match wins. Only six
        /// exact pairs produce a named position. For example, X = 1.0 and Y = 0.5 returns the nX()
        /// name. A pair set directly to nearby values, such as 0.49, falls through to the last
        /// return, as does the default (0.5, 0.5). Pairs written by SetFadeOriginFromString are
        /// exact literals, so a name set through FadeOrigin maps back to a named pair.
        /// </summary>
        private string GetFadeOriginString()
        {
            if (FadeOriginX == 0.0 && FadeOriginY == 0.0) return bva.epy.nv();
            if (FadeOriginX == 1.0 && FadeOriginY == 0.0) return bva.epy.nW();
            if (FadeOriginX == 0.5 && FadeOriginY == 0.0) return bva.epy.nw();
            if (FadeOriginX == 1.0 && FadeOriginY == 0.5) return bva.epy.nX();
            if (FadeOriginX == -1.0 && FadeOriginY == 0.5) return bva.epy.nx();
            if (FadeOriginX == -1.0 && FadeOriginY == -1.0) return bva.epy.nY();
            return bva.epy.nV();
        }

        /// <summary>
        /// Each branch accepts one or more names for the same position and writes both coordinates
        /// together. Any value that matches none of the names resets the origin to (0.5, 0.5).
        /// </summary>
        private void SetFadeOriginFromString(string value)
        {
            if (value == bva.epy.nv() || value == bva.epy.RE() || value == bva.epy.Re())
            {
                FadeOriginX = 0.0; FadeOriginY = 0.0;
            }
            else if (value == bva.epy.nW() || value == bva.epy.Rd() || value == bva.epy.RF())
            {
                FadeOriginX = 1.0; FadeOriginY = 0.0;
            }
            else if (value == bva.epy.nw())
            {
                FadeOriginX = 0.5; FadeOriginY = 0.0;
            }
            else if (value == bva.epy.nX())
            {
                FadeOriginX = 1.0; FadeOriginY = 0.5;
            }
            else if (value == bva.epy.nx() || value == bva.epy.OU() || value == bva.epy.Ou())
            {
                FadeOriginX = -1.0; FadeOriginY = 0.5;
            }
            else if (value == bva.epy.nY() || value == bva.epy.OV())
            {
                FadeOriginX = -1.0; FadeOriginY = -1.0;
            }
            else
            {
                // This fallback pair is also the field default. It maps back to the fallback name,
                // so an unrecognised name reads back as that name.
                FadeOriginX = 0.5; FadeOriginY = 0.5;
            }
        }
    }
}
