/*
 * Collects the Revit materials an element uses from two sources and classifies how well that set
 * is proven. The first source is the fine-detail geometry: face and mesh materials plus any
 * painted face material. The second is the element's material inventory, read with and without
 * paint. Inside Read, the local Add and Walk share counters and sets that the final status and
 * warnings are derived from. Bounds separately turns the element's bounding box into a world-axis
 * extent, with Finite guarding each point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex.Bim;

/// <summary>Reports BIM-native material extent without false qualification.</summary>
internal static class BimMaterials {
    /// <summary>
    /// SingleId is set only on the two complete statuses, and Warning stays null when nothing was
    /// reported.
    /// </summary>
    internal sealed class Result {
        public HashSet<long> Ids = new();
        public ElementId SingleId;
        public string Names;
        public string Status;
        public string Warning;
    }

    public static Result Read(Element element, ElementId requested = null) {
        var result = new Result();
        if (element == null || !element.IsValidObject) {
            result.Status = BimFormula.KEY_ST_BLOCKED;
            result.Warning = QuantityExtractor.InvalidElement;
            return result;
        }

        bool geometryComplete = true, inventoryComplete = true;
        int surfaces = 0, unresolvedSurfaces = 0, invalidReferences = 0;
        var inventory = new HashSet<long>();
        var warnings = new List<string>();
        // Rejects null and invalid ids silently, but counts an id that does not resolve to a
        // Material as an invalid reference; any such reference rules out every complete status.
        bool Add(ElementId id, bool fromInventory = false) {
            if (id == null || id == ElementId.InvalidElementId) return false;
            if (element.Document.GetElement(id) is not Material) { invalidReferences++; return false; }
            result.Ids.Add(id.Value);
            if (fromInventory) inventory.Add(id.Value);
            return true;
        }
        void Walk(GeometryElement geometry, int depth) {
            // Depth is capped at 32 nested instances; a null or deeper level marks the geometry
            // incomplete instead of recursing further.
            if (geometry == null || depth > 32) { geometryComplete = false; return; }
            foreach (var o in geometry) {
                try {
                    if (o is Solid solid) {
                        foreach (Face face in solid.Faces) {
                            surfaces++;
                            // A face counts as resolved if either its own material or its painted
                            // material is a valid Material.
                            bool resolved = Add(face.MaterialElementId);
                            if (element.Document.IsPainted(element.Id, face))
                                resolved = Add(element.Document.GetPaintedMaterial(element.Id, face)) || resolved;
                            if (!resolved) unresolvedSurfaces++;
                        }
                    } else if (o is Mesh mesh && mesh.NumTriangles > 0) {
                        surfaces++;
                        if (!Add(mesh.MaterialElementId)) unresolvedSurfaces++;
                    } else if (o is GeometryInstance instance) Walk(instance.GetInstanceGeometry(), depth + 1);
                } catch (Exception ex) { geometryComplete = false; warnings.Add(QuantityExtractor.GeometryUnavailable + ex.Message); }
            }
        }
        // Per-object failures are caught inside Walk so the remaining objects are still visited;
        // this outer catch covers get_Geometry itself.
        try { Walk(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), 0); }
        catch (Exception ex) { geometryComplete = false; warnings.Add(QuantityExtractor.GeometryWalkFailed + ex.Message); }
        // Non-paint ids are read first, then paint ids, each in its own try, so one failing call
        // still leaves the other's ids.
        foreach (bool paint in new[] { false, true }) {
            try { foreach (var id in element.GetMaterialIds(paint)) Add(id, true); }
            catch (Exception ex) { inventoryComplete = false; warnings.Add(QuantityExtractor.InventoryFailed + ex.Message); }
        }

        // Geometry proves the set only if at least one surface was seen and every surface
        // resolved; the inventory proves it only when it names exactly one material.
        bool geometryGraph = geometryComplete && surfaces > 0 && unresolvedSurfaces == 0 && invalidReferences == 0;
        bool inventoryGraph = inventoryComplete && inventory.Count == 1 && invalidReferences == 0;
        result.Names = string.Join(QuantityExtractor.FormulaListSeparator, result.Ids
            .Select(id => element.Document.GetElement(new ElementId(id)) as Material)
            .Where(m => !string.IsNullOrEmpty(m?.Name)).Select(m => m.Name).Distinct().OrderBy(n => n));
        // For example, Ids {5} with one unresolved face but an inventory of {5} gives the
        // complete-inventory status. Empty Ids after a full, valid walk with surfaces gives none;
        // otherwise the status is blocked.
        if (result.Ids.Count > 1) result.Status = BimFormula.KEY_ST_MULTIPLE;
        else if (result.Ids.Count == 1 && (geometryGraph || inventoryGraph)) {
            result.SingleId = new ElementId(result.Ids.Single());
            result.Status = geometryGraph ? BimFormula.KEY_ST_COMPLETE : BimFormula.KEY_ST_COMPLETE_INVENTORY;
        } else if (result.Ids.Count == 1) {
            result.Status = BimFormula.KEY_ST_UNKNOWN;
        } else {
            result.Status = geometryComplete && surfaces > 0 && inventoryComplete && invalidReferences == 0 ? BimFormula.KEY_ST_NONE : BimFormula.KEY_ST_BLOCKED;
        }
        // Several materials without geometry proof are flagged as an aggregate across the element.
        if (result.Ids.Count > 1 && !geometryGraph) result.Status += QuantityExtractor.DiagnosticSeparator + QuantityExtractor.AggregateMaterialScope;
        if (invalidReferences > 0) {
            result.Status += QuantityExtractor.DiagnosticSeparator + QuantityExtractor.InvalidReferenceObserved;
            warnings.Add(QuantityExtractor.InvalidReferenceObserved);
        }
        // A requested id that was not observed only adds a warning and leaves the status
        // unchanged.
        if (requested != null && requested != ElementId.InvalidElementId && !result.Ids.Contains(requested.Value))
            warnings.Add(QuantityExtractor.RequestedMaterialNotObserved);
        // Distinct collapses repeats, such as the same exception message raised by many faces.
        result.Warning = warnings.Count == 0 ? null : string.Join(QuantityExtractor.WarningCollectionSeparator, warnings.Distinct());
        return result;
    }

    /// <summary>Available axis-aligned extent supplied by the model; no derived unknown-axis thickness.</summary>
    public static XYZ Bounds(Element element, out string problem) {
        problem = null;
        try {
            var box = element.get_BoundingBox(null);
            if (box == null) { problem = QuantityExtractor.NoBoundingBox; return null; }
            if (!Finite(box.Min) || !Finite(box.Max) || box.Min.X > box.Max.X || box.Min.Y > box.Max.Y || box.Min.Z > box.Max.Z)
                throw new InvalidOperationException(QuantityExtractor.BoundsInvariantFailed);
            // Builds all eight box corners and maps each through box.Transform. For example, a 2
            // by 1 box rotated 90° about Z spans x -1..0 and y 0..2, giving an extent of (1, 2,
            // dz).
            var world = new[] { box.Min.X, box.Max.X }.SelectMany(x => new[] { box.Min.Y, box.Max.Y }, (x, y) => (x, y))
                .SelectMany(a => new[] { box.Min.Z, box.Max.Z }, (a, z) => box.Transform.OfPoint(new XYZ(a.x, a.y, z))).ToList();
            if (world.Any(p => !Finite(p))) throw new InvalidOperationException(QuantityExtractor.NonFiniteWorldCorner);
            return new XYZ(
                world.Max(p => p.X) - world.Min(p => p.X),
                world.Max(p => p.Y) - world.Min(p => p.Y),
                world.Max(p => p.Z) - world.Min(p => p.Z));
        } catch (Exception ex) { problem = QuantityExtractor.BoundingBoxReadFailed + ex.Message; return null; }
    }

    /// <summary>
    /// Rejects NaN and infinities on any axis.
    /// </summary>
    internal static bool Finite(XYZ p)
        => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
}
