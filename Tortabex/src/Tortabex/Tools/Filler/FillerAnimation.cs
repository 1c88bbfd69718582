/*
 * Registers the Filler tool with the animation system and turns its placements into an animated
 * scene. Open checks the inputs, then hands the host a source whose capture delegate recomputes
 * placements against the document each time it runs. Each placement becomes one separately
 * animated mesh, kept in placement order. The parts are then built within the given limits, and a
 * single "Rise" preset is attached.
 */
namespace Tortabex.Tools.Filler;

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Tortabex.Animation;

/// <summary>Registers the Filler tool for animation and builds its animation source.</summary>
internal static class FillerAnimation
{
    public const string ToolId = "filler-tool";

    public static void Register()
    {
        AnimationRegistry.Register(new AnimationToolRegistration
        {
            ToolId = ToolId,
            DisplayName = "Filler",
            Properties = AnimationProperties.Translation | AnimationProperties.Rotation | AnimationProperties.Scale | AnimationProperties.Visibility,
        });
    }

    public static void Open(System.Windows.Window ui, FillerOptions options, PlanRegion boundary, double boundaryZ, ElementId sourceId)
    {
        // With no boundary or no usable component, the user gets an informational message and the
        // host is never opened.
        if (boundary is null || sourceId is null || sourceId == ElementId.InvalidElementId)
        {
            ModernMessageBox.Show("Filler needs a boundary and a component before it can be animated.", "Pixy", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        ToolAnimationHost.Open(ui, Source(options, boundary, boundaryZ, sourceId));
    }

    public static IAnimationSource Source(FillerOptions options, PlanRegion area, double boundaryZ, ElementId sourceId)
        => new DelegateAnimationSource(ToolId, "Filler", (doc, limits) =>
        {
            var result = new AnimationCaptureResult();
            // If the component was deleted after Open, the capture throws here rather than
            // producing an empty scene.
            var source = doc.GetElement(sourceId) ?? throw new InvalidOperationException("The filler source component is no longer available.");
            // An engine warning is kept as a note on the result and does not stop the capture.
            var placements = FillerEngine.ComputePlacements(area, source, options, out var warning);
            if (!string.IsNullOrEmpty(warning))
            {
                result.Notes.Add(warning);
            }

            var sequence = new List<AnimationUnit>();
            var order = 0;
            foreach (var placement in placements)
            {
                // Geometry is computed for a one-item list, so each copy gets its own mesh and can
                // move on its own.
                var vertices = FillerEngine.ComputePreviewGeometry(source, [placement]);
                var mesh = AnimationPartFactory.Mesh(vertices, 0.3);
                // Placements that yield no triangles are skipped before order is incremented, so
                // OrderKey values stay contiguous, for example 0, 1, 2 even if the second
                // placement was empty.
                if (mesh.TriangleCount is 0)
                {
                    continue;
                }

                sequence.Add(new AnimationUnit
                {
                    Mesh = mesh,
                    Pivot = RevitGeometryReader.ToVec(placement.Position),
                    Axis = Vec3.UnitZ,
                    Direction = Vec3.UnitZ,
                    OrderKey = order++,
                });
            }

            var parts = AnimationPartFactory.Build(sequence, limits, result, "patterns");
            // The rise starts at twice the footprint length but never below 2. A length of 1.5
            // gives 3, and 0.4 gives 0.8, which is raised to 2.
            var springDistance = Math.Max(2, FillerEngine.GetFootprint(source).GetLength() * 2);
            result.Presets =
                [
                    new MotionPreset
                    {
                        Id = "rise",
                        Label = "Rise",
                        Property = AnimationProperty.Translation,
                        Start = Math.Round(springDistance, 2),
                        End = 0,
                        Min = -100,
                        Max = 100,
                        Unit = "ft",
                        Easing = Easing.EaseOut,
                        Stagger = 0.8,
                        Description = "Springs every pattern upwards from where it will be placed.",
                    }
                ];

            // The label counts the parts actually built, which can be fewer than the placements.
            var info = new AnimationSourceInfo(ToolId, $"Filler: {parts.Count:N0} patterns", sourceId.Value.ToString());
            result.Scene = new AnimationScene(info, parts, [new SceneMaterial("component", 186, 190, 198)]);
            return result;
        });
}
