/*
 * Writes a bent result into a Revit document as new elements and replaces the output an earlier
 * run of the same recipe owned, while the sources are only read. Write first checks the owned
 * output: one storage record, no stray outputs, no source among them, none pinned, each
 * fingerprint matching Digest, and no outside dependents. It then copies the sources with native
 * transforms inside a subtransaction, or builds DirectShapes or free-form solids from the bent
 * triangles. New elements are fingerprinted, tagged and added to a BIM run; only then is the old
 * output deleted and the run committed, and any mismatch throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Tortabex.Animation;
using Tortabex.Bim;

namespace Tortabex.Tools.GeometryBender;

/// <summary>
/// Writes the bent result back into Revit.
/// <list type="bullet">
/// <item>The <b>source is preserved</b>: it is read and checked but never mutated,
/// moved or deleted.</item>
/// <item>A write <b>replaces</b> the previously owned output. Drifted, pinned or
/// foreign-dependent ownership refuses instead of overwriting.</item>
/// <item>Where native transforms are available the sources are copied with
/// those transforms; otherwise the bent triangles become <b>DirectShape</b>
/// elements (or free-form solids in a family document).</item>
/// </list>
/// </summary>
internal static class BendOutput
{
    /// <summary>
    /// What went down, in words worth showing back, together with the BIM run
    /// started for the written elements.
    /// </summary>
    internal sealed class Written
    {
        /// <summary>
        /// Built at the end of Write from whether output was replaced, how many elements were
        /// created, which path was taken and, for shape output, the sources' notes.
        /// </summary>
        public string Message;
        /// <summary>
        /// Can be null; Write checks for that before adding elements and before committing.
        /// </summary>
        public BimRun Bim;
        /// <summary>
        /// The created elements' unique ids, the same list stored in the recipe's Outputs.
        /// </summary>
        public List<string> Outputs = new();
    }

    /// <summary>
    /// Fingerprints an element from its captured triangles (rounded corners and
    /// material) combined with its current quantity fingerprint.
    /// </summary>
    private static string Digest(Element element)
    {
        // Captures the triangles again from the document, so the digest reflects the element's
        // current geometry and not any stored copy.
        BendSource captured = BendRevitGeometry.Capture(element.Document, element.UniqueId, 400_000);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each triangle fills 3 corners × 3 coordinates × 8 bytes = 72 bytes, and the material is
        // written from offset 72; the whole 80-byte buffer is appended per triangle.
        byte[] buffer = new byte[80];
        foreach (BendTriangle triangle in captured.Triangles)
        {
            int offset = 0;
            foreach (Vec3 corner in new[] { triangle.A, triangle.B, triangle.C })
            {
                foreach (double value in new[] { corner.X, corner.Y, corner.Z })
                {
                    // Rounding to 8 decimals keeps tiny floating noise from changing the digest:
                    // 1.000000001 and 1.000000004 both hash as 1.0.
                    BitConverter.TryWriteBytes(buffer.AsSpan(offset), Math.Round(value, 8));
                    offset += 8;
                }
            }
            BitConverter.TryWriteBytes(buffer.AsSpan(offset), triangle.Material);
            hash.AppendData(buffer);
        }
        // The leading marker is what Write tests with StartsWith before it compares full
        // fingerprints.
        return Strings.BOA + Convert.ToHexString(hash.GetHashAndReset()) + Strings.fi + BimQuantities.CurrentFingerprint(element);
    }

    /// <summary>
    /// Writes the current result over <paramref name="sources"/>, replacing any
    /// previous output owned by <paramref name="recipe"/>. Throws with the reason
    /// on the refusals the tool page reports verbatim.
    /// </summary>
    internal static Written Write(Document doc, IReadOnlyList<BendSource> sources, BendResult result, BendRecipe recipe, Action<string> stage)
    {
        if (doc.IsReadOnly) throw new InvalidOperationException(Strings.BOa);
        // Elements currently owned by this run id, each paired with the recipe record stored on
        // it.
        List<(Element, BendRecipe)> current = BendStorage.CurrentOutputs(doc, recipe.RunId);
        List<string> runIds = current.Select(p => p.Item2.StorageUniqueId).Distinct().ToList();
        // Owned elements pointing at different storage records make ownership ambiguous, so the
        // write refuses.
        if (runIds.Count > 1) throw new InvalidOperationException(Strings.BOB);
        // Carries the existing record's id into the recipe that WriteRun stores later.
        if (runIds.Count == 1) recipe.StorageUniqueId = runIds[0];
        // An output listed in the recipe that still exists but is not among the owned elements has
        // drifted out of ownership.
        if (recipe.Outputs.Any(uid => doc.GetElement(uid) != null && !current.Any(p => p.Item1.UniqueId == uid)))
            throw new InvalidOperationException(Strings.BOb);
        foreach ((Element element, BendRecipe record) in current)
        {
            // Deleting this element as old output would delete a source.
            if (recipe.Sources.Contains(element.UniqueId)) throw new InvalidOperationException(Strings.BOC);
            if (element.Pinned) throw new InvalidOperationException(Strings.BOc);
            // Short-circuiting means the costly Digest only runs once the stored entry exists and
            // carries the marker; a mismatch means the element changed after it was written.
            if (record.OutputFingerprints == null || !record.OutputFingerprints.TryGetValue(element.UniqueId, out string fingerprint)
                || !fingerprint.StartsWith(Strings.BOA, StringComparison.Ordinal) || fingerprint != Digest(element))
                throw new InvalidOperationException(Strings.BOD);
        }
        // Used both for the dependents check and to verify exactly what the later delete removed.
        HashSet<long> owned = current.Select(e => e.Item1.Id.Value).ToHashSet();
        foreach ((Element old, _) in current)
            if (old.GetDependentElements(null).Any(id => !owned.Contains(id.Value) && doc.GetElement(id) is not null and not ElementType))
                throw new InvalidOperationException(Strings.BOd);

        var written = new Written();
        List<Element> created = new();
        bool native = false;
        // The native path needs a transform for every source.
        if (recipe.PreferNative && sources.Count > 0 && result.NativeTransforms.Count == sources.Count)
        {
            List<(string[] members, Affine3 transform)> copies;
            // Without Independent all sources move as one copy under the first source's transform;
            // otherwise each uses its own.
            if (!recipe.Settings.Independent)
                copies = new() { (sources.Select(s => s.UniqueId).ToArray(), result.NativeTransforms[sources[0].UniqueId]) };
            else
                copies = sources.Select(s => (new[] { s.UniqueId }, result.NativeTransforms[s.UniqueId])).ToList();
            using SubTransaction sub = new(doc);
            // The subtransaction lets a failed copy roll back and fall through to shape output.
            sub.Start();
            try
            {
                using var options = new CopyPasteOptions();
                // Copies within the same document reuse the existing types instead of making
                // renamed duplicates.
                options.SetDuplicateTypeNamesHandler(new Types());
                foreach ((string[] members, Affine3 transform) in copies)
                {
                    Affine3 affine = transform;
                    using Transform xform = Transform.Identity;
                    xform.Origin = new XYZ(affine.Tx, affine.Ty, affine.Tz);
                    // Each matrix column becomes a basis vector: a 90° turn about Z has M00 = 0,
                    // M10 = 1, giving BasisX (0, 1, 0).
                    xform.BasisX = new XYZ(affine.M00, affine.M10, affine.M20);
                    xform.BasisY = new XYZ(affine.M01, affine.M11, affine.M21);
                    xform.BasisZ = new XYZ(affine.M02, affine.M12, affine.M22);
                    // This System exception, like those thrown by the two checks after the loop,
                    // is not caught by the Revit exception handlers below, so it ends the write
                    // instead of falling back.
                    var ids = members.Select(uid => doc.GetElement(uid)?.Id ?? throw new InvalidOperationException(Strings.bPr)).ToList();
                    // Copied element types are dropped so only instances are counted against the
                    // sources.
                    created.AddRange(ElementTransformUtils.CopyElements(doc, ids, doc, xform, options)
                        .Select(doc.GetElement).Where(e => e is not null and not ElementType));
                }
                if (created.Count != sources.Count) throw new InvalidOperationException(Strings.BOE);
                if (sub.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Strings.BOe);
                // Set only after a successful commit; on any caught failure it stays false and the
                // shape path runs.
                native = true;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // Undoes partial copies before falling back; created is cleared so no rolled-back
                // element is used.
                if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                created.Clear();
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                created.Clear();
            }
        }
        if (!native)
        {
            stage.Invoke(Strings.BOF);
            // With Independent each part gets its own element; otherwise one element holds every
            // part.
            foreach (List<BendSource> group in recipe.Settings.Independent ? result.Parts.Select(part => new List<BendSource> { part }) : new List<BendSource>[] { result.Parts })
            {
                List<GeometryObject> shapes = group.SelectMany(part => BendRevitGeometry.BuildShapes(doc, part.Triangles)).ToList();
                // A shared category is kept: two wall parts stay walls, a wall and a floor become
                // generic model.
                long category = group.All(part => part.Category == group[0].Category) ? group[0].Category : (long)BuiltInCategory.OST_GenericModel;
                if (doc.IsFamilyDocument)
                {
                    // FreeFormElement accepts only solids, so any mesh output refuses in a family
                    // document.
                    if (shapes.Any(g => g is not Solid)) throw new InvalidOperationException(Strings.BOf);
                    foreach (var solid in shapes.Cast<Solid>()) created.Add(FreeFormElement.Create(doc, solid));
                    continue;
                }
                ElementId categoryId = new(category);
                // Categories DirectShape cannot use fall back to generic model.
                if (!DirectShape.IsValidCategoryId(categoryId, doc))
                    categoryId = new(BuiltInCategory.OST_GenericModel);
                DirectShape body = DirectShape.CreateElement(doc, categoryId);
                body.ApplicationId = Strings.YW;
                body.ApplicationDataId = recipe.RunId;
                body.Name = Strings.Bny + (group.Count == 1 ? group[0].Name : Strings.BOG);
                body.SetShape(shapes);
                created.Add(body);
            }
        }
        // Neither path may produce an empty result, and more than 2000 elements refuses.
        if (created.Count == 0) throw new InvalidOperationException(Strings.BOg);
        if (created.Count > 2000) throw new InvalidOperationException(Strings.BOH);
        recipe.Outputs = created.Select(e => e.UniqueId).ToList();
        doc.Regenerate();
        recipe.OutputFingerprints = created.ToDictionary(e => e.UniqueId, Digest);
        stage.Invoke(Strings.BOh);
        BendStorage.WriteRun(doc, recipe);
        BimRun bim = BimRun.Begin(doc, BimTool.GeometryBender);
        written.Bim = bim;
        for (int i = 0; i < created.Count; i++)
        {
            Element body = created[i];
            if (body is DirectShape directShape)
            {
                // Applied to every DirectShape, including those that arrived by native copying,
                // which the shape loop never touched.
                directShape.ApplicationId = Strings.YW;
                directShape.ApplicationDataId = recipe.RunId;
            }
            PixyOwnershipRecord sameSlot = ZalnoNiaStorage.Read(body);
            // A record whose element id is not this body's belongs to another element, such as a
            // copied source, so it is removed.
            if (sameSlot != null && sameSlot.ElementUniqueId != body.UniqueId)
                body.DeleteEntity(ZalnoNiaStorage.ElementSchema);
            BendStorage.Write(body, recipe);
            Parameter comments = body.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (comments is not null && !comments.IsReadOnly) comments.Set(Strings.Bny + recipe.RunId);
            if (bim != null)
            {
                // The logical key is run id plus index, e.g. index 2 of run r1 gives r1,
                // separator, 2; an old element's id is kept only on the shape path when counts
                // match and the old element at that index has the same key.
                bim.Add(new BimElementSpec(body.Id, Strings.BIj)
                {
                    LogicalKey = recipe.RunId + Strings.fi + i.ToString(CultureInfo.InvariantCulture),
                    SourceUniqueIds = string.Join(Strings.aaZ, recipe.Sources),
                    PreservePixyElementId = !native && created.Count == current.Count
                        && ZalnoNiaStorage.Read(current[i].Item1)?.LogicalKey == recipe.RunId + Strings.fi + i.ToString(CultureInfo.InvariantCulture) ? ZalnoNiaStorage.Read(current[i].Item1)?.PixyElementId : null,
                    TypeName = Strings.UC,
                    Variant = native ? Strings.BOi : Strings.BOI,
                    Scale = recipe.Settings.LengthScale,
                    Rotation = recipe.Settings.RotationDegrees * Math.PI / 180,
                    Quantities = native && body is not DirectShape ? BimQuantityMode.Mapped : BimQuantityMode.UnsupportedCategory,
                    Details = Strings.BOJ + (native ? Strings.BOK : Strings.BOj),
                    Ifc = recipe.Sources.Count == 1 ? PixyIfc.FromSourceElement(doc.GetElement(recipe.Sources[0])) : null,
                });
            }
        }
        // Only now, with all replacements written, is the previously owned output
        // removed; anything deleted beyond it, or a replacement invalidated by the
        // deletion, refuses the write.
        if (current.Count > 0)
        {
            // Delete returns every removed id, cascades included, so it must equal the owned set
            // exactly, and no new element may have been invalidated.
            ICollection<ElementId> deleted = doc.Delete(current.Select(c => c.Item1.Id).ToList());
            if (!owned.SetEquals(deleted.Select(id => id.Value)) || created.Any(e => !e.IsValidObject))
                throw new InvalidOperationException(Strings.BOk);
        }
        // The BIM run commits only after the old output is gone; any failure, missed element or
        // issue refuses.
        BimRunReport report = bim?.Commit();
        if (report != null && (report.Failed != 0 || report.Written != created.Count || report.Issues.Count != 0))
            throw new InvalidOperationException(Strings.BOL);
        written.Outputs = recipe.Outputs;
        written.Message = (current.Count > 0 ? Strings.BOl : Strings.Bbl) + Strings.CY + created.Count + Strings.CY
            + (native ? Strings.BOm : Strings.BOM) + Strings.BON
            + (native ? Strings.cD : Strings.BOn + string.Join(Strings.CY, sources.SelectMany(s => s.Notes).Distinct()));
        return written;
    }

    /// <summary>
    /// Resolves duplicate type names during native copying by keeping the destination's existing
    /// types.
    /// </summary>
    private sealed class Types : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
    }
}
