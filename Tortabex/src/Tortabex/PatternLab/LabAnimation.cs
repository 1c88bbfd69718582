/*
 * Turns a pattern-lab result into animatable mesh parts and motion presets. Build handles the
 * holes first. Each hole becomes a morphing ring, a plug that shrinks to a sliver, a computed pore
 * that morphs between sampled states, or, for the pattern `NB.epy.BIO()`, one slab per grid cell
 * that can move and turn. Every outline given to a part is collected, so that the remaining back
 * panel is cut around all of them and added as one static unit. Solid pieces then become louvers
 * that turn about their longest edge, or morphs from a smaller prism to their full shape. Every
 * point, pivot and normal comes from mapping plane coordinates and depth through the FaceMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortabex.Animation;
using NB = bva;

namespace Tortabex.PatternLab;

internal static class LabAnimation
{
    /// <summary>
    /// Build puts the back panel in Units first when it has at least one triangle, then the hole
    /// parts, then the solid parts.
    /// </summary>
    internal sealed class Output
    {
        public List<AnimationUnit> Units = new();
        public List<MotionPreset> Presets = new();
    }

    /// <summary>
    /// Number of states sampled for the computed pores. Sample k uses k / 8, so the 9 states step
    /// through their range in eighths.
    /// </summary>
    private const int MorphSamples = 9;

    /// <summary>
    /// Returns an empty Output when lab is null. Otherwise it builds the hole parts only when there
    /// are holes, always goes on to the solids, and adds presets at the end.
    /// </summary>
    public static Output Build(LabSettings s, LabResult lab, FaceMap map, List<V2> outer,
        List<List<V2>> faceOpenings, double facet, LabBuildDepths d)
    {
        var output = new Output();
        if (lab is null) return output;

        string P = s.Pattern;
        // Falls back to the settings' cell size when the result reports no positive used cell
        // size.
        double cell = lab.UsedCellFt > 0 ? lab.UsedCellFt : s.CellFt;
        double rib = Math.Max(0.01, s.RibFt);
        // The margin is at least the rib width and at least 0.066. It offsets the grid that
        // biomorphic holes are grouped on.
        double margin = Math.Max(rib, 0.066);
        // With a non-identity cage every hole takes the final branch and becomes a plug, because
        // the biomorphic, computed and ring paths all require !true3d.
        bool true3d = s.Cage is not null && !s.Cage.IsIdentity;

        Func<double, double, double>? field = null;
        // The deformation field is built on the first call only, so patterns that never sample it
        // never build it.
        Func<double, double, double> Field() => field ??= Fields.Build(s);
        double amount = Fields.Clamp01(s.Variation);

        if (lab.Holes.Count > 0)
        {
            // Hole parts span zE to z1E, starting below the micro layer and, for two layers, also
            // below the louver depth and gap.
            double zE = d.Micro + (d.TwoLayer ? d.LouverDepth + d.Gap : 0);
            double z1E = zE + d.Thickness;

            // When the face covers its openings, null is passed on. Otherwise the face openings
            // take part in every fit test and are cut from the back panel again after cleaning.
            var backOpenings = d.Covers ? null : faceOpenings;
            // Outlines to cut from the back panel: either the hole polygon or the larger hull its
            // part occupies.
            var consumed = new List<List<V2>>();
            var units = new List<AnimationUnit>();

            bool biomorphic = P == NB.epy.BIO() && !true3d;
            var biomorphicGroups = biomorphic
                ? new Dictionary<(int X, int Y), List<List<V2>>>()
                : null;
            for (int i = 0; i < lab.Holes.Count; i++)
            {
                var poly = lab.Holes[i].Pts;
                if (poly is null || poly.Count < 3) continue;
                var c = Geo.Centroid(poly);
                if (biomorphic)
                {
                    // Groups by the grid cell that holds the centroid. For example, cell 1 and
                    // margin 0.066 with centroid (2.5, 0.5) give key (2, 0).
                    var cell_ = ((int)Math.Floor((c.X - margin) / cell),
                                 (int)Math.Floor((c.Y - margin) / cell));
                    if (!biomorphicGroups!.TryGetValue(cell_, out var members))
                        biomorphicGroups[cell_] = members = new List<List<V2>>();
                    members.Add(poly);
                }
                else if (!true3d && P == NB.epy.BIr())
                {
                    // Computational morph: one hexagonal pore per cell that
                    // grows and turns with the deformation field inside the
                    // cell's circle.
                    double circum = cell / 2 * Math.Cos(Math.PI / 6);
                    double roMax = Math.Max(0.0001, circum - rib / 2);
                    // Blends 0.5 with the field value. Amount 0 gives 0.5 everywhere, and amount 1
                    // gives the raw field value.
                    double base_ = (1 - amount) * 0.5 + amount * Field()(c.X, c.Y);
                    V2 Ring(double a) => c + V2.FromAngle(a) * roMax;
                    var rays = Rays(36);
                    var hull = rays.Select(Ring).ToList();
                    // The hull is a 36-point circle of radius roMax. If cleaning would not keep it
                    // whole, the hole falls back to a plug with the same order key.
                    if (!Fits(outer, backOpenings, hull))
                    {
                        units.Add(PlugUnit(map, poly, c, zE, z1E, -base_));
                        consumed.Add(poly);
                        continue;
                    }
                    var samples = new List<float[]>();
                    for (int k = 0; k < MorphSamples; k++)
                    {
                        // t only runs from 0 to base_, so the last state has radius roMax·(0.07 +
                        // 0.93·base_). The turn goes from π/2 at t = 0 toward π/6 at t = 1.
                        double t = base_ * k / (MorphSamples - 1);
                        double ro = roMax * (0.07 + 0.93 * t);
                        double alpha = Math.PI / 6 + (1 - t) * Math.PI / 3;
                        var ring = rays.Select(a => c + V2.FromAngle(a) * HexRadius(ro, alpha, a)).ToList();
                        // Each state is the slab between the fixed circle and the hexagon. All
                        // states use the same 36 rays, so every sample has the same 216 triangles.
                        samples.Add(RingBetween(map, hull, ring, zE, z1E));
                    }
                    // The order key is -base_, so cells with a larger base_ get smaller keys.
                    units.Add(Morph(map, c, (zE + z1E) / 2, samples, -base_));
                    // The whole circle, not the hole polygon, is cut from the back panel, because
                    // the slab fills it.
                    consumed.Add(hull);
                }
                else if (!true3d && P == NB.epy.BIp())
                {
                    // Computational morph: a square pore, sized with the
                    // variation, whose rays are cut back by the engine's
                    // morph radius as the state advances.
                    double squareR = (cell - rib) / 2 * 0.92;
                    double size = 0.55 + 0.45 * amount;
                    // Square(a) places each ray on the square's outline, so a ray at π/4 reaches
                    // √2 times the half side: the corner.
                    V2 Pt(double a) => c + V2.FromAngle(a) * (squareR * size * Square(a));
                    // A fixed ray count, the engine's 48 for this pore, so the square's corners are sampled.
                    var rays = Rays(48);
                    // The clamped field value becomes the unit's BaseState, which replaces the
                    // default of 1 that Morph sets.
                    double base_ = Fields.Clamp01(Field()(c.X, c.Y));
                    var hull = rays.Select(Pt).ToList();
                    if (!Fits(outer, backOpenings, hull))
                    {
                        units.Add(PlugUnit(map, poly, c, zE, z1E, base_));
                        consumed.Add(poly);
                        continue;
                    }
                    var samples = new List<float[]>();
                    for (int k = 0; k < MorphSamples; k++)
                    {
                        // Here t spans the full 0..1. Each ray is cut to the smaller of the square
                        // outline and MorphRadius(a, t).
                        double t = (double)k / (MorphSamples - 1);
                        var ring = rays
                            .Select(a => c + V2.FromAngle(a) * (squareR * size * Math.Min(Square(a), PatternLabEngine.MorphRadius(a, t))))
                            .ToList();
                        samples.Add(RingBetween(map, hull, ring, zE, z1E));
                    }
                    var piece = Morph(map, c, (zE + z1E) / 2, samples, base_);
                    piece.BaseState = base_;
                    units.Add(piece);
                    consumed.Add(hull);
                }
                else
                {
                    double order = HoleOrder(P, i, poly, c, s);
                    // Rings are used only on a flat face and not for the `NB.epy.BIn()` and
                    // `NB.epy.Pd()` patterns. Those patterns, and every caged hole, get plugs.
                    bool ring = !true3d && P != NB.epy.BIn() && P != NB.epy.Pd();
                    units.Add(ring
                        ? RingUnit(map, poly, c, zE, z1E, order)
                        : PlugUnit(map, poly, c, zE, z1E, order));
                    consumed.Add(poly);
                }
            }

            if (biomorphic)
            {
                foreach (var group in biomorphicGroups!)
                {
                    var (cellX, cellY) = group.Key;
                    // Rebuilds the cell square from its key. Its origin is the margin plus key
                    // times cell, the inverse of the grouping above.
                    double x0 = margin + cellX * cell, y0 = margin + cellY * cell;
                    var hull = new List<V2>
                    {
                        new(x0, y0), new(x0 + cell, y0), new(x0 + cell, y0 + cell), new(x0, y0 + cell)
                    };
                    var center = new V2(x0 + cell / 2, y0 + cell / 2);
                    // A cell whose square does not fit plugs each of its holes
                    // on its own.
                    if (!Fits(outer, backOpenings, hull))
                    {
                        foreach (var poly in group.Value)
                        {
                            units.Add(PlugUnit(map, poly, Geo.Centroid(poly), zE, z1E,
                                cellY * 1000 + cellX));
                            consumed.Add(poly);
                        }
                        continue;
                    }
                    var druCap = new List<float>();
                    // The slab is the cell square minus its holes. Fewer than 9 floats means not
                    // even one triangle of three xyz points, so the cell yields no unit.
                    FastPreview.Slab(druCap, map, hull, group.Value, zE, z1E, 0);
                    if (druCap.Count < 9) continue;
                    var pivot = At(map, center, (zE + z1E) / 2);
                    var axis = NormalAt(map, center, (zE + z1E) / 2);
                    // The unit has no kinematics. It moves or turns as a whole about the cell
                    // centre at mid-depth, along the face normal there.
                    units.Add(new AnimationUnit
                    {
                        Mesh = new TriangleMesh(druCap.ToArray()),
                        Pivot = pivot, Axis = axis, Direction = axis,
                        OrderKey = cellY * 1000 + cellX,
                        Supports = AnimationProperties.Translation | AnimationProperties.Rotation | AnimationProperties.Visibility
                    });
                    consumed.Add(hull);
                }
            }

            // Cleans the outer outline against the consumed outlines, then adds the face openings
            // back so the panel stays open there.
            var cleaned = FastPreview.CleanHoles(outer, backOpenings, consumed);
            if (backOpenings is not null) cleaned.AddRange(backOpenings);
            var back = new List<float>();
            FastPreview.Slab(back, map, outer, cleaned, zE, z1E, facet);
            // The back panel takes the smallest hole-part key, with 0 for missing keys, so it
            // joins the first parts in the sequence. It supports no motion.
            double firstKey = units.Count > 0
                ? units.Min(u => u.OrderKey ?? 0)
                : 0;
            if (back.Count >= 9)
                output.Units.Add(new AnimationUnit
                {
                    Mesh = new TriangleMesh(back.ToArray()),
                    OrderKey = firstKey,
                    Supports = AnimationProperties.None
                });
            output.Units.AddRange(units);
        }

        var solidUnits = new List<AnimationUnit>();
        for (int i = 0; i < lab.Solids.Count; i++)
        {
            var poly = lab.Solids[i].Pts;
            if (poly is null || poly.Count < 3) continue;
            // Layer-1 solids are as deep as the louvers. Other solids scale their Depth by Relief
            // or Thickness, with a floor of 0.01.
            double layerFt = lab.Solids[i].Layer == 1 ? d.LouverDepth
                : Math.Max(0.01, lab.Solids[i].Depth * (d.AlwaysSolid ? d.Relief : d.Thickness));
            double lo = d.Micro;
            double hi = d.Micro + layerFt;
            var c = Geo.Centroid(poly);
            if (lab.Solids[i].Layer == 1)
            {
                var louver = new List<float>();
                // The pivot line runs through the centroid along the mapped longest edge. A
                // zero-length result falls back to UnitX.
                Prism(louver, map, poly, c, 1, lo, hi);
                var edge = LongestEdge(lab.Solids[i].Pts);
                var pivot = At(map, c, (lo + hi) / 2);
                var axis = (At(map, c + edge, (lo + hi) / 2) - pivot).Normalized(Vec3.UnitX);
                solidUnits.Add(new AnimationUnit
                {
                    Mesh = new TriangleMesh(louver.ToArray()),
                    Pivot = pivot, Axis = axis, Direction = NormalAt(map, c, lo),
                    OrderKey = c.X * edge.Y - c.Y * edge.X,
                    Supports = AnimationProperties.Rotation | AnimationProperties.Visibility
                });
                continue;
            }
            switch (P)
            {
                case { } when P == NB.epy.BIQ():
                    // The piece grows from a layer 2% of its depth to its full prism, with its
                    // depth as the order key.
                    solidUnits.Add(Morph(map, c, lo, new[] { PrismArr(map, lab.Solids[i].Pts, c, 1, lo, lo + layerFt * 0.02), PrismArr(map, poly, c, 1, lo, hi) }, layerFt));
                    break;
                case { } when P == NB.epy.BIo():
                    // The pieces rise from a fixed height, ordered along the
                    // diagonal.
                    double height = Math.Max(0.01, 0.8 * (d.AlwaysSolid ? d.Relief : d.Thickness));
                    var apex = V2.FromAngle(Math.PI / 4);
                    solidUnits.Add(Morph(map, c, lo, new[] { PrismArr(map, lab.Solids[i].Pts, c, 1, lo, lo + height), PrismArr(map, poly, c, 1, lo, hi) }, c.X * apex.X + c.Y * apex.Y));
                    break;
                case { } when P == NB.epy.BIR() && !true3d && lab.Solids[i].Pts.Count == 4:
                    {
                        var edge = lab.Solids[i].Pts[1] - lab.Solids[i].Pts[0];
                        double L = Math.Max(1e-6, edge.Length);
                        double theta = Math.Atan2(edge.Y, edge.X);
                        // square2 is at least L, so k ≥ 1. For example, L 0.5, cell 1 and rib 0.1
                        // give square2 0.9 and k 1.8.
                        double square2 = Math.Max(L, cell - rib);
                        double k = square2 / L;
                        // Turned back by theta about the piece's centroid and
                        // scaled up to the square's size.
                        double cs0 = Math.Cos(-theta);
                        double sn0 = Math.Sin(-theta);
                        var small = lab.Solids[i].Pts
                            .Select(q => { var r = q - c; return c + new V2(r.X * cs0 - r.Y * sn0, r.X * sn0 + r.Y * cs0) * k; })
                            .ToList();
                        var zSm = d.AlwaysSolid ? d.Relief : d.Thickness;
                        // Order: 1 - L / square + |sin 2θ|
                        double phase = 1 - L / square2 + Math.Abs(Math.Sin(2 * theta));
                        solidUnits.Add(Morph(map, c, lo, new[] { PrismArr(map, small, c, 1, lo, lo + zSm), PrismArr(map, poly, c, 1, lo, hi) }, phase));
                    }
                    break;
                default:
                    // Each piece grows out of its centroid.
                    solidUnits.Add(Morph(map, c, lo, new[] { PrismArr(map, lab.Solids[i].Pts, c, 0, lo, hi), PrismArr(map, poly, c, 1, lo, hi) }, HoleOrder(P, i, lab.Solids[i].Pts, c, s)));
                    break;
            }
        }
        output.Units.AddRange(solidUnits);

        // The presets depend only on the pattern and on whether holes and solids exist.
        output.Presets.AddRange(Presets(P, lab.Holes.Count > 0, lab.Solids.Count > 0));
        return output;
    }

    /// <summary>
    /// `NB.epy.BIN()` orders by area. Four patterns order by index. `NB.epy.PF()` orders by
    /// distance from the driver point, given as fractions of width and height. Everything else uses
    /// negative area, so larger pieces get smaller keys.
    /// </summary>
    private static double HoleOrder(string p, int index, List<V2> poly, V2 c, LabSettings s) =>
        p switch
        {
            _ when p == NB.epy.BIN() => Math.Abs(Geo.SignedArea(poly)),
            _ when p == NB.epy.BIq() || p == NB.epy.BIn() || p == NB.epy.PG() || p == NB.epy.Pd() => index,
            _ when p == NB.epy.PF() => (c - new V2(s.DriverX * s.Width, s.DriverY * s.Height)).Length,
            _ => -Math.Abs(Geo.SignedArea(poly)),
        };

    /// <summary>
    /// Yields one preset per pattern, except for `NB.epy.Pf()`, which yields up to two depending on
    /// solids and holes, and `NB.epy.BIp()`, which yields two. The word spliced into some
    /// descriptions depends on whether there are holes.
    /// </summary>
    private static IEnumerable<MotionPreset> Presets(string p, bool holes, bool solids)
    {
        string what = holes ? NB.epy.GO() : NB.epy.bNx();
        if (p == NB.epy.zV())
            yield return StatePreset(NB.epy.bNY(), NB.epy.bNy(), NB.epy.bNZ() + what + NB.epy.bNz(), 0.7);
        else if (p == NB.epy.BIN())
            yield return StatePreset(NB.epy.bnA(), NB.epy.bna(), NB.epy.bnB() + what + NB.epy.bnb(), 0.7);
        else if (p == NB.epy.PH())
            yield return StatePreset(NB.epy.bnC(), NB.epy.bnc(), NB.epy.bnD() + what + NB.epy.bnd(), 0.7);
        else if (p == NB.epy.BIP())
            yield return StatePreset(NB.epy.bnE(), NB.epy.bne(), NB.epy.bnF() + what + NB.epy.bnf(), 0.7);
        else if (p == NB.epy.BIQ())
            yield return StatePreset(NB.epy.bnG(), NB.epy.bng(), NB.epy.bnH(), 0.6);
        else if (p == NB.epy.Pf())
        {
            if (solids)
                yield return RotationPreset(NB.epy.bnh(), NB.epy.bnI(), 45, NB.epy.bni());
            if (holes)
                yield return StatePreset(NB.epy.bnJ(), NB.epy.bnj(), NB.epy.bnK(), 0.6);
        }
        else if (p == NB.epy.aBa())
            yield return StatePreset(NB.epy.bnk(), NB.epy.bnL(), NB.epy.bnl() + what + NB.epy.bnM(), 0.7);
        else if (p == NB.epy.BIp())
        {
            // Runs relative to each unit's BaseState, which this pattern's pores take from the
            // field.
            yield return StatePreset(NB.epy.bnm(), NB.epy.bnN(), NB.epy.bnn(), 0.4, relative: true);
            yield return StatePreset(NB.epy.bnO(), NB.epy.bno(), NB.epy.bnP(), 0.3);
        }
        else if (p == NB.epy.BIq())
            yield return StatePreset(NB.epy.bnp(), NB.epy.bnQ(), NB.epy.bnq(), 0.8);
        else if (p == NB.epy.BIn())
            yield return StatePreset(NB.epy.bnR(), NB.epy.bnr(), NB.epy.bnS(), 0.8);
        else if (p == NB.epy.BIO())
            yield return RotationPreset(NB.epy.bns(), NB.epy.bnT(), 90, NB.epy.bnt());
        else if (p == NB.epy.PF())
            yield return StatePreset(NB.epy.bnU(), NB.epy.aIi(), NB.epy.bnu() + what + NB.epy.bnV(), 0.7);
        else if (p == NB.epy.BIr())
            yield return StatePreset(NB.epy.bnv(), NB.epy.bnW(), NB.epy.bnw(), 0.6);
        else if (p == NB.epy.PG())
            yield return StatePreset(NB.epy.bnX(), NB.epy.bnx(), NB.epy.bnY(), 0.85);
        else if (p == NB.epy.BIR())
            yield return StatePreset(NB.epy.bny(), NB.epy.bnZ(), NB.epy.bnz(), 0.6);
        else if (p == NB.epy.BIo())
            yield return StatePreset(NB.epy.bOA(), NB.epy.bOa(), NB.epy.bOB(), 0.6);
        else if (p == NB.epy.Pd())
            yield return StatePreset(NB.epy.bOb(), NB.epy.bOC(), NB.epy.bOc(), 0.75);
        else
            yield return StatePreset(NB.epy.GO(), holes ? NB.epy.Pr() : NB.epy.bMg(), NB.epy.bOD(), 0.6);
    }

    private static AnimationUnit RingUnit(FaceMap m, List<V2> hole, V2 c, double z0, double z1, double order)
    {
        var openingSamples = new List<float>();
        // The two ring states use scale 0 and 1 about the centroid, and the unit morphs between
        // them.
        PatternGeneratorRings.Ring(openingSamples, m, hole, c, 0, z0, z1);
        var closedSamples = new List<float>();
        PatternGeneratorRings.Ring(closedSamples, m, hole, c, 1, z0, z1);
        return Morph(m, c, (z0 + z1) / 2, new[] { openingSamples.ToArray(), closedSamples.ToArray() }, order);
    }

    // Morphs the full plug down to a sliver at mid-depth.
    private static AnimationUnit PlugUnit(FaceMap m, List<V2> hole, V2 c, double z0, double z1, double order)
    {
        // The sliver is 0.05% of the depth, scaled to 0.001 about the centroid.
        double mid = (z0 + z1) / 2, ht = (z1 - z0) * 0.0005;
        return Morph(m, c, mid, new[]
        {
            PrismArr(m, hole, c, 1, z0, z1),
            PrismArr(m, hole, c, 0.001, mid - ht, mid + ht),
        }, order);
    }

    /// <summary>
    /// The mesh starts as the first sample. Pivot and axis are the mapped point and normal at (c,
    /// z). BaseState defaults to 1, and callers may overwrite it.
    /// </summary>
    private static AnimationUnit Morph(FaceMap m, V2 c, double z, IList<float[]> samples, double order)
    {
        var p = At(m, c, z);
        var n = NormalAt(m, c, z);
        return new AnimationUnit
        {
            Mesh = new TriangleMesh(samples[0]),
            Kinematics = PartKinematics.Morph(samples.ToList()),
            BaseState = 1,
            Pivot = p, Axis = n, Direction = n,
            OrderKey = order,
            Supports = AnimationProperties.All
        };
    }

    private static float[] PrismArr(FaceMap m, List<V2> poly, V2 c, double k, double z0, double z1)
    { var b = new List<float>(); Prism(b, m, poly, c, k, z0, z1); return b.ToArray(); }

    private static void Prism(List<float> dst, FaceMap m, List<V2> poly, V2 c, double k, double z0, double z1)
    { PatternGeneratorRings.Prism(dst, m, poly, c, k, z0, z1); }

    /// <summary>
    /// outer and inner must have the same count. Each segment adds six triangles: a top at z1, a
    /// bottom at z0 with reversed winding, and a wall on the inner side.
    /// </summary>
    private static float[] RingBetween(FaceMap m, List<V2> outer, List<V2> inner, double z0, double z1)
    {
        var t = new List<float>();
        int n = outer.Count;
        for (int k = 0; k < n; k++)
        {
            var o0 = outer[k]; var o1 = outer[(k + 1) % n];
            var i0 = inner[k]; var i1 = inner[(k + 1) % n];
            Tri(t, m, o0, z1, o1, z1, i1, z1); Tri(t, m, o0, z1, i1, z1, i0, z1);
            Tri(t, m, o0, z0, i1, z0, o1, z0); Tri(t, m, o0, z0, i0, z0, i1, z0);
            Tri(t, m, i0, z0, i1, z0, i1, z1); Tri(t, m, i0, z0, i1, z1, i0, z1);
        }
        return t.ToArray();
    }

    private static void Tri(List<float> t, FaceMap m, V2 a, double za, V2 b, double zb, V2 c, double zc)
    { m.Map(a.X, a.Y, za, t); m.Map(b.X, b.Y, zb, t); m.Map(c.X, c.Y, zc, t); }

    /// <summary>
    /// Evenly spaced angles starting at 0, with at least 3. Rays(4) gives 0, π/2, π and 3π/2.
    /// </summary>
    private static List<double> Rays(int n) =>
        Enumerable.Range(0, Math.Max(3, n)).Select(k => 2 * Math.PI * k / Math.Max(3, n)).ToList();

    // Distance from the centre of a regular hexagon with circumradius
    // circumR, turned by startAngle, to its boundary along direction a.
    private static double HexRadius(double circumR, double startAngle, double a)
    {
        const double sector = Math.PI / 3;
        // The double modulo keeps negative angles in range. d is the offset from the middle of the
        // sector, so d = 0 gives the apothem and d = ±π/6 gives circumR.
        double d = (((a - startAngle) % sector) + sector) % sector - sector / 2;
        return circumR * Math.Cos(Math.PI / 6) / Math.Cos(d);
    }

    // Distance from the centre of a square to its boundary along direction a.
    private static double Square(double a)
    {
        double c = Math.Abs(Math.Cos(a)), s = Math.Abs(Math.Sin(a));
        // For example, a = 0 gives 1 and a = π/4 gives √2.
        return 1 / Math.Max(c, s);
    }

    private static V2 LongestEdge(List<V2> p)
    {
        V2 best = new(1, 0);
        double len = -1;
        // The closing edge from the last point to the first is included. On a tie the first edge
        // is kept, and an empty outline yields (1, 0).
        for (int i = 0; i < p.Count; i++)
        {
            var e = p[(i + 1) % p.Count] - p[i];
            if (e.Length > len) { len = e.Length; best = e; }
        }
        return best.Normalized();
    }

    // True when the hull comes out of hole cleaning as a single ring with the
    // same points and area.
    private static bool Fits(List<V2> outer, List<List<V2>>? openings, List<V2> hull)
    {
        // The hull fits only when cleaning it against the outer outline and openings leaves
        // exactly one ring with the same point count.
        var joined = FastPreview.CleanHoles(outer, openings, new[] { hull });
        if (joined.Count != 1 || joined[0].Count != hull.Count) return false;
        double gap = Math.Abs(Math.Abs(Geo.SignedArea(joined[0])) - Math.Abs(Geo.SignedArea(hull)));
        // The areas must match within 1e-6 times the hull area, and never within less than 1e-6.
        return gap < 1e-6 * Math.Max(1, Math.Abs(Geo.SignedArea(hull)));
    }

    private static Vec3 At(FaceMap m, V2 p, double z)
    { var t = new List<float>(3); m.Map(p.X, p.Y, z, t); return new Vec3(t[0], t[1], t[2]); }
    /// <summary>
    /// The normal is the mapped step of one unit in depth. UnitY is the fallback when that step has
    /// zero length.
    /// </summary>
    private static Vec3 NormalAt(FaceMap m, V2 p, double z) => (At(m, p, z + 1) - At(m, p, z)).Normalized(Vec3.UnitY);

    /// <summary>
    /// State presets run from 0 to 1, are shown as percent through the factor 100, ease in and out,
    /// and play there and back.
    /// </summary>
    internal static MotionPreset StatePreset(string id, string label, string desc, double stagger, bool relative = false) => new()
    {
        Id = NB.epy.BJb() + id, Label = label,
        Property = AnimationProperty.State, Start = 0, End = 1, Min = 0, Max = 1,
        Unit = NB.epy.Oo(), DisplayFactor = 100, Easing = Easing.EaseInOut,
        Stagger = stagger, ThereAndBack = true, RelativeToBase = relative, Description = desc
    };

    /// <summary>
    /// Rotation presets turn from 0 to deg within ±360, with stagger 0.5, and play there and back.
    /// </summary>
    internal static MotionPreset RotationPreset(string id, string label, double deg, string desc) => new()
    {
        Id = NB.epy.BJb() + id, Label = label,
        Property = AnimationProperty.Rotation, Start = 0, End = deg, Min = -360, Max = 360,
        Unit = NB.epy.KR(), Easing = Easing.EaseInOut, Stagger = 0.5, ThereAndBack = true, Description = desc
    };
}
