using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.Bim;

namespace Tortabex;

internal static partial class FinGeneratorEngine
{
    private const string FinRole = "Fin";

    /// <summary>
    /// Writes the fins of every picked surface inside the caller's transaction, replacing the fins
    /// this tool made on that surface before, and registers them with the BIM run.
    /// </summary>
    public static FinGeneratorGenerationResult GenerateOnFacesWithDiagnostics(Document doc, FinGeneratorOptions options, BimRun bake)
    {
        var result = new FinGeneratorGenerationResult();
        double tol = doc.Application.ShortCurveTolerance;
        string settings = PixyIdentity.SettingsDigest(System.Text.Json.JsonSerializer.Serialize(FinGeneratorSettingsStore.ToDto(options)),
            options.MaterialId?.Value.ToString(CultureInfo.InvariantCulture));
        foreach (FinGeneratorFaceSelection selection in options.Faces)
        {
            Face face = TryResolveFace(doc, selection);
            if (face == null)
            {
                result.UnresolvedFaces++;
                result.Diagnostics.Add($"FinGenerator: face {selection.StableFaceReference} could not be resolved.");
                continue;
            }
            result.ResolvedFaces++;
            var infos = new List<FinPanelInfo>();
            List<Solid> solids = ComputePanelSolidsForFace(face, options, 2 * tol, tol, out int dropped, out int failed, out string note, infos, result);
            result.SolidFailures += failed;
            if (note != null) result.Note(selection.StableFaceReference, -1, note);
            if (dropped > 0) result.Diagnostics.Add($"FinGenerator: face {selection.StableFaceReference}: {dropped} fin(s) left out.");

            Reference reference = Reference.ParseFromStableRepresentation(doc, selection.StableFaceReference);
            string host = doc.GetElement(reference).UniqueId;
            List<ElementId> previous = (bake?.OwnedOnFace(host, selection.StableFaceReference)
                                        ?? PatternOutput.Owned(doc, host, selection.StableFaceReference, BimTool.Fin)).ToList();
            var output = new PatternOutput(doc, host, selection.StableFaceReference, settings, null, BimTool.Fin);
            int written = 0;
            for (int k = 0; k < solids.Count; k++)
            {
                FinPanelInfo info = infos[k];
                string slot = info.Slot.ToString(CultureInfo.InvariantCulture);
                Element element = output.TryWrite(new PatternPiece(new List<GeometryObject> { solids[k] }, FinRole, slot, options.MaterialId),
                    "Fin-" + slot, out string failure);
                if (element == null)
                {
                    result.SolidFailures++;
                    result.Note(selection.StableFaceReference, info.Slot, failure);
                    continue;
                }
                written++;
                if (bake != null)
                {
                    var spec = bake.Add(element.Id, FinRole);
                    spec.Variant = options.Profile;
                    spec.TypeName = "Fin " + (options.Profile ?? "Flat");
                    spec.HostUniqueId = host;
                    spec.MaterialId = options.MaterialId;
                    spec.LogicalKey = PixyIdentity.LogicalKey("fin", host, selection.StableFaceReference, FinRole, settings, slot);
                    spec.Width = info.WidthFt;
                    spec.Height = info.HeightFt;
                    spec.Rotation = info.RotationRad;
                    spec.With(PixyParameter.Key_, selection.StableFaceReference);
                }
            }
            result.PanelCount += written;
            if (written == 0) continue;
            if (bake == null) output.FinishUnscheduled(previous);
            else bake.ReplacePrevious(previous, null);
        }
        return result;
    }
}
