using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Tortabex.Animation;

/// <summary>
/// Turns a built animation into something a factory can cut.
/// <para>
/// Every piece is measured and grouped into <b>piece types</b>: pieces whose length, width, thickness and area fall into the same tolerance bucket
/// share a part number. The fabricator gets one cutting list row per part number rather than a row per element.
/// </para>
/// <para>
/// It also gives an <b>open area percentage</b> for screens and louvres - how much of the piece's outline is open.
/// </para>
/// </summary>
public static class FabricationPack
{
    internal const string TrialStamp = "TORTABEX TRIAL - NOT FOR PRODUCTION";

    /// <summary>
    /// Measures every piece, numbers it in build order and groups the pieces into piece types, the most frequent type first.
    /// </summary>
    public static FabResult Analyse(AnimationScene scene, double toleranceMm, IReadOnlyList<float[]>? builtPieces = null)
    {
        // The tolerance floor of 0.5 mm keeps the bucket divisor away from zero.
        FabResult r = new()
        {
            Title = scene.Source.Title,
            ToleranceMm = Math.Max(0.5, toleranceMm)
        };
        int index = 0;
        IEnumerable<float[]> pieces = builtPieces ?? scene.Parts.Select(AnimationScene.PartAsBuilt);
        foreach (float[]? p in pieces)
        {
            // A piece needs at least one triangle, which is 9 floats.
            if (p is null || p.Length < 9) continue;
            FabPiece fp = Measure(p);
            if (fp.AreaM2 < 0.000001) continue;   // a sliver is not a piece a factory cuts
            // Only kept pieces are numbered, so indices run 1..n with no gaps.
            fp.Index = ++index;
            r.Pieces.Add(fp);
        }
        double tol = r.ToleranceMm;
        string Key(double v) => Math.Round(v / tol).ToString(CultureInfo.InvariantCulture);
        int typeNo = 0;
        // Pieces share a type only if length, width and thickness round to the same multiple of
        // the tolerance and the area falls in the same bucket. The area bucket is 2 x tolerance x
        // length in mm². With a 1 mm tolerance and a 1000 mm length it is 2000 mm², so a 2 mm
        // change in width moves a piece by about one bucket.
        foreach (IGrouping<string, FabPiece>? g in r.Pieces
            .GroupBy(x => Key(x.LengthMm) + _S.fQ + Key(x.WidthMm) + _S.fQ + Key(x.ThicknessMm) + _S.fQ + Math.Round(x.AreaM2 * 1e6 / Math.Max(1.0, tol * Math.Max(1, x.LengthMm) * 2)).ToString(CultureInfo.InvariantCulture))
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.First().LengthMm))
        {
            FabPieceType ft = new()
            {
                Name = _S.BaR + (++typeNo).ToString(_S.Bar/* 000 */, CultureInfo.InvariantCulture),
                Representative = g.First(),
                Count = g.Count()
            };
            foreach (FabPiece? x in g) x.Type = ft.Name;
            r.Types.Add(ft);
        }
        return r;
    }

    private static FabPiece Measure(float[] p)
    {
        // Each vertex counts once per triangle, so the centre is weighted by how often a vertex
        // repeats.
        int n = p.Length / 3;
        double cx = 0, cy = 0, cz = 0;
        for (int i = 0; i < p.Length; i += 3) { cx += p[i]; cy += p[i + 1]; cz += p[i + 2]; }
        Vec3 c = new(cx / n, cy / n, cz / n);

        // Area-weighted covariance of the triangle normals; its dominant eigenvector is the piece's normal.
        double cxx = 0, cxy = 0, cxz = 0, cyy = 0, cyz = 0, czz = 0;
        double total = 0;
        double volume = 0;
        for (int i = 0; i < p.Length; i += 9)
        {
            Vec3 v0 = new(p[i], p[i + 1], p[i + 2]), v1 = new(p[i + 3], p[i + 4], p[i + 5]), v2 = new(p[i + 6], p[i + 7], p[i + 8]);
            Vec3 cross = (v1 - v0).Cross(v2 - v0);
            double a = cross.Length * 0.5;
            total += a;
            // Summing signed tetrahedra to the origin gives the enclosed volume of a closed mesh.
            // Abs removes the sign that comes from the winding.
            volume += v0.Dot(v1.Cross(v2)) / 6.0;   // signed tetra to the origin
            if (a < 1e-12) continue;
            Vec3 nn = cross.Normalized(Vec3.UnitZ);
            cxx += a * nn.X * nn.X; cxy += a * nn.X * nn.Y; cxz += a * nn.X * nn.Z;
            cyy += a * nn.Y * nn.Y; cyz += a * nn.Y * nn.Z; czz += a * nn.Z * nn.Z;
        }
        // The start vector is not on any axis, so it is unlikely to be orthogonal to the dominant
        // eigenvector.
        Vec3 plane = Power(cxx, cxy, cxz, cyy, cyz, czz, new Vec3(0.3, 0.5, 0.8));
        // In-plane axes from a reference direction crossed with the normal.
        Vec3 ref0 = Math.Abs(plane.Z) < 0.9 ? Vec3.UnitZ : Vec3.UnitX;
        Vec3 e1 = ref0.Cross(plane).Normalized(Vec3.UnitX);
        Vec3 e2 = plane.Cross(e1).Normalized(Vec3.UnitY);
        // Rotate about the normal onto the principal axes of the points.
        double a11 = 0, a12 = 0, a22 = 0;
        for (int i = 0; i < p.Length; i += 3)
        {
            Vec3 d = new Vec3(p[i], p[i + 1], p[i + 2]) - c;
            double u = d.Dot(e1), v = d.Dot(e2);
            a11 += u * u; a12 += u * v; a22 += v * v;
        }
        // This is the 2D principal-axis angle of the points in the plane. If a12 = 0 and a11 >
        // a22, the angle is 0 and e1 stays as it was. Rotating onto this axis makes a diagonal
        // plate report its true length and not its bounding box.
        double angle = 0.5 * Math.Atan2(2 * a12, a11 - a22);
        e1 = (e1 * Math.Cos(angle) + e2 * Math.Sin(angle)).Normalized(e1);
        e2 = plane.Cross(e1).Normalized(e2);
        double min1 = double.MaxValue, max1 = double.MinValue, min2 = double.MaxValue, max2 = double.MinValue, min3 = double.MaxValue, max3 = double.MinValue;
        for (int i = 0; i < p.Length; i += 3)
        {
            Vec3 d = new Vec3(p[i], p[i + 1], p[i + 2]) - c;
            double u = d.Dot(e1), v = d.Dot(e2), w = d.Dot(plane);
            min1 = Math.Min(min1, u); max1 = Math.Max(max1, u);
            min2 = Math.Min(min2, v); max2 = Math.Max(max2, v);
            min3 = Math.Min(min3, w); max3 = Math.Max(max3, w);
        }
        // Extents in millimetres, largest first.
        double[] extents = new[] { (max1 - min1) * 304.8, (max2 - min2) * 304.8, (max3 - min3) * 304.8 }.OrderByDescending(x => x).ToArray();

        // Silhouette area: the triangles facing along the normal. The open area compares it with the area inside the largest outline loop.
        List<int> sil = new();
        double silhouette = 0;
        for (int i = 0; i < p.Length; i += 9)
        {
            Vec3 v0 = new(p[i], p[i + 1], p[i + 2]), v1 = new(p[i + 3], p[i + 4], p[i + 5]), v2 = new(p[i + 6], p[i + 7], p[i + 8]);
            Vec3 cross = (v1 - v0).Cross(v2 - v0);
            double a = cross.Length * 0.5;
            // Only triangles whose unit normal has a dot product above 0.7 with the plane normal
            // count as top. The edges, the underside and steep facets are left out, so a plate's
            // area is counted once.
            if (cross.Length < 1e-12 || cross.Normalized(plane).Dot(plane) <= 0.7) continue;   // only the top
            sil.Add(i);
            silhouette += a;
        }
        List<List<(double X, double Y)>> loops = Outline(p, sil, c, e1, e2);
        // Loops are in mm and the silhouette is in ft², so the loop area is converted before the
        // two are compared.
        double boundingArea = loops.Count > 0 ? loops.Max(l => Math.Abs(LoopArea(l))) / 92903.04 : 0;   // mm2 -> ft2
        // Example: a top area of 0.8 inside an outline of 1.0 gives 20 % open. The result is
        // clamped to 0..100, and it is 0 when there is no outline.
        double open = boundingArea > 1e-9 ? Math.Clamp((1 - silhouette / boundingArea) * 100, 0, 100) : 0;

        return new FabPiece
        {
            Centre = c,
            LengthMm = extents[0],
            WidthMm = extents[1],
            ThicknessMm = extents[2],
            AreaM2 = (silhouette > 0 ? silhouette : total / 2) * 0.09290304,
            VolumeM3 = Math.Abs(volume) * 0.0283168466,
            OpenAreaPercent = open < 0.5 ? 0 : open,
            Outline = loops
        };
    }

    /// <summary>The top surface's outline as chained loops of 2D points in millimetres.</summary>
    private static List<List<(double X, double Y)>> Outline(float[] p, List<int> tris, Vec3 c, Vec3 e1, Vec3 e2)
    {
        Dictionary<(long, long), int> keyOf = new();
        List<(double X, double Y)> pts = new();
        int Id(int i)
        {
            Vec3 d = new Vec3(p[i], p[i + 1], p[i + 2]) - c;
            double x = d.Dot(e1) * 304.8, y = d.Dot(e2) * 304.8;
            (long, long) k = ((long)Math.Round(x * 20), (long)Math.Round(y * 20));   // 0.05 mm grid
            if (!keyOf.TryGetValue(k, out int id)) { id = pts.Count; pts.Add((x, y)); keyOf[k] = id; }
            return id;
        }
        Dictionary<(int, int), int> edges = new();
        List<(int, int)> dir = new();   // facing triangle, so its winding gives the side
        foreach (int t in tris)
        {
            int a = Id(t), b = Id(t + 3), cc = Id(t + 6);
            foreach ((int u, int v) in new[] { (a, b), (b, cc), (cc, a) })
            {
                if (u == v) continue;
                (int, int) key = u < v ? (u, v) : (v, u);
                edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
                dir.Add((u, v));
            }
        }
        Dictionary<int, int> next = new();
        foreach ((int u, int v) in dir)
        {
            // An edge used by one triangle only is on the rim; follow it the way its triangle winds.
            (int, int) key = u < v ? (u, v) : (v, u);
            // Rim edges appear only once. If a vertex starts two rim edges, only the first one
            // seen is followed.
            if (edges[key] == 1 && !next.ContainsKey(u)) next[u] = v;
        }
        List<List<(double, double)>> loops = new();
        HashSet<int> used = new();
        foreach (int start in next.Keys.ToList())
        {
            if (used.Contains(start)) continue;
            List<(double, double)> loop = new();
            // A walk ends when it reaches a used vertex, a vertex with no next edge, or 100000
            // steps. An open chain is still kept when it has at least 3 points.
            for (int v = start, guard = 0; guard++ < 100000 && !used.Contains(v) && next.ContainsKey(v); v = next[v])
            {
                used.Add(v);
                loop.Add(pts[v]);
            }
            if (loop.Count >= 3) loops.Add(loop);
        }
        return loops;
    }

    private static double LoopArea(List<(double X, double Y)> l)
    {
        double a = 0;
        // This is the shoelace formula. The sign follows the winding, so callers take Abs.
        for (int i = 0, j = l.Count - 1; i < l.Count; j = i++) a += (l[j].X + l[i].X) * (l[j].Y - l[i].Y);
        return a / 2;
    }

    /// <summary>Dominant eigenvector of a symmetric 3x3, by power iteration.</summary>
    private static Vec3 Power(double xx, double xy, double xz, double yy, double yz, double zz, Vec3 v)
    {
        for (int i = 0; i < 40; i++)
        {
            Vec3 w = new(xx * v.X + xy * v.Y + xz * v.Z, xy * v.X + yy * v.Y + yz * v.Z, xz * v.X + yz * v.Y + zz * v.Z);
            // If the matrix sends v to zero, for example when every triangle is degenerate, the
            // last v is kept.
            if (w.Length < 1e-15) break;
            v = w.Normalized(v);
        }
        return v.Normalized(Vec3.UnitZ);
    }

    /// <summary>
    /// The DXF text entity that stamps a trial build's cut sheets.
    /// </summary>
    internal static string TrialDxfText(double height = 60)
    {
        return string.Format
        (
            CultureInfo.InvariantCulture,
            _S.BaS,
            -60 - height * 1.6, height, _S.Bas/* TORTABEX TRIAL - NOT FOR PRODUCTION */
        );
    }

    /// <summary>Writes the whole pack into <paramref name="folder"/> and returns the file paths.</summary>
    public static List<string> Write(FabResult r, string folder, FabMaterial material)
    {
        Directory.CreateDirectory(folder);
        List<string> files = new();
        CultureInfo inv = CultureInfo.InvariantCulture;
        // A null material gives a density of 0. Then every weight is 0 and the summary weight line
        // is skipped.
        double kgM3 = material?.DensityKgM3 ?? 0;

        bool trial = LicenseService.IsTrial();

        // ---- Cutting list: one row per piece type ------------------------------
        StringBuilder cut = new(_S.BaT/* Type,Count,Length mm,Width mm,Thickness mm,Single area m2,Open area %,Single volume m3,Single weight kg,Total weight kg */);
        foreach (FabPieceType t in r.Types)
        {
            FabPiece p = t.Representative;
            double kg = p.VolumeM3 * kgM3;
            cut.AppendLine(string.Format(inv, _S.Bat/* {0},{1},{2:F2},{3:F2},{4:F2},{5:F4},{6:F1},{7:F6},{8:F3},{9:F3} */,
                t.Name, t.Count, p.LengthMm, p.WidthMm, p.ThicknessMm, p.AreaM2, p.OpenAreaPercent, p.VolumeM3, kg, kg * t.Count));
        }
        if (trial) cut.AppendLine(_S.Bas/* TORTABEX TRIAL - NOT FOR PRODUCTION */);
        files.Add(Save(folder, _S.BaU/* cutting-list.csv */, cut.ToString()));

        // ---- Per piece: its type and centre ------------------------------------
        StringBuilder det = new(_S.Bau);
        foreach (FabPiece p in r.Pieces)
        {
            det.AppendLine(string.Format(inv, _S.BaV,
                p.Index, p.Type, p.Centre.X * 304.8, p.Centre.Y * 304.8, p.Centre.Z * 304.8));
        }
        if (trial) det.AppendLine(_S.Bas);
        files.Add(Save(folder, _S.Bav/* pieces.csv */, det.ToString()));

        // ---- Summary -------------------------------------------------------------
        StringBuilder s = new();
        if (trial) { s.AppendLine(_S.Bas); s.AppendLine(); }
        s.AppendLine(r.Title);
        s.AppendLine(string.Format(inv, _S.BaW/* {0:N0} pieces, {1:N0} part numbers, bucketed to {2:F1} mm */, r.Pieces.Count, r.Types.Count, r.ToleranceMm));
        s.AppendLine(string.Format(inv, _S.Baw/* Area: {0:F2} m2    Volume: {1:F4} m3 */, r.TotalAreaM2, r.TotalVolumeM3));
        if (kgM3 > 0) s.AppendLine(string.Format(inv, _S.BaX, material.Name, r.TotalVolumeM3 * kgM3));
        files.Add(Save(folder, _S.Bax/* report.txt */, s.ToString()));

        // ---- One DXF per piece type: the cutting template -----------------------
        string dxfDir = Path.Combine(folder, _S.anp/* cut-sheets */);
        Directory.CreateDirectory(dxfDir);
        foreach (FabPieceType t in r.Types) files.Add(Save(dxfDir, t.Name + _S.anQ/* .dxf */, Dxf(t, trial)));

        return files;
    }

    private static string Save(string folder, string name, string content)
    {
        string path = Path.Combine(folder, name);
        // UTF-8 is written without a byte order mark.
        File.WriteAllText(path, content, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Minimal DXF of the representative piece's outline as LINE entities, offset to the outline's lower-left corner, with a label.
    /// </summary>
    static string Dxf(FabPieceType t, bool trial)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new(_S.BaY/* 0\nSECTION\n2\nENTITIES\n */);
        List<List<(double X, double Y)>> loops = t.Representative.Outline ?? new();
        // Coordinates are shifted so the template's lower-left corner sits at the DXF origin.
        double minX = loops.Count > 0 ? loops.Min(l => l.Min(q => q.X)) : 0;
        double minY = loops.Count > 0 ? loops.Min(l => l.Min(q => q.Y)) : 0;
        double maxArea = loops.Count > 0 ? loops.Max(l => Math.Abs(LoopArea(l))) : 0;
        foreach (List<(double X, double Y)> lo in loops)
        {
            // The largest loop is the outline; the rest are openings.
            string layer = Math.Abs(Math.Abs(LoopArea(lo)) - maxArea) < 1e-6 ? _S.anR/* Outline */ : _S.Bay/* Opening */;
            for (int i = 0; i < lo.Count; i++)
            {
                (double X, double Y) a = lo[i], b = lo[(i + 1) % lo.Count];
                sb.Append(string.Format(inv, _S.BaZ/* 0\nLINE\n8\n{0}\n10\n{1:F2}\n20\n{2:F2}\n11\n{3:F2}\n21\n{4:F2}\n */, layer, a.X - minX, a.Y - minY, b.X - minX, b.Y - minY));
            }
        }
        FabPiece p = t.Representative;
        sb.Append(string.Format(inv, _S.Baz/* 0\nTEXT\n8\nIDEN\n10\n0\n20\n-40\n140\n25\n1\n{0}  x{1}\n40\n{2:F1} x {3:F1} x {4:F1} mm{5}\n */,
            t.Name, t.Count, p.LengthMm, p.WidthMm, p.ThicknessMm, p.OpenAreaPercent > 0 ? string.Format(inv, _S.BBA/* , {0:F0} % open */, p.OpenAreaPercent) : _S.cD));
        if (trial) sb.Append(TrialDxfText());
        sb.Append(_S.ans/* 0\nENDSEC\n0\nEOF\n */);
        return sb.ToString();
    }
}
