/*
 * Turns the fin generator's live options into an animation source and opens it in the shared
 * player. Open checks the options on the UI side, then, inside a Revit context, clears this
 * window's model preview and passes Source's result to the player. Source's capture delegate
 * resolves each selected face and has the engine fill in panel info, disposing the solids it
 * returns. It prices each panel against the triangle budget and makes one unit per panel through
 * FinUnit. Presets builds the motion list and moves the preset matching the strongest feature to
 * the front. The capture then inserts a sun-path preset when the day clock has samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tortabex.Animation;
using Tortabex.Preview;

namespace Tortabex
{
    /// <summary>
    /// Animation Framework adapter for the fin generator: each fin panel becomes
    /// a unit that grows toward its live design, then twists and turns. The
    /// panel is the same geometry <see cref="FinGeneratorEngine.FinBladeTriangles"/>
    /// builds.
    /// </summary>
    internal static class FinAnimation
    {
        /// <summary>
        /// The same id is used for the registry entry, the animation source and the scene's source
        /// info.
        /// </summary>
        public const string ToolId = "fin-generator";
        private const string Kinetic = "fin.kinetic", Twist = "fin.twist", Rotate = "fin.rotate";

        private const string Grow = "fin.grow", Extend = "fin.extend",
                             Sculpt = "fin.sculpt", Day = "fin.day";

        /// <summary>A fin that never twists or turns gets this much of one in
        /// the demonstration.</summary>
        private const double ShowcaseTwist = Math.PI / 2, ShowcaseRotation = Math.PI / 2;

        /// <summary>
        /// Adds the tool to the animation registry, declaring support for every animation property.
        /// </summary>
        public static void Register()
        {
            AnimationRegistry.Register(new AnimationToolRegistration
            {
                ToolId = ToolId,
                DisplayName = "Build and turn",
                Properties = AnimationProperties.All
            });
        }

        /// <summary>Chrome entry: evaluate the live options and hand off to the
        /// shared player.</summary>
        public static void Open(Window ui, Func<FinGeneratorOptions> buildOptions)
        {
            // buildOptions may throw while the window's values are being read. The exception's
            // message is shown and nothing opens.
            FinGeneratorOptions options;
            try { options = buildOptions(); }
            catch (Exception ex)
            {
                ModernMessageBox.Show(ex.Message, "Build and turn",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A null options object or an empty face selection stops here, before any Revit work
            // is queued.
            if (options?.Faces == null || options.Faces.Count == 0)
            {
                ModernMessageBox.Show("Select at least one wall face first.", "Build and turn",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Inside the Revit context, the work is silently dropped if the window has closed or a
            // fin generator window does not accept the active document.
            bool ran = ToolManager.RunInRevitContext(app =>
            {
                if (!ui.IsLoaded || (ui is FinGeneratorUI fui) && !fui.Accepts(app.ActiveUIDocument?.Document))
                {
                    return;
                }
                ModelPreview.Clear(app, ui);
                AnimationFramework.Open(app, Source(options));
            });
            // RunInRevitContext reporting false means the work never ran, so the user is warned
            // instead.
            if (!ran)
                ModernMessageBox.Show(
                    "An open Revit document is required before the Animation Framework can preview again.",
                    "Build and turn", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// One unit per fin panel, with morph tracks for size, twist, rotation,
        /// height, depth, the sun and the relief.
        /// </summary>
        public static IAnimationSource Source(FinGeneratorOptions options)
        {
            // The face list is copied once, at Source time. The options object itself is still
            // read, and validated, on every capture.
            var faces = options.Faces.ToList();
            return new DelegateAnimationSource(ToolId, "Build and turn", (doc, limits) =>
            {
                // Validation runs on each capture. A failure aborts the capture with the
                // validator's message as the exception text.
                string invalid; if (!options.TryValidate(out invalid)) throw new InvalidOperationException(invalid);
                var result = new AnimationCaptureResult();
                var units = new List<AnimationUnit>(); var owners = new List<long>();
                // Missing sun settings fall back to a default instance, so the rest of the capture
                // never sees a null.
                var sun = options.Sun ?? new FinSunSettings();
                SunSite site = null;
                // The exception from ProjectSite is swallowed only when the sun is disabled, and
                // site stays null. With the sun enabled, the same exception escapes and fails the
                // capture.
                try { site = FinSun.ProjectSite(doc); }
                catch (InvalidOperationException) when (!sun.Enabled)
                {
                    result.Notes.Add("Project location isn't set — the daylight track uses the standard eastward fallback; solar studies report the factor for unset locations.");
                }
                if (sun.Enabled)
                    sun.Site = site;
                // The day clock: sunrise to sunset for the chosen date at the
                // site, in evenly spaced samples.
                var dayOfYear = FinSun.DayOfYear(sun.Month, sun.Day);
                // Without a site, rise and set are NaN, which makes the hour list below empty.
                double rise, set;
                if (site != null)
                {
                    (rise, set) = FinSun.ProjectDaylight(site, dayOfYear);
                }
                else
                {
                    rise = double.NaN;
                    set = double.NaN;
                }
                // Takes 15 samples from sunrise to sunset inclusive, since k/14 runs from 0 to 1.
                // For example, rise 6 and set 20 give one sample per hour. A NaN rise, or a set
                // that is not after the rise, gives no samples.
                var hours = Enumerable.Range(0, double.IsFinite(rise) && set > rise ? 15 : 0)
                    .Select(k => rise + (set - rise) * k / 14.0).ToList();
                // One sun direction for each clock hour. FinUnit turns these into the per-unit
                // "Sun" morph, and the scene stores them as the sun path.
                var clock = hours.Select(h => FinSun.Direction(site, dayOfYear, h)).ToList();
                // minCurve is used only for panel building. The looser tol is what FinUnit
                // receives as its own minCurve parameter.
                var minCurve = doc.Application.ShortCurveTolerance * 2.0;
                double tol = doc.Application.ShortCurveTolerance;
                int unreadable = 0, faceIndex = 0, skipped = 0;
                // A shared budget that each accepted panel draws down across every face.
                long remaining = limits.TriangleBudget;
                bool anyTwist = false, anyRotation = false, anyRelief = false;
                foreach (var selection in faces)
                {
                    Face face;
                    // Any failure while resolving a face is counted as unreadable rather than
                    // aborting the capture.
                    try { face = FinGeneratorEngine.TryResolveFace(doc, selection); } catch { face = null; }
                    if (face == null) { unreadable++; continue; }
                    var shapes = new List<FinGeneratorEngine.FinPanelInfo>();
                    int rejectedCount;
                    string roundingNote;
                    // The solids are needed only because computing them fills shapes. They are
                    // disposed at once.
                    foreach (var solid in FinGeneratorEngine.ComputePanelSolidsForFace(
                                 face, options, minCurve, tol, out _, out rejectedCount,
                                 out roundingNote, shapes))
                    {
                        solid.Dispose();
                    }
                    // When the engine returns a rounding note, it replaces the generic count of
                    // rejected panels.
                    if (rejectedCount > 0 || roundingNote != null)
                        result.Notes.Add(roundingNote ??
                                         $"{rejectedCount} fin panels on this face were too small to build.");
                    foreach (var shape in shapes)
                    {
                        // Skip only the panels whose shape we can't measure.
                        if (shape.EdgeCenter == null || shape.WidthAxis == null
                                                     || shape.HeightAxis == null || shape.Normal == null)
                            continue;
                        // Facets per section, chosen by profile name. An unknown profile or a
                        // missing shape gets 4.
                        int coarse = shape.Shape?.Profile switch
                        {
                            "Shaped" => 14,
                            "Baked" => 16,
                            "Slab" => 14,
                            _ => 4
                        };
                        // Priced from its own output: sections·facets sides,
                        // times the morph tracks each part draws.
                        int sec = shape.Shape?.Sections ?? 9;
                        // Estimated triangles: sections × 2 × facets × (32 + clock samples, + 2
                        // for relief). A "Shaped" panel with 9 sections, 15 clock samples and no
                        // relief costs 9·2·14·47 = 11,844. The 2L keeps the product in long
                        // arithmetic.
                        long cost = sec * 2L * coarse * (32 + clock.Count + (shape.Shape?.HalfWidthAt != null ? 2 : 0));
                        // An over-budget panel is skipped, but the loop goes on, so a later,
                        // cheaper panel can still fit.
                        if (cost > remaining) { skipped++; continue; }
                        remaining -= cost;
                        // A twist or rotation counts only above 0.017 radians. These flags pick
                        // the leading preset and the wording of its descriptions.
                        anyTwist |= System.Math.Abs(shape.TwistRad) > 0.017;
                        anyRotation |= System.Math.Abs(shape.RotationRad) > 0.017;
                        anyRelief |= shape.Shape?.HalfWidthAt != null;
                        // The order key is face position plus the panel's normalized position,
                        // which keeps faces in sequence. faceIndex counts only resolved faces,
                        // because unreadable ones continue before it is incremented.
                        units.Add(FinUnit(shape, tol, faceIndex + shape.NormalizedPos, clock, sun.ViewPriority));
                    }
                    faceIndex++;
                    try
                    {
                        // Collects the ids of elements owned by this face for the scene info. Any
                        // failure here leaves owners as they were.
                        var host = doc.GetElement(Reference.ParseFromStableRepresentation(doc, selection.StableFaceReference));
                        owners.AddRange(PatternOutput.Owned(doc, host?.UniqueId, selection.StableFaceReference,
                            Bim.BimTool.Fin).Select(id => id.Value));
                    }
                    catch { /* supplemental metadata only */ }
                }
                if (skipped > 0) result.Notes.Add($"{skipped} fin panels were omitted to stay within the preview's triangle budget.");
                if (unreadable > 0) result.Notes.Add($"{unreadable} wall faces could not be resolved.");
                // A capture with no units fails outright rather than returning an empty scene.
                if (units.Count == 0) throw new InvalidOperationException(
                    "No fin panels could be built for the animation preview.");
                var parts = AnimationPartFactory.Build(units, limits, result, "Each fin from the build and turn",
                    null, false);
                var presets = Presets(anyTwist, anyRotation, anyRelief);

                // The sun preset needs at least two clock samples. In practice that means the full
                // 15, and it also implies site is not null.
                if (hours.Count > 1)
                {
                    var daylight = new MotionPreset
                    {
                        Id = "Sun", Variant = "Sun", Label = "Sun path",
                        Property = AnimationProperty.State,
                        Start = 0, End = 1, Min = 0, Max = 1, Unit = "%", DisplayFactor = 100,
                        Easing = Easing.Linear, Stagger = 0, ThereAndBack = false,
                        ClockStartHour = hours[0], ClockEndHour = hours[hours.Count - 1]
                    };
                    // The month is clamped to 1–12 for formatting. The year in the DateTime
                    // affects nothing but the month name it produces.
                    daylight.Description =
                        $"The sun's course on {new DateTime(2025, System.Math.Max(1, System.Math.Min(12, sun.Month)), 1):MMMM} {sun.Day} ({site.Source}). "
                        + "The fins turn to follow it from sunrise to sunset.";
                    // With the sun enabled, the daylight preset goes first. Otherwise it goes
                    // second, or first when the list is empty.
                    presets.Insert(sun.Enabled ? 0 : System.Math.Min(1, presets.Count), daylight);
                }
                else
                {
                    result.Notes.Add("No daylight track: the project location is unknown or the sun doesn't rise on the chosen date.");
                }
                result.Presets = presets;

                // The scene gets a fixed sun direction at the design hour only when the sun is
                // enabled. Its path is always the clock, which may be empty.
                result.Scene = new AnimationScene(new AnimationSourceInfo(ToolId,
                    $"{parts.Count:N0} fin ribbons on {faces.Count} faces",
                    string.Join(";", faces.Select(x => x.StableFaceReference)), owners),
                    parts, new[] { PatternAnimation.MaterialColor(doc, options.MaterialId, "Fins") }, null)
                { Sun = new SceneSun { Variant = "Sun",
                    Fixed = sun.Enabled ? FinSun.Direction(site, dayOfYear, sun.DesignHour) : (Vec3?)null,
                    Path = clock } };
                return result;
            });
        }

        /// <summary>One panel's unit: its live mesh and the morph tracks
        /// behind the presets.</summary>
        private static AnimationUnit FinUnit(FinGeneratorEngine.FinPanelInfo f, double minCurve,
            double order, IReadOnlyList<Vec3?> sunPath, double viewPriority)
        {
            // Samples n evenly spaced values from 0 to 1 inclusive: n=2 gives 0 and 1, and n=9
            // steps by 0.125.
            List<float[]> Samples(int n, Func<double, float[]> at) =>
                Enumerable.Range(0, n).Select(k => at((double)k / (n - 1))).ToList();

            double H = f.HeightFt, D = f.DepthFt, R = f.RotationRad, T = f.TwistRad;
            // A fin with no real rotation or twist still gets a quarter turn to animate toward.
            double rTarget = Math.Abs(R) > 0.017 ? R : Math.PI / 2,
                   tTarget = Math.Abs(T) > 0.017 ? T : Math.PI / 2;
            // The half-width is floored at twice minCurve, so a very narrow fin still produces a
            // mesh.
            var halfW = Math.Max(f.WidthFt * 0.5, minCurve*2);
            bool relief = f.Shape?.HalfWidthAt != null;
            // Identical blade inputs are built once per unit. Morph samples that hit the clamps
            // below reuse the same array.
            var cache = new Dictionary<(double, double, double, double, double), float[]>();
            float[] net(double h, double d, double r, double t, double ws = 1)
            {
                // Height is floored at 4·minCurve and depth at 2·minCurve before building. The
                // clamped values form the key, so every sample below a floor shares one entry.
                var k = (Math.Max(h, minCurve*4), Math.Max(d, minCurve*2), r, t, ws);
                if (!cache.TryGetValue(k, out var v))
                    cache[k] = v = FinGeneratorEngine.FinBladeTriangles(f, k.Item1, k.Item2, halfW, r, t, ws);
                return v;
            }

            // The base mesh is the fin at its full design values.
            var mesh = net(H, D, R, T);
            // Size grows the fin from nothing: length first, then depth (or,
            // for a relief fin, its shaped faces), then the turn and twist.
            Func<double, float[]> size = s => relief
                ? net(H*Ease(s, 0, 0.55), D, R*Ease(s, 0.35, 0.85), T*Ease(s, 0.5, 1),
                    Math.Max(0.05, Ease(s, 0.15, 0.7)))
                : net(H*Ease(s, 0, 0.55), D*Ease(s, 0.15, 0.6), R*Ease(s, 0.35, 0.85), T*Ease(s, 0.5, 1));
            // Size eases each dimension on its own schedule. At s=0.5, height is at about 0.98,
            // depth about 0.87, rotation about 0.22 and twist 0. Height and Depth use only two
            // samples, floored at 2% and 4%.
            var variants = new Dictionary<string, PartKinematics>
            {
                ["Size"] = PartKinematics.Morph(Samples(9, size)),
                ["Twist"] = PartKinematics.Morph(Samples(9, s => net(H, D, R, tTarget * s))),
                ["Rotation"] = PartKinematics.Morph(Samples(9, s => net(H, D, rTarget * s, T))),
                ["Height"] = PartKinematics.Morph(Samples(2, s => net(H*Math.Max(0.02, s), D, R, T))),
                ["Depth"] = PartKinematics.Morph(Samples(2, s => net(H, D*Math.Max(0.04, s), R, T))),
            };
            // Width, normal and height axes feed the sun-tracking angle for every clock sample.
            var wA = RevitGeometryReader.ToVec(f.WidthAxis);
            var nA = RevitGeometryReader.ToVec(f.Normal);
            var hA = RevitGeometryReader.ToVec(f.HeightAxis);
            // Each sun direction yields the fin turned to its tracking angle, given in degrees and
            // converted to radians. That angle replaces the design rotation R.
            if (sunPath.Count > 1)
            {
                variants["Sun"] = PartKinematics.Morph(sunPath.Select(sun => net(H, D,
                    FinSun.TrackAngleDeg(wA, nA, hA, sun, viewPriority)*Math.PI/180, T)).ToList());
            }
            // Only relief fins get a Relief morph, which scales the width from 5% to full.
            if (relief) variants["Relief"] = PartKinematics.Morph(Samples(2, s => net(H, D, R, T, Math.Max(0.05, s))));
            var origin = RevitGeometryReader.ToVec(f.EdgeCenter);
            var axisW = RevitGeometryReader.ToVec(f.HeightAxis).Normalized(Vec3.UnitZ);
            var direction = RevitGeometryReader.ToVec(f.Normal).Normalized(Vec3.UnitY);
            // The pivot sits half the height along the height axis from the edge centre. It goes
            // upward normally and downward when anchored from the top, so H=10 puts it 5 ft either
            // way.
            var pinCenter = origin + axisW*((f.AnchorFromTop?-0.5:0.5)*H);
            // BaseState 1 marks the full design as the resting state of every morph.
            return new AnimationUnit
            {
                Mesh = new TriangleMesh(mesh),
                Variants = variants,
                BaseState = 1,
                Pivot = pinCenter, Axis = axisW, Direction = direction,
                OrderKey = order, Supports = AnimationProperties.All
            };
        }

        /// <summary>Smoothstep of <paramref name="s"/> between
        /// <paramref name="from"/> and <paramref name="to"/>.</summary>
        private static double Ease(double s, double from, double to)
        {
            // A degenerate range, where to ≤ from, returns 1. For example, s=0.5 over 0..1 gives
            // x=0.5 and 0.5.
            double x = to > from ? Math.Max(0, Math.Min(1, (s - from) / (to - from))) : 1;
            return x * x * (3 - 2 * x);
        }

        private static List<MotionPreset> Presets(bool anyTwist, bool anyRotation, bool anyRelief)
        {
            // Every state preset runs 0 to 1, shown as a percentage, with ease-in-out and a return
            // to the start.
            MotionPreset State(string variant, string label, double stagger, string desc)
                => new MotionPreset { Id = variant, Variant = variant, Label = label,
                    Property = AnimationProperty.State,
                    Start = 0, End = 1, Min = 0, Max = 1, Unit = "%", DisplayFactor = 100,
                    Easing = Easing.EaseInOut, Stagger = stagger, ThereAndBack = true, Description = desc };
            var presets = new List<MotionPreset>();
            // Relief joins the list only when some fin has a relief shape.
            if (anyRelief)
            {
                presets.Add(State("Relief", "Relief", 0.55,
                    "The fin's shaped faces drawing themselves wide and returning."));
            }

            // Unlike the others, the Turn preset animates rotation in degrees, 0 to 90, within
            // ±360.
            presets.AddRange(new[]
            {
            State("Size", "Size", 0.5,
                "From nothing: one outward edge, then the wall, then deep, growing with the taper " +
                "opening and length ahead of the depth, so the tip turns its corner while the broad " +
                "side still faces."),
            State("Twist", "Twist", 0.35,
                anyTwist ? "In and out again as the fin opens and turns."
                         : "A brief mid-fin twist — out of the wall plane and back."),
            State("Rotation", "Rotation", 0.45,
                anyRotation ? "Turning in and out again as the fin opens."
                            : "A brief mid-fin turn toward the wall and back."),
            State("Height", "Height", 0.6,
                "Appears first: a short, deep fin that holds its depth while the length reaches — " +
                "because a narrow end would survive a scale, a deep one would not, and an axis " +
                "change can only move the ends."),
            State("Depth", "Depth", 0.5,
                "From nothing: the shaped faces only, the wall edge pinned."),
            new MotionPreset { Id = "Turn", Label = "Daylight",
                Property = AnimationProperty.Rotation, Start = 0, End = 90, Min = -360, Max = 360,
                Unit = "\u00B0", Easing = Easing.EaseInOut, Stagger = 0.5, ThereAndBack = true,
                Description = "The build turning against the project sun's course — one day at full detail beside the three-hour design."
            }});
            // The leading preset is chosen by priority: relief, then twist, then rotation, then
            // size. The capture may later insert the daylight preset ahead of it.
            string lead = anyRelief ? "Relief"
                : anyTwist ? "Twist"
                : anyRotation ? "Rotation"
                : "Size";
            var leading = presets.FirstOrDefault(p => p.Id == lead);
            if (leading != null) { presets.Remove(leading); presets.Insert(0, leading); }
            return presets;
        }
    }
}
