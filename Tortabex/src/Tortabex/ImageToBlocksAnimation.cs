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
    /// Animation tool — "Image to Blocks (Wall Art)": the image-to-blocks mosaic rendered as a
    /// build-up film. It re-reads the dialog's live preview (ImageToBlocksWindow.PreviewItems),
    /// every block in its palette colour's material slot, so what you watch is the artwork the
    /// dialog would place. Each block eases in from a short way out along its own surface normal.
    /// </summary>
    internal static class ImageToBlocksAnimation
    {
        public const string ToolId = "image-to-blocks";

        public static void Register()
        {
            AnimationRegistry.Register(new AnimationToolRegistration
            {
                ToolId = ToolId,
                DisplayName = "Image to Blocks (Wall Art)",
                Properties = AnimationProperties.Translation | AnimationProperties.Rotation
                             | AnimationProperties.Scale | AnimationProperties.Visibility,
            });
        }

        /// <summary>
        /// ModelPreview is cleared and the player opened inside RunInRevitContext, because both
        /// calls take the Revit UIApplication. A failed clear does not block the opening.
        /// </summary>
        public static void Open(ImageToBlocksWindow win)
        {
            // The dialog's live preview frames persist in ModelPreview and overlap this scene,
            // so clear them on the Revit thread before opening the player.
            if (!ToolManager.RunInRevitContext(app =>
            {
                try { ModelPreview.Clear(app, win); } catch { }
                AnimationFramework.Open(app, Source(win, app));
            }))
            {
                ModernMessageBox.Show("Select one face of a wall, the Image to Blocks window must stay open, and try again.", "Image to Blocks (Wall Art)",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static IAnimationSource Source(ImageToBlocksWindow win, UIApplication app)
        {
            return new DelegateAnimationSource(ToolId, "Image to Blocks (Wall Art)", (doc, limits) =>
            {
                var result = new AnimationCaptureResult();

                // Refresh the dialog's cached picks/bitmap against the new document snapshot,
                // then re-read its live preview as the movement feed.
                win.Rebind(app.ActiveUIDocument, doc);
                win.CapturePreviewInputs();
                var items = win.PreviewItems();
                if (items.Count == 0)
                {
                    throw new InvalidOperationException("Nothing to build yet — " + win.PreviewNotes);
                }

                // One material slot per palette colour, or a single slot with the dialog's
                // material when there is no colour map.
                var colorMap = win.GenColorMap;
                // When GenColorMap is null, materials stays null and falls through to the single
                // dialog-material slot below.
                var materials = colorMap?.Palette.Select(c =>
                        new SceneMaterial(ImageColorMap.Hex(c), c.R, c.G, c.B))
                    .ToList();
                if (materials == null)
                {
                    materials = new List<SceneMaterial>
                    {
                        PatternAnimation.MaterialColor(doc, win.GenMaterialId, "#D08A36"),
                    };
                }

                // item.Geometry is already rigid for one block — meshed as-is: one movable unit.
                var units = new List<AnimationUnit>();
                foreach (var item in items)
                {
                    var normal = RevitGeometryReader.ToVec(item.Normal).Normalized(Vec3.UnitZ);
                    var mesh = AnimationPartFactory.Mesh(item.Geometry, 0.2);
                    if (mesh.TriangleCount == 0)
                    {
                        continue;
                    }
                    var centre = AnimationPartFactory.Centre(mesh);
                    units.Add(new AnimationUnit
                    {
                        Mesh = mesh,
                        MaterialSlot = Math.Max(0, item.Color),
                        Pivot = centre,
                        Axis = normal,
                        Direction = normal,
                        // Face mode applies per face, so don't impose one global order.
                        OrderKey = win.GenUseFace ? (double?)null : (centre.Y * 1000.0 + centre.X),
                    });
                }

                var parts = AnimationPartFactory.Build(units, limits, result,
                    "Blocks", null, false);
                if (parts.Count == 0)
                {
                    throw new InvalidOperationException("No block geometry to animate.");
                }

                // Assembly distance follows the size of the first part, floored at 0.5 so a
                // sparse one-block film still moves.
                var verts = parts[0].Rest.Positions;
                double span = 0;
                for (int i = 3; i < verts.Length; i += 3)
                {
                    span = Math.Max(span, Math.Abs(verts[i] - verts[0])
                                    + Math.Abs(verts[i + 1] - verts[1])
                                    + Math.Abs(verts[i + 2] - verts[2]));
                }
                // Rise is rounded to 2 decimals, with a floor of 0.5 ft so that small or
                // degenerate blocks still move visibly. The start is positive, so blocks approach
                // from in front along their normal.
                double rise = Math.Round(Math.Max(0.5, span * 4.0), 2);
                result.Presets = new List<MotionPreset>
                {
                    new MotionPreset { Id = "assemble", Label = "Assemble from front",
                        Property = AnimationProperty.Translation, Start = rise, End = 0,
                        Min = -100, Max = 100, Unit = "ft", Easing = Easing.EaseOut,
                        Stagger = 0.75, Description = "Blocks fly in along their own normals, covering the dialog's order (or its random seed)." },
                };

                result.Scene = new AnimationScene(
                    new AnimationSourceInfo(ToolId,
                        "Live: " + parts.Count.ToString("N0") + " blocks",
                        parts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), null),
                    parts,
                    materials);
                return result;
            });
        }
    }
}
