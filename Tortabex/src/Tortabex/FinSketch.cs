using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Tortabex.PatternLab;

namespace Tortabex;

/// <summary>
/// Small sketch of one generated fin layout on the designed face. The face is drawn as an outlined area and
/// each fin as a polygon traced from its sections: the wall outline plus a shaded front fold. In the preview,
/// the cage's freed areas are drawn over them.
/// <para>
/// The cage is applied through <see cref="FinGeneratorEngine.FinCageBend"/>, so each fin is drawn at the
/// length and offset the bend gives it. A fin the cage frees, or squeezes under the minimum height, is left out.
/// </para>
/// </summary>
internal static class FinSketch
{
    /// <summary>
    /// Fin half-widths, the sway amplitude and the shape lengths are measured against this floor in
    /// feet; it is passed to the sway and shape helpers.
    /// </summary>
    private const double MinCurveFt = 0.003;

    private static readonly Color WallFill = Color.FromRgb(238, 241, 245);
    private static readonly Color WallEdge = Color.FromRgb(195, 203, 214);
    private static readonly Color EdgeOn = Color.FromRgb(80, 99, 128);   // a fin seen edge-on
    private static readonly Color FaceOn = Color.FromRgb(134, 165, 210); // a fin broadside on
    private static readonly Color Side = Color.FromRgb(51, 65, 89);      // a fin's wall outline

    /// <summary>Face size used when there is no usable face selection.</summary>
    public const double DefaultWidthCm = 800;
    public const double DefaultHeightCm = 400;

    /// <summary>
    /// The face size in cm, taken from the largest selected face. The defaults apply when nothing usable is
    /// selected.
    /// </summary>
    public static (double Width, double Height) FaceSize(IEnumerable<FinGeneratorFaceSelection> faces)
    {
        // Faces of 1 cm or less on either side are skipped so a degenerate selection falls back to
        // the defaults rather than giving a zero-sized sketch.
        var biggest = faces?.Where(f => f != null && f.VerticalRunCm > 1 && f.VerticalHeightCm > 1)
            .OrderByDescending(f => f.VerticalRunCm * f.VerticalHeightCm).FirstOrDefault();
        return biggest != null ? (biggest.VerticalRunCm, biggest.VerticalHeightCm)
                               : (DefaultWidthCm, DefaultHeightCm);
    }

    /// <summary>True when the options' direction is <see cref="FinGeneratorOptions.DirVertical"/>. This swaps
    /// the sketch's axes.</summary>
    public static bool IsHorizontal(FinGeneratorOptions o) => string.Equals(o?.Direction, FinGeneratorOptions.DirVertical, StringComparison.Ordinal);

    /// <summary>One slice along a fin: its centre (<c>X</c>, <c>Y</c>), the wall's extent either side of it
    /// (<c>Lo</c>/<c>Hi</c>), the front fold's extent (<c>FrontLo</c>/<c>FrontHi</c>) and how broadside it
    /// faces (<c>Facing</c>, 0..1).</summary>
    internal struct Section
    {
        public double X, Y, Lo, Hi, FrontLo, FrontHi, Facing;
    }

    /// <summary>
    /// The fins the options describe, as sections in feet on a run x height face. The list is empty when
    /// nothing fits. With <paramref name="bend"/> off, the cage is left out and the fins keep their designed
    /// length.
    /// </summary>
    public static List<Fin> Layout(FinGeneratorOptions o, double runFt, double heightFt, bool horizontal, bool bend)
    {
        var fins = new List<Fin>();
        // The !(x > 0) form also rejects NaN, which a plain x <= 0 test would let through.
        if (o == null || !(runFt > 0) || !(heightFt > 0)) return fins;

        double margin = FinGeneratorEngine.CmToFeet(Math.Max(0, o.EdgeMarginCm));
        double run = runFt - 2 * margin;
        double height = heightFt - 2 * margin;
        // A margin that eats the whole face leaves nothing to lay out, so the list stays empty.
        if (run <= 0 || height <= 0) return fins;

        double w = FinGeneratorEngine.CmToFeet(Math.Max(0, o.PanelWidthCm));
        double gap = FinGeneratorEngine.CmToFeet(Math.Max(0, o.PanelSpacingCm));
        // Depth is floored at 0.006 ft so the thickness offset below never collapses to zero.
        double depth = Math.Max(FinGeneratorEngine.CmToFeet(o.PanelDepthCm), 0.006); // never a sheet
        int count = FinGeneratorEngine.CandidateCount(run, w, w + gap);
        // EffectiveLimit caps the fins actually placed, but rotation presets are still computed
        // over the full candidate count so the pattern stays the same when the cap is hit.
        int placed = Math.Min(count, o.EffectiveLimit);
        if (placed <= 0) return fins;

        bool above = !o.GeneratingAreaBelow;
        var handles = FinGeneratorEngine.OrderedHandles(o.Handles);
        double maxAngle = FinGeneratorEngine.ClampAngle(o.RotationMaxAngleDeg);
        // Twist as end-to-end rotation delta, signed; 0 when off.
        double twistTotal = o.EnableTwist
            ? FinGeneratorEngine.ClampAngle(o.TwistMaxAngleDeg) * (o.TwistClockwise ? 1 : -1) : 0;
        double scaleMin = FinGeneratorEngine.ClampScale(o.ScaleMin);
        double scaleMax = FinGeneratorEngine.ClampScale(o.ScaleMax);

        double ampFt = FinGeneratorEngine.SwayAmplitudeFt(o, runFt, gap, MinCurveFt);
        double sway = Math.Max(0.25, Math.Min(6, o.SwayWaves));
        double swayShift = Math.Max(0, Math.Min(1, o.SwayPhaseShift));

        // The cage the fins bend through, when bending and a cage is active.
        PatternCage cage = bend && o.CageEnabled ? PatternCage.Active(o.CageData) : null;
        // Freed areas are queried on the unit square because FinCageBend works in unit
        // lane/start/end coordinates.
        var freedAreas = cage?.FreedAreas(0, 0, 1, 1);        // on the unit face
        var frame = new FinGeneratorEngine.FinCageFrame { Transposed = horizontal };
        // The larger of 10 cm and 0.012 ft, so roughly 0.328 ft; a bent fin shorter than this is
        // dropped.
        double minHeightFt = Math.Max(FinGeneratorEngine.CmToFeet(10), 0.012);

        for (int i = 0; i < placed; i++)
        {
            double centerRun = w / 2 + i * (w + gap); // along the run
            // Divides by the inner run, so with a 10 ft run, 1 ft fins and a 0.5 ft gap, fin 2
            // centres at 3.5 ft, which gives ordinal 0.35.
            double ordinal = centerRun / run;         // 0..1 along the run

            double heightFactor = 1;
            if (o.EnableHeight)
            {
                double area = FinGeneratorEngine.SampleCurve(handles, ordinal, h => h.Height); // designed area profile
                // The curve describes the generating area, so the fin takes the complement when
                // the area is above. The result is clamped to at least 1% so a fin never vanishes.
                heightFactor = Math.Clamp(o.GeneratingAreaBelow ? area : 1 - area, 0.01, 1);
            }

            double rotationOffset = o.EnableRotation
                ? FinGeneratorEngine.CalculatePresetRotationOffset(i, count, o.RotationPreset, maxAngle, o.Seed) : 0;
            // Ribs add a quarter turn on top of any preset offset, including when rotation is off.
            if (o.Relief != null && o.Relief.Enabled && o.Relief.Ribs) rotationOffset += 90; // parallel to the sheet
            double scaleFactor = o.EnableScale ? scaleMin + (scaleMax - scaleMin) * ordinal : 1;

            // Fins without the cage use the inner height, not the full face height.
            double lengthFt = Math.Max(height * heightFactor, 0.012);    // the fin's length
            double thicknessFt = Math.Max(depth * scaleFactor, 0.006);
            double widthUnbent = o.ScaleAffectsWidth ? Math.Max(w * scaleFactor, 0.012) : w;

            double inwardFt = 0, capCeiling = double.MaxValue;
            FinGeneratorEngine.FinCageBend bend2 = null;
            if (cage != null)
            {
                // The fin's lane and its start and end on the unit face.
                double laneUnit = (margin + centerRun) / runFt;
                // Above-face fins start at the top margin and grow down; below-face fins start at
                // the bottom margin and grow up, hence the sign in endUnit.
                double startUnit = (above ? heightFt - margin : margin) / heightFt;
                double endUnit = startUnit + (above ? -1 : 1) * lengthFt / heightFt;
                bend2 = FinGeneratorEngine.FinCageBend.Of(cage, frame, laneUnit, startUnit, endUnit, runFt, heightFt, freedAreas);
                if (bend2.Freed) continue;              // the cage frees this lane
                lengthFt = bend2.HeightFt;
                if (lengthFt < minHeightFt) continue;   // squeezed under the minimum height
                // Remembers the bent length so grid snapping below cannot push the fin past the
                // cage.
                capCeiling = lengthFt;
                inwardFt = bend2.InwardFt;
            }
            // The fin's sway, carrying the cage's bend when there is one.
            FinGeneratorEngine.FinSway fswBy;
            // A sway object is still needed with zero amplitude when there is a bend, because the
            // bend is carried through FinSway.
            if (!(ampFt > 0) && bend2 == null) fswBy = null;
            else
            {
                fswBy = new FinGeneratorEngine.FinSway();
                fswBy.AmplitudeFt = ampFt;
                // Waves are spread over the inner height, so 2 waves on an 8 ft height give 0.25
                // cycles per ft.
                fswBy.CyclesPerFt = height > 1e-9 ? sway / height : 0;
                // Each fin's phase advances by the shift, so neighbours sway out of step when the
                // shift is non-zero.
                fswBy.PhaseCycles = swayShift * i;
                fswBy.StartFt = inwardFt;
                fswBy.Bend = bend2;
            }
            var fsw = fswBy;
            // Optional shape for the fin's edges: a half-width along its length.
            var shape = FinGeneratorEngine.FinShape.For(o, ordinal, lengthFt, height,
                o.ScaleAffectsWidth ? scaleFactor : 1, MinCurveFt);
            if (o.SnapCm > 0)
            {
                // Snap the fin's length and sizes to the grid; the cage's cap still wins.
                double step = FinGeneratorEngine.CmToFeet(o.SnapCm);
                double snap(double v, double floor) => Math.Max(floor, Math.Round(v / step) * step);
                // The length snaps to at least one grid step, so a fin can never round away to
                // nothing.
                lengthFt = snap(lengthFt, Math.Max(step, 0.012));
                thicknessFt = snap(thicknessFt, 0.006);
                widthUnbent = snap(widthUnbent, 0.012);
                if (shape?.HalfWidthAt != null)
                {
                    var raw = shape.HalfWidthAt;          // snap the full width, then halve it
                    // Snapping the full width keeps both edges on the grid; snapping the
                    // half-width would allow odd total widths.
                    shape.HalfWidthAt = t => snap(raw(t) * 2, 0.012) / 2;
                }
                // Rounding up can exceed the cage's height, so the cap is applied again after
                // snapping.
                if (lengthFt > capCeiling) lengthFt = Math.Max(0.012, capCeiling);
            }
            bool plain = fsw == null && shape == null && Math.Abs(twistTotal) < 1e-9;
            // Sway needs dense sampling (25); a straight, untwisted, unshaped fin needs only its
            // two ends; twist alone uses 9.
            int sections = fsw != null ? 25 : plain ? 2 : shape != null ? shape.Sections : 9;
            // The half-width every section has when no shape sets its own.
            var fin = new Fin();
            double halfBase = Math.Max(widthUnbent * 0.5, 0.006);
            for (int s = 0; s < sections; s++)
            {
                // sections is always at least 2 here, so this never divides by zero.
                double fraction = (double)s / (sections - 1);
                double localDistance = fraction * lengthFt;                  // along the fin

                // The half-width this section has.
                double half = shape?.HalfWidthAt != null ? shape.HalfWidthAt(fraction) : halfBase;

                // Twist: the rotation offset plus a linear ramp of the twist total along the fin.
                double baseAngle = rotationOffset + twistTotal * fraction;
                double angle = baseAngle * Math.PI / 180.0;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);

                // The fin's wall across its width, and the same wall shifted by its thickness.
                double dx = -half * cos;
                double dyR = half * cos;
                double dxT = dx + thicknessFt * sin;
                // Both corners move by thickness * sin, so at 0° the fin is a pure width band, and
                // at 90° it is a thickness band.
                double dyT = dyR + thicknessFt * sin;

                fin.Sections.Add(new Section
                {
                    X = margin + centerRun + (fsw?.OffsetFt(localDistance) ?? 0),
                    Y = above ? heightFt - margin - inwardFt - localDistance : margin + inwardFt + localDistance,
                    Lo = Math.Min(Math.Min(dx, dyR), Math.Min(dxT, dyT)),
                    Hi = Math.Max(Math.Max(dx, dyR), Math.Max(dxT, dyT)),
                    FrontLo = thicknessFt * sin - half * Math.Abs(cos),
                    FrontHi = thicknessFt * sin + half * Math.Abs(cos),
                    Facing = Math.Abs(cos),
                });
            }
            fins.Add(fin);
        }
        return fins;
    }

    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    private static Color Mix(Color a, Color b, double f)
    {
        f = Math.Max(0, Math.Min(1, f));
        // The byte cast truncates rather than rounds; the clamp on f keeps the result within
        // 0..255.
        return Color.FromRgb((byte)(a.R + (b.R - a.R) * f), (byte)(a.G + (b.G - a.G) * f), (byte)(a.B + (b.B - a.B) * f));
    }

    /// <summary>
    /// Draws the sketch into <paramref name="canvas"/> inside <paramref name="face"/>. It draws the face area
    /// and, for each fin, its wall outline and its front fold. The fold is shaded by how broadside the fin
    /// faces: a solid fill when both ends face alike, otherwise a gradient along the fin.
    /// </summary>
    public static void Draw(Canvas canvas, FinGeneratorOptions o, double faceWidthCm, double faceHeightCm, Rect face, bool bend)
    {
        if (canvas == null || o == null || face.Width < 2 || face.Height < 2) return;

        bool horizontal = IsHorizontal(o);
        // Run and height in feet, from the face in cm.
        double runFt = FinGeneratorEngine.CmToFeet(horizontal ? faceHeightCm : faceWidthCm);
        // In horizontal mode the face's height becomes the run, so fins are laid out along the
        // vertical axis and P swaps them back on screen.
        double heightFt = FinGeneratorEngine.CmToFeet(horizontal ? faceWidthCm : faceHeightCm);

        // Run/height position -> screen point on the face; the axes swap when horizontal.
        Point P(double r, double h) => horizontal
            ? new Point(face.X + h / heightFt * face.Width, face.Bottom - r / runFt * face.Height)
            : new Point(face.X + r / runFt * face.Width, face.Bottom - h / heightFt * face.Height);

        // The wall under the fins.
        canvas.Children.Add(new Polygon {
            Points = new PointCollection { face.BottomLeft, face.BottomRight, face.TopRight, face.TopLeft },
            Fill = Frozen(new SolidColorBrush(WallFill)),
            Stroke = Frozen(new SolidColorBrush(WallEdge)),
            StrokeThickness = 1,
            IsHitTestVisible = false,
        });

        List<Fin> fins;
        // Layout's failures are swallowed after the wall is drawn, so a bad option set still shows
        // an empty face.
        try { fins = Layout(o, runFt, heightFt, horizontal, bend); }
        catch { return; } // never let a preview glitch kill the tab
        var side = Frozen(new SolidColorBrush(Side));
        bool above = !o.GeneratingAreaBelow;
        foreach (var fin in fins)
        {
            var sec = fin.Sections;
            // Two sections are needed to trace a polygon with any length.
            if (sec.Count < 2) continue;

            // Trace one side of the fin out and the other side back, for both the wall outline and the front fold.
            var edge = new PointCollection(sec.Count * 2);
            var front = new PointCollection(sec.Count * 2);
            foreach (var s in sec)
            {
                edge.Add(P(s.X + s.Lo, s.Y));
                front.Add(P(s.X + s.FrontLo, s.Y));
            }
            for (int i = sec.Count - 1; i >= 0; i--)
            {
                edge.Add(P(sec[i].X + sec[i].Hi, sec[i].Y));
                front.Add(P(sec[i].X + sec[i].FrontHi, sec[i].Y));
            }

            // The wall outline.
            canvas.Children.Add(new Polygon
            {
                Points = edge,
                Fill = side,
                Stroke = side,
                StrokeThickness = 0.6,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
            });
            // The front fold: solid when both ends face alike, otherwise a gradient from base to tip.
            var aEdge = Mix(EdgeOn, FaceOn, sec[0].Facing); // the base fold
            var bEdge = Mix(EdgeOn, FaceOn, sec[sec.Count - 1].Facing); // the tip fold
            Brush foldFill;
            // A difference in facing under 0.02 is not visible, so a single frozen solid brush is
            // used instead of a gradient.
            if (Math.Abs(sec[0].Facing - sec[sec.Count - 1].Facing) < 0.02) foldFill = Frozen(new SolidColorBrush(aEdge));
            else
            {
                var fold = new LinearGradientBrush { MappingMode = BrushMappingMode.RelativeToBoundingBox };
                // The gradient runs from the fin's base to its tip, which on screen is top to
                // bottom for above-face fins and flips with the axis swap.
                fold.StartPoint = horizontal ? new Point(above ? 1 : 0, 0.5) : new Point(0.5, above ? 0 : 1);
                fold.EndPoint = horizontal ? new Point(above ? 0 : 1, 0.5) : new Point(0.5, above ? 1 : 0);
                fold.GradientStops.Add(new GradientStop(aEdge, 0)); // from the base fold...
                // Roughly six intermediate stops are added whatever the section count; for 25
                // sections the step is 4.
                for (int i = 1; i < sec.Count - 1; i += Math.Max(1, sec.Count / 6))
                    fold.GradientStops.Add(new GradientStop(Mix(EdgeOn, FaceOn, sec[i].Facing), (double)i / (sec.Count - 1)));
                fold.GradientStops.Add(new GradientStop(bEdge, 1)); // ...to the tip fold.
                foldFill = Frozen(fold);
            }
            canvas.Children.Add(new Polygon
            {
                Points = front,
                Fill = foldFill,
                IsHitTestVisible = false,
            });
        }
    }

    /// <summary>The largest rectangle with the face's proportions centred in a box, padded
    /// <paramref name="pad"/> in from every edge.</summary>
    public static Rect Fit(double boxWidth, double boxHeight, double faceWidthCm, double faceHeightCm, double pad)
    {
        double bw = Math.Max(1, boxWidth - 2 * pad), bh = Math.Max(1, boxHeight - 2 * pad);
        // The fallback matches DefaultWidthCm/DefaultHeightCm, so a missing face keeps the default
        // proportions.
        if (!(faceWidthCm > 0) || !(faceHeightCm > 0)) { faceWidthCm = 800; faceHeightCm = 400; }
        double ratio = faceWidthCm / faceHeightCm;
        double outW = bw, outH = outW / ratio;
        // Fit to the width first, then shrink to the height if the face is relatively taller than
        // the box.
        if (outH > bh) { outH = bh; outW = outH * ratio; }
        return new Rect((boxWidth - outW) / 2, (boxHeight - outH) / 2, outW, outH);
    }

    /// <summary>
    /// A full preview pass. It clears the canvas and fits the face into it, padded <paramref name="pad"/> px.
    /// It draws the sketch (<see cref="Draw"/>, with the cage bend) and, when a cage is active, the cage's
    /// freed areas. The cage's lanes are added when <paramref name="cageOverlay"/> is set.
    /// </summary>
    public static void DrawPreview(Canvas canvas, FinGeneratorOptions o, double faceWidthCm, double faceHeightCm, double width, double height, bool cageOverlay, double pad = 6)
    {
        if (canvas == null) return;
        canvas.Children.Clear();
        // Clearing happens before the size check, so a too-small canvas ends up blank rather than
        // stale.
        if (o == null || width < 8 || height < 8) return;

        var face = Fit(width, height, faceWidthCm, faceHeightCm, pad);

        Draw(canvas, o, faceWidthCm, faceHeightCm, face, true);
        // The cage is looked up again here; Draw handled only the bend, not the overlay.
        PatternCage cage = o.CageEnabled ? PatternCage.Active(o.CageData) : null;
        if (cage == null) return;
        try
        {
            // The cage's freed areas over the sketch, and optionally its lanes on top.
            PatternUI.DrawFreedAreas(canvas, cage, face.Width, face.Height, face.X, face.Y, true);
            if (cageOverlay)
            {
                // Lanes are drawn on a child canvas sized to the face so the overlay can draw from
                // its own origin.
                var lanes = new Canvas { Width = face.Width, Height = face.Height, IsHitTestVisible = false };
                Canvas.SetLeft(lanes, face.X);
                Canvas.SetTop(lanes, face.Y);
                PatternUI.DrawCageOverlay(lanes, cage, face.Width, face.Height, 0, false);
                canvas.Children.Add(lanes);
            }
        }
        catch { /* cage overlay is decoration */ }
    }

    /// <summary>
    /// The fin sketch behind the cage editor: <see cref="Draw"/> over the target's whole area, without the cage
    /// bend.
    /// </summary>
    public static void DrawForCageEditor(Canvas target, FinGeneratorOptions o, double faceWidthCm, double faceHeightCm)
    {
        if (target == null || o == null) return;
        // A NaN Width means the size is not set explicitly, so the laid-out size is used, which
        // stays 0 before the first layout.
        double w = double.IsNaN(target.Width) ? target.ActualWidth : target.Width;
        double h = double.IsNaN(target.Height) ? target.ActualHeight : target.Height;
        Draw(target, o, faceWidthCm, faceHeightCm, new Rect(0, 0, w, h), bend: false);
    }

    /// <summary>The preview as an <see cref="ImageSource"/> at 1.5x resolution; <c>null</c> when it could not
    /// be drawn.</summary>
    public static ImageSource Render(FinGeneratorOptions o, double faceWidthCm, double faceHeightCm, double width = 320, double height = 240)
    {
        try
        {
            var c = new Canvas { Width = width, Height = height, Background = PixyTheme.Card };
            DrawPreview(c, o, faceWidthCm, faceHeightCm, width, height, cageOverlay: false, pad: 10);
            // Darkening happens before measuring and arranging so the rendered bitmap picks up the
            // theme change.
            PixyTheme.DarkenDrawing(c);
            c.Measure(new Size(width, height));
            c.Arrange(new Rect(0, 0, width, height));
            c.UpdateLayout();
            int px = (int)Math.Ceiling(width * 1.5), py = (int)Math.Ceiling(height * 1.5);
            // 144 DPI with 1.5x pixels keeps the bitmap at the same logical size while rendering
            // at higher density.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(px, py, 96 * 1.5, 96 * 1.5, PixelFormats.Pbgra32);
            rtb.Render(c);
            // Freezing lets the image cross threads and be shared across tiles.
            rtb.Freeze();
            return rtb;
        }
        catch { return null; }
    }

    /// <summary>One fin: its sections in order along its length.</summary>
    internal sealed class Fin
    {
        public readonly List<Section> Sections = new();
    }
}
