using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex.Bim;

/// <summary>Computes a BIM element's area and solid volume from its Revit geometry at fine detail: solid faces and
/// solid volumes, mesh triangles, and instance geometry recursively. Solids without a positive volume and meshes that
/// do not close are reported AREA_ONLY; geometry that cannot be read is reported INCOMPLETE_GEOMETRY.</summary>
internal static class BimQuantities {
    /// <summary>
    /// Running totals for one geometry walk; Incomplete wins over every other counter when the
    /// status is decided.
    /// </summary>
    private sealed class Accumulator {
        public double Area;
        public double Volume;
        public int Solids;
        public int Meshes;
        public int OpenMeshes;
        public bool Incomplete;
    }

    private const double DegenerateArea = 1e-10;
    private const double WeldTolerance = 1e-6;

    public static BimQuantityResult Compute(Element e, BimQuantityMode mode) {
        var r = new BimQuantityResult();
        if (e == null) return r;

        GeometryElement ge = null;
        try {
            var opt = new Options {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false
            };
            ge = e.get_Geometry(opt);
        } catch { }

        var acc = new Accumulator();
        if (ge != null) {
            // Any exception during the walk discards proof of completeness, so partial sums are
            // reported as incomplete rather than as numbers.
            try { Walk(ge, acc, 0); } catch { acc.Incomplete = true; }
        } else {
            acc.Incomplete = true;
        }

        // The fingerprint is built before the mode checks, so even mode None yields it;
        // CurrentFingerprint depends on this.
        r.Fingerprint = Fingerprint(e, acc);

        if (mode == BimQuantityMode.None) return r;

        if (mode == BimQuantityMode.Native) {
            r.Source = BimFormula.KEY_SRC_ELEMENT_NATIVE;
            r.Status = BimFormula.KEY_ST_NATIVE;
            return r;
        }

        // Parametric — values only from what the geometry proves.
        if (acc.Incomplete || !double.IsFinite(acc.Area) || !double.IsFinite(acc.Volume)) {
            r.Status = BimFormula.KEY_ST_INCOMPLETE;
            return r;
        }
        // Area at or below 1e-10 square units counts as no surface, so no Area, Volume or Status
        // is set.
        if (acc.Area <= DegenerateArea) {
            // no positive-area surfaces: no number, status stays unset
            return r;
        }

        r.Area = acc.Area;
        // Volume is reported only with a positive area, positive net solid/closed-mesh proof, and no open seam;
        // zero/negative/unverified volume is never coerced to 0 — that would be a fabricated quantity.
        if (acc.OpenMeshes == 0 && acc.Volume > 0) {
            r.Volume = acc.Volume;
            r.Status = BimFormula.KEY_ST_MATCHES_NATIVE;
        } else {
            r.Status = BimFormula.KEY_ST_AREA_ONLY;
        }
        // Meshes only gives tessellation; meshes mixed with solids gives repair; solids alone
        // gives exact.
        r.Source = acc.Meshes > 0 && acc.Solids == 0 ? BimFormula.KEY_SRC_GEOMETRY_TESSELLATION
            : acc.Meshes > 0 ? BimFormula.KEY_SRC_TESSELLATION_REPAIR
            : BimFormula.KEY_SRC_GEOMETRY_EXACT;
        return r;
    }

    private static void Walk(GeometryElement ge, Accumulator acc, int depth) {
        // Depth above 32 stops runaway instance nesting and marks the result incomplete instead of
        // throwing.
        if (ge == null || depth > 32) { acc.Incomplete = true; return; }
        foreach (GeometryObject go in ge) {
            if (go is Solid solid) {
                if (solid.Faces.Size == 0) continue; // empty solid
                double fa = 0;
                foreach (Face f in solid.Faces) fa += f.Area;
                // Solids whose faces sum to 1e-10 or less are skipped entirely and are not counted
                // in Solids.
                if (fa <= DegenerateArea) continue;
                acc.Area += fa;
                double vol = 0;
                // A solid whose Volume read throws is treated as zero volume and falls to the
                // area-only branch.
                try { vol = solid.Volume; } catch { }
                // A solid without a positive volume cannot prove volume, so OpenMeshes forces AREA_ONLY.
                if (vol > 0) acc.Volume += vol;
                else acc.OpenMeshes++;
                acc.Solids++;
            } else if (go is Mesh mesh) {
                AddMesh(mesh, acc);
            } else if (go is GeometryInstance inst) {
                GeometryElement inner = null;
                try { inner = inst.GetInstanceGeometry(); } catch { }
                Walk(inner, acc, depth + 1);
            }
        }
    }

    /// <summary>Mesh area plus net volume from a welded mesh: vertex positions are snapped to the weld tolerance,
    /// repeated triangles mark the geometry incomplete, and volume counts only when every weld edge is used exactly
    /// once in each direction, the weld-connected parts do not carry volumes of opposite sign, and the summed signed
    /// volume is non-zero. Everything else is area-only (open-mesh defect).</summary>
    private static void AddMesh(Mesh m, Accumulator acc) {
        if (m == null || m.NumTriangles == 0) return;

        var weld = new Dictionary<(long, long, long), int>();
        int Key(XYZ p) {
            // Coordinates are snapped to a 1e-6 grid, so 1.0000004 and 0.9999996 both become key
            // 1000000 and share a vertex id.
            var k = ((long)System.Math.Round(p.X / WeldTolerance), (long)System.Math.Round(p.Y / WeldTolerance), (long)System.Math.Round(p.Z / WeldTolerance));
            if (!weld.TryGetValue(k, out var id)) { id = weld.Count; weld[k] = id; }
            return id;
        }
        var edges = new Dictionary<(int, int), int>();
        // Weld-connectivity components, so parts whose signed volumes cancel each other are not claimed as volume.
        var parents = new Dictionary<int, int>();
        // Union-find with path compression; unseen ids are registered lazily as their own root.
        int Root(int i) { if (!parents.ContainsKey(i)) parents[i] = i; int r = i; while (parents[r] != r) r = parents[r]; while (parents[i] != i) { int n = parents[i]; parents[i] = r; i = n; } return r; }
        void Join(int a, int b) { parents[Root(a)] = Root(b); }
        var faces = new List<(int v, double dv)>();
        var planes = new HashSet<(int, int, int)>();
        XYZ o = null; double area = 0, vol = 0; int n = 0;
        for (int i = 0; i < m.NumTriangles; i++) {
            MeshTriangle t;
            try { t = m.get_Triangle(i); } catch { acc.Incomplete = true; continue; }
            var p0 = t.get_Vertex(0); var p1 = t.get_Vertex(1); var p2 = t.get_Vertex(2);
            double a = (p1 - p0).CrossProduct(p2 - p0).GetLength() * 0.5;
            if (double.IsNaN(a) || double.IsInfinity(a)) { acc.Incomplete = true; continue; }
            if (a <= DegenerateArea) continue; // a zero-area triangle contributes no signed volume either
            int a0 = Key(p0), a1 = Key(p1), a2 = Key(p2);
            // A triangle whose corners weld to fewer than three ids has no shape after snapping
            // and is skipped.
            if (a0 == a1 || a1 == a2 || a0 == a2) continue; // collapsed after welding
            var vs = new[] { a0, a1, a2 };
            System.Array.Sort(vs);
            // Repeated triangle keys are a double-area hazard: the geometry is marked incomplete.
            if (!planes.Add((vs[0], vs[1], vs[2]))) { acc.Incomplete = true; continue; }
            area += a;
            if (o == null) o = p0;
            // Signed tetrahedron volume against the first accepted vertex; for a closed
            // consistently wound mesh the sum equals the enclosed volume independent of that
            // origin.
            double dv = (p0 - o).DotProduct((p1 - o).CrossProduct(p2 - o)) / 6.0;
            vol += dv;
            Join(a0, a1); Join(a1, a2);
            // One vertex per triangle suffices to find its component, since all three were just
            // joined.
            faces.Add((a0, dv));
            n++;
            void Bump(int x, int y) { edges.TryGetValue((x, y), out var c); edges[(x, y)] = c + 1; }
            Bump(a0, a1); Bump(a1, a2); Bump(a2, a0);
        }
        // Mesh with no accepted triangle adds nothing and is not counted in Meshes.
        if (n == 0) return; // all-degenerate mesh: no area AND no volume claim — no phantom component
        acc.Area += area;
        acc.Meshes++;
        bool paired = true;
        foreach (var kv in edges) {
            // Each directed edge must occur once and its reverse once; a boundary edge or a
            // non-manifold edge fails this.
            if (kv.Value != 1) { paired = false; break; }
            edges.TryGetValue((kv.Key.Item2, kv.Key.Item1), out var r);
            if (r != 1) { paired = false; break; }
        }
        var comp = new Dictionary<int, double>();
        foreach (var f in faces) { int root = Root(f.v); comp.TryGetValue(root, out var s); comp[root] = s + f.dv; }
        // Two components of opposite sign beyond 1e-9 could cancel in the total, so their sum
        // proves nothing.
        bool mixed = comp.Values.Any(v => v > 1e-9) && comp.Values.Any(v => v < -1e-9);
        if (paired && !mixed && System.Math.Abs(vol) > 1e-9) {
            // The absolute value makes an inward-wound closed mesh count the same as an
            // outward-wound one.
            acc.Volume += System.Math.Abs(vol);
            return;
        }
        // unproven volume: area is still claimable, volume is never guessed.
        acc.OpenMeshes++;
    }

    /// <summary>Geometry fingerprint of an element, used to detect changes.</summary>
    public static string CurrentFingerprint(Element e) => Compute(e, BimQuantityMode.None).Fingerprint;

    private static string Fingerprint(Element e, Accumulator acc) {
        // Without a bounding box the marker stands in its place so the fingerprint still has three
        // fields.
        string bb = QuantityExtractor.IsNA; // "no bounding box" marker
        try {
            var b = e.get_BoundingBox(null);
            if (b != null) bb = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0},{1},{2},{3},{4},{5}", b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z);
        } catch { }
        // Invariant culture keeps the decimal separator fixed, so the same geometry gives the same
        // string on any locale.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0}|{1}|{2}", acc.Area, acc.Volume, bb);
    }
}
