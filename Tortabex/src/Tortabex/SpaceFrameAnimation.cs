using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Tortabex.Animation;
using Tortabex.Bim;

namespace Tortabex
{
    /// <summary>
    /// Animation tool — "Space Frame Generator": the parts the generator builds on the picked
    /// host faces, replayed as a build-up film. Faces are re-read from their elements when
    /// capturing, so each assembly rebuilds from its host face live, and the elements a previous
    /// run placed on those faces (found by their face tags) are handed to the scene.
    /// </summary>
    internal static class SpaceFrameAnimation
    {
        public const string ToolId = "space-frame-generator";

        public static void Register()
        {
            AnimationRegistry.Register(new AnimationToolRegistration
            {
                ToolId = ToolId,
                DisplayName = "Space Frame Generator",
                Properties = AnimationProperties.Translation | AnimationProperties.Rotation
                             | AnimationProperties.Scale | AnimationProperties.Visibility,
            });
        }

        /// <summary>
        /// A live feed for the Space Frame Generator dialog. Every capture rebuilds the frame from
        /// the chosen faces with the very settings that build the real elements, so what the player
        /// animates IS the generator's output. All parts use the material chosen on the dialog.
        /// </summary>
        public static IAnimationSource Source(
            List<Tuple<Face, Element, Reference>> picked,
            SpaceFrameGeneratorWindow.FrameSettings settings,
            ElementId materialId)
        {
            return new DelegateAnimationSource(ToolId, "Space Frame Generator", (doc, limits) =>
            {
                var result = new AnimationCaptureResult();
                var faces  = new List<Face>();
                var tags   = new List<string>();

                // Each pick is read afresh from its element and reference, so an edited host gives
                // its current face. If that lookup fails or throws, the face captured at pick time
                // is used instead.
                foreach (var (rawFace, element, reference) in picked)
                {
                    Face f = null;
                    try
                    {
                        if (element != null && element.IsValidObject && reference != null)
                        {
                            f = element.GetGeometryObjectFromReference(reference) as Face;
                        }
                    }
                    catch { }
                    f = f ?? rawFace;
                    if (f != null)
                    {
                        faces.Add(f);
                    }

                    // The tag is built separately from the face, so a pick whose face could not be
                    // read still tags its earlier elements. A reference that cannot be made stable
                    // simply adds no tag.
                    try
                    {
                        if (reference != null)
                        {
                            tags.Add(SpaceFrameGenerator.BuildFaceTag(
                                reference.ConvertToStableRepresentation(doc)));
                        }
                    }
                    catch { }
                }

                // Only an empty face list stops the capture. Individual picks that yield no face
                // are skipped quietly.
                if (faces.Count == 0)
                {
                    throw new InvalidOperationException("Pick a host face in the Space Frame Generator window first.");
                }

                // Exactly the dialog's own build, capped to a sensible part count (the element is
                // unchanged; only the animation feed is bounded).
                var solids = SpaceFrameGeneratorWindow.ComputeFrameSolids(
                    faces, settings, out int elements, out bool capped);
                // The cap only limits the solids handed to the animation; the elements count shown
                // in the label is the generator's full figure.
                if (capped)
                {
                    result.Notes.Add("Generator output is larger here — capped to 4000 parts for the animation.");
                }

                // Every part shares one fly-in direction: the first face's normal at its
                // bounding-box centre, in UV. If the face cannot be evaluated, or the normal is
                // degenerate, it falls back to +Z.
                var normal = Vec3.UnitZ;
                try
                {
                    var bb = faces[0].GetBoundingBox();
                    normal = RevitGeometryReader.ToVec(
                                 faces[0].ComputeNormal((bb.Min + bb.Max) / 2.0))
                             .Normalized(Vec3.UnitZ);
                }
                catch { }

                var units = new List<AnimationUnit>();
                int ordinal = 0;
                // Parts are ordered by the generator's own solid order. Solids that mesh to no
                // triangles are dropped without using up an ordinal.
                foreach (var solid in solids)
                {
                    var mesh = AnimationPartFactory.Mesh(new GeometryObject[] { solid }, 0.15);
                    if (mesh.TriangleCount == 0)
                    {
                        continue;
                    }
                    var centre = AnimationPartFactory.Centre(mesh);
                    units.Add(new AnimationUnit
                    {
                        Mesh = mesh,
                        Pivot = centre,
                        Axis = AnimationPartFactory.LongAxis(mesh, centre),
                        Direction = normal,
                        OrderKey = ordinal++,
                    });
                }

                var clean = AnimationPartFactory.Build(units, limits, result,
                    "Frame", null, false);

                const double drop = -100;
                // Start height is twice the layer height, with a floor of 1 ft. For example,
                // LayerH 0.25 gives a rise of 1.0, and LayerH 2 gives 4.0.
                double rise = Math.Max(1.0, settings.LayerH * 2.0);
                result.Presets = new List<MotionPreset>
                {
                    new MotionPreset { Id = "build-up", Label = "Build up on the face",
                        Property = AnimationProperty.Translation, Start = rise, End = 0,
                        Min = drop, Max = 100, Unit = "ft", Easing = Easing.EaseOut,
                        Stagger = 0.85, Description = "Self-tapping anchors and bolts seat onto the solid, progressively, from the face." },
                };

                // If the lookup for earlier elements fails, the scene is built with an empty list
                // rather than stopping the capture.
                var previous = new List<long>();
                try
                {
                    previous = SpaceFrameGenerator.FindPreviousElements(doc, tags)
                                                  .Select(id => id.Value).ToList();
                }
                catch { }

                // The digest covers only the pattern, U, V, LayerH and WidthFt. The material and
                // other settings do not affect it.
                result.Scene = new AnimationScene(
                    new AnimationSourceInfo(ToolId,
                        "Live: " + settings.Pattern + " — " + elements.ToString("N0") + " parts",
                        PixyIdentity.SettingsDigest(new object[] { settings.Pattern, settings.U, settings.V, settings.LayerH, settings.WidthFt }), previous),
                    clean,
                    new[] { PatternAnimation.MaterialColor(doc, materialId, "#BBBBBB") });
                return result;
            });
        }
    }
}
