/*
 * Connects the face editor to the animation system. Register declares which motion properties the
 * tool offers. Open builds a capture delegate that ToolAnimationHost runs against a document. Each
 * capture recomputes the extruded solids from a snapshot of the pick and meshes each solid into a
 * unit that moves and spins along its face's normal. It also sizes the default pop preset from the
 * largest mesh extent, which FaceNormal and Extent help derive.
 */
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Tortabex.Animation;

namespace Tortabex.Tools.FaceExtrude
{
    /// <summary>Registers Face Editor as animatable and opens it with the current pick.</summary>
    internal static class FaceExtrudeAnimation
    {
        /// <summary>
        /// The same id is passed to the registry, the animation source and the scene's source info.
        /// </summary>
        public const string ToolId = "face-editor";

        public static void Register()
        {
            AnimationRegistry.Register(new AnimationToolRegistration
            {
                ToolId = ToolId,
                DisplayName = Lang.FaceEditor,
                // Extruded faces / segments move, spin, grow, vanish.
                Properties = AnimationProperties.Translation | AnimationProperties.Rotation
                           | AnimationProperties.Scale | AnimationProperties.Visibility,
            });
        }

        /// <summary>Open the animation window for the faces currently picked
        /// in the face editor.</summary>
        public static void Open(Window ui, FaceExtrudeOptions options,
            System.Collections.Generic.IList<Reference> faces)
        {
            // Both guards show a message and return before any animation window is opened.
            if (faces == null || faces.Count == 0)
            {
                ModernMessageBox.Show(Lang.FEPickFirst, Lang.FaceEditor,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!options.ExtrudeEnabled)
            {
                ModernMessageBox.Show(Lang.FaceExtrude, Lang.FaceEditor,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Copies the picked references into a new list at open time, so every capture uses
            // this snapshot even if the caller's list changes.
            var picked = faces.ToList();
            ToolAnimationHost.Open(ui, new DelegateAnimationSource(
                ToolId, Lang.FaceEditor,
                delegate(Document doc, AnimationCaptureLimits limits)
                {
                    var result = new AnimationCaptureResult();
                    var outputs = FaceExtrudeEngine.ComputeOutputs(doc, picked, options, out string error);
                    // An engine error becomes a note only; the capture still goes on with whatever
                    // outputs came back.
                    if (!string.IsNullOrEmpty(error)) result.Notes.Add(error);

                    var units = new System.Collections.Generic.List<AnimationUnit>();
                    // Pop/retract distance along the face normal (ft).
                    double extent = 0.3;
                    foreach (var output in outputs)
                    {
                        // The normal is resolved once per output and shared by all of that
                        // output's solids.
                        var normal = FaceNormal(doc, output.FaceStableRef);
                        foreach (var solid in output.Solids)
                        {
                            var mesh = AnimationPartFactory.Mesh(new GeometryObject[] { solid });
                            // Empty meshes are skipped, so they neither become units nor affect
                            // the extent.
                            if (mesh.TriangleCount == 0) continue;
                            // Extent starts at 0.3 and only grows; with meshes spanning 0.12 and
                            // 1.468 along their normals it ends at 1.468.
                            extent = System.Math.Max(extent, Extent(mesh, normal));
                            units.Add(new AnimationUnit
                            {
                                Mesh = mesh,
                                Direction = normal,    // pop out / retract
                                Axis = normal,         // spin about the normal
                            });
                        }
                    }
                    var parts = AnimationPartFactory.Build(units, limits, result, Lang.FaceUnit);
                    result.Presets = new System.Collections.Generic.List<MotionPreset>
                    {
                        new MotionPreset
                        {
                            // Start is the negated, rounded extent, so with extent 1.468 pieces
                            // begin 1.47 ft back along the normal and ease out to 0, staggered by
                            // 0.6.
                            Id = "pop", Label = Lang.APPop,
                            Property = AnimationProperty.Translation,
                            Start = -System.Math.Round(extent, 2), End = 0,
                            Min = -50, Max = 50, Unit = "ft",
                            Easing = Easing.EaseOut, Stagger = 0.6,
                            Description = Lang.APPopDesc,
                        },
                    };
                    // The detail string lists each output's face stable reference, comma
                    // separated.
                    var source = new AnimationSourceInfo(ToolId,
                        Lang.ANSegments + " · " + parts.Count + " " + Lang.ANParts,
                        string.Join(", ", outputs.Select(o => o.FaceStableRef)));
                    result.Scene = new AnimationScene(source, parts, new SceneMaterial[]
                    {
                        PatternAnimation.MaterialColor(doc, options.MaterialId, Lang.ANFaceColor),
                    });
                    return result;
                }));
        }

        /// <summary>Outward normal of a picked face.</summary>
        private static Vec3 FaceNormal(Document doc, string stableRef)
        {
            // Any failure while parsing or resolving the reference falls through to the UnitY
            // default below.
            try
            {
                var reference = Reference.ParseFromStableRepresentation(doc, stableRef);
                // Resolve the host element first, then the geometry from it.
                if (doc.GetElement(reference)?.GetGeometryObjectFromReference(reference) is Face face)
                {
                    // The normal is sampled at the centre of the face's UV bounding box, with
                    // UnitY passed to Normalized as its fallback.
                    var box = face.GetBoundingBox();
                    var fromRevit = RevitGeometryReader.ToVec(face.ComputeNormal(
                        (box.Min + box.Max) / 2));
                    return fromRevit.Normalized(Vec3.UnitY);
                }
            }
            catch { }
            return Vec3.UnitY;
        }

        /// <summary>Mesh extent along a direction (ft).</summary>
        private static double Extent(TriangleMesh mesh, Vec3 dir)
        {
            var positions = mesh.Positions;
            double lo = double.MaxValue, hi = double.MinValue;
            // Positions are flat x, y, z triples; each vertex is projected onto dir to track the
            // lowest and highest values.
            for (int i = 0; i < positions.Length; i += 3)
            {
                double p = positions[i] * dir.X + positions[i + 1] * dir.Y + positions[i + 2] * dir.Z;
                lo = System.Math.Min(lo, p);
                hi = System.Math.Max(hi, p);
            }
            // With no vertices lo and hi keep their start values, and with one vertex they are
            // equal, so both cases return 0 instead of a negative span.
            return hi > lo ? hi - lo : 0;
        }
    }
}
