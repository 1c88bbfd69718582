/*
 * Builds the Array tool's animation. Open checks the clicked selection and path, then hands a
 * capture source to the animation host. When the source runs, it recomputes placements through
 * ArrayEngine and turns each copy, except the original, into a mesh unit with a slide keyed to its
 * offset. It then packs those units, a staggered copies preset and one material into a scene.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Tortabex.Animation;

namespace Tortabex.Tools.PixyArray
{
    /// <summary>
    /// Array's animation tool. Rebuilds the copy placements through
    /// <see cref="ArrayEngine"/> and lets each copy slide out from the original
    /// along its offset, revealed with a staggered preset.
    /// </summary>
    internal static class ArrayAnimation
    {
        public const string ToolId = "array-tool";

        /// <summary>
        /// Registers the tool under ToolId with every animation property enabled.
        /// </summary>
        public static void Register() => AnimationRegistry.Register(new AnimationToolRegistration
        {
            ToolId = ToolId,
            DisplayName = "Array",
            Properties = AnimationProperties.All
        });

        /// <summary>
        /// Animate tray entry point. Array has no session of its own, so the live
        /// options and element list come in with the click. Path arrays need a
        /// curve to place copies along.
        /// </summary>
        public static void Open(Window ui, ArrayOptions options, IList<Element> sources, IReadOnlyList<Curve> path)
        {
            // A null or empty selection shows a message and returns before any host is opened.
            if (sources == null || sources.Count == 0)
            {
                ModernMessageBox.Show(Strings.SelectElementsToAnimate, Strings.PixyArray, MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Only AlongPath needs a curve; axis arrays pass with a null path. A non-null but
            // empty path list also passes this check.
            if (options.Mode == ArrayMode.AlongPath && path == null)
            {
                ModernMessageBox.Show(Strings.SelectAPathElement, Strings.PixyArray, MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // ToList gives the capture its own list, so later changes to the caller's list do not
            // change which elements it reads.
            ToolAnimationHost.Open(ui, Source(options, sources.ToList(), path));
        }

        public static IAnimationSource Source(
            ArrayOptions options, IList<Element> elements, IReadOnlyList<Curve> path) =>
            new DelegateAnimationSource(ToolId, "Array", (doc, limits) =>
            {
                var result = new AnimationCaptureResult();
                // Any note from the placement computation is passed through in the result's Notes.
                var placements = ArrayEngine.ComputePathPlacements(options, path, out var note);
                if (!string.IsNullOrEmpty(note)) result.Notes.Add(note);

                var units = new List<AnimationUnit>();
                // order advances only for units that are kept, so OrderKey stays contiguous. For
                // placements source, A, B with no triangles, then C, A gets key 0 and C gets key
                // 1.
                var order = 0;
                foreach (var placement in placements)
                {
                    if (placement.IsSource) continue; // the original stays put
                    var mesh = AnimationPartFactory.Mesh(
                        ArrayEngine.ComputePreviewGeometry(elements, new[] { placement }), 0.3);
                    if (mesh.TriangleCount == 0) continue;

                    var offset = RevitGeometryReader.ToVec(placement.Offset);
                    var travel = offset.Length;
                    // A copy whose offset length is at most 1e-6 gets no kinematics. Otherwise it
                    // slides by the negated offset over that length: an offset of (3,0,0) gives a
                    // slide of (-3,0,0) with travel 3.
                    units.Add(new AnimationUnit
                    {
                        Mesh = mesh,
                        Pivot = AnimationPartFactory.Centre(mesh),
                        Axis = Vec3.UnitZ,
                        Direction = offset.Normalized(Vec3.UnitX),
                        OrderKey = order++,
                        Kinematics = travel > 1e-6 ? PartKinematics.Slide(-offset, travel) : null,
                        Supports = AnimationProperties.All
                    });
                }

                var parts = AnimationPartFactory.Build(
                    units, limits, result, Strings.AppliedArray);

                // State runs from 1 to 0 with a 0.6 stagger, and DisplayFactor 100 shows the range
                // as 0–100 percent.
                result.Presets = new List<MotionPreset>
                {
                    new MotionPreset
                    {
                        Id = "array-copies",
                        Label = Strings.CopiesPresetLabel,
                        Property = AnimationProperty.State,
                        Start = 1, End = 0,
                        Min = 0, Max = 1, Unit = Strings.PercentUnit, DisplayFactor = 100,
                        Easing = Easing.EaseInOut,
                        Stagger = 0.6,
                        Description = Strings.CopiesPresetDescription
                    }
                };
                // The label counts the built parts, and the source info joins the element ids with
                // "; ".
                result.Scene = new AnimationScene(
                    new AnimationSourceInfo(
                        ToolId, $"{parts.Count} copies along the array",
                        string.Join("; ", elements.Select(e => e.Id.Value))),
                    parts, new[] { new SceneMaterial("pixy-array-copy", 186, 190, 198) });
                return result;
            });
    }
}
