namespace Tortabex;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Tortabex.Animation;
using Tortabex.Bim;

/// <summary>The fabrication package for generated fins: types, placements, sun angles and
/// DXF profiles.</summary>
internal static class FinFabrication
{
    /// <summary>
    /// Revit stores lengths in feet, and one foot is exactly 304.8 mm. Every millimetre figure in
    /// the pack is derived through this constant.
    /// </summary>
    const double FtMm = 304.8;

    /// <summary>The panel's measured profile: full width in millimetres across the sections.</summary>
    internal static double[] Widths(FinGeneratorEngine.FinPanelInfo fin)
    {
        // Without a shape, the profile falls back to 9 equal samples of the plain width. With a
        // shape, sample i sits at i/(count-1) along the fin, so 9 sections give positions 0, 0.125
        // … 1. Each half-width is doubled to give the full width.
        var count = fin.Shape?.Sections ?? 9;
        return Enumerable
            .Range(0, count)
            .Select(i =>
                fin.Shape?.HalfWidthAt != null
                    ? fin.Shape.HalfWidthAt((double)i / (count - 1)) * 2.0 * FtMm
                    : fin.WidthFt * FtMm
            )
            .ToArray();
    }

    /// <summary>Two panels belong to the same type when their signatures are equal: the same
    /// profile, material, size, rotation, twist, anchoring, axis parity and width profile.</summary>
    internal static string TypeSignature(FinGeneratorEngine.FinPanelInfo f, ElementId? material)
    {
        // Invariant culture keeps the signature identical on machines with different decimal
        // separators.
        var inv = CultureInfo.InvariantCulture;
        string c = bva.epy.fQ();
        string[] s =
        [
            f.Shape?.Profile ?? bva.epy.aIm(),
            material?.Value.ToString(inv) ?? bva.epy.anI(),
            W(f.HeightFt * FtMm),
            W(f.DepthFt * FtMm),
            W(f.RotationRad),
            W(f.TwistRad),
            (f.AnchorFromTop ? -1 : 1).ToString(inv),
            Math.Sign(f.WidthAxis.CrossProduct(f.HeightAxis).DotProduct(f.Normal)).ToString(inv),
            .. Widths(f).Select(W),
        ];
        return string.Join(c, s);

        // Values are rounded to 6 decimals before they join the signature, so floating-point noise
        // does not split one type into two. For example, 1200.0000004 and 1199.9999996 both become
        // 1200.
        string W(double v) =>
            Math.Round(v, 6).ToString(bva.epy.aCr(), inv);
    }

    /// <summary>Lays out each selected face's fins as generation would, without writing, checks
    /// each against the element created for its slot and groups the fins into types by
    /// signature. With the sun enabled, records each panel's tracking angle at every whole
    /// daylight hour of the chosen day.</summary>
    public static FabReport Analyse(Document doc, FinGeneratorOptions options)
    {
        // Placement tolerance is twice the short-curve tolerance. The fin tolerance resolves to
        // the short-curve tolerance itself.
        double tol = doc.Application.ShortCurveTolerance * 2;
        double finTol = Math.Min(doc.Application.ShortCurveTolerance, tol / 2);

        var r = new FabReport();
        SunSite? site = null;
        int doy = 0;
        List<double>? hours = null;
        if (options.Sun is { Enabled: true })
        {
            site = FinSun.ProjectSite(doc);
            options.Sun.Site = site;
            doy = FinSun.DayOfYear(options.Sun.Month, options.Sun.Day);
            var (rise, set) = FinSun.ProjectDaylight(site, doy);
            hours = [];
            // Only whole hours inside daylight are kept. Sunrise 6.4 and sunset 18.7 give hours 7
            // through 18, which is 12 columns.
            for (double h = Math.Ceiling(rise); h <= Math.Floor(set); h++)
                hours.Add(h);
            r.SunHours = hours;
        }

        int face = 0;
        foreach (var sel in options.Faces)
        {
            // The ordinal advances before the face is resolved, so face numbers follow selection
            // order even when earlier faces fail.
            int ordinal = ++face;
            Face? host = FinGeneratorEngine.TryResolveFace(doc, sel);
            if (host is null)
            {
                r.Failed++;
                continue;
            }
            List<FinGeneratorEngine.FinPanelInfo> fins = [];
            var calib = new FinGeneratorGenerationResult();
            List<Solid> panelSolids = FinGeneratorEngine.ComputePanelSolidsForFace(
                host, options, tol, finTol, out int dropped, out int failed, out _, fins, calib
            );
            string hostId = doc.GetElement(Reference.ParseFromStableRepresentation(doc, sel.StableFaceReference)).UniqueId;
            // The created elements the tool owns for this face, by slot.
            var owned = PatternOutput.Owned(doc, hostId, sel.StableFaceReference, BimTool.Fin)
                .Select(doc.GetElement)
                .ToLookup(el => ZalnoNiaStorage.ReadOwn(el).LogicalKey?.Split('|').Last());

            r.Limited += calib.Limited;
            // A face that produced no fins, no failures and no planned panels yielded nothing, so
            // it still counts as failed.
            if (fins.Count == 0 && failed == 0 && calib.PlannedPanels == 0)
                r.Failed++;
            r.Failed += failed;
            r.Skipped += calib.BoundarySkipped + calib.OpeningSkipped + calib.CurvatureSkipped;

            for (int i = 0; i < fins.Count; i++)
            {
                var fin = fins[i];
                using Solid design = panelSolids[i];
                var matches = owned[fin.Slot.ToString(CultureInfo.InvariantCulture)].ToList();
                string check = matches.Count == 0 ? bva.epy.anJ() : bva.epy.ani();
                // A fin is verified only when exactly one element holds its slot. Duplicates or
                // absences keep the unverified check text.
                if (matches.Count == 1 && MatchesModel(matches[0], design, options.MaterialId))
                {
                    check = bva.epy.anj();
                    r.Verified++;
                }

                double[] w = Widths(fin);
                var entry = new FabFin
                {
                    Face = ordinal, Slot = fin.Slot,
                    HeightMm = fin.HeightFt * FtMm, DepthMm = fin.DepthFt * FtMm,
                    MaxWidthMm = w.Max(), MinWidthMm = w.Min(),
                    TwistDeg = fin.TwistRad * 180.0 / Math.PI, RotationDeg = fin.RotationRad * 180.0 / Math.PI,
                    PositionAlongRun = fin.NormalizedPos, WidthProfileMm = w,
                    Profile = fin.Shape?.Profile ?? bva.epy.aIm(),
                    Signature = TypeSignature(fin, options.MaterialId),
                    ModelCheck = check,
                    Relief = options.Relief is { Enabled: true }
                        ? options.Relief.Shape + bva.epy.fi() + options.Relief.MixShape
                        : bva.epy.QK(),
                    RootXmm = fin.EdgeCenter.X * FtMm,
                    RootYmm = fin.EdgeCenter.Y * FtMm,
                    RootZmm = fin.EdgeCenter.Z * FtMm,
                    SectionMm = FinGeneratorEngine
                        .SectionLocal(XYZ.BasisX, XYZ.BasisY, w.Max() / (2 * FtMm), fin.DepthFt, fin.Shape?.Profile)
                        .Select(p => (p.X * FtMm, p.Y * FtMm))
                        .ToArray(),
                };
                // Sun angles are only recorded when sun hours exist and the fin has a width axis;
                // otherwise SunAnglesDeg stays unset.
                if (hours != null && fin.WidthAxis != null)
                {
                    var wAxis = V(fin.WidthAxis);
                    var n = V(fin.Normal);
                    var h = V(fin.HeightAxis);
                    entry.SunAnglesDeg = hours
                        .Select(hr => FinSun.TrackAngleDeg(wAxis, n, h,
                            FinSun.Direction(site!, doy, hr), options.Sun!.ViewPriority))
                        .ToArray();
                }
                r.Fins.Add(entry);
            }
        }

        // Types: one per signature, named by its digest.
        foreach (var group in r.Fins.GroupBy(x => x.Signature).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var f = group.First();
            var t = new FabType
            {
                Name = bva.epy.aME() + PixyIdentity.SettingsDigest(new object[] { group.Key }),
                Representative = f,
                Count = group.Count(),
            };
            foreach (var fin in group)
                fin.Type = t.Name;
            r.Types.Add(t);
        }
        return r;
    }

    /// <summary>Whether a created element holds a single solid that matches the design in
    /// volume and shape and, when a material is given, carries it on every face.</summary>
    static bool MatchesModel(Element element, Solid design, ElementId? material)
    {
        try
        {
            using var geometryOptions = new Options();
            var solids = element.get_Geometry(geometryOptions)?.OfType<Solid>().ToList();
            // A missing geometry or anything other than exactly one solid fails the match.
            if (solids?.Count != 1)
                return false;
            if (material != null && material != ElementId.InvalidElementId
                && solids[0].Faces.Cast<Face>().Any(face => face.MaterialElementId != material))
                return false;
            // The tolerance is relative to the design volume, with a floor of 1e-9 for tiny
            // solids. A 2 cubic-foot fin allows 2e-6 cubic feet of difference.
            double tolerance = Math.Max(1e-9, design.Volume * 1e-6);
            if (Math.Abs(solids[0].Volume - design.Volume) > tolerance)
                return false;
            using Solid difference = BooleanOperationsUtils.ExecuteBooleanOperation(design, solids[0], BooleanOperationsType.Difference);
            return Math.Abs(difference.Volume) <= tolerance;
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            Trace.TraceWarning(bva.epy.anK() + ex.Message);
            return false;
        }
    }

    static Vec3 V(XYZ p) => new(p.X, p.Y, p.Z);

    /// <summary>Writes the pack into <paramref name="folder"/>, or into a fresh subfolder of it
    /// when it already holds files. Returns the paths written.</summary>
    public static List<string> WritePack(FabReport r, string folder)
    {
        // A folder with prior output is never rewritten in place: a type removed or a count
        // lowered would leave stale files behind. Such output goes to a fresh, timestamped subfolder.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            folder = Path.Combine(folder, bva.epy.ank() + DateTime.Now.ToString(bva.epy.anL(), CultureInfo.InvariantCulture) + bva.epy.Bt() + Guid.NewGuid().ToString(bva.epy.aa()).Substring(0, 6));
        // This creates either the requested folder or the fresh subfolder chosen above.
        Directory.CreateDirectory(folder);
        var paths = new List<string>();
        var inv = CultureInfo.InvariantCulture;

        var ty = new StringBuilder(bva.epy.anl());
        foreach (var t in r.Types)
        {
            var f = t.Representative;
            ty.AppendLine(string.Format(inv, bva.epy.anM(),
                t.Name, t.Count, f.Profile, f.HeightMm, f.DepthMm,
                f.MinWidthMm, f.MaxWidthMm, f.TwistDeg, f.RotationDeg, f.Relief));
        }
        paths.Add(Write(folder, bva.epy.anm(), ty.ToString()));

        var fi = new StringBuilder(bva.epy.anN());
        foreach (var f in r.Fins)
        {
            fi.AppendLine(string.Format(inv, bva.epy.ann(),
                f.Face, f.Slot, f.Type, f.PositionAlongRun,
                f.RootXmm, f.RootYmm, f.RootZmm, f.RotationDeg, f.TwistDeg, f.HeightMm, f.ModelCheck));
        }
        paths.Add(Write(folder, bva.epy.anO(), fi.ToString()));

        // The sun table is only written when sun hours exist and at least one fin carries angles.
        if (r.SunHours.Count > 0 && r.Fins.Any(f => f.SunAnglesDeg != null))
        {
            // One row per fin with sun angles, one column per daylight hour.
            var sb = new StringBuilder(bva.epy.ano() + string.Join(bva.epy.fR(), r.SunHours.Select(h =>
                h.ToString(bva.epy.bs(), inv) + bva.epy.bkB())) + bva.epy.Bz());
            foreach (var f in r.Fins.Where(x => x.SunAnglesDeg != null))
                sb.AppendLine(f.Face.ToString() + bva.epy.fR() + f.Slot.ToString() + bva.epy.fR() + string.Join(bva.epy.fR(),
                    f.SunAnglesDeg!.Select(a => a.ToString(bva.epy.Kh(), inv))));
            paths.Add(Write(folder, bva.epy.anP(), sb.ToString()));
        }

        string dxfDir = Path.Combine(folder, bva.epy.anp());
        Directory.CreateDirectory(dxfDir);
        foreach (var t in r.Types)
            paths.Add(Write(dxfDir, t.Name + bva.epy.anQ(), Dxf(t)));
        return paths;
    }

    static string Write(string folder, string name, string content)
    {
        string path = Path.Combine(folder, name);
        // UTF-8 is written without a byte-order mark.
        File.WriteAllText(path, content, new UTF8Encoding(false));
        return path;
    }

    /// <summary>A type's profile as DXF polylines in millimetres: the outline and the section,
    /// followed by the type's summary.</summary>
    static string Dxf(FabType t)
    {
        var f = t.Representative;
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(bva.epy.anq());
        void Layer(string layer, List<(double X, double Y)> points)
        {
            sb.AppendFormat(inv, bva.epy.bkb(), layer, points.Count);
            foreach (var (x, y) in points)
                sb.AppendFormat(inv, bva.epy.bkC(), x, y);
        }

        // The outline runs along the height, with half-width as the offset. Point i lies at
        // HeightMm·i/(n-1).
        int n = f.WidthProfileMm.Length;
        var outline = Enumerable.Range(0, n)
            .Select(i => (f.HeightMm * i / (n - 1), f.WidthProfileMm[i] / 2))
            .ToList();
        // The upper edge is mirrored in reverse order, so the polyline walks out along one side
        // and back along the other. Nine samples give 18 points.
        outline.AddRange(outline.AsEnumerable().Reverse().Select(p => (p.Item1, -p.Item2)).ToArray());
        Layer(bva.epy.anR(), outline);
        // The section stands 200 mm beyond the outline's tip, clear of the outline.
        Layer(bva.epy.anr(), f.SectionMm
            .Select(p => (f.HeightMm + 200 + p.Item2, p.Item1)).ToList());

        sb.AppendFormat(inv, bva.epy.anS(),
            -80, t.Name, t.Count, f.HeightMm, f.DepthMm, f.TwistDeg);
        sb.Append(bva.epy.ans());
        return sb.ToString();
    }
}
