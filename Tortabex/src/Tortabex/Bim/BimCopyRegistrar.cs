/*
 * Builds a BIM spec for each element produced by a copy or placement and pairs copied elements
 * with the sources they came from. Register adds a spec to the run and marks it as a scaled
 * variant or a plain quantity. It then fills the spec's dimensions, through CaptureDimensions and
 * ApplyDimensions, from the source scaled by the same factor, and takes its host fields from the
 * source's ownership record. MapCopies matches each copied id to the nearest unused source of the
 * same category and type whose centre, shifted by the copy offset, lies within 0.01 of the copy's
 * centre.
 */
using System.Globalization;
using Autodesk.Revit.DB;

namespace Tortabex.Bim
{
    internal static class BimCopyRegistrar
    {
        public static BimElementSpec Register(
            BimRun bim,
            Document doc,
            Element source,
            ElementId finalId,
            double scale,
            double rotationRad,
            int placementIndex,
            string? detail)
        {
            // Nothing is registered for a missing run, document or id; callers receive null
            // instead of an exception.
            if (bim == null || doc == null || finalId == null || finalId == ElementId.InvalidElementId)
            {
                return null;
            }

            // The copy must still exist in the document, because its class decides the quantity
            // mode below.
            var copy = doc.GetElement(finalId);
            if (copy == null)
            {
                return null;
            }

            // Only a scale differing from 1 by more than 1e-9 counts as a variant, so 1.0000000001
            // stays a plain quantity while 1.5 becomes a scaled variant.
            var isVariant = Math.Abs(scale - 1) > 1e-9;
            var spec = bim.Add(finalId, isVariant
                ? BimStandardNames.Scaled
                : BimStandardNames.Quantity);
            // Invariant culture keeps the decimal point in the label, so 1.5 is written as 1.5 and
            // never 1,5 on any locale.
            spec.Variant = isVariant
                ? string.Format(CultureInfo.InvariantCulture, BimStandardNames.ScaledParameter, scale)
                : BimStandardNames.Quantity;
            spec.SourceUniqueIds = source?.UniqueId;
            spec.Scale = scale;
            // Dimensions are scaled by the same factor as the copy; when none can be captured, all
            // seven dimension properties end up null.
            ApplyDimensions(spec, CaptureDimensions(source, scale));
            spec.Ifc = PixyIfc.FromSourceElement(source);
            spec.Quantities = copy is DirectShape
                ? BimQuantityMode.DirectShape
                : BimQuantityMode.Detailed;
            // Rotation is stored only when it is not effectively zero, so an unrotated copy leaves
            // the property at its default.
            if (Math.Abs(rotationRad) > 1e-9)
            {
                spec.Rotation = rotationRad;
            }

            PixyOwnershipRecord? host = null;
            // Reading the ownership record is best effort: any exception leaves host null, and
            // every host-derived field below then becomes null.
            try
            {
                host = source != null && source.IsValidObject
                    ? ZalnoNiaStorage.ReadOwn(source)
                    : null;
            }
            catch
            {
            }

            spec.HostUniqueId = host?.HostUniqueId;
            spec.Details = detail;
            // Host-derived values and the scale go in as extra properties; the scale is passed as
            // null for plain quantities.
            spec.With(BimPropertyNames.PlacementIndex, placementIndex)
                .With(BimPropertyNames.Scale, isVariant ? scale : null)
                .With(BimPropertyNames.Tool, host?.Tool)
                .With(BimPropertyNames.Role, host?.Role)
                .With(BimPropertyNames.PixyElementId, host?.PixyElementId);

            return spec;
        }

        /// <summary>
        /// Returns only dimensions that still describe the source: the result is empty for an
        /// unowned or detached source, a non-finite factor, or a changed fingerprint. Each
        /// double-valued dimension is multiplied by the absolute factor. For example, a Length of
        /// 10 with factor -2 gives 20.
        /// </summary>
        internal static Dictionary<BimParamDef, double> CaptureDimensions(
            Element source,
            double factor)
        {
            var values = new Dictionary<BimParamDef, double>();
            var ownership = ZalnoNiaStorage.ReadOwn(source);
            if (ownership == null || ownership.Detached || !double.IsFinite(factor))
            {
                return values;
            }

            // A placed instance must match the element it was copied from now
            // (fingerprint) — otherwise a stretched copy would inherit its
            // source's declared dimensions and contradict its own volume.
            if (ownership.Fingerprint != BimQuantities.CurrentFingerprint(source))
            {
                return values;
            }

            var parameters = new[]
            {
                ZalnoNiaParameters.Length,
                ZalnoNiaParameters.Width,
                ZalnoNiaParameters.Height,
                ZalnoNiaParameters.Depth,
                ZalnoNiaParameters.Thickness,
                ZalnoNiaParameters.Radius,
                ZalnoNiaParameters.Diameter,
            };

            foreach (var definition in parameters)
            {
                var parameter = ZalnoNiaParameters.Get(source, definition);
                if (parameter == null || !parameter.HasValue ||
                    parameter.StorageType != StorageType.Double)
                {
                    continue;
                }

                // A negative or non-finite result is dropped rather than stored, so a missing key
                // later means the dimension is unknown.
                var value = parameter.AsDouble() * Math.Abs(factor);
                if (double.IsFinite(value) && value >= 0)
                {
                    values[definition] = value;
                }
            }

            return values;
        }

        /// <summary>
        /// Overwrites all seven dimension properties: a key missing from the dictionary, or a null
        /// dictionary, sets that property to null.
        /// </summary>
        internal static void ApplyDimensions(
            BimElementSpec spec,
            IReadOnlyDictionary<BimParamDef, double>? values)
        {
            double? Read(BimParamDef p) =>
                values != null && values.TryGetValue(p, out var v) ? v : null;

            spec.Length = Read(ZalnoNiaParameters.Length);
            spec.Width = Read(ZalnoNiaParameters.Width);
            spec.Height = Read(ZalnoNiaParameters.Height);
            spec.Depth = Read(ZalnoNiaParameters.Depth);
            spec.Thickness = Read(ZalnoNiaParameters.Thickness);
            spec.Radius = Read(ZalnoNiaParameters.Radius);
            spec.Diameter = Read(ZalnoNiaParameters.Diameter);
        }

        /// <summary>
        /// Returns an entry for each copied id still found in the document, with null where no
        /// source matched. Ids that no longer resolve to an element are left out.
        /// </summary>
        public static Dictionary<ElementId, Element?> MapCopies(
            Document doc,
            IList<Element> sources,
            ICollection<ElementId>? copied,
            XYZ offset)
        {
            var map = new Dictionary<ElementId, Element?>();
            if (copied == null)
            {
                return map;
            }

            // Source centres are computed once here rather than once for every copy.
            var candidates = (sources ?? new List<Element>())
                .Where(s => s != null && s.IsValidObject)
                .Select(s => (element: s, centre: Centre(s)))
                .ToList();
            // Holds the ids of sources already claimed, so a source can match at most one copy;
            // copies are processed in collection order and earlier ones claim first.
            var used = new HashSet<long>();

            foreach (var copyId in copied)
            {
                var copy = doc.GetElement(copyId);
                if (copy == null)
                {
                    continue;
                }

                var copyCentre = Centre(copy);
                Element? best = null;
                var bestDistance = double.MaxValue;
                foreach (var candidate in candidates)
                {
                    var source = candidate.element;
                    var sourceCentre = candidate.centre;
                    if (used.Contains(source.Id.Value))
                    {
                        continue;
                    }

                    // Only sources of the same category and type qualify, and elements without a
                    // computable centre can never match.
                    if (source.Category?.Id != copy.Category?.Id ||
                        source.GetTypeId() != copy.GetTypeId() ||
                        copyCentre == null || sourceCentre == null)
                    {
                        continue;
                    }

                    // For example, a source at (0,0,0) with offset (10,0,0) and a copy at
                    // (10,0,0.005) gives a distance of 0.005, which is under the 0.01 limit, so
                    // the pair matches.
                    var distance = (sourceCentre + offset).DistanceTo(copyCentre);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = source;
                    }
                }

                // The closest candidate is rejected when it is 0.01 or more away, so a distant
                // copy maps to null instead of to a wrong source.
                if (best != null && bestDistance < 0.01)
                {
                    used.Add(best.Id.Value);
                    map[copyId] = best;
                }
                else
                {
                    map[copyId] = null;
                }
            }

            return map;
        }

        /// <summary>
        /// Uses the location point, else the midpoint of the location curve (normalized parameter
        /// 0.5), else the centre of the model bounding box; returns null when there is no box or
        /// any call throws.
        /// </summary>
        private static XYZ? Centre(Element e)
        {
            try
            {
                if (e.Location is LocationPoint point)
                {
                    return point.Point;
                }

                if (e.Location is LocationCurve curve)
                {
                    return curve.Curve.Evaluate(0.5, true);
                }

                var box = e.get_BoundingBox(null);
                return box == null ? null : (box.Min + box.Max) * 0.5;
            }
            catch
            {
                return null;
            }
        }
    }
}
