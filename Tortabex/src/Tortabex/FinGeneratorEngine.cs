using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.PatternLab;

namespace Tortabex;

/// <summary>
/// The fin generator: lays fins out along the run of each painted surface (spacing, margins, the
/// generating-area height profile, rotation presets, twist, size ramp, sway, relief, sun tracking
/// and the cage), builds each fin as a lofted solid from its sections, and writes them as owned
/// Generic Models. <see cref="FinSketch"/> draws the same layout in two dimensions.
/// </summary>
internal static partial class FinGeneratorEngine
{
    public const string ScatteredRotationPreset = "Scattered";
    public static readonly string[] RotationPresets = { "None", "Linear", "Wave", "Alternating", ScatteredRotationPreset };

    public static double CmToFeet(double cm) => cm / 30.48;

    /// <summary>Fins of the given width that fit in the run at the given pitch (centre to centre).</summary>
    public static int CandidateCount(double run, double width, double pitch)
    {
        if (!(run > 0) || !(width >= 0) || !(pitch > 0) || width > run) return 0;
        return (int)Math.Min(100000, Math.Floor((run - width) / pitch + 1e-9)) + 1;
    }

    public static List<FinGeneratorControlHandle> OrderedHandles(IEnumerable<FinGeneratorControlHandle> handles) =>
        handles?.Where(h => h != null).OrderBy(h => h.Position).ToList() ?? new List<FinGeneratorControlHandle>();

    /// <summary>A handle value at position t (0..1), straight between handles and flat beyond the ends.</summary>
    public static double SampleCurve(List<FinGeneratorControlHandle> handles, double t, Func<FinGeneratorControlHandle, double> value)
    {
        if (handles == null || handles.Count == 0) return 0.5;
        if (t <= handles[0].Position) return value(handles[0]);
        for (int i = 1; i < handles.Count; i++)
        {
            if (t > handles[i].Position) continue;
            double span = handles[i].Position - handles[i - 1].Position;
            double f = span > 1e-12 ? (t - handles[i - 1].Position) / span : 1;
            return value(handles[i - 1]) + (value(handles[i]) - value(handles[i - 1])) * f;
        }
        return value(handles[handles.Count - 1]);
    }

    public static double ClampAngle(double deg) => double.IsFinite(deg) ? Math.Max(-180, Math.Min(180, deg)) : 0;

    public static double ClampScale(double scale) => double.IsFinite(scale) ? Math.Max(0.05, Math.Min(10, scale)) : 1;

    /// <summary>
    /// The sway amplitude in feet: the option, held under half the gap so neighbouring fins never
    /// touch, and 0 below the smallest curve Revit keeps.
    /// </summary>
    public static double SwayAmplitudeFt(FinGeneratorOptions o, double runFt, double gapFt, double minCurveFt)
    {
        double amplitude = CmToFeet(Math.Max(0, o?.SwayAmplitudeCm ?? 0));
        amplitude = Math.Min(amplitude, Math.Max(0, gapFt / 2 - minCurveFt));
        amplitude = Math.Min(amplitude, Math.Max(0, runFt / 4));
        return amplitude < minCurveFt ? 0 : amplitude;
    }

    /// <summary>Rotation of fin i of count under a preset, in degrees within ±maxAngle.</summary>
    public static double CalculatePresetRotationOffset(int i, int count, string preset, double maxAngle, int seed)
    {
        double t = count > 1 ? (double)i / (count - 1) : 0;
        switch (preset)
        {
            case "Linear": return maxAngle * t;
            case "Wave": return maxAngle * Math.Sin(2 * Math.PI * t);
            case "Alternating": return i % 2 == 0 ? maxAngle : -maxAngle;
            case ScatteredRotationPreset:
                // The same fin and seed always give the same angle.
                return maxAngle * (2 * new Random(unchecked(seed * 7919 + i * 104729)).NextDouble() - 1);
            default: return 0;
        }
    }

    /// <summary>How fin coordinates meet the cage's unit square: transposed when the run goes up the face.</summary>
    public sealed class FinCageFrame
    {
        public bool Transposed;

        internal (double x, double y) ToCage(double lane, double along) => Transposed ? (along, lane) : (lane, along);
        internal (double lane, double along) FromCage((double x, double y) p) => Transposed ? (p.y, p.x) : (p.x, p.y);
    }

    /// <summary>
    /// One fin carried through the cage: whether its lane is freed, its bent length, how far its
    /// root moved inward, and its sideways shift along the length.
    /// </summary>
    public sealed class FinCageBend
    {
        private const int Samples = 17;
        public bool Freed;
        public double HeightFt;
        public double InwardFt;
        private double[] _lateralFt = new double[Samples];

        public static FinCageBend Of(PatternCage cage, FinCageFrame frame, double laneUnit, double startUnit, double endUnit,
            double runFt, double heightFt, List<List<(double x, double y)>> freedAreas)
        {
            var bend = new FinCageBend();
            var root = frame.ToCage(laneUnit, startUnit);
            if (freedAreas != null && freedAreas.Any(area => Inside(area, root)))
            {
                bend.Freed = true;
                return bend;
            }
            double direction = Math.Sign(endUnit - startUnit);
            var warped = new (double lane, double along)[Samples];
            for (int k = 0; k < Samples; k++)
            {
                double along = startUnit + (endUnit - startUnit) * k / (Samples - 1);
                var (x, y) = frame.ToCage(laneUnit, along);
                warped[k] = frame.FromCage(cage.Map(x, y));
                bend._lateralFt[k] = (warped[k].lane - laneUnit) * runFt;
            }
            bend.HeightFt = Math.Abs(warped[Samples - 1].along - warped[0].along) * heightFt;
            bend.InwardFt = (warped[0].along - startUnit) * direction * heightFt;
            return bend;
        }

        /// <summary>Sideways shift in feet at a distance along the bent fin.</summary>
        public double LateralFt(double distanceFt)
        {
            double f = HeightFt > 1e-12 ? Math.Max(0, Math.Min(1, distanceFt / HeightFt)) * (Samples - 1) : 0;
            int k = Math.Min(Samples - 2, (int)f);
            return _lateralFt[k] + (_lateralFt[k + 1] - _lateralFt[k]) * (f - k);
        }

        private static bool Inside(List<(double x, double y)> polygon, (double x, double y) p)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                if ((polygon[i].y > p.y) != (polygon[j].y > p.y)
                    && p.x < (polygon[j].x - polygon[i].x) * (p.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
                    inside = !inside;
            return inside;
        }
    }

    /// <summary>A fin's sideways wave along its length, with the cage's bend carried in it.</summary>
    public sealed class FinSway
    {
        public double AmplitudeFt;
        public double CyclesPerFt;
        public double PhaseCycles;
        public double StartFt;
        public FinCageBend Bend;

        public double OffsetFt(double distanceFt) =>
            AmplitudeFt * Math.Sin(2 * Math.PI * (CyclesPerFt * (StartFt + distanceFt) + PhaseCycles))
            + (Bend?.LateralFt(distanceFt) ?? 0);
    }

    /// <summary>A fin's own shape: its section style and, with relief, its half-width along its length.</summary>
    public sealed class FinShape
    {
        public string Profile;
        public int Sections = 9;
        public Func<double, double> HalfWidthAt;

        /// <summary>The shape of the fin at ordinal (0..1 along the run), or null for a plain flat fin.</summary>
        public static FinShape For(FinGeneratorOptions o, double ordinal, double lengthFt, double heightFt, double widthScale, double minCurveFt)
        {
            bool relief = o.Relief != null && o.Relief.Enabled;
            string profile = string.IsNullOrEmpty(o.Profile) ? "Flat" : o.Profile;
            if (!relief && profile == "Flat") return null;
            var shape = new FinShape { Profile = profile };
            if (relief)
            {
                var settings = o.Relief;
                // About one section per 1/24 of the face height, 9 to 33 in all.
                shape.Sections = Math.Max(9, Math.Min(33, (int)Math.Ceiling(24 * lengthFt / Math.Max(heightFt, 1e-9)) + 1));
                shape.HalfWidthAt = t => Math.Max(minCurveFt, FinRelief.WidthFt(settings, t, ordinal) * widthScale / 2);
            }
            return shape;
        }
    }

    /// <summary>One built fin, as the animation and the fabrication pack read it.</summary>
    public sealed class FinPanelInfo
    {
        public int Slot;
        /// <summary>Centre of the fin's root edge on the wall.</summary>
        public XYZ EdgeCenter;
        /// <summary>Along the run, in the wall.</summary>
        public XYZ WidthAxis;
        /// <summary>From the root towards the tip, in the wall.</summary>
        public XYZ HeightAxis;
        /// <summary>Out of the wall.</summary>
        public XYZ Normal;
        public FinShape Shape;
        public FinSway Sway;
        public double RotationRad;
        public double TwistRad;
        public double NormalizedPos;
        public double HeightFt;
        public double DepthFt;
        public double WidthFt;
        public bool AnchorFromTop;
    }

    /// <summary>
    /// The outline of a fin section: width across wAxis (±halfWidth), depth along dAxis (0..depth),
    /// shaped by the profile (Flat, Arch, Cupped or Teardrop).
    /// </summary>
    public static List<XYZ> SectionLocal(XYZ wAxis, XYZ dAxis, double halfWidth, double depth, string profile)
    {
        var points = new List<(double w, double d)>();
        const int n = 8;
        double S(int k) => -halfWidth + 2 * halfWidth * k / n;
        switch (profile)
        {
            case "Arch":
            case "Cupped":
            {
                // A bow of constant thickness, its rise a quarter of the half-width.
                double rise = halfWidth * 0.25 * (profile == "Arch" ? 1 : -1);
                double Bow(double w) => rise * (1 - (w / halfWidth) * (w / halfWidth)) - Math.Min(0, rise);
                for (int k = 0; k <= n; k++) points.Add((S(k), Bow(S(k))));
                for (int k = n; k >= 0; k--) points.Add((S(k), Bow(S(k)) + depth));
                break;
            }
            case "Teardrop":
            {
                // Thickest a third of the way across, tapering to the far edge.
                for (int k = 0; k <= n; k++)
                {
                    double s = (double)k / n;
                    points.Add((S(k), depth / 2 - depth / 2 * Tear(s)));
                }
                for (int k = n - 1; k >= 1; k--)
                {
                    double s = (double)k / n;
                    points.Add((S(k), depth / 2 + depth / 2 * Tear(s)));
                }
                break;
            }
            default:
                points.Add((-halfWidth, 0));
                points.Add((halfWidth, 0));
                points.Add((halfWidth, depth));
                points.Add((-halfWidth, depth));
                break;
        }
        return points.Select(p => wAxis * p.w + dAxis * p.d).ToList();

        static double Tear(double s) => Math.Max(0.08, 2.598 * Math.Sqrt(s) * (1 - s));
    }

    /// <summary>
    /// The fin's sections from root to tip in model coordinates at length h, depth d, half-width
    /// halfW, rotation r and twist t (radians), with the relief width scaled by ws.
    /// </summary>
    private static List<XYZ[]> BladeRings(FinPanelInfo f, double h, double d, double halfW, double r, double t, double ws)
    {
        bool plain = f.Sway == null && f.Shape == null && Math.Abs(t) < 1e-9;
        int sections = f.Sway != null ? 25 : plain ? 2 : f.Shape?.Sections ?? 9;
        var rings = new List<XYZ[]>(sections);
        for (int s = 0; s < sections; s++)
        {
            double fraction = (double)s / (sections - 1);
            double along = fraction * h;
            double half = (f.Shape?.HalfWidthAt != null ? f.Shape.HalfWidthAt(fraction) : halfW) * ws;
            double angle = r + t * fraction;
            // At 0 the fin lies broadside to the wall; at a quarter turn it stands edge-on.
            XYZ width = f.WidthAxis * Math.Cos(angle) - f.Normal * Math.Sin(angle);
            XYZ thickness = f.WidthAxis * Math.Sin(angle) + f.Normal * Math.Cos(angle);
            List<XYZ> section = SectionLocal(width, thickness, half, d, f.Shape?.Profile);
            // The section is pushed out until it just touches the wall.
            double inward = section.Min(p => p.DotProduct(f.Normal));
            XYZ centre = f.EdgeCenter + f.HeightAxis * along + f.WidthAxis * (f.Sway?.OffsetFt(along) ?? 0) - f.Normal * inward;
            rings.Add(section.Select(p => centre + p).ToArray());
        }
        return rings;
    }

    private static IEnumerable<XYZ[]> BladeTriangles(List<XYZ[]> rings)
    {
        for (int s = 1; s < rings.Count; s++)
        {
            XYZ[] a = rings[s - 1], b = rings[s];
            for (int k = 0; k < a.Length; k++)
            {
                int m = (k + 1) % a.Length;
                yield return new[] { a[k], a[m], b[m] };
                yield return new[] { a[k], b[m], b[k] };
            }
        }
        foreach (var (ring, reverse) in new[] { (rings[0], true), (rings[rings.Count - 1], false) })
        {
            XYZ centre = ring.Aggregate(XYZ.Zero, (sum, p) => sum + p) / ring.Length;
            for (int k = 0; k < ring.Length; k++)
            {
                int m = (k + 1) % ring.Length;
                yield return reverse ? new[] { centre, ring[m], ring[k] } : new[] { centre, ring[k], ring[m] };
            }
        }
    }

    /// <summary>The fin's blade as a triangle soup (x, y, z per corner) for the animation.</summary>
    public static float[] FinBladeTriangles(FinPanelInfo f, double h, double d, double halfW, double r, double t, double ws = 1)
    {
        var soup = new List<float>();
        foreach (XYZ[] triangle in BladeTriangles(BladeRings(f, h, d, halfW, r, t, ws)))
            foreach (XYZ p in triangle)
            {
                soup.Add((float)p.X);
                soup.Add((float)p.Y);
                soup.Add((float)p.Z);
            }
        return soup.ToArray();
    }

    private static Solid BuildSolid(List<XYZ[]> rings, ElementId material)
    {
        var builder = new TessellatedShapeBuilder();
        try
        {
            builder.OpenConnectedFaceSet(true);
            foreach (XYZ[] triangle in BladeTriangles(rings))
                builder.AddFace(new TessellatedFace(triangle, material ?? ElementId.InvalidElementId));
            builder.CloseConnectedFaceSet();
            builder.Target = TessellatedShapeBuilderTarget.Solid;
            builder.Fallback = TessellatedShapeBuilderFallback.Abort;
            builder.Build();
            return builder.GetBuildResult().GetGeometricalObjects().OfType<Solid>().FirstOrDefault(s => s.Volume > 0);
        }
        finally { builder.Dispose(); }
    }

    /// <summary>The picked surface in this document, or null when it is gone or from another document.</summary>
    public static Face TryResolveFace(Document doc, FinGeneratorFaceSelection selection)
    {
        if (doc == null || selection == null || string.IsNullOrEmpty(selection.StableFaceReference)) return null;
        if (selection.DocumentKey != null && selection.DocumentKey != FinGeneratorFaceSelection.Key(doc)) return null;
        try
        {
            Reference reference = Reference.ParseFromStableRepresentation(doc, selection.StableFaceReference);
            return doc.GetElement(reference)?.GetGeometryObjectFromReference(reference) as Face;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A surface seen by the fin layout: the run and the length directions (as face parameters and
    /// model axes) and their spans in feet.
    /// </summary>
    private sealed class FaceFrame
    {
        public BoundingBoxUV Box;
        public bool RunAlongU;
        public double RunScale, LengthScale;
        public double RunMin, RunMax, LengthMin, LengthMax;
        public double LengthSign;

        public double RunFt => (RunMax - RunMin) * RunScale;
        public double LengthFt => (LengthMax - LengthMin) * LengthScale;

        public UV Uv(double run, double length) => RunAlongU ? new UV(run, length) : new UV(length, run);

        public static FaceFrame Of(Face face, FinGeneratorOptions o)
        {
            BoundingBoxUV box = face.GetBoundingBox();
            Transform d = face.ComputeDerivatives((box.Min + box.Max) * 0.5);
            // The parameter that climbs most steeply is the face's height; a flat face takes V.
            bool vUp = Math.Abs(d.BasisY.Normalize().Z) >= Math.Abs(d.BasisX.Normalize().Z);
            bool runUp = o.Direction == FinGeneratorOptions.DirVertical;
            bool runAlongU = vUp != runUp;
            XYZ runDerivative = runAlongU ? d.BasisX : d.BasisY, lengthDerivative = runAlongU ? d.BasisY : d.BasisX;
            var frame = new FaceFrame
            {
                Box = box,
                RunAlongU = runAlongU,
                RunScale = runDerivative.GetLength(),
                LengthScale = lengthDerivative.GetLength(),
                RunMin = runAlongU ? box.Min.U : box.Min.V,
                RunMax = runAlongU ? box.Max.U : box.Max.V,
                LengthMin = runAlongU ? box.Min.V : box.Min.U,
                LengthMax = runAlongU ? box.Max.V : box.Max.U,
            };
            // The length parameter counts upwards (or, for fins across the face, left to right in
            // the face's own sense).
            frame.LengthSign = lengthDerivative.Z < -1e-9 ? -1 : 1;
            return frame;
        }
    }

    /// <summary>The surface's span in centimetres along the fins' length (the run for Direction = <see cref="FinDir.Run"/>), less the margins.</summary>
    public static double GetFaceSpanCm(Face face, FinGeneratorOptions options)
    {
        var frame = FaceFrame.Of(face, options);
        return Math.Max(0, frame.LengthFt * 30.48 - 2 * Math.Max(0, options.EdgeMarginCm));
    }

    /// <summary>
    /// The fins of one surface as solids, in run order. dropped counts fins the cage freed or the
    /// face made too short; failed counts solids Revit refused; note tells the first failure. With
    /// shapes, each built fin's measurements are added; with layout, the counts are added too.
    /// </summary>
    public static List<Solid> ComputePanelSolidsForFace(Face face, FinGeneratorOptions o, double minCurve, double tol,
        out int dropped, out int failed, out string note, List<FinPanelInfo> shapes = null, FinGeneratorGenerationResult layout = null)
    {
        dropped = 0;
        failed = 0;
        note = null;
        var solids = new List<Solid>();
        var frame = FaceFrame.Of(face, o);
        double runFt = frame.RunFt, heightFt = frame.LengthFt;
        double margin = CmToFeet(Math.Max(0, o.EdgeMarginCm));
        double run = runFt - 2 * margin;
        if (!(run > 0) || !(heightFt - 2 * margin > 0)) return solids;

        double w = CmToFeet(Math.Max(0, o.PanelWidthCm));
        double gap = CmToFeet(Math.Max(0, o.PanelSpacingCm));
        double depth = Math.Max(CmToFeet(o.PanelDepthCm), Math.Max(0.006, minCurve));
        int count = CandidateCount(run, w, w + gap);
        int placed = Math.Min(count, o.EffectiveLimit);
        bool above = !o.GeneratingAreaBelow;
        var handles = OrderedHandles(o.Handles);
        double maxAngle = ClampAngle(o.RotationMaxAngleDeg);
        double twistTotal = o.EnableTwist ? ClampAngle(o.TwistMaxAngleDeg) * (o.TwistClockwise ? 1 : -1) : 0;
        double scaleMin = ClampScale(o.ScaleMin), scaleMax = ClampScale(o.ScaleMax);
        double ampFt = SwayAmplitudeFt(o, runFt, gap, minCurve);
        double sway = Math.Max(0.25, Math.Min(6, o.SwayWaves));
        double swayShift = Math.Max(0, Math.Min(1, o.SwayPhaseShift));
        PatternCage cage = o.CageEnabled ? PatternCage.Active(o.CageData) : null;
        var freedAreas = cage?.FreedAreas(0, 0, 1, 1);
        var cageFrame = new FinCageFrame { Transposed = o.Direction == FinGeneratorOptions.DirVertical };
        double minHeightFt = Math.Max(CmToFeet(10), Math.Max(0.012, 4 * minCurve));
        var footprint = new FinFaceFootprint(face, 0);
        SunSite site = o.Sun != null && o.Sun.Enabled ? o.Sun.Site : null;
        int dayOfYear = site != null ? FinSun.DayOfYear(o.Sun.Month, o.Sun.Day) : 0;

        if (layout != null) layout.PlannedPanels += placed;
        for (int i = 0; i < placed; i++)
        {
            double centerRun = w / 2 + i * (w + gap);
            double ordinal = centerRun / run;
            double station = frame.RunMin + (margin + centerRun) / frame.RunScale;

            // The face's extent along the length at this station; a narrower face shortens the fin.
            if (!footprint.TrySpan(frame.RunAlongU, station, Math.Max(w, depth) / 2 / frame.RunScale, out double lo, out double hi))
            {
                dropped++;
                if (layout != null) layout.BoundarySkipped++;
                continue;
            }
            double spanFt = (hi - lo) * frame.LengthScale;
            double inner = spanFt - 2 * margin;
            if (inner < heightFt - 2 * margin - tol && layout != null) layout.Limited++;

            double heightFactor = 1;
            if (o.EnableHeight)
            {
                double area = SampleCurve(handles, ordinal, h => h.Height);
                heightFactor = Math.Max(0.01, Math.Min(1, o.GeneratingAreaBelow ? area : 1 - area));
            }
            double rotation = o.EnableRotation ? CalculatePresetRotationOffset(i, count, o.RotationPreset, maxAngle, o.Seed) : 0;
            if (o.Relief != null && o.Relief.Enabled && o.Relief.Ribs) rotation += 90;
            double scaleFactor = o.EnableScale ? scaleMin + (scaleMax - scaleMin) * ordinal : 1;
            double lengthFt = Math.Max(inner * heightFactor, 0.012);
            double thicknessFt = Math.Max(depth * scaleFactor, Math.Max(0.006, minCurve));
            double widthFt = o.ScaleAffectsWidth ? Math.Max(w * scaleFactor, 0.012) : w;

            double inwardFt = 0, capCeiling = double.MaxValue;
            FinCageBend bend = null;
            if (cage != null)
            {
                double laneUnit = (margin + centerRun) / runFt;
                double startUnit = (above ? heightFt - margin : margin) / heightFt;
                double endUnit = startUnit + (above ? -1 : 1) * lengthFt / heightFt;
                bend = FinCageBend.Of(cage, cageFrame, laneUnit, startUnit, endUnit, runFt, heightFt, freedAreas);
                if (bend.Freed) { dropped++; continue; }
                lengthFt = bend.HeightFt;
                if (lengthFt < minHeightFt) { dropped++; continue; }
                capCeiling = lengthFt;
                inwardFt = bend.InwardFt;
            }
            FinSway fsw = null;
            if (ampFt > 0 || bend != null)
                fsw = new FinSway
                {
                    AmplitudeFt = ampFt,
                    CyclesPerFt = inner > 1e-9 ? sway / inner : 0,
                    PhaseCycles = swayShift * i,
                    StartFt = inwardFt,
                    Bend = bend,
                };
            var shape = FinShape.For(o, ordinal, lengthFt, heightFt, o.ScaleAffectsWidth ? scaleFactor : 1, minCurve);
            if (o.SnapCm > 0)
            {
                double step = CmToFeet(o.SnapCm);
                double Snap(double v, double floor) => Math.Max(floor, Math.Round(v / step) * step);
                lengthFt = Snap(lengthFt, Math.Max(step, 0.012));
                thicknessFt = Snap(thicknessFt, 0.006);
                widthFt = Snap(widthFt, 0.012);
                if (shape?.HalfWidthAt != null)
                {
                    var raw = shape.HalfWidthAt;
                    shape.HalfWidthAt = t => Snap(raw(t) * 2, 0.012) / 2;
                }
                if (lengthFt > capCeiling) lengthFt = Math.Max(0.012, capCeiling);
            }
            // Snapping may round a fin past the face; without a cage the face's span caps it.
            if (cage == null) lengthFt = Math.Min(lengthFt, inner);
            if (lengthFt < minHeightFt) { dropped++; continue; }

            // The root sits a margin in from the top (fins hanging) or the bottom (fins standing).
            double rootParam = above
                ? (frame.LengthSign > 0 ? hi : lo) - frame.LengthSign * (margin + inwardFt) / frame.LengthScale
                : (frame.LengthSign > 0 ? lo : hi) + frame.LengthSign * (margin + inwardFt) / frame.LengthScale;
            UV rootUv = frame.Uv(station, rootParam);
            XYZ root = face.Evaluate(rootUv);
            XYZ normal = face.ComputeNormal(rootUv).Normalize();
            Transform derivatives = face.ComputeDerivatives(rootUv);
            XYZ lengthAxis = (frame.RunAlongU ? derivatives.BasisY : derivatives.BasisX).Normalize() * frame.LengthSign;
            XYZ heightAxis = above ? lengthAxis.Negate() : lengthAxis;
            XYZ widthAxis = heightAxis.CrossProduct(normal).Normalize();

            if (site != null)
                rotation = FinSun.TrackAngleDeg(Vec(widthAxis), Vec(normal), Vec(heightAxis),
                    FinSun.Direction(site, dayOfYear, o.Sun.DesignHour), o.Sun.ViewPriority);

            var info = new FinPanelInfo
            {
                Slot = i,
                EdgeCenter = root,
                WidthAxis = widthAxis,
                HeightAxis = heightAxis,
                Normal = normal,
                Shape = shape,
                Sway = fsw,
                RotationRad = rotation * Math.PI / 180,
                TwistRad = twistTotal * Math.PI / 180,
                NormalizedPos = ordinal,
                HeightFt = lengthFt,
                DepthFt = thicknessFt,
                WidthFt = widthFt,
                AnchorFromTop = above,
            };
            double halfBase = Math.Max(widthFt / 2, Math.Max(0.006, minCurve));
            List<XYZ[]> rings = BladeRings(info, lengthFt, thicknessFt, halfBase, info.RotationRad, info.TwistRad, 1);

            // Fins reaching past the face's edge, over an opening or off a curved face are left out.
            double reach = rings.SelectMany(r => r).Max(p => Math.Abs((p - root).DotProduct(widthAxis)));
            var limit = footprint.Check(FinFaceFootprint.Frame(root, widthAxis, heightAxis), -reach, reach, 0, lengthFt);
            if (limit != FinFaceFootprint.Limit.None)
            {
                dropped++;
                if (layout != null)
                {
                    if (limit == FinFaceFootprint.Limit.Opening) layout.OpeningSkipped++;
                    else if (limit == FinFaceFootprint.Limit.Curvature) layout.CurvatureSkipped++;
                    else layout.BoundarySkipped++;
                }
                continue;
            }
            try
            {
                Solid solid = BuildSolid(rings, o.MaterialId);
                if (solid == null) throw new InvalidOperationException("Revit returned no solid for the fin.");
                solids.Add(solid);
                shapes?.Add(info);
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                failed++;
                note ??= $"Fin {i + 1}: {ex.Message}";
            }
        }
        return solids;
    }

    private static Tortabex.Animation.Vec3 Vec(XYZ p) => new(p.X, p.Y, p.Z);
}
