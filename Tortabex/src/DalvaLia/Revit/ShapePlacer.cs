using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Autodesk.Revit.DB;
using DalvaLia.Meshing;
using DalvaLia.Services;
using Settings = DalvaLia.Core.Settings;

namespace DalvaLia.Revit
{
    /// <summary>
    /// Writes one prepared generation job into the document as DirectShapes at its origin, inside
    /// the caller's transaction.
    /// </summary>
    public static class ShapePlacer
    {
        /// <summary>
        /// A job built in parts gives one shape per part; all parts share one placement over their
        /// joint bounds, so they keep their places relative to each other. Any failure is recorded
        /// on the result and the shapes already written for the job are removed.
        /// </summary>
        public static PlacementResult Place(Document doc, Settings settings, GenerationJob job,
            Point3 origin, MaterialFactory materials)
        {
            var result = new PlacementResult { Label = job.Label };
            try
            {
                List<PreparedModel> models = job.Prepared != null
                    ? new List<PreparedModel> { job.Prepared }
                    : job.PreparedParts.ToList();
                Vector3 min = models[0].Min, max = models[0].Max;
                foreach (PreparedModel model in models)
                {
                    min = Vector3.Min(min, model.Min);
                    max = Vector3.Max(max, model.Max);
                }
                var placement = new Placement(min, max, origin,
                    settings.FitSize ? settings.FitSizeMm : (double?)null, settings.RotateZDegrees);

                var stats = new BuildStats();
                var usedMaterials = new HashSet<ElementId>();
                string name = job.ElementName ?? job.Label;
                for (int i = 0; i < models.Count; i++)
                {
                    List<GeometryGroup> groups = models[i].Groups
                        .Select(g => new GeometryGroup
                        {
                            MaterialId = materials.GetOrCreate(g.Color, g.Alpha),
                            Positions = g.Positions,
                            Indices = g.Indices
                        })
                        .ToList();
                    foreach (GeometryGroup group in groups)
                        if (group.MaterialId != ElementId.InvalidElementId) usedMaterials.Add(group.MaterialId);

                    IList<GeometryObject> objects = ShapeBuilder.Build(groups, placement, settings.TrySolid, stats);
                    // A part whose every face was skipped places nothing.
                    if (objects.Count == 0) continue;
                    DirectShape shape = ShapeBuilder.CreateDirectShape(doc, objects, settings.Category,
                        models.Count == 1 ? name : name + " " + (i + 1));
                    result.PartIds.Add(shape.Id);
                    result.Triangles += models[i].ReducedTriangles;
                    result.OriginalTriangles += models[i].OriginalTriangles;
                }
                if (result.PartIds.Count == 0) throw new InvalidOperationException("No geometry to place.");

                result.ElementId = result.PartIds[0];
                result.PartCount = result.PartIds.Count;
                result.Materials = usedMaterials.Count;
                result.SizeMm = placement.SizeMm;
                result.ColorSource = settings.ColorMode == Core.ColorMode.None ? "nothing (geometry only)"
                    : models.Any(m => m.UsedTexture) ? "the texture"
                    : models.Any(m => m.UsedVertexColors) ? "vertex colours"
                    : "the base colour";
                result.Stats = stats;
            }
            catch (Exception ex)
            {
                if (result.PartIds.Count > 0)
                {
                    try { doc.Delete(result.PartIds); } catch (Exception) { }
                    result.PartIds.Clear();
                }
                result.ElementId = ElementId.InvalidElementId;
                result.Failure = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Registers every shape of a successful placement with the BIM run; without a run (BIM
        /// output off) nothing is recorded.
        /// </summary>
        internal static void RegisterBim(Tortabex.Bim.BimRun run, GenerationJob job, PlacementResult result, Settings settings)
        {
            if (run == null || !result.Succeeded) return;
            foreach (ElementId id in result.PartIds)
            {
                Tortabex.Bim.BimElementSpec spec = run.Add(id, "AI Model");
                spec.TypeName = job.ElementName ?? job.Label;
                spec.Variant = settings.ModelLabel;
                // SizeMm is width, depth, height in millimetres; the spec takes feet.
                spec.Width = result.SizeMm.X / Placement.MillimetresPerFoot;
                spec.Depth = result.SizeMm.Y / Placement.MillimetresPerFoot;
                spec.Height = result.SizeMm.Z / Placement.MillimetresPerFoot;
            }
        }
    }
}
