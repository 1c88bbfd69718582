/*
 * Builds an animation scene from the kinetic panel generator's options. For each selected host
 * face it lays out panel cells, builds either a static clipped mesh or hinged and morphing parts
 * per cell, and adds each host element's own geometry once as a fixed mesh. Two triangle budgets
 * stop animated capture once either would be exceeded. A fifteen-sample sunrise-to-sunset path
 * drives a per-part day variant. Notes, a settings digest, materials, the sun path and one motion
 * preset complete the returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.Animation;
using Tortabex.Bim;
using Tortabex.PatternLab;
using System.Runtime.CompilerServices;

namespace Tortabex;

public static partial class KineticGeneratorEngine
{
    internal static AnimationCaptureResult CaptureAnimation(Document doc, KineticGeneratorOptions options,
        AnimationCaptureLimits limits)
    {
        // The site is resolved even when the sun is disabled, because the daylight window and the
        // preset's clock range are always derived from it.
        SunSite site = FinSun.ResolveSite(doc);
        FinSunSettings sunSet = options.Sun ?? new FinSunSettings();
        // When options.Sun is set, sunSet is that same object, so assigning Site here is also what
        // FaceSunOpenness reads later; when options.Sun is null, FaceSunOpenness returns null even
        // though defaults are used here.
        if (sunSet.Enabled) sunSet.Site = site;
        int doy = FinSun.DayOfYear(sunSet.Month, sunSet.Day);
        (double Rise, double Set) daylight = FinSun.Daylight(site, doy);
        double rise = daylight.Rise, setH = daylight.Set;
        // Fifteen hours spread evenly from sunrise to sunset, both ends included; with rise 6 and
        // set 20 the step is 1 hour, so sample 7 is hour 13.
        List<double> day = Enumerable.Range(0, 15)
            .Select(i => rise + (i / 14.0) * (setH - rise))
            .ToList();
        // Entries are null when the sun is disabled; SunOpenness turns a null direction into full
        // openness.
        List<Vec3?> dayDirs = day.Select(h => sunSet.Enabled ? FinSun.Direction(site, doy, h) : null).ToList();
        var result = new AnimationCaptureResult();
        var captured = new List<AnimationPart>();
        var panels = new List<(TriangleMesh Mesh, int Slot)>();
        var elementIds = new List<long>();
        var ownedElementIds = new HashSet<long>();
        // The gap is never below 0.001 feet, even at a very small scale.
        double pocketGap = Math.Max(0.001, CmToFt(BaseModuleCm) * options.Scale);
        // Counts triangles against limits.TriangleBudget, including fixed host meshes and every
        // morph sample.
        int capturedTriangles = 0;
        // Counts each animated part's rest triangles once, against limits.AnimatedTriangleBudget.
        int animatedTriangles = 0;
        int panelCount = 0;
        int animatedPanels = 0;
        int omittedFaces = 0;
        // Once set, this flag is never cleared, so every later cell on this and all following
        // faces is counted but not captured.
        bool animatedBudgetFull = false;

        foreach (var face in options.Faces)
        {
            Element element = doc.GetElement(face.HostElementId);
            // Faces whose host element is gone or whose reference no longer resolves to a Face are
            // counted and skipped.
            if (element?.GetGeometryObjectFromReference(face.FaceReference) is not Face sourceFace)
            { omittedFaces++; continue; }
            FacePreviewBoundary? boundary;
            // Any boundary failure skips the face, except a regeneration failure, which propagates
            // to the caller.
            try { boundary = CaptureFacePreviewBoundary(sourceFace, doc, false); }
            catch (Exception exc) when (exc is not Autodesk.Revit.Exceptions.RegenerationFailedException)
            { omittedFaces++; continue; }
            // The note is added before the null check, but only for a boundary that exists and had
            // trim fragments dropped.
            if (boundary is not null && boundary.OmittedTrimFragments > 0) result.Notes.Add(Ops.AG());
            if (boundary is null) { omittedFaces++; continue; }
            FaceLayout layout = Layout(boundary, options);
            PlanarBasis basis = Rotate(GetPlanarBasis(sourceFace), layout.Angle);
            XYZ normal = GetOutwardFaceNormal(basis, element);
            Vec3 hostNormal = RevitGeometryReader.ToVec(normal);
            double? sunFactor = FaceSunOpenness(options, basis, element);
            // One openness value per day sample for this face's outward normal, or 1.0 for every
            // sample when the sun is disabled.
            var faceDay = dayDirs.Select(dir => sunSet.Enabled ? SunOpenness(dir, hostNormal, sunSet.ViewPriority) : 1.0).ToList();
            try
            {
                // Exceptions while collecting panel elements already owned by this face are
                // swallowed, so a failure just leaves the id list shorter.
                foreach (var owned in OwnedPanels(doc, element.UniqueId, face.StableFaceReference))
                    elementIds.Add(owned.Value);
            }
            catch { }

            // HashSet.Add returns false for a host seen on an earlier face, so each host's
            // geometry is captured at most once. If it does not fit the budget, it is not retried
            // for later faces.
            if (ownedElementIds.Add(element.Id.Value))
            {
                TriangleMesh fixedMesh = RevitGeometryReader.FromElement(element, 0.3);
                if (fixedMesh.TriangleCount > 0 && capturedTriangles + fixedMesh.TriangleCount <= limits.TriangleBudget)
                {
                    panels.Add((fixedMesh, 2));
                    capturedTriangles += fixedMesh.TriangleCount;
                }
            }

            var capture = new KineticGeneratorResult();
            // capture collects flags raised during enumeration, such as PanelsCapped, which is
            // read after the cells are consumed.
            IEnumerable<PanelCell> cells = EnumerateFaceCells(options, layout, pocketGap, capture);
            var sentFaces = new List<XYZ[]>();
            var mechanicalFaces = new List<XYZ[]>();
            foreach (var cell in cells)
            {
                // Every cell is counted, even after the budget is full, so the final note can
                // compare animated panels with the total.
                panelCount++;
                if (animatedBudgetFull) continue;
                double wave = CellWaveOrder(options, cell.Center, layout);
                XYZ world = PlanarToWorld(basis, cell.Center);
                Vec3 origin = RevitGeometryReader.ToVec(world);
                var parts = new List<AnimationPart>();
                double baseState;
                // Cells with fragments are clipped to the trimmed face and emitted as one static,
                // visibility-only part with base state 0.
                if (cell.Fragments is not null)
                {
                    sentFaces.Clear(); mechanicalFaces.Clear();
                    double openness = Openness(options, cell, layout, sunFactor);
                    var a = new List<XYZ[]>(); var b = new List<XYZ[]>();
                    BuildPanel(options.PanelType, basis, cell, openness, element, a, b, options);
                    mechanicalFaces.AddRange(ClipFacesToFragments(basis, a, cell.Fragments, boundary.Tolerance));
                    mechanicalFaces.AddRange(ClipFacesToFragments(basis, b, cell.Fragments, boundary.Tolerance));
                    // When clipping removes every face, an infill is built so the cell still shows
                    // geometry.
                    if (mechanicalFaces.Count == 0) BuildClippedInfill(basis, cell, mechanicalFaces);
                    AddPart(parts, mechanicalFaces, 1, PartKinematics.None, origin,
                        RevitGeometryReader.ToVec(basis.VAxis), hostNormal, wave,
                        AnimationProperties.Visibility, 0.0);
                }
                else
                {
                    // The open fraction scales the day samples below, while the separate Openness
                    // value is what CapturePanel stores as the part's base state.
                    baseState = CellOpenFraction(options, cell.Center, layout);
                    double openness = Openness(options, cell, layout, sunFactor);
                    double fadeShare = options.FadeEnabled ? baseState : 1.0;
                    // With fading on, day samples are scaled by the cell's open fraction; a face
                    // value of 0.8 and a fraction of 0.5 give 0.4.
                    var sampleDay = faceDay.Select(d => d * fadeShare).ToList();
                    CapturePanel(options.PanelType, basis, cell, element, normal, world, wave,
                        openness, parts, sentFaces, mechanicalFaces, sampleDay, options);
                }
                int restTriangles = parts.Sum(p => p.Rest.TriangleCount);
                // Morph parts cost their rest triangles once per sample; 100 triangles with 5
                // samples cost 500 here but 100 against the animated budget.
                int animatedBudgetTriangles = parts.Sum(p => p.Rest.TriangleCount *
                    (p.Kinematics.Kind == KinematicsKind.Morph ? p.Kinematics.MorphSamples.Count : 1));
                // A cell that would exceed either budget is dropped whole, so no partial panel is
                // captured.
                if (animatedTriangles + restTriangles > limits.AnimatedTriangleBudget ||
                    capturedTriangles + animatedBudgetTriangles > limits.TriangleBudget)
                { animatedBudgetFull = true; continue; }

                animatedTriangles += restTriangles;
                capturedTriangles += animatedBudgetTriangles;
                captured.AddRange(parts);
                animatedPanels++;
            }
            if (capture.PanelsCapped) result.Notes.Add(Ops.AH());
        }

        if (omittedFaces > 0)
            result.Notes.Add(omittedFaces + Ops.l());
        // Reports how many panels were animated out of the total counted.
        if (animatedPanels < panelCount)
            result.Notes.Add(Ops.AI() + animatedPanels.ToString(Ops.US()) + Ops.m() + panelCount.ToString(Ops.US()) + Ops.n());

        // Uses the UI label when the index is in range, otherwise the raw panel type string.
        string type = options.PanelTypeIdx >= 0 && options.PanelTypeIdx < KineticGeneratorUI.PanelLabels.Length
            ? KineticGeneratorUI.PanelLabels[options.PanelTypeIdx] : options.PanelType;
        string scalar = PixyIdentity.SettingsDigest(
            options.PanelType, options.Scale, options.FadeEnabled, DriverDigest(options), options.FadeIntensity, options.Alignment, options.GridOrigin,
            options.OffsetX, options.OffsetY, options.GridRotation,
            sunSet.Enabled, sunSet.DesignHour, sunSet.Month, sunSet.Day, sunSet.ViewPriority);
        // The digest is formatted with the invariant culture and round-trip "R" doubles, so it is
        // the same on any locale and reflects every bit of each value.
        string digest = scalar + ";" + CageDigest(options) + ";" +
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:R};{1};{2}:{3:R};{4:R};{5:R}",
                options.Irregularity, options.VariationSeed, options.BrickMotion,
                options.PocketPercent, options.DepthCm, options.BrickGapPercent) +
            string.Join(Ops.a0(), options.Faces.Select(f => f.StableFaceReference));
        var info = new AnimationSourceInfo(Ops.eU(), Ops.c() + type + Ops.JI() + options.Faces.Count + Ops.Oy(),
            digest, elementIds);
        result.Scene = new AnimationScene(info, captured,
            AnimationMaterials(doc, options), panels);
        // Path holds one direction per day sample, null entries when the sun is disabled; Fixed is
        // the direction at the design hour, or null.
        result.Scene.Sun = new SceneSun
        {
            Variant = KineticGeneratorEngine.KineticDay,
            Path = dayDirs,
            Fixed = sunSet.Enabled ? FinSun.Direction(site, doy, sunSet.DesignHour) : (Vec3?)null
        };
        result.Presets = new List<MotionPreset>
        {
            new()
            {
                // State runs from 0 to 1 and is shown multiplied by 100. The clock spans the first
                // and last day samples, that is, sunrise to sunset.
                Id = KineticGeneratorEngine.KineticDay, Variant = KineticGeneratorEngine.KineticDay, Label = Ops.o(), Property = AnimationProperty.State, Start = 0, End = 1,
                Min = 0, Max = 1, Unit = Ops.p(), DisplayFactor = 100,
                Easing = Easing.Linear, Stagger = 0,
                ClockStartHour = day[0], ClockEndHour = day[day.Count - 1],
                Description = Ops.AJ() + site.Source + Ops.q()
            }
        };
        return result;
    }

    /// <summary>
    /// Chooses one of three motion styles for a regular cell: a single hinged leaf, a static frame
    /// plus a hinged leaf offset outward, or five-sample morphs of both meshes. Every style
    /// receives the day samples as a day variant.
    /// </summary>
    private static void CapturePanel(string type, PlanarBasis basis, PanelCell cell, Element host,
        XYZ n, XYZ ctr, double order, double baseState,
        List<AnimationPart> dst, List<XYZ[]> sf, List<XYZ[]> mf, IReadOnlyList<double> day = null,
        KineticGeneratorOptions options = null)
    {
        // Every style regenerates the same two buffers through this helper, so each call
        // overwrites the previous frame's geometry.
        void Frame(double s) { sf.Clear(); mf.Clear(); BuildPanel(type, basis, cell, s, host, sf, mf, options); }
        Vec3 pivot = RevitGeometryReader.ToVec(ctr), outward = RevitGeometryReader.ToVec(n);
        Vec3 horizontal = RevitGeometryReader.ToVec(basis.UAxis);
        Vec3 vertical = RevitGeometryReader.ToVec(basis.VAxis);
        // A brick panel with one particular motion setting is treated as its own variant; every
        // other type keeps its own name.
        string variant = type == Ops.bp() &&
            options?.BrickMotion == Ops.dh() ? Ops.AK() : type;
        if (variant == Ops.Bi() || variant == Ops.bp() || variant == Ops.Ce())
        {
            // Hinge variants capture only the closed state (0) and let the hinge rotate it up to
            // MaxAngle about the axis horizontal × outward through the cell centre. The sf buffer
            // is not used here.
            double angle = MaxAngle(type);
            Vec3 closedNormal = horizontal.Cross(outward);
            Frame(0.0);
            AddPart(dst, mf, 1, PartKinematics.Hinge(pivot, closedNormal, angle), pivot, closedNormal,
                outward, order, AnimationProperties.All, baseState, day);
        }
        else if (variant == Ops.Cv())
        {
            List<double> us = cell.Verts.Select(v => v.U).ToList();
            List<double> vs = cell.Verts.Select(v => v.V).ToList();
            // Offset is 3.5% of the smaller cell extent; a cell 2 by 1 units gives 0.035.
            double thickness = Math.Min(us.Max() - us.Min(), vs.Max() - vs.Min()) * 0.035;
            Vec3 axial = pivot + outward * thickness, pivotAxis = outward.Cross(vertical);
            Frame(0.0);
            AddPart(dst, sf, 0, PartKinematics.None, pivot, pivotAxis, outward, order,
                AnimationProperties.Visibility, 0.0);
            AddPart(dst, mf, 1, PartKinematics.Hinge(axial, pivotAxis, MaxAngle(type)),
                axial, pivotAxis, outward, order, AnimationProperties.All, baseState, day);
        }
        else
        {
            var s = new List<float[]>(); var m = new List<float[]>();
            // Frames at states 0, 0.25, 0.5, 0.75 and 1 become the five morph samples.
            for (int i = 0; i < 5; i++)
            {
                Frame(i / 4.0);
                s.Add(Flatten(sf)); m.Add(Flatten(mf));
            }
            AddMorph(dst, s, 0, pivot, vertical, outward, order, baseState, day);
            AddMorph(dst, m, 1, pivot, vertical, outward, order, baseState, day);
        }
    }

    private static void AddPart(List<AnimationPart> dst, List<XYZ[]> tris, int slot,
        PartKinematics kinematics, Vec3 pivot, Vec3 axis, Vec3 direction,
        double order, AnimationProperties supports, double baseState, IReadOnlyList<double> day = null)
    {
        float[] mesh = Flatten(tris);
        // Empty geometry adds no part at all.
        if (mesh.Length == 0) return;
        dst.Add(new AnimationPart(new TriangleMesh(mesh), slot, kinematics,
            pivot, axis, direction, order, supports, baseState, null, DayVariant(mesh, kinematics, day)));
    }

    /// <summary>One deformed mesh per day sample.</summary>
    private static Dictionary<string, PartKinematics> DayVariant(float[] rest, PartKinematics k, IReadOnlyList<double> day)
    {
        // No variant is built for fewer than two day samples or for parts without kinematics.
        if (day == null || day.Count < 2 || k == null || k.Kind == KinematicsKind.None) return null;
        var frames = new List<float[]>(day.Count);
        foreach (double d0 in day)
        {
            // Samples are clamped to [0, 1], so scaled or out-of-range values never rotate past
            // MaxAngle or interpolate beyond the last morph sample.
            double d = Math.Max(0, Math.Min(1, d0));
            if (k.Kind == KinematicsKind.Hinge)
            {
                // Hinge frames rotate every rest vertex by the sample's fraction of the part's
                // maximum angle.
                var t = Affine3.RotationAbout(k.Pivot, k.Axis, d * k.MaxAngleRadians);
                var frame = new float[rest.Length];
                for (int i = 0; i < rest.Length; i += 3) t.Apply(rest[i], rest[i + 1], rest[i + 2], frame, i);
                frames.Add(frame);
            }
            else if (k.Kind == KinematicsKind.Morph)
            {
                int n = k.MorphSamples.Count;
                // Piecewise-linear lookup: with 5 samples and d 0.6, position is 2.4, so it uses
                // samples 2 and 3 with phase 0.4. At d 1, lower is clamped to 3 and phase is 1,
                // which gives exactly the last sample.
                double position = d * (n - 1);
                int lower = Math.Max(0, Math.Min(n - 2, (int)Math.Floor(position)));
                double phase = position - lower;
                var a = k.MorphSamples[lower];
                var b = k.MorphSamples[lower + 1];
                var frame = new float[a.Length];
                for (int i = 0; i < a.Length; i++) frame[i] = (float)(a[i] + (b[i] - a[i]) * phase);
                frames.Add(frame);
            }
            else return null;
        }
        // The day frames are stored as a morph under the day-variant key, whatever the part's own
        // kinematics.
        return new Dictionary<string, PartKinematics> { [KineticGeneratorEngine.KineticDay] = PartKinematics.Morph(frames) };
    }
    /// <summary>
    /// Returns 1 for no sun or a sun behind the face. Otherwise a smoothstep over facing values
    /// from 0.05 to 0.6 closes the panel, with viewPriority setting the floor. Facing 0.325 gives
    /// 0.5, and with priority 0.2 the result is 1 - 0.5 × 0.8 = 0.6. A priority of 1 always gives
    /// 1.
    /// </summary>
    internal static double SunOpenness(Vec3? sun, Vec3 outwardNormal, double viewPriority)
    {
        if (sun is null) return 1;
        double facing = sun.Value.Dot(outwardNormal.Normalized(Vec3.UnitY));
        if (facing <= 0) return 1;
        double hinge = Math.Max(0, Math.Min(1, (facing - 0.05) / 0.55));
        double smooth = hinge * hinge * (3 - 2 * hinge);
        double priority = Math.Max(0, Math.Min(1, viewPriority));
        return 1 - smooth * (1 - priority);
    }

    private static double? FaceSunOpenness(KineticGeneratorOptions options, PlanarBasis basis, Element host)
    {
        FinSunSettings s = options.Sun;
        // Null means no sun-based adjustment: settings absent, disabled, or without a site.
        if (s is null || !s.Enabled || s.Site is null) return null;
        XYZ normal = GetOutwardFaceNormal(basis, host);
        // Evaluated at the single design hour, unlike the per-sample day values.
        return SunOpenness(FinSun.Direction(s.Site, FinSun.DayOfYear(s.Month, s.Day), s.DesignHour),
            RevitGeometryReader.ToVec(normal), s.ViewPriority);
    }
    private static void AddMorph(List<AnimationPart> dst, List<float[]> samples, int slot,
        Vec3 pivot, Vec3 axis, Vec3 direction, double order, double baseState,
        IReadOnlyList<double> day = null)
    {
        if (samples.Count == 0 || samples[0].Length == 0) return;
        if (!samples.All(s => s.Length == samples[0].Length))
        {
            // A clipped fin may have a different triangle count at every sampled phase.
            // Presenting it as visibility-only is safer than attempting a morph
            // that has no valid per-vertex correspondence.
            int fixedSample = (int)Math.Round(baseState * (samples.Count - 1));
            dst.Add(new AnimationPart(new TriangleMesh(samples[fixedSample]), slot,
                PartKinematics.None, pivot, axis, direction, order,
                AnimationProperties.Visibility, 0, null, null));
            return;
        }
        // Every sample has the same length here, which the morph's per-vertex interpolation
        // depends on.
        PartKinematics kinematics = PartKinematics.Morph(samples);
        dst.Add(new AnimationPart(new TriangleMesh(samples[0]), slot, kinematics, pivot, axis, direction, order,
            AnimationProperties.All, baseState, null, DayVariant(samples[0], kinematics, day)));
    }

    private static float[] Flatten(List<XYZ[]> faces)
    {
        // Triangles pass through, quads split along the 0–2 diagonal, and larger polygons go
        // through TriangulateFace.
        List<XYZ[]> tris = faces.SelectMany(t => t.Length == 3 ? new List<XYZ[]> { t } :
            t.Length == 4 ? new List<XYZ[]> { new[] { t[0], t[1], t[2] }, new[] { t[0], t[2], t[3] } }
            : TriangulateFace(t)).ToList();
        // Nine floats per triangle: X, Y, Z for each of its three vertices, in order.
        var data = new float[tris.Count * 9]; int j = 0;
        foreach (var t in tris) for (int k = 0; k < 3; k++) { data[j++] = (float)t[k].X; data[j++] = (float)t[k].Y; data[j++] = (float)t[k].Z; }
        return data;
    }

    private static List<SceneMaterial> AnimationMaterials(Document doc, KineticGeneratorOptions options)
    {
        ElementId frame = options.FrameMaterialId, panel = options.PanelMaterialId;
        // The heuristic lookup runs only when at least one material is unset, and it fills only
        // the unset ones.
        if (frame == ElementId.InvalidElementId || panel == ElementId.InvalidElementId)
        {
            (ElementId Wood, ElementId Metal) heuristic = FindHeuristicMaterials(doc);
            ElementId frameFallback = heuristic.Wood, panelFallback = heuristic.Metal;
            if (frame == ElementId.InvalidElementId) frame = frameFallback;
            if (panel == ElementId.InvalidElementId) panel = panelFallback;
        }
        (byte Red, byte Green, byte Blue) panelRgb = MaterialColor(panel, doc) ?? (190, 158, 104);
        (byte Red, byte Green, byte Blue) frameRgb = MaterialColor(frame, doc) ?? (64, 70, 82);
        // When frame and panel share a material that has a color, the frame is darkened to 55%, so
        // a channel of 200 becomes 110 and the two parts stay distinguishable.
        if (frame == panel && MaterialColor(panel, doc).HasValue)
            frameRgb = ((byte)(panelRgb.Red * 0.55), (byte)(panelRgb.Green * 0.55), (byte)(panelRgb.Blue * 0.55));
        return new List<SceneMaterial>
        {
            new(Ops.t(), frameRgb.Red, frameRgb.Green, frameRgb.Blue),
            new(Ops.z(), panelRgb.Red, panelRgb.Green, panelRgb.Blue),
            new(Ops.r(), 214, 216, 221)
        };
    }

    /// <summary>
    /// Without jitter the node lies exactly at the grid origin plus column and row steps. The
    /// jitter receives 22% of the cell width and height for this node.
    /// </summary>
    private static UV GridPoint(int c, int r, ref GridContext a)
    {
        UV off = a.jitter?.Offset(c, r, a.cw * 0.22, a.ch * 0.22) ?? new UV(0, 0);
        return new UV(a.uMin + c * a.cw + off.U, a.vMin + r * a.ch + off.V);
    }

    /// <summary>
    /// Eight driver names, in this fixed order.
    /// </summary>
    public static readonly string[] DriverNames = new[]
    {
        KineticGeneratorEngine.UsualSun, KineticGeneratorEngine.UsualWind, KineticGeneratorEngine.UsualRain, KineticGeneratorEngine.UsualTemp,
        KineticGeneratorEngine.UsualNoise, KineticGeneratorEngine.UsualOccupancy, KineticGeneratorEngine.UsualUser, KineticGeneratorEngine.UsualParameter
    };

    /// <summary>
    /// Entries are keyed weakly by layout, so a cached holder is released once its layout is no
    /// longer referenced.
    /// </summary>
    private static readonly ConditionalWeakTable<FaceLayout, FieldHolder> FieldCache =
        new ConditionalWeakTable<FaceLayout, FieldHolder>();

    /// <summary>
    /// Copies each V2's X and Y into a UV's U and V.
    /// </summary>
    internal static List<UV> ToUvList(List<V2> r) { return r.Select(v => new UV(v.X, v.Y)).ToList(); }
}
