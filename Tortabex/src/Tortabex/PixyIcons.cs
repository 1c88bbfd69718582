using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Tortabex;

/// <summary>
/// Option-row glyphs: 24px line drawings in WPF geometry path syntax, to be read at table size rather than
/// as illustrations. The caller picks the stroke colour.
/// </summary>
internal static class PixyIcons
{
    /// <summary>Half-turn arrow with an arrowhead — rotation.</summary>
    public const string Rotate =
        "M 19,12 A 7,7 0 1 1 15.5,5.9 M 15,2.5 L 16,6.5 L 12,7";

    /// <summary>Two crossing S-curves — twist.</summary>
    public const string Twist =
        "M 7,3 C 19,8 5,16 17,21 M 17,3 C 5,8 19,16 7,21";

    /// <summary>A fin's section, seen edge-on — one continuous mild dome over a flat base.</summary>
    public const string Section =
        "M 3,12 C 3,7.5 13,6.5 21,11 C 21,13 13,16.5 3,12 Z";

    /// <summary>Jagged contours — surface relief.</summary>
    public const string Relief =
        "M 2,19 L 8,9 L 12,14 L 16,6 L 22,19 Z";

    /// <summary>A sun.</summary>
    public const string Sun =
        "M 12,8 A 4,4 0 1 1 11.99,8 Z M 12,2 V 4.5 M 12,19.5 V 22 M 2,12 H 4.5 M 19.5,12 H 22 M 4.9,4.9 L 6.7,6.7 M 17.3,17.3 L 19.1,19.1 M 4.9,19.1 L 6.7,17.3 M 17.3,6.7 L 19.1,4.9";

    /// <summary>A slanted ruler with ticks — build.</summary>
    public const string Build =
        "M 4,16 L 16,4 L 20,8 L 8,20 Z M 8,12 L 10,14 M 11,9 L 13,11 M 14,6 L 16,8";

    /// <summary>Four squares in a grid — shape.</summary>
    public const string Shape =
        "M 3,3 H 10 V 10 H 3 Z M 14,3 H 21 V 10 H 14 Z M 3,14 H 10 V 21 H 3 Z M 14,14 H 21 V 21 H 14 Z";

    /// <summary>Three shrinking circles — fade.</summary>
    public const string Fade =
        "M 5,12 A 3,3 0 1 1 4.99,12 Z M 13,12 A 2,2 0 1 1 12.99,12 Z M 19.5,12 A 1,1 0 1 1 19.49,12 Z";

    /// <summary>A diagonal with end rings — open.</summary>
    public const string Open =
        "M 5,19 L 19,5 M 7,7 A 2,2 0 1 1 6.99,7 Z M 17,17 A 2,2 0 1 1 16.99,17 Z";

    /// <summary>Crossed diagonals with arrowheads — Random placement.</summary>
    public const string Random =
        "M 3,7 H 7 L 17,17 H 21 M 3,17 H 7 L 17,7 H 21 M 18,4 L 21,7 L 18,10 M 18,14 L 21,17 L 18,20";

    /// <summary>A curve with rings at its ends — the driving lane.</summary>
    public const string Driver =
        "M 4,20 C 4,10 20,14 20,4 M 4,20 A 1.5,1.5 0 1 1 3.99,20 Z M 20,4 A 1.5,1.5 0 1 1 19.99,4 Z";

    /// <summary>Slider lines — settings.</summary>
    public const string Options =
        "M 4,6 H 20 M 4,12 H 20 M 4,18 H 20 M 9,4 V 8 M 15,10 V 14 M 7,16 V 20";

    /// <summary>An eyedropper — picking a colour off the design.</summary>
    public const string Pick =
        "M 6,3 L 6,18 L 10,14.5 L 12.8,20.5 L 15.4,19.3 L 12.6,13.4 L 17.5,13.2 Z";

    /// <summary>A brush with its paint — painting onto the design.</summary>
    public const string Brush =
        "M 14,3.5 L 20.5,10 L 12.5,18 L 6,11.5 Z M 9.2,14.8 C 6,14 3.5,16 3.5,20.5 C 7.5,20.5 10,18.5 9.2,14.8 Z M 16.5,6.5 L 18,5";

    /// <summary>A circular arrow — refresh, ask again.</summary>
    public const string Refresh =
        "M 19,12 A 7,7 0 1 1 16.9,7 M 17.5,2.5 L 17,7 L 12.5,6.5";

    /// <summary>Nine squares — all options.</summary>
    public const string Grid =
        "M 4,4 H 9 V 9 H 4 Z M 15,4 H 20 V 9 H 15 Z M 4,15 H 9 V 20 H 4 Z M 15,15 H 20 V 20 H 15 Z";

    /// <summary>A hooked arrow turning back — undo, restore.</summary>
    public const string Undo =
        "M 9,5 L 4,10 L 9,15 M 4,10 H 14 A 6,6 0 0 1 14,22 H 10";

    /// <summary>A ringed i — information.</summary>
    public const string Info =
        "M 12,3 A 9,9 0 1 1 11.99,3 Z M 12,11 V 17 M 12,7.5 V 8";

    /// <summary>A brush with its paint — painting a material.</summary>
    public const string PaintBrush = Brush;

    /// <summary>An eye — preview.</summary>
    public const string Preview =
        "M 2,12 C 5,6 19,6 22,12 C 19,18 5,18 2,12 Z M 12,9.5 A 2.5,2.5 0 1 1 11.99,9.5 Z";

    /// <summary>A dashed square — the face outline.</summary>
    public const string Outline =
        "M 4,4 H 8 M 11,4 H 13 M 16,4 H 20 V 8 M 20,11 V 13 M 20,16 V 20 H 16 M 13,20 H 11 M 8,20 H 4 V 16 M 4,13 V 11 M 4,8 V 4";

    /// <summary>A square pushed out into a box — extrude.</summary>
    public const string Extrude =
        "M 4,10 H 14 V 20 H 4 Z M 4,10 L 10,4 H 20 V 14 L 14,20 M 14,10 L 20,4";

    /// <summary>A magnifier over lines — detail.</summary>
    public const string Detail =
        "M 10,4 A 6,6 0 1 1 9.99,4 Z M 14.5,14.5 L 21,21 M 7,10 H 13";

    /// <summary>Three bars of differing height — variation.</summary>
    public const string Variation =
        "M 5,20 V 12 M 12,20 V 5 M 19,20 V 9";

    /// <summary>A play triangle in a frame — animation.</summary>
    public const string Animation =
        "M 3,5 H 21 V 19 H 3 Z M 10,9 L 15,12 L 10,15 Z";

    /// <summary>Glyphs named by the kind of action they stand for.</summary>
    public static class Kinds
    {
        /// <summary>A cross — close.</summary>
        public const string Close = "M 6,6 L 18,18 M 18,6 L 6,18";
    }

    /// <summary>
    /// Paths are drawn in a fixed 24x24 box and the Viewbox scales them to size, keeping the stroke
    /// weight proportional.
    /// </summary>
    public static FrameworkElement Icon(string data, Brush stroke, double size)
    {
        var c = new Canvas { Width = 24, Height = 24 };
        // The theme colours are set on the icon canvas itself, so icons created outside the main
        // tree still resolve theme resources.
        PixyTheme.SetThemeColors(c, true);
        c.Children.Add(new Path
        {
            Data = Geometry.Parse(data),
            Stroke = stroke,
            StrokeThickness = 1.7,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        });
        return new Viewbox { Width = size, Height = size, Child = c, IsHitTestVisible = false };
    }
}
