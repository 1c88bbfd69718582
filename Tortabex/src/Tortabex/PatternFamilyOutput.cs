/*
 * Turns generated pieces into Revit family instances, reusing one loaded family type per distinct
 * shape. Signature hashes a solid's planar faces relative to their minimum corner, so two pieces
 * that differ only by translation share one key. FindRepeated is meant to run over all solids
 * before Place, because Place builds a new family only for keys that are already loaded, repeated
 * in that pass, or panel keys seen before. Load writes each new family to a temporary file, loads
 * it and stamps its type with the key, so later lookups can find it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Autodesk.Revit.DB;

namespace Tortabex;

/// <summary>
/// Translation from generated solids to real Revit family instances.
/// </summary>
internal sealed class PatternFamilyOutput {
    private readonly Document doc;
    /// <summary>
    /// Keys that occurred more than once in FindRepeated; only these, loaded keys and re-seen panel
    /// keys justify building a new family.
    /// </summary>
    private readonly HashSet<string> repeated = new();
    /// <summary>
    /// Keys whose placement failed once; later pieces with the same shape return null at once
    /// instead of retrying.
    /// </summary>
    private readonly HashSet<string> rejected = new();
    /// <summary>
    /// Panel keys seen so far, held by reference; a panel whose key is already here may get a
    /// family even if it is not in repeated.
    /// </summary>
    private readonly HashSet<string>? panelKeys;
    private readonly PatternGenerationReport report;
    private readonly string component;
    private string MaterialParameter => component + PatternTuning.MaterialParameterSuffix;
    /// <summary>
    /// Built on the first Place call from the document's Generic Model types carrying this
    /// component's key prefix; afterwards it is updated only by successful placements.
    /// </summary>
    private Dictionary<string, FamilySymbol>? loaded;
    private bool templateChecked;
    private string? template;
    internal int CreatedDefinitions { get; private set; }

    internal PatternFamilyOutput(Document doc, PatternGenerationReport report, HashSet<string>? panelKeys, string component) {
        this.doc = doc;
        this.component = component;
        this.report = report;
        this.panelKeys = panelKeys;
    }

    /// <summary>Geometry signature comparable up to translation only; origin receives the minimum corner of the edge vertices.</summary>
    private string? Signature(Solid? solid, out XYZ origin) {
        origin = XYZ.Zero;
        // Shapes with no edges or more than 512 edges get no signature, so they are never placed
        // as families.
        if (solid is null || solid.Edges.Size == 0 || solid.Edges.Size > 512) return null;
        var vertices = new List<XYZ>();
        foreach (Edge edge in solid.Edges) {
            if (edge.AsCurve() is not Line line) return null;
            vertices.Add(line.GetEndPoint(0));
            vertices.Add(line.GetEndPoint(1));
        }

        // The anchor is the minimum corner over all edge endpoints; every coordinate is written
        // relative to it, which is what makes the key independent of translation.
        var anchor = new XYZ(vertices.Min(p => p.X), vertices.Min(p => p.Y), vertices.Min(p => p.Z));

        // Coordinates are rounded to 1e-8 of an internal unit, e.g. 0.123456789 becomes
        // "12345679", so tiny floating-point noise does not change the key.
        string Coord(double value) => Math.Round(value * 1e8)
            .ToString(CultureInfo.InvariantCulture);

        string Point(XYZ p) => Coord(p.X - anchor.X) + "," + Coord(p.Y - anchor.Y) + "," + Coord(p.Z - anchor.Z);

        origin = anchor;
        var faces = new List<string>();
        foreach (Face face in solid.Faces) {
            if (face is not PlanarFace) return null;

            var faceLoops = new List<string>();
            foreach (CurveLoop loop in face.GetEdgesAsCurveLoops()) {
                var curves = new List<string>();
                foreach (Curve curve in loop) {
                    string a = Point(curve.GetEndPoint(0)), b = Point(curve.GetEndPoint(1));
                    // Each edge is written with its endpoints in ordinal order, so the key does
                    // not depend on curve direction.
                    curves.Add(string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a);
                }

                // Edges, then loops, then faces are sorted, so the key does not depend on the
                // order Revit enumerates them in.
                curves.Sort(StringComparer.Ordinal);
                faceLoops.Add(string.Join(";", curves));
            }

            faceLoops.Sort(StringComparer.Ordinal);
            faces.Add(string.Join("/", faceLoops));
        }

        faces.Sort(StringComparer.Ordinal);
        return component + PatternTuning.SignatureSeparator 
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("§", faces))));
    }

    /// <summary>
    /// Adds to repeated every signature that appears at least twice in the given solids; null
    /// solids and shapes with no signature are skipped.
    /// </summary>
    internal void FindRepeated(IEnumerable<Solid?> solids) {
        var seen = new HashSet<string>();
        foreach (Solid? s in solids) {
            try {
                string? sig = Signature(s, out _);
                if (sig is not null && !seen.Add(sig)) repeated.Add(sig);
            } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) {
                report.Warn(Texts.Repeated + ex.Message);
            }
        }
    }

    /// <summary>Places one generated piece as one independent family instance; returns null if its family cannot validly reproduce the requested solid.</summary>
    internal Element? Place(PatternPiece piece) {
        Solid? solid = piece.FamilySolid ?? (piece.Geometry.Count == 1 ? piece.Geometry[0] as Solid : null);
        if (solid is null) return null;

        using var transaction = new SubTransaction(doc);
        string? key = null;
        try {
            key = Signature(solid, out XYZ origin);
            if (key is null || rejected.Contains(key)) return null;

            loaded ??= new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category?.Id.Value == (long)BuiltInCategory.OST_GenericModel)
                .Select(s => (s, key: Tortabex.Bim.ZalnoNiaStorage.ReadKey(s, Tortabex.Bim.ZalnoNiaStorage.TypeSchema)))
                .Where(p => p.key?.StartsWith(component + PatternTuning.SignatureSeparator, StringComparison.Ordinal) == true)
                .GroupBy(p => p.key!).ToDictionary(g => g.Key, g => g.First().s);
            bool precise = loaded.TryGetValue(key, out FamilySymbol? type);
            // For a new key this returns null unless the key was repeated, or the piece is a panel
            // whose key panelKeys already held, since Add returns false only then.
            if (!precise && !repeated.Contains(key) && (piece.Role != PieceRoles.Panel || panelKeys is null || panelKeys.Add(key)))
                return null;

            // The subtransaction wraps family loading and placement, so a failed check further
            // down can roll all of it back.
            if (transaction.Start() != TransactionStatus.Started)
                throw new InvalidOperationException(Texts.TransactionStart);

            bool created = !precise;
            if (!precise) type = Load(solid, origin, key);
            if (type!.IsActive == false) type.Activate();
            FamilyInstance instance = doc.Create.NewFamilyInstance(origin, type, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            if (piece.Material is not null && piece.Material != ElementId.InvalidElementId) {
                Parameter mat = instance.LookupParameter(MaterialParameter);
                // The material counts as applied only if the parameter exists, is writable,
                // accepts the value and reads it back unchanged.
                if (mat is null || mat.IsReadOnly || !mat.Set(piece.Material) || mat.AsElementId() != piece.Material)
                    throw new InvalidOperationException(Texts.MaterialNotApplied);
            }

            // Regeneration is needed before the instance geometry below reflects the placement and
            // material.
            doc.Regenerate();

            var solids = instance.get_Geometry(new Options()).OfType<GeometryInstance>()
                .SelectMany(g => g.GetInstanceGeometry().OfType<Solid>())
                .Where(s => s.Volume > 1e-9)
                .ToList();
            // The replica must reproduce the requested signature and lie at the intended position; the family origin is what the
            // instance placement moves.
            if (solids.Count != 1 || Signature(solids[0], out XYZ placedOrigin) != key 
                || placedOrigin.DistanceTo(origin) > 1e-7)
                throw new InvalidOperationException(Texts.WrongGeometry);

            if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Texts.TransactionCommit);
            // The type is cached only after a successful commit, so a rolled-back type is never
            // reused.
            loaded[key] = type!;
            if (created) CreatedDefinitions++;
            return instance;
        } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) {
            // If rollback itself fails the exception is rethrown; otherwise the key is rejected
            // and the failure is counted and reported.
            if (transaction.GetStatus() == TransactionStatus.Started && transaction.RollBack() != TransactionStatus.RolledBack) throw;
            if (key is not null) rejected.Add(key);
            ++report.FamilyFailures;
            report.Warn(Texts.FamilyRejected + ex.Message);
            return null;
        }
    }

    /// <summary>Creates a family from the solid, placed relative to the given origin, and loads it into the document.</summary>
    private FamilySymbol Load(Solid solid, XYZ origin, string key) {
        // The template search runs once; if nothing matched, the null result is kept and every
        // later call throws.
        if (!templateChecked) {
            templateChecked = true;
            string[] names = { Texts.MetricGenericLine, Texts.MetricGeneric };
            template = Directory.EnumerateFiles(doc.Application.FamilyTemplatePath, Texts.RftPattern, SearchOption.AllDirectories)
                .FirstOrDefault(path => names.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase));
        }

        if (template is null) throw new InvalidOperationException(Texts.TemplateNotFound);

        string folder = Directory.CreateTempSubdirectory(Texts.TempFolder).FullName;
        try {
            string path = Path.Combine(folder, component + PatternTuning.FamilyCounterSeparator + Guid.NewGuid().ToString("N") + Texts.RfaExtension);
            Document document = doc.Application.NewFamilyDocument(template);
            Family family;
            try {
                using var transaction = new Transaction(document, Texts.BuildFamily);
                transaction.Start();
                document.FamilyManager.NewType(Texts.FamilyType);
                // Translating by the negated origin puts the solid's minimum corner at the family
                // origin, so placing the instance at origin restores the original position.
                FreeFormElement shape = FreeFormElement.Create(document, SolidUtils.CreateTransformed(solid, Transform.CreateTranslation(-origin)));
                // The material is an instance parameter tied to the shape's material, which is
                // what Place sets by name afterwards.
                FamilyParameter mat = document.FamilyManager.AddParameter(MaterialParameter, GroupTypeId.Materials, SpecTypeId.Reference.Material, true);
                document.FamilyManager.AssociateElementParameterToFamilyParameter(shape.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM), mat);
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Texts.FamilyTransactionCommit);
                document.SaveAs(path);
            } finally {
                // The family document is closed without saving in every case; the file saved just
                // before this is what gets loaded.
                document.Close(false);
            }

            if (!doc.LoadFamily(path, out family))
                throw new InvalidOperationException(Texts.FamilyNotLoaded);

            // Single throws unless exactly one type has the expected name, which Place then turns
            // into a rejected key.
            FamilySymbol type = family.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id))
                .Single(s => s.Name == Texts.FamilyType);
            // Storing the key on the type lets a later scan of loaded types match it to the same
            // shape.
            Tortabex.Bim.ZalnoNiaStorage.WriteKey(type, Tortabex.Bim.ZalnoNiaStorage.TypeSchema, key);
            return type;
        } finally {
            // Failing to delete the temporary folder only traces a warning and does not fail the
            // load.
            try { Directory.Delete(folder, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Trace.TraceWarning(ex.Message); }
        }
    }
}
