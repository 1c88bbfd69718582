using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.Bim;

namespace Tortabex.Tools.Scale;

/// <summary>
/// Captured result of a Scale run. The harness reads this to report element counts and (on failure) the Revit-side
/// rejection message — so a failed run can never silently succeed, and a bad factor can never "scale everything".
/// </summary>
public sealed class ScaleResult
{
    public int ElementsScaled { get; set; }
    /// <summary>Elements that could not be scaled — left untouched.</summary>
    public int ElementsSkipped { get; set; }
    /// <summary>True if any element was rebuilt from a tessellated mesh instead of being transformed exactly.</summary>
    public bool AnyApproximated { get; set; }
    /// <summary>Elements that required a non-parametric replacement so the requested axes changed independently.</summary>
    public int ElementsConverted { get; set; }
    /// <summary>
    /// Resulting element for each scaled element: the DirectShape itself when rebuilt in place, or the created
    /// replacement for a conversion.
    /// </summary>
    public Dictionary<ElementId, ElementId> Replacements { get; } = new();
    /// <summary>First captured Revit API error (e.g. a scaled shape being rejected). The harness
    /// surfaces this instead of reporting a bogus "success" when every element was skipped.</summary>
    public string? LastError { get; set; }

    public void SetError(string error)
    {
        // The first non-blank error wins. Later errors and blank messages are ignored, so the
        // report shows the earliest cause.
        if (string.IsNullOrWhiteSpace(error) || !string.IsNullOrEmpty(LastError)) return;
        LastError = error;
    }
}

/// <summary>
/// Scales elements about a chosen origin point — the logic behind the Revit "Scale" tool.
///
/// A single uniform factor on an unpainted solid is applied exactly with <c>SolidUtils.CreateTransformed</c>, which
/// preserves circularity and tangency: a scaled table must stay a circular table. Everything else is rebuilt from
/// a scaled tessellation.
/// </summary>
public static class ScaleEngine
{
    public static bool CanScale(Element element)
    {
        if (element is null) return false;
        // DirectShape is rebuilt directly.
        if (element is DirectShape) return true;
        // Any element with at least one solid can be scaled. Whether it needs conversion is
        // decided separately.
        return GetSolids(element).Count > 0;
    }

    /// <summary>
    /// Everything except a DirectShape needs a new DirectShape to hold its scaled geometry.
    /// </summary>
    public static bool RequiresConversion(Element element) => element is not DirectShape;

    // ---------------- shared geometry computation (preview + apply) ----------------

    /// <summary>
    /// Builds the scaled, world-space <see cref="GeometryObject"/> set for one element WITHOUT mutating anything.
    /// Used by both the live preview (displayed, then discarded) and the real apply (written back). Because both
    /// paths call this, the preview is exactly what the scale produces.
    /// </summary>
    public static IList<GeometryObject> ComputeScaledGeometry(
        Element element,
        ScaleOptions options,
        out bool approximated,
        out string? error,
        XYZ? shared = null)
    {
        approximated = false;
        error = null;
        var scaled = new List<GeometryObject>();
        if (element is null || options is null) return scaled;

        // Clamping happens here, so preview and apply scale by the same numbers whatever the raw
        // options hold.
        var fx = ScaleOptions.Clamp(options.FactorX);
        var fy = ScaleOptions.Clamp(options.FactorY);
        var fz = ScaleOptions.Clamp(options.FactorZ);

        var solids = GetSolids(element);
        if (solids.Count == 0)
        {
            error = "No solid geometry to scale.";
            return scaled;
        }

        // The origin is computed once per element (or once per run, when the caller passes the
        // shared selection's) and shared by all its solids, so separate solids keep their
        // relative placement.
        var origin = shared ?? GetOrigin(element, options.Origin);
        if (origin is null)
        {
            error = "Could not determine an origin for the element.";
            return scaled;
        }

        // Factors within 1e-9 of each other count as uniform, so 2.0 and 2.0000000001 still take
        // the exact path.
        var uniform = Math.Abs(fx - fy) < 1e-9 && Math.Abs(fy - fz) < 1e-9;
        bool hasPaint;
        // GetMaterialIds(true) asks for paint materials only. Any paint on the element turns off
        // the exact path for every solid, because only the rebuild can carry per-face paint over.
        try { hasPaint = element.GetMaterialIds(true).Count > 0; }
        catch (Exception ex) { error = "Could not inspect painted materials: " + ex.Message; return scaled; }

        foreach (var solid in solids)
        {
            // 1) Exact fast path: one uniform factor preserves whether an arc stays an arc. Painted solids skip it
            //    so their face materials are carried over by the rebuild.
            if (uniform && !hasPaint)
            {
                var exact = TryExactScale(solid, origin, fx);
                if (exact is not null) { scaled.Add(exact); continue; }
            }

            // 2) Rebuild: tessellate each face, scale the triangles and feed them to one TessellatedShapeBuilder
            //    per solid, keeping each face's (painted) material.
            var rebuilt = RebuildScaled(element, solid, origin, fx, fy, fz, hasPaint, out var rebuildError);
            if (rebuilt is not null)
            {
                scaled.AddRange(rebuilt);
                approximated = true;
                continue;
            }

            // 3) Nothing worked for this solid → report it and abort wholesale rather than half-scale the item.
            error = error ?? rebuildError;
            // Clearing the list makes the caller see an empty result and skip the element. Without
            // it, solids already scaled would be written back while later ones were lost, leaving
            // a half-scaled item.
            scaled.Clear();
            return scaled;
        }

        return scaled;
    }

    /// <summary>Exact solid transform about <paramref name="origin"/>; returns null if the transform is not conformal.</summary>
    private static Solid? TryExactScale(Solid solid, XYZ origin, double factor)
    {
        try
        {
            var toOrigin = Transform.CreateTranslation(-origin);
            var scale = Transform.Identity.ScaleBasis(factor);
            var back = Transform.CreateTranslation(origin);
            // Composition runs right to left: move the origin to zero, scale, then move back. With
            // origin (10,0,0) and factor 2, the point (11,0,0) goes to (1,0,0), then (2,0,0), then
            // (12,0,0), so the origin itself stays fixed.
            var combined = back.Multiply(scale.Multiply(toOrigin));
            // A conformal transform keeps angles, so arcs stay arcs and circles stay circles. A
            // null result sends the solid to the tessellated rebuild.
            if (!combined.IsConformal) return null;
            return SolidUtils.CreateTransformed(solid, combined);
        }
        catch
        {
            // CreateTransformed is known to fail on tapered/flipped solids; never let it abort the operation.
            return null;
        }
    }

    /// <summary>Rebuilds the solid from its scaled, triangulated faces.</summary>
    private static IList<GeometryObject>? RebuildScaled(Element source, Solid solid, XYZ origin, double fx, double fy, double fz, bool hasPaint, out string? error)
    {
        error = null;
        try
        {
            var builder = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.AnyGeometry,
                Fallback = TessellatedShapeBuilderFallback.Mesh
            };
            // True declares the face set a closed solid. The Mesh fallback still accepts it when
            // it does not close.
            builder.OpenConnectedFaceSet(true);

            var triCount = 0;
            foreach (Face face in solid.Faces)
            {
                // A painted face keeps its paint. Otherwise the face's own material is used. An id
                // that does not resolve to a Material aborts the whole solid instead of producing
                // an unmaterialled face.
                var materialId = hasPaint && source.Document.IsPainted(source.Id, face)
                    ? source.Document.GetPaintedMaterial(source.Id, face)
                    : face.MaterialElementId;
                if (materialId != ElementId.InvalidElementId && source.Document.GetElement(materialId) is not Material)
                    throw new InvalidOperationException("Painted face material was not resolvable.");

                // The argument is the level of detail, from 0 (coarse) to 1 (fine). 0.5 trades
                // facet count against fidelity.
                Mesh mesh = face.Triangulate(0.5);
                if (mesh is null)
                    throw new InvalidOperationException("Face triangulation returned no mesh.");

                for (var i = 0; i < mesh.NumTriangles; i++)
                {
                    var t = mesh.get_Triangle(i);
                    var a = ScalePoint(t.get_Vertex(0), origin, fx, fy, fz);
                    var b = ScalePoint(t.get_Vertex(1), origin, fx, fy, fz);
                    var c = ScalePoint(t.get_Vertex(2), origin, fx, fy, fz);
                    // A triangle with an edge shorter than 1e-9 after scaling is dropped. This
                    // happens when a factor collapses an axis, for example fz = 0 flattens every
                    // vertical triangle.
                    if (a.DistanceTo(b) < 1e-9 || b.DistanceTo(c) < 1e-9 || c.DistanceTo(a) < 1e-9) continue;
                    try
                    {
                        var tf = new TessellatedFace(new List<XYZ> { a, b, c }, materialId);
                        if (!tf.IsValidObject) continue;
                        builder.AddFace(tf);
                        triCount++;
                    }
                    catch
                    {
                        // Skip an individually bad triangle without abandoning the whole solid.
                    }
                }
            }

            // If every triangle was dropped, the builder is never closed or built, and the solid
            // fails with a reason.
            if (triCount == 0)
            {
                error = "All tessellated triangles were degenerate.";
                return null;
            }

            // The face set must be closed before Build, and Build must run before GetBuildResult.
            builder.CloseConnectedFaceSet();
            builder.Build();
            var result = builder.GetBuildResult().GetGeometricalObjects();
            if (result is null || result.Count == 0)
            {
                error = "Tessellated build produced no geometry.";
                return null;
            }

            return result;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Each axis scales independently about the origin. With origin (1,1,0), point (3,1,2) and
    /// factors (2,1,0.5), the result is (5,1,1).
    /// </summary>
    private static XYZ ScalePoint(XYZ p, XYZ origin, double fx, double fy, double fz) =>
        new(
            origin.X + ((p.X - origin.X) * fx),
            origin.Y + ((p.Y - origin.Y) * fy),
            origin.Z + ((p.Z - origin.Z) * fz));

    public static XYZ? GetOrigin(Element element, ScaleOrigin which)
    {
        BoundingBoxXYZ? box;
        // A null view returns the model bounding box of the unscaled element, so the origin is
        // always taken from the geometry before scaling.
        try { box = element.get_BoundingBox(null); }
        catch { return null; }
        if (box is null) return null;

        var min = box.Min;
        var max = box.Max;
        return which switch
        {
            // Bottom centre of the element's bounding box — keeps the element sitting on the floor/host.
            ScaleOrigin.Base => new XYZ((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, min.Z),
            ScaleOrigin.Corner => min,
            _ => (min + max) * 0.5
        };
    }

    /// <summary>The centre of the box around all <paramref name="elements"/>, or null when none has a box.</summary>
    public static XYZ? GetSharedOrigin(IList<Element> elements)
    {
        XYZ? min = null, max = null;
        foreach (var element in elements)
        {
            BoundingBoxXYZ? box;
            try { box = element?.get_BoundingBox(null); }
            catch { continue; }
            if (box is null) continue;
            min = min is null ? box.Min : new XYZ(Math.Min(min.X, box.Min.X), Math.Min(min.Y, box.Min.Y), Math.Min(min.Z, box.Min.Z));
            max = max is null ? box.Max : new XYZ(Math.Max(max.X, box.Max.X), Math.Max(max.Y, box.Max.Y), Math.Max(max.Z, box.Max.Z));
        }
        return min is null ? null : (min + max!) * 0.5;
    }

    /// <summary>Collects solids, descending into nested instances. Returns an empty list (rather than throwing) otherwise.</summary>
    private static List<Solid> GetSolids(Element element)
    {
        var solids = new List<Solid>();
        try
        {
            var options = new Options { ComputeReferences = false };
            var geom = element.get_Geometry(options);
            if (geom is null) return solids;
            CollectSolids(geom, solids);
        }
        catch
        {
            // linked / inaccessible — treat as unscalable, not a tool failure
        }
        return solids;
    }

    private static void CollectSolids(GeometryElement geom, List<Solid> into)
    {
        foreach (var obj in geom)
        {
            // Solids with volume at or below 1e-9 are empty shells or lines carriers and are
            // ignored. An element with only such solids counts as unscalable.
            if (obj is Solid solid && solid.Volume > 1e-9)
            {
                into.Add(solid);
            }
            else if (obj is GeometryInstance instance)
            {
                // Instance geometry is returned in model coordinates, so nested family solids
                // scale about the same origin as top-level ones. A failing instance is skipped
                // while the rest are kept.
                try { CollectSolids(instance.GetInstanceGeometry(), into); }
                catch { }
            }
        }
    }

    // ---------------- live preview ----------------

    /// <summary>
    /// Computes the scaled geometry for a live preview WITHOUT touching the model.
    /// Sharing <see cref="ComputeScaledGeometry"/> with <see cref="Apply(Document, IList{Element}, ScaleOptions)"/> keeps preview and result identical.
    /// </summary>
    public static IList<GeometryObject> ComputePreviewGeometry(IList<Element> elements, ScaleOptions options, out bool approximated)
    {
        approximated = false;
        var all = new List<GeometryObject>();
        if (elements is null) return all;
        var shared = options?.Origin == ScaleOrigin.SelectionCentre ? GetSharedOrigin(elements) : null;
        foreach (var element in elements)
        {
            // The preview skips unscalable elements and drops per-element errors. A failed element
            // simply adds no geometry.
            if (!CanScale(element)) continue;
            var geom = ComputeScaledGeometry(element, options, out var approx, out _, shared);
            if (approx) approximated = true;
            if (geom is not null) all.AddRange(geom);
        }
        return all;
    }

    // ---------------- apply ----------------

    /// <summary>
    /// Scales <paramref name="elements"/> per <paramref name="options"/>.
    /// In-place: <see cref="DirectShape"/>s get a rebuilt shape.
    /// Conversion: any other element is baked into a new <see cref="DirectShape"/> when
    /// <see cref="ScaleOptions.ConvertToDirectShape"/> is set, and skipped otherwise.
    /// </summary>
    public static ScaleResult Apply(Document doc, IList<Element> elements, ScaleOptions options) =>
        Apply(doc, elements, options, bim: null);

    /// <summary>
    /// As <see cref="Apply(Document, IList{Element}, ScaleOptions)"/>, but also registers each result with the
    /// shared BIM ownership scheme when <paramref name="bim"/> is non-null:
    /// <list type="bullet">
    ///   <item>an in-place DirectShape rebuild carries the source's ownership record onto the SAME element;</item>
    ///   <item>a converted bake is a BRAND-NEW element, so it is registered as replacing its source.</item>
    /// </list>
    /// </summary>
    internal static ScaleResult Apply(Document doc, IList<Element> elements, ScaleOptions options, BimRun? bim)
    {
        var result = new ScaleResult();
        if (doc is null || elements is null || options is null) return result;
        // The shared selection's centre is taken once, before any element changes.
        var shared = options.Origin == ScaleOrigin.SelectionCentre ? GetSharedOrigin(elements) : null;

        foreach (var element in elements)
        {
            if (element is null) continue;

            // Source data is read before any change, because a conversion deletes the source and
            // its record, id and IFC class would no longer be readable.
            var sourceRecord = bim is null ? null : ZalnoNiaStorage.ReadOwn(element);
            var sourceUniqueId = bim is null ? null : (string?)element.UniqueId;
            var sourceIfc = bim is null ? null : PixyIfc.FromSourceElement(element);
            // Source dimensions are a UNIFORM-scale property — captured BEFORE anything changes.
            var sourceDimensions = bim is not null && options.IsUniform
                ? BimCopyRegistrar.CaptureDimensions(element, ScaleOptions.Clamp(options.FactorX))
                : null;
            // Compute FIRST: a failed scale must never delete the original, and the error explains the skip.
            var geometry = ComputeScaledGeometry(element, options, out var approximated, out var error, shared);
            // An empty result counts as a skip and leaves the element untouched. Nothing is
            // deleted before this check.
            if (geometry is null || geometry.Count == 0)
            {
                result.ElementsSkipped++;
                result.SetError(error ?? "Scaling produced no geometry.");
                continue;
            }

            if (element is DirectShape ds)
            {
                try
                {
                    ds.SetShape(geometry.ToList());
                    result.ElementsScaled++;
                    if (approximated) result.AnyApproximated = true;
                    // An in-place rebuild maps the element to itself, so Replacements holds an
                    // entry for every scaled element.
                    result.Replacements[element.Id] = ds.Id;
                    RegisterBim(bim, ds.Id, options, sourceRecord, sourceUniqueId, sourceIfc, sourceDimensions, inPlace: true);
                }
                catch (Exception ex)
                {
                    result.ElementsSkipped++;
                    result.SetError(ex.Message);
                }
                continue;
            }

            // Parametric elements are skipped with a reason unless conversion is enabled, so they
            // never change silently.
            if (!options.ConvertToDirectShape)
            {
                result.ElementsSkipped++;
                result.SetError((element.Category?.Name ?? "element") +
                    " is parametric; enable the Accurate conversion option to bake it into a DirectShape");
                continue;
            }

            // Bake into a DirectShape (preserving category), then remove the original.
            if (TryBakeIntoDirectShape(doc, element, geometry, out var bakeError, out var created))
            {
                result.ElementsScaled++;
                result.ElementsConverted++;
                if (approximated) result.AnyApproximated = true;
                if (created is not null) result.Replacements[element.Id] = created.Id;
                if (bakeError is not null) result.SetError(bakeError);
                // The bake is a NEW element, registered as replacing its source.
                if (created is not null)
                    RegisterBim(bim, created.Id, options, sourceRecord, sourceUniqueId, sourceIfc, sourceDimensions, inPlace: false);
            }
            else
            {
                result.ElementsSkipped++;
                result.SetError(bakeError);
            }
        }

        return result;
    }

    private static void RegisterBim(
        BimRun? bim,
        ElementId id,
        ScaleOptions options,
        PixyOwnershipRecord? sourceRecord,
        string? sourceUniqueId,
        BimIfcClass? sourceIfc,
        IReadOnlyDictionary<BimParamDef, double>? dimensions,
        bool inPlace)
    {
        // Without a run or a valid id there is nothing to register, so all ownership data is
        // skipped.
        if (bim is null || id is null || id == ElementId.InvalidElementId) return;
        var spec = bim.Add(id, "Tortabex Scale");
        var absX = ScaleOptions.Clamp(options.FactorX);
        var absY = ScaleOptions.Clamp(options.FactorY);
        var absZ = ScaleOptions.Clamp(options.FactorZ);
        // The factor is printed with up to three decimals in the invariant culture. 2.0 gives "2",
        // 1.23456 gives "1.235", and non-uniform factors give "2, 1, 0.5".
        spec.Variant = options.IsUniform
            ? string.Format(CultureInfo.InvariantCulture, "{0:0.###}", absX)
            : string.Format(CultureInfo.InvariantCulture, "{0:0.###}, {1:0.###}, {2:0.###}", absX, absY, absZ);
        // The result keeps the identity of the nearest established ancestor.
        spec.PreservePixyElementId = sourceRecord?.PixyElementId;
        if (options.IsUniform) spec.Scale = ScaleOptions.Clamp(options.FactorX);
        // A uniform scale carries the captured source dimensions over; a non-uniform scale has no single size,
        // so it captures and sets nothing.
        BimCopyRegistrar.ApplyDimensions(spec, dimensions);
        // The copy inherits the source's identity, host and IFC classification.
        spec.SourceUniqueIds = sourceUniqueId;
        // Only a conversion records a replaced-from id, because an in-place rebuild is still the
        // same element.
        if (!inPlace) spec.ReplacedFromUniqueId = sourceUniqueId;
        spec.HostUniqueId = sourceRecord?.HostUniqueId;
        spec.Ifc = sourceIfc;
        spec.Details = $"Scaled {spec.Variant} about {options.Origin}" + (inPlace ? string.Empty : $"; baked from {sourceRecord?.Tool ?? "its source"}");
        spec.With(BimNames.PARAM_FACTOR_X, absX).With(BimNames.PARAM_FACTOR_Y, absY).With(BimNames.PARAM_FACTOR_Z, absZ)
            .With(BimNames.PARAM_ORIGIN, options.Origin.ToString())
            .With(BimNames.PARAM_SOURCE_TOOL, sourceRecord?.Tool)
            .With(BimNames.PARAM_SOURCE_ROLE, sourceRecord?.Role);
    }

    /// <summary>
    /// Replaces <paramref name="source"/> with a DirectShape carrying <paramref name="geometry"/>, copying the
    /// writable parameters across and deleting the original. Returns false (without deleting) on any failure.
    /// </summary>
    private static bool TryBakeIntoDirectShape(Document doc, Element source, IList<GeometryObject> geometry, out string? error)
        => TryBakeIntoDirectShape(doc, source, geometry, out error, out _);

    private static bool TryBakeIntoDirectShape(
        Document doc,
        Element source,
        IList<GeometryObject> geometry,
        out string? error,
        out DirectShape? created)
    {
        error = null;
        created = null;
        try
        {
            // If the source has no category, or DirectShape rejects it, Generic Models is used, so
            // the bake does not fail on category alone.
            var category = source.Category?.Id ?? ElementId.InvalidElementId;
            // FamilyInstances of hosts/components report a category but DirectShape may not accept every system
            // category directly — fall back to Generic Models in that case.
            if (category == ElementId.InvalidElementId || !DirectShape.IsValidCategoryId(category, doc))
                category = new ElementId(BuiltInCategory.OST_GenericModel);

            var direct = DirectShape.CreateElement(doc, category);
            if (direct is null)
            {
                error = "Could not create a DirectShape for " + (source.Category?.Name ?? "element") + ".";
                return false;
            }

            // The shape is set before naming and parameter copying, so a failure there leaves no
            // empty DirectShape behind.
            direct.SetShape(geometry.ToList());

            try
            {
                var name = string.IsNullOrWhiteSpace(source.Name) ? "Tortabex Scale" : source.Name + " (scaled)";
                direct.SetName(name);
            }
            catch
            {
                // name conflicts are cosmetic
            }

            try
            {
                direct.ApplicationId = BimNames.COMPANY;
                direct.ApplicationDataId = BimNames.APP_MODELLING;
            }
            catch
            {
            }

            // Parameters are copied while the source still exists. They are read from it, so this
            // must come before the Delete.
            CopyWritableParameters(source, direct);
            created = direct;

            try
            {
                // The source is deleted only after the copy is complete. If the Delete throws, the
                // method still returns true because the scaled copy exists and is counted as
                // converted.
                doc.Delete(source.Id);
            }
            catch (Exception ex)
            {
                // The scaled copy now exists alongside the original (duplicate).
                error = "Scaled copy created but the original could not be removed: " + ex.Message;
                return true;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static void CopyWritableParameters(Element source, Element target)
    {
        try
        {
            foreach (Parameter p in source.Parameters)
            {
                // Only writable, non-Tortabex parameters with a writable counterpart on the target
                // are copied. Tortabex parameters are set through registration instead.
                if (p is null || p.IsReadOnly) continue;
                if (ZalnoNiaParameters.IsPixyParameter(p)) continue;
                var def = p.Definition;
                if (def is null) continue;
                var dst = target.get_Parameter(def);
                if (dst is null || dst.IsReadOnly) continue;

                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Double: dst.Set(p.AsDouble()); break;
                        case StorageType.Integer: dst.Set(p.AsInteger()); break;
                        // A null string is written as empty, so the target value is cleared rather
                        // than left over.
                        case StorageType.String: dst.Set(p.AsString() ?? string.Empty); break;
                        case StorageType.ElementId: dst.Set(p.AsElementId()); break;
                    }
                }
                catch
                {
                    // a single unsettable parameter must not fail the bake
                }
            }
        }
        catch
        {
        }
    }
}
