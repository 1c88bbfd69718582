/*
 * Builds Revit-face previews and animations for a pattern by doing the face and pattern work up
 * front and returning closures that later only map captured data into meshes. SnapshotFastPreview
 * and SnapshotAnimation share the same branch order: soft depth styles, then lab catalog patterns,
 * then plain pattern polygons. The preview also handles native drawings first, and the animation
 * adds a fade variant that blends toward the unfaded pattern. AddUnit, AddOpeningHoles with
 * OpeningMotion, and BuildFadeUnits turn rings into AnimationUnits, each with a pivot and axis
 * found by mapping a frame point at two depths. The explorer helpers lay out hexagon, circle and
 * numbered layouts on a SurfaceLabFrame by running ComputePatternPolygons on a fresh generator.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using Tortabex.Animation;
using Tortabex.PatternLab;
using V2 = Tortabex.PatternLab.V2;

namespace Tortabex
{
    public partial class PatternGenerator
    {
        /// <summary>
        /// Every lookup against the face and options happens now, and the returned closure only
        /// rebuilds the float array from captured locals. Option changes made after the snapshot
        /// therefore do not reach the preview.
        /// </summary>
        internal Func<float[]> SnapshotFastPreview(Face face, PatternOptions o)
        {
            if (o.IsNativeDrawing)
            {
                // Native drawings are projected with a planar map, so any face that is not a
                // PlanarFace throws InvalidOperationException here.
                PlanarFace pf = face as PlanarFace ?? throw new InvalidOperationException();
                LabFrame lab = BuildLabFrame(pf);
                double[] V(XYZ v) => new[] { v.X, v.Y, v.Z };
                var projection = PatternLab.FaceMap.PlanarMap(lab.W, lab.H, V(lab.O), V(lab.R), V(lab.U), V(lab.N));
                var prepared = o.PreparedDrawing;
                // The 0.01 floor keeps the extrusion visible when the target thickness comes back
                // zero or negative.
                double depth = Math.Max(0.01, GetTargetThickness(o.Element, o.WallThickness));
                return () => NativeFastPreview.Build(prepared, projection, depth);
            }
            // The frame supplies width, height, outer ring and openings in its own UV coordinates,
            // and the out values give the face map, whether the frame was prebaked, and the facet
            // value captured by the closures below.
            var f = FastPreviewFrame(face, out var map, out bool prebaked, out double facet);
            (XYZ pos, XYZ outward) Geo(V2 p) => f.Sample(p);
            var outer = f.Outer;
            var faceOpenings = f.Openings;

            // Soft cells with opening cuts (except on a Cover face).
            if (PatternLab.DepthStyles.IsSoft(o.DepthStyle))
            {
                // Only the cells and the pattern's opening rings are used; the tuple's first
                // element is discarded.
                var (_, cells, openingRings) = SoftCells(face, o);
                var rs = SoftSettings(o, prebaked);
                // This overrides whatever point count SoftSettings chose with 60000 for the
                // preview.
                rs.MaxPoints = 60000;
                // On an Odonata face the face's own openings are left out and only the pattern's
                // rings of three or more points cut the cells. Every other pattern is cut by both.
                bool openingFace = o.PatternType == PatternLabCatalog.Odonata;
                var openings = new System.Collections.Generic.List<System.Collections.Generic.List<V2>>();
                if (!openingFace) openings.AddRange(faceOpenings);
                openings.AddRange(openingRings.Where(v => v.Count >= 3));
                return () => FastPreview.Build(map, outer, openings, rs, cells);
            }

            if (PatternLabCatalog.IsLab(o.PatternType))
            {
                // The lab settings see only the preview frame's size and rings, not the full frame
                // built for generation.
                var s = MakeLabSettings(new LabFrame { W = f.W, H = f.H, Outer = f.Outer, Openings = f.Openings }, o);
                // A frame that is not prebaked asks the lab for low detail.
                s.LowDetail = !prebaked;
                s.MaxPieces = 2500;
                LabResult pre = null;
                // For the Shadows driver the shadow field is sampled from face geometry and the
                // lab result is generated now, so the closure does not repeat the Revit sampling.
                // Other drivers pass a null pre-result.
                if (s.Driver == LabDriver.Shadows)
                {
                    s.ShadowField = BuildShadowFieldSampled(f.W, f.H, p => Geo(p), o.Element, s.CellFt);
                    pre = PatternLabEngine.Generate(s);
                }
                double thick = Math.Max(0.01, o.WallThickness);
                // LabDepthCm is floored at 1 cm and converted to feet (1 cm is about 0.0328 ft); 5
                // cm gives about 0.164 ft.
                double relief = Math.Max(1.0, o.LabDepthCm) * 0.0328083989501312;
                bool twoLayer = o.PatternType == PatternLabCatalog.Kawaii;
                bool alwaysSolid = PatternLabCatalog.IsAlwaysSolid(o.PatternType);
                bool covers = o.PatternType == PatternLabCatalog.Odonata;
                // The floors win for shallow relief: louver depth is 60% of relief but at least
                // 0.1 ft, and the gap is 50% but at least 0.15 ft. With 0.164 ft relief that gives
                // 0.1 and 0.15; the gap only exceeds its floor above 0.3 ft of relief.
                double louverDepth = Math.Max(0.1, relief * 0.6), gap = Math.Max(0.15, relief * 0.5);
                return () => FastPreview.Labyrinth(map, outer, faceOpenings, pre, s, thick, relief, twoLayer, alwaysSolid, covers, louverDepth, gap);
            }

            // Pattern polygons computed once, then per-frame mapping only.
            var polys = System.Linq.Enumerable.Where(
                ComputePatternPolygons(face, o).Select(r => r.Select(v => new V2(v.U, v.V)).ToList()),
                p => p.Count >= 3).ToList();
            // T is the extrusion depth for plain pattern polygons, read from the element's target
            // thickness with the wall thickness as input.
            double T = GetTargetThickness(o.Element, o.WallThickness);
            bool holesMode = o.CreateHoles;
            // Randomized thickness applies only to solids, so it is forced off in holes mode.
            bool randomT = o.RandomizeThickness && !holesMode;
            int seed = o.Seed;
            double strength = o.ThicknessRandomizationStrength;
            // The same polygon list fills either the holes slot or the solids slot, and the other
            // slot is null.
            return () => FastPreview.Build(map, outer, holesMode ? polys : null, holesMode ? null : polys,
                T, facet, randomT, seed, strength);
        }

        /// <summary>
        /// Follows the same branch order as the preview, except that there is no native-drawing
        /// case and there is a fade case. The closure returns a PatternFaceAnimation instead of raw
        /// floats.
        /// </summary>
        internal Func<PatternFaceAnimation> SnapshotAnimation(Face face, PatternOptions o)
        {
            var f = FastPreviewFrame(face, out var map, out bool prebaked, out double facet);
            (XYZ pos, XYZ outward) Geo(V2 p) => f.Sample(p);
            var outer = f.Outer;
            var faceOpenings = f.Openings;
            // The fade origin is resolved once in frame coordinates and reused by the soft and
            // fade branches.
            var (ox, oy) = FadeOriginInFrame(f.W, f.H, o);
            if (PatternLab.DepthStyles.IsSoft(o.DepthStyle))
            {
                var (_, cells, openingRings) = SoftCells(face, o);
                var rs = SoftSettings(o, prebaked);
                rs.MaxPoints = 60000;
                bool openingFace = o.PatternType == PatternLabCatalog.Odonata;
                var openings = new System.Collections.Generic.List<System.Collections.Generic.List<V2>>();
                if (!openingFace) openings.AddRange(faceOpenings);
                openings.AddRange(openingRings.Where(v => v.Count >= 3));
                // The frame size is copied to locals so the closure can pass the frame diagonal as
                // the maximum fade distance; a 3 by 4 frame gives 5.
                double fw = f.W, fh = f.H;
                return () => FastPreview.BuildAnimation(map, outer, openings, rs, cells,
                    fadeEnabled: o.FadeEnabled && o.FadeIntensity > 0, fadeStyle: o.FadeStyle,
                    thickness: o.FadeThicknessCm * 0.0328083989501312,
                    originU: ox, originV: oy, maxDist: Math.Sqrt(fw * fw + fh * fh),
                    zScale: o.SoftDepthScale, feather: o.SoftFadeCells);
            }
            if (PatternLabCatalog.IsLab(o.PatternType))
            {
                var s = MakeLabSettings(new LabFrame { W = f.W, H = f.H, Outer = f.Outer, Openings = f.Openings }, o);
                s.LowDetail = !prebaked;
                // Only the shadow field is sampled here; the lab result itself is produced by
                // BuildLabSources inside build.
                if (s.Driver == LabDriver.Shadows)
                    s.ShadowField = BuildShadowFieldSampled(f.W, f.H, p => Geo(p), o.Element, s.CellFt);
                double thick = Math.Max(0.01, o.WallThickness);
                double relief = Math.Max(1.0, o.LabDepthCm) * 0.0328083989501312;
                // These are the same depth rules as the preview branch, bundled into one object,
                // plus the lab surface micro offset.
                var depths = new Tortabex.PatternLab.LabBuildDepths
                {
                    Micro = LabSurfaceMicroOffset,
                    Thickness = thick,
                    Relief = relief,
                    LouverDepth = Math.Max(0.1, relief * 0.6),
                    Gap = Math.Max(0.15, relief * 0.5),
                    TwoLayer = o.PatternType == PatternLabCatalog.Kawaii,
                    AlwaysSolid = PatternLabCatalog.IsAlwaysSolid(o.PatternType),
                    Covers = o.PatternType == PatternLabCatalog.Odonata
                };
                // Each call to build regenerates the lab result from s, so later changes to s are
                // picked up.
                Func<PatternFaceAnimation> build = () => FastPreview.LabyrinthAnimation(map, outer, faceOpenings, BuildLabSources(s), s, depths);
                // With the Shadows driver the animation is built once now, and every call to the
                // returned closure gives the same instance. Other drivers rebuild on each call.
                if (s.Driver == LabDriver.Shadows)
                {
                    var now = build();
                    return () => now;
                }
                return build;
            }
            double T = GetTargetThickness(o.Element, o.WallThickness);
            // Fade blends toward the full pattern, so both endpoints are real solids.
            if (o.FadeEnabled && o.FadeIntensity > 0)
            {
                // A clone with EnableFading false yields the full, unfaded pattern, which the fade
                // branch uses as its second endpoint.
                var fullO = o.CloneForFace(); fullO.EnableFading = false;
                var faded = Finish(ComputePatternPolygons(face, o));
                // The faded and full sets are computed separately, so their piece counts and order
                // can differ.
                var full = Finish(ComputePatternPolygons(face, fullO));
                return () => FastPreview.BuildFade(map, outer, faded, full, T,
                    oMin: o.FadeOpacityMin, power: o.FadeCenterPower,
                    thickness: o.FadeThicknessCm * 0.0328083989501312,
                    style: o.FadeStyle, originU: ox, originV: oy, facet: facet,
                    doors: o.FadeDoors, fixedRange: o.FadeGlobalRange);
            }
            // The polygons are fixed now, but CreateHoles, RandomizeThickness, Seed and strength
            // are read from o only when the closure runs.
            var polysNow = Finish(ComputePatternPolygons(face, o));
            return () => FastPreview.Build(map, outer, o.CreateHoles ? polysNow : null,
                o.CreateHoles ? null : polysNow, T, facet, o.RandomizeThickness && !o.CreateHoles,
                o.Seed, o.ThicknessRandomizationStrength);
        }

        /// <summary>
        /// Adds one unit for the triangles in t, which holds three floats per vertex, so fewer than
        /// 9 floats means there is not even one triangle and nothing is added. The pivot is the
        /// vertex average of the outline mapped at mid-depth zMid. The direction is the mapped step
        /// from zMid to zMid + 1.
        /// </summary>
        static void AddUnit(PatternFaceAnimation r, PatternLab.FaceMap map, List<float> t,
            List<V2> outline, double zMid, double w, double h, PatternOptions o,
            double ox, double oy)
        {
            if (t.Count < 9) return;
            // A null or empty outline falls back to the frame centre for both coordinates.
            double cu = outline != null && outline.Count > 0 ? outline.Average(p => p.X) : w / 2;
            double cv = outline != null && outline.Count > 0 ? outline.Average(p => p.Y) : h / 2;
            var c = new List<float>(6);
            // Each Map call appends one point's three floats, so c holds the pivot at indices 0 to
            // 2 and the raised point at 3 to 5.
            map.Map(cu, cv, zMid, c); map.Map(cu, cv, zMid + 1, c);
            var piv = new Vec3(c[0], c[1], c[2]);
            var nrm = new Vec3(c[3] - c[0], c[4] - c[1], c[5] - c[2]).Normalized(Vec3.UnitY);
            // With fading on, units are ordered by distance from the fade origin. Otherwise they
            // are ordered by row then column: a centre at (2, 3) gives 3002.
            r.Units.Add(new AnimationUnit
            {
                Mesh = new TriangleMesh(t.ToArray()), Pivot = piv, Direction = nrm, Axis = nrm,
                OrderKey = o.FadeEnabled ? Math.Sqrt((cu - ox) * (cu - ox) + (cv - oy) * (cv - oy)) : cv * 1000 + cu,
                Supports = AnimationProperties.Translation | AnimationProperties.Rotation
                         | AnimationProperties.Scale | AnimationProperties.Visibility
            });
        }

        /// <summary>
        /// Returns a motion that moves a hole point for a state t from 0 to 1 about the hole centre
        /// c. AddOpeningHoles samples it at six states to build morph rings.
        /// </summary>
        static Func<V2, double, V2> OpeningMotion(string type, System.Collections.Generic.List<V2> hole, V2 c)
        {
            // Onto removes t times each point's offset from c along the axis from a to b. At t = 1
            // every point lies on the line through c that is perpendicular to that axis. A
            // zero-length axis falls back to the direction (0, 1).
            Func<V2, double, V2> Onto(V2 a, V2 b)
            {
                var d = b - a; double l = d.Length;
                V2 u = l < 1e-9 ? new V2(0, 1) : new V2(d.X / l, d.Y / l);
                return (p, t) =>
                {
                    var q = new V2(p.X - c.X, p.Y - c.Y);
                    double along = q.X * u.X + q.Y * u.Y;
                    return new V2(p.X - along * t * u.X, p.Y - along * t * u.Y);
                };
            }
            switch (type)
            {
                case OpeningPatterns.RemovableDoor:
                // Removable types keep every point in place, so all six rings match the hole.
                case OpeningPatterns.RemovablePanel: return (p, t) => p;
                case OpeningPatterns.HingedDoor:
                case OpeningPatterns.HingedWindow:
                case OpeningPatterns.HingedGate:
                {
                    // dy is measured from the topmost Y of the hole, while dx is measured from the
                    // centre's X.
                    double top = hole.Max(p => p.Y);
                    // The hinge edge is the one sitting on the TOP of the opening.
                    return (p, t) =>
                    {
                        const double leaf = 1.0;                       // ft — a residential door leaf
                        double dy = p.Y - top, dx = p.X - c.X, d = Math.Sqrt(dx * dx + dy * dy);
                        // A point at distance 0 stays where it is. A point farther than one leaf
                        // is placed one leaf from c in the same direction, whatever t is.
                        if (d < 1e-9) return p; if (d > leaf) return new V2(c.X + dx / d * leaf, c.Y + dy / d * leaf);
                        // The angle runs from a quarter turn at t = 0 down to none at t = 1. At t
                        // = 0 the offset (dx, dy) becomes (dy, -dx); at t = 1 it is left
                        // unrotated.
                        double a = (1 - t) * Math.PI / 2, ca = Math.Cos(a), sa = Math.Sin(a);
                        return new V2(c.X + (dx * ca + dy * sa) / d * d, c.Y + (dy * ca - dx * sa) / d * d);
                    };
                }
                case OpeningPatterns.PivotedDoor:
                {
                    // Picks the longest edge, including the closing edge from the last point back
                    // to the first, and keeps the first one on ties. For a 3 by 7 rectangle this
                    // is a 7-long edge.
                    int si = 0; double sd = -1;
                    for (int i = 0; i < hole.Count; i++)
                    { var e = hole[(i + 1) % hole.Count] - hole[i]; double l = e.Length; if (l > sd) { sd = l; si = i; } }
                    return Onto(hole[si], hole[(si + 1) % hole.Count]);
                }
                case OpeningPatterns.SlidingDoor:
                {
                    // guide the leaf along the opening's DEEPEST AXIS (the farthest pair
                    // of boundary points).
                    V2 g1 = hole[0], g2 = hole[0]; double best = -1;
                    // Checks every pair of vertices to find the farthest pair, so the cost grows
                    // with the square of the hole's point count.
                    for (int i = 0; i < hole.Count; i++) for (int j = i + 1; j < hole.Count; j++)
                    { var e = hole[j] - hole[i]; double l = e.Length; if (l > best) { best = l; g1 = hole[i]; g2 = hole[j]; } }
                    return Onto(g1, g2);
                }
                // Every other type, including FoldingDoor, Drawer and null, scales the ring toward
                // c by 1 - t, so at t = 1 it collapses to the centre.
                default: return (p, t) => new V2(c.X + (p.X - c.X) * (1 - t), c.Y + (p.Y - c.Y) * (1 - t));
            }
        }

        /// <summary>
        /// Gives the preset's label and description. FoldingDoor and Drawer have their own text
        /// even though OpeningMotion moves them with the default shrink.
        /// </summary>
        static (string Label, string Description) OpeningLabel(string type)
        {
            switch (type)
            {
                case OpeningPatterns.RemovableDoor:
                    return ("Removable door", "Tilts out about its lower edge \u2014 manufacturer drawing 1 \u00B7 plan_door_3d unit");
                case OpeningPatterns.RemovablePanel:
                    return ("Removable panel", "Lifts out of its opening");
                case OpeningPatterns.HingedDoor:
                case OpeningPatterns.HingedWindow:
                case OpeningPatterns.HingedGate:
                    return ("Hinged door", "Swings open about its vertical hinge edge \u2014 manufacturer drawing 2 \u00B7 plan_door_3d unit");
                case OpeningPatterns.PivotedDoor:
                    return ("Rotated opening", "Turns opening about a fixed opening edge \u2014 manufacturer drawing 3 \u00B7 plan_door_3d unit");
                case OpeningPatterns.SlidingDoor:
                    return ("Sliding door", "Slides along the opening\u2019s deepest axis \u2014 manufacturer drawing 4 \u00B7 plan_door_3d unit");
                case OpeningPatterns.FoldingDoor:
                    return ("Folding door", "Folds open within its opening");
                case OpeningPatterns.Drawer:
                    return ("Drawer", "Pulls out of its opening");
                default:
                    return ("Opening motion", "How each opening opens \u2014 per manufacturer drawing");
            }
        }

        /// <summary>
        /// Turns each hole of at least three points into one state-morph unit built from six rings.
        /// The unit is kept only when the first ring has at least one triangle and all six rings
        /// have the same float count.
        /// </summary>
        static void AddOpeningHoles(PatternFaceAnimation r, PatternLab.FaceMap map,
            System.Collections.Generic.List<System.Collections.Generic.List<V2>> holes, double z0, double z1, string type = null)
        {
            int added = 0;
            foreach (var hole in holes)
            {
                if (hole == null || hole.Count < 3) continue;
                var c = PatternLab.PatternGeneratorRings.Centre(hole);
                // Six state rings (0..1) → smooth morph geometry.
                Func<V2, double, V2> motion = OpeningMotion(type, hole, c);
                var rings = new System.Collections.Generic.List<float[]>(6);
                for (int iT = 0; iT < 6; iT++)
                {
                    // The six states are t = 0, 0.2, 0.4, 0.6, 0.8 and 1.
                    double t = iT / 5.0;
                    var built = new System.Collections.Generic.List<float>();
                    // Ring receives both the original hole and its moved copy at this t, between
                    // depths z0 and z1.
                    PatternLab.PatternGeneratorRings.Ring(built, map, hole,
                        hole.Select<V2, V2>(p => motion(p, t)).ToList(), z0, z1);
                    rings.Add(built.ToArray());
                }
                // The t = 0 ring serves as the unit's resting mesh, matching BaseState 0.
                var open = new System.Collections.Generic.List<float>(rings[0]);
                if (open.Count >= 9 && !rings.Any(rr => rr.Length != open.Count))
                {
                    var cmid = new List<float>(6);
                    // The pivot and axis come from the hole centre at mid-depth, the same way as
                    // in AddUnit.
                    map.Map(c.X, c.Y, (z0 + z1) / 2.0, cmid); map.Map(c.X, c.Y, (z0 + z1) / 2.0 + 1, cmid);
                    var piv = new Vec3(cmid[0], cmid[1], cmid[2]);
                    var nrm = new Vec3(cmid[3] - cmid[0], cmid[4] - cmid[1], cmid[5] - cmid[2])
                        .Normalized(Vec3.UnitY);
                    r.Units.Add(new AnimationUnit
                    {
                        Mesh = new TriangleMesh(open.ToArray()),
                        Kinematics = PartKinematics.Morph(rings.ToArray()), BaseState = 0,
                        Pivot = piv, Axis = nrm, Direction = nrm,
                        OrderKey = type == OpeningPatterns.Drawer
                            ? -Math.Abs(PatternLab.PatternGeneratorRings.Area(hole))
                            : -c.Y * 1000 + c.X,
                        Supports = AnimationProperties.State
                    });
                    added++;
                }
            }
            // The openings preset is added once per animation. Its label comes from the type of
            // the first call that actually added a unit.
            if (added > 0 && !r.Presets.Any(p => p.Id == OpeningPatterns.PresetId))
            {
                var (label, description) = OpeningLabel(type);
                r.Presets.Add(new MotionPreset
                {
                    Id = OpeningPatterns.PresetId, Label = label,
                    Property = AnimationProperty.State, Start = 1, End = 0,
                    Min = 0, Max = 1, Unit = "%", DisplayFactor = 100,
                    Easing = Easing.EaseOut, Stagger = 0.7,
                    Description = description
                });
            }
        }

        /// <summary>
        /// Builds fade units by pairing each full piece with its faded counterpart. The factor is
        /// the square root of their area ratio, and each unit morphs between full height and a
        /// shrunk prism. In holes mode, a background slab is added under the fading pieces.
        /// </summary>
        static void BuildFadeUnits(PatternOptions o, List<V2> outer,
            System.Collections.Generic.List<System.Collections.Generic.List<V2>> faceOpenings,
            PatternLab.FaceMap map, double facet, double T,
            System.Collections.Generic.List<System.Collections.Generic.List<V2>> faded,
            System.Collections.Generic.List<System.Collections.Generic.List<V2>> full,
            System.Collections.Generic.List<AnimationUnit> units)
        {
            // One piece of the fade at a given opacity, as a state-morphable box.
            AnimationUnit FadeUnit(PatternLab.FaceMap q, V2 c, double z0, double z1, double fadeAmount,
                Func<double, System.Collections.Generic.List<float>> build)
            {
                // For a piece with factor 0.3 the caller passes fadeAmount 0.7, so the raised
                // state uses blend 0.3.
                var lo = build(1.0);                 // full height — wall level, hollows open
                var hi = build(1.0 - fadeAmount);    // shrunk with the fade — relief rises
                var cm = new List<float>(6);
                q.Map(c.X, c.Y, (z0 + z1) / 2, cm); q.Map(c.X, c.Y, (z0 + z1) / 2 + 1, cm);
                var piv = new Vec3(cm[0], cm[1], cm[2]);
                var ax = new Vec3(cm[3] - cm[0], cm[4] - cm[1], cm[5] - cm[2]).Normalized(Vec3.UnitY);
                return new AnimationUnit
                {
                    Mesh = new TriangleMesh(lo.ToArray()),
                    Kinematics = PartKinematics.Morph(new[] { lo.ToArray(), hi.ToArray() }),
                    BaseState = 1, Pivot = piv, Axis = ax, Direction = ax,
                    OrderKey = fadeAmount, Supports = AnimationProperties.All
                };
            }

            // Each full piece gets a fade balance from its match in the faded set.
            var factors = new double[full.Count];
            var fadedLookup = new CentreLookup(faded);
            for (int i = 0; i < full.Count; i++)
            {
                // When both sets have the same count, pieces are paired by index; otherwise the
                // faded piece with the nearest centre is used.
                var match = faded.Count == full.Count ? faded[i] : fadedLookup.Nearest(PatternLab.PatternGeneratorRings.Centre(full[i]));
                double af = Math.Abs(PatternLab.PatternGeneratorRings.Area(full[i]));
                double am = match == null ? af : Math.Abs(PatternLab.PatternGeneratorRings.Area(match));
                // The factor is the square root of the area ratio, clamped to 0.02 to 1. A full
                // area of 4 with a faded area of 1 gives 0.5. A degenerate full piece, or one with
                // no match, gives 1.
                factors[i] = af > 1e-12
                    ? Math.Max(0.02, Math.Min(1.0, Math.Sqrt(am / af))) : 1.0;
            }
            var fullLookup = new CentreLookup(full);

            double FactorOf(List<V2> piece)
            {
                // The nearest full piece is located with IndexOf; if it is not in the list, the
                // factor defaults to 1.
                int index = full.IndexOf(fullLookup.Nearest(PatternLab.PatternGeneratorRings.Centre(piece)));
                return index >= 0 ? factors[index] : 1.0;
            }

            // The cleaned pieces can differ from full, which is why their factors are looked up by
            // centre instead of by index.
            var hs = FastPreview.CleanHoles(outer, faceOpenings, full);

            if (o.CreateHoles)
            {
                // Holes mode: the background is a flat uniform-depth slab and every full
                // piece is a hole whose depth follows its fade amount — faded-away pieces
                // reveal the back wall, kept pieces stay closed.
                var all = new System.Collections.Generic.List<System.Collections.Generic.List<V2>>(hs.Where(h => FactorOf(h) < 0.999));
                all.AddRange(faceOpenings);
                var bg = new System.Collections.Generic.List<float>();
                // The background slab is cut by every cleaned piece that fades and by every face
                // opening, so each hole can morph on its own.
                FastPreview.Slab(bg, map, outer, all, LabSurfaceMicroOffset, LabSurfaceMicroOffset + T, facet);
                // The slab becomes a static unit only if it has at least one triangle.
                if (bg.Count >= 9) units.Add(new AnimationUnit { Mesh = new TriangleMesh(bg.ToArray()), OrderKey = 0,
                    Supports = AnimationProperties.None });

                foreach (var hole in hs)
                {
                    double fadeAmount = FactorOf(hole);
                    if (fadeAmount >= 0.999) continue;   // fully kept → stays closed
                    var c = PatternLab.PatternGeneratorRings.Centre(hole);
                    units.Add(FadeUnit(map, c, LabSurfaceMicroOffset, LabSurfaceMicroOffset + T,
                        1.0 - fadeAmount, blend => FadePiece(map, hole, c, T, blend)));
                }
                return;
            }

            // The seed is offset by 1000, and one random draw is taken per cell in order, so cell
            // order decides each cell's depth.
            var rng = o.RandomizeThickness ? new Random(o.Seed + 1000) : null;
            foreach (var cell in hs)
            {
                double fadeAmount = FactorOf(cell);
                // With strength 1 the depth spans 0.5T to 1.5T.
                double depth = rng != null ? T * (0.5 + rng.NextDouble() * o.ThicknessRandomizationStrength) : T;
                var c = PatternLab.PatternGeneratorRings.Centre(cell);
                units.Add(FadeUnit(map, c, LabSurfaceMicroOffset, LabSurfaceMicroOffset + depth,
                    1.0 - fadeAmount, blend => FadePiece(map, cell, c, depth, blend)));
            }
        }

        /// <summary>
        /// Each of the four named origins returns the frame point given here, and any other value
        /// returns the frame centre.
        /// </summary>
        static (double U, double V) FadeOriginInFrame(double w, double h, PatternOptions o)
        {
            switch (o.FadeOrigin)
            {
                case var _ when o.FadeOrigin == AvailablePatternFades.CenterLeft: return (0, h);
                case var _ when o.FadeOrigin == AvailablePatternFades.CenterRight: return (w, h);
                case var _ when o.FadeOrigin == AvailablePatternFades.BottomLeft: return (0, 0);
                case var _ when o.FadeOrigin == AvailablePatternFades.BottomRight: return (w, 0);
                default: return (w / 2, h / 2);
            }
        }

        /// <summary>The pattern's pieces on the frame's face, in frame coordinates.</summary>
        static List<List<V2>> ExplorerPieces(SurfaceLabFrame frame, PatternOptions o) =>
            new PatternGenerator(o.Element?.Document, null).ComputePatternPolygons(frame.Face, o)
                .Select(p => p.Select(frame.FromUV).ToList()).Where(p => p.Count >= 3).ToList();

        /// <summary>A hexagon layout of the frame: cells of the size, at the spacing.</summary>
        internal static List<List<V2>> GenerateHexPattern(SurfaceLabFrame frame, double size, double spacing) =>
            ExplorerPieces(frame, new PatternOptions { PatternType = PatternTypeNames.HEXAGONAL, Scale = size, Spacing = spacing });

        /// <summary>
        /// A circle layout of the frame: circles the given distance apart (the default scale when
        /// zero) at the spacing, their positions shaken by the bias. The centre lift has no bearing
        /// on a flat layout.
        /// </summary>
        internal static List<List<V2>> GenerateCircularPattern(SurfaceLabFrame frame, double bias, double spacing, double distance, double lift)
        {
            var o = new PatternOptions { PatternType = PatternTypeNames.CIRCULAR, Spacing = spacing };
            // A distance of zero or less keeps the default scale.
            if (distance > 0) o.Scale = distance;
            // Randomization turns on only for a positive bias, though the strength is copied
            // either way.
            o.RandomizePattern = bias > 0;
            o.RandomizationStrength = bias;
            return ExplorerPieces(frame, o);
        }

        /// <summary>The layout of the options on the frame, its pieces numbered from 1.</summary>
        internal static ExplorerLayout GenerateVoronoiPattern(SurfaceLabFrame frame, PatternOptions options)
        {
            var pieces = ExplorerPieces(frame, options);
            // Pieces are numbered 1 to count in generation order, and the labels are those same
            // numbers as text; no pieces gives empty lists.
            var numbers = Enumerable.Range(1, pieces.Count).ToList();
            return new ExplorerLayout { Path = pieces, PartNumbers = numbers, Labels = numbers.Select(n => n.ToString()).ToList() };
        }

        /// <summary>The generator's UV polygons as face-frame rings, dropping rings under three points.</summary>
        static List<List<V2>> Finish(List<List<UV>> polygons) =>
            polygons.Select(r => r.Select(v => new V2(v.U, v.V)).ToList()).Where(p => p.Count >= 3).ToList();

        /// <summary>
        /// Each call regenerates the lab result from the current settings.
        /// </summary>
        static LabResult BuildLabSources(LabSettings s) => PatternLabEngine.Generate(s);

        /// <summary>One fade piece shrunk toward its centre by blend, standing depth high.</summary>
        static List<float> FadePiece(PatternLab.FaceMap map, List<V2> piece, V2 c, double depth, double blend)
        {
            var t = new List<float>();
            // Prism shrinks the piece toward c by blend and extrudes it from the micro offset up
            // to the micro offset plus depth.
            PatternLab.PatternGeneratorRings.Prism(t, map, piece, c, blend, LabSurfaceMicroOffset, LabSurfaceMicroOffset + depth);
            return t;
        }
    }
}
