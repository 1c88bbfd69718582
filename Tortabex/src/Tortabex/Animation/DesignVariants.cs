/*
 * Offers the designer alternatives to a set of options and draws each one as a still 3D image.
 * Open first hands a renderer to PixyToolExplore, and builds its own VariantsWindow only when that
 * call returns false; that window is shown inside a page host or as a free-standing tool window.
 * RenderImage turns a built scene into a frozen bitmap, using Fit to place an orthographic camera
 * around the scene's static bounds. AddButton and Icon build the small add control.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using WpfMessageBox = System.Windows.MessageBox;

namespace Tortabex.Animation
{
    // One labelled alternative: a set of options held as OPTIONS; the model is not touched.
    public sealed class DesignVariant<T>
    {
        private readonly string _label;
        private readonly T _options;

        public DesignVariant(string label, T options)
        {
            _label = label;
            _options = options;
        }

        public string Label { get { return _label; } }
        public T Options { get { return _options; } }
    }

    // The alternatives of a move, each drawn in 3D; the designer picks one and it is applied.
    public static partial class DesignVariants
    {
        // the icon hover line, held by the banners so this stays the single source
        public const string Tooltip =
            "Explore\nAlternatives drawn in 3D. Pick one to fill the panel; nothing is added to the model.";

        /// <summary>
        /// vary makes one labelled alternative from the current options, a Random and an index;
        /// source turns options into something drawable; apply receives the chosen options. The
        /// optional read is passed only to the renderer path.
        /// </summary>
        public static void Open<T>(
            Window owner,
            string title,
            T current,
            Func<T, Random, int, DesignVariant<T>> vary,
            Func<T, IAnimationSource> source,
            Action<T> apply,
            Func<T> read = null)
        {
            // A true return means PixyToolExplore has taken the renderer, so nothing else is
            // opened.
            if (PixyToolExplore.OpenWithRenderer(owner, new VariantRenderer<T>(current, vary, source, apply, read)))
            {
                return;
            }

            var window = new VariantsWindow<T>(title, current, vary, source, apply);
            // Inside a page host the window becomes a hosted page under the Explore caption
            // instead of a separate top-level window.
            PixyPageHost pageHost = PixyPageHost.Of(owner);
            if (pageHost != null)
            {
                pageHost.ShowWindow(window, PixyStrings.ExploreCaption, true, PixyPageFit.Both);
                return;
            }

            // Without a host the window is owned by Revit, tagged with the owner's tool id and
            // shown modelessly, so the caller does not block.
            ModelessToolHost.OwnByRevit(window);
            ModelessToolHost.TagTool(window, PixyPageHost.ToolIdOf(owner));
            window.Show();
        }

        // the shallow duplicate of a move's options object (MemberwiseClone)
        public static T Copy<T>(T options) where T : class
        {
            // MemberwiseClone is protected on object, so it is reached through reflection; the
            // copy shares every reference-type field with the original, so a nested object changed
            // through one is changed for both.
            return (T)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(options, null);
        }

        // an add button appended as a new auto-width column of the row
        public static Button AddButton(
            Grid row,
            double height,
            Action onClick,
            double gap = 6)
        {
            if (row == null)
            {
                return null;
            }

            Button triangle = PixyStyles.CreateStyledButton(string.Empty, false, height, 13);
            // Width and MinWidth equal the height, so the button is square; a height of 28 gives a
            // 28 by 28 button with a 14-pixel icon.
            triangle.Width = height;
            triangle.MinWidth = height;
            triangle.Padding = new Thickness(0);
            triangle.Margin = new Thickness(gap, 0, 0, 0);
            triangle.Content = Icon(height * 0.5);
            PixyMotion.ExpandLabel(triangle, PixyStrings.Add);
            triangle.ToolTip = AddTooltip;
            AutomationProperties.SetName(triangle, PixyStrings.Add);
            triangle.Click += (_, __) =>
            {
                onClick?.Invoke();
            };

            // The Auto column is added before Count is read, so Count - 1 is the new column; with
            // two existing columns the button lands in column 2.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(triangle, row.ColumnDefinitions.Count - 1);
            Grid.SetRow(triangle, 0);
            row.Children.Add(triangle);
            return triangle;
        }

        // the add icon itself
        public static FrameworkElement Icon(double size)
        {
            // The glyph is drawn on a fixed 24 by 24 canvas and the Viewbox scales it to size, so
            // the same path data serves any button height; hit testing is off so clicks reach the
            // button.
            var glyphCanvas = new Canvas { Width = 24, Height = 24 };
            glyphCanvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(PlusStem),
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round
            });
            glyphCanvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(PlusHead),
                Fill = System.Windows.Media.Brushes.White
            });
            return new Viewbox { Width = size, Height = size, Child = glyphCanvas, IsHitTestVisible = false };
        }

        // one alternative as a SNAPSHOT: the built scene is framed, evaluated at its first
        // frame and written out as a frozen bitmap.
        internal static System.Windows.Media.Imaging.BitmapSource RenderImage(
            Func<AnimationCaptureResult> build,
            Vec3 forward, Vec3 up, int size)
        {
            // A null result, or one without a scene, is reported with the VariantsEmpty message.
            AnimationCaptureResult draft = build();
            AnimationScene scene = draft?.Scene;
            if (scene == null)
            {
                throw new InvalidOperationException(PixyStrings.VariantsEmpty);
            }

            // Default playback settings give a layout whose Static part supplies the bounds used
            // for framing; without bounds there is nothing to frame.
            SceneLayout layout = scene.SetDefinition(
                new AnimationDefinition(new PlaybackSettings(), null));
            if (layout.Static == null || !layout.Static.HasBounds)
            {
                throw new InvalidOperationException(PixyStrings.VariantsEmpty);
            }

            CameraSnapshot camera = Fit(layout.Static, forward, up, size);
            using (var renderer = new SoftwareFrameRenderer(camera, size, size, 2, true))
            {
                renderer.Attach(scene, layout);
                FrameBuffer buffer = AnimationScene.CreateFrameBuffer(layout);
                // Only time 0.0 is evaluated, so the image shows the first frame of any motion.
                AnimationScene.EvaluateFrame(scene, layout, 0.0, buffer);
                renderer.Present(buffer);
                // Bgr32 takes four bytes per pixel, hence the stride of size * 4; the pixels are
                // cloned so the bitmap keeps its own copy after the renderer is disposed, and
                // freezing lets other threads read it.
                System.Windows.Media.Imaging.BitmapSource image = System.Windows.Media.Imaging.BitmapSource.Create(
                    size, size, 96, 96, PixelFormats.Bgr32, null, (byte[])renderer.Image.Clone(), size * 4);
                image.Freeze();
                return image;
            }
        }

        // the camera FRAMES the geometry: the box's size SEEN along the view's axes, then
        // pulled back so all of it fits.
        internal static CameraSnapshot Fit(FrameBuffer bounds, Vec3 forward, Vec3 up, int size)
        {
            // view, right and trueUp are the camera axes; trueUp is rebuilt from right and view so
            // it is perpendicular to view even when the given up is not.
            Vec3 view = forward.Normalized(new Vec3(-1.0, 1.0, -1.0).Normalized(Vec3.UnitY));
            Vec3 right = view.Cross(up.Normalized(Vec3.UnitZ)).Normalized(Vec3.UnitX);
            Vec3 trueUp = right.Cross(view).Normalized(Vec3.UnitZ);

            Vec3 center = new Vec3(
                (bounds.MinX + bounds.MaxX) / 2.0,
                (bounds.MinY + bounds.MaxY) / 2.0,
                (bounds.MinZ + bounds.MaxZ) / 2.0);
            double half = 0.0;
            double side = 0.0;
            double depth = 0.0;
            // Each of the eight box corners is measured from the centre along the three camera
            // axes; the largest absolute values are the half-width, half-height and half-depth the
            // box shows in this view.
            foreach (double ex in new[] { bounds.MinX, bounds.MaxX })
            {
                foreach (double ey in new[] { bounds.MinY, bounds.MaxY })
                {
                    foreach (double ez in new[] { bounds.MinZ, bounds.MaxZ })
                    {
                        Vec3 point = new Vec3(ex, ey, ez) - center;
                        half = Math.Max(half, Math.Abs(point.Dot(right)));
                        side = Math.Max(side, Math.Abs(point.Dot(trueUp)));
                        depth = Math.Max(depth, Math.Abs(point.Dot(view)));
                    }
                }
            }
            // The image is square, so the larger screen half-extent is used, floored at 0.5 and
            // given a 10 percent margin: half 3 and side 2 give 3.3, and a box with half 0.1 still
            // gives 0.55.
            double width = Math.Max(0.5, Math.Max(half, side)) * 1.10;

            // Perspective is off, so distance only places the eye; being larger than depth, it
            // puts the eye outside the box behind the centre. With depth 2 and width 3.3 it is 2 +
            // 13.2 + 10 = 25.2, and both extents are 6.6.
            double distance = depth + width * 4.0 + 10.0;
            return new CameraSnapshot
            {
                Eye = center - view * distance,
                Forward = view,
                Up = trueUp,
                Perspective = false,
                HorizontalExtent = width * 2.0,
                VerticalExtent = width * 2.0,
                TargetDistance = distance,
                NearDistance = 0.1,
                ViewPixelWidth = size,
                ViewPixelHeight = size
            };
        }

    }
}
