using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>The straight-wall pattern's face helpers the live preview draws with.</summary>
    internal static class StraightPatternCommand
    {
        // The same lift off the host face the generator gives its pieces.
        private const double SurfaceLift = 0.001;

        /// <summary>
        /// The outline loops of the element's largest planar face, or null when it has none.
        /// </summary>
        internal static List<CurveLoop> GetElementBoundaryLoops(Document doc, Element element)
        {
            if (element == null) return null;
            var options = new Options { ComputeReferences = true };
            PlanarFace largest = null;
            foreach (var solid in (element.get_Geometry(options) ?? Enumerable.Empty<GeometryObject>()).OfType<Solid>())
                foreach (Face face in solid.Faces)
                    if (face is PlanarFace planar && (largest == null || planar.Area > largest.Area))
                        largest = planar;
            return largest?.GetEdgesAsCurveLoops().ToList();
        }

        /// <summary>The referenced face's own edge loops when it is planar, else null.</summary>
        internal static List<CurveLoop> TryGetPlanarFaceBoundaryLoops(Document doc, Reference faceRef)
        {
            var face = doc.GetElement(faceRef)?.GetGeometryObjectFromReference(faceRef) as PlanarFace;
            return face?.GetEdgesAsCurveLoops().ToList();
        }

        /// <summary>
        /// The loops lifted just off a planar face along its normal, so the preview is not hidden
        /// inside the surface. A curved (or missing) face gives null and the caller draws the loops
        /// as generated.
        /// </summary>
        internal static List<CurveLoop> OffsetLoopsToFaceSurface(Document doc, Face face, Reference faceRef, List<CurveLoop> loops)
        {
            if (!(face is PlanarFace planar) || loops == null) return null;
            var lift = Transform.CreateTranslation(planar.FaceNormal.Multiply(SurfaceLift));
            return loops.Select(l => CurveLoop.CreateViaTransform(l, lift)).ToList();
        }
    }
}
