using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;

namespace Tortabex.Preview;

/// <summary>
/// Temporary, fully-transient 3D preview of generated geometry through the DirectContext3D
/// transient-display mechanism. An <see cref="IDirectContext3DServer"/> is registered once per session
/// on Revit's DirectContext3D service; it tessellates the supplied geometry into GPU buffers and draws
/// them with <see cref="DrawContext.FlushBuffer"/>. Nothing is written to the document and no element
/// is created. Bounded by a triangle budget so a pathological model can't stall the UI thread.
/// </summary>
public static class ModelPreview
{
    private static PreviewServer _server;
    private static bool _registered;
    private static object _owner;

    /// <summary>True only while the live transient preview belongs to <paramref name="owner"/> and
    /// currently holds triangles.</summary>
    internal static bool IsShowing(object owner) => ReferenceEquals(owner, _owner) && TriangleCount > 0;

    /// <summary>Show tessellated solids in the active view. Null clears. <paramref name="owner"/> is the
    /// calling preview's token; a clear from a non-owner is ignored.</summary>
    public static void Show(UIApplication app, IList<Solid> solids, object owner = null)
        => Show(app, solids == null ? null : solids.Cast<GeometryObject>().ToList(), owner);

    /// <summary>Show arbitrary transient geometry - solids AND meshes - in the active view, every
    /// element in the one preview color. <paramref name="owner"/> as
    /// <see cref="Show(UIApplication,IList{Solid},object)"/>.</summary>
    public static void Show(UIApplication app, IList<GeometryObject> geometry, object owner = null)
        => ShowColored(app, geometry, null, owner);

    /// <summary>As <see cref="Show(UIApplication,IList{GeometryObject},object)"/>, additionally drawing
    /// the fold edges of the solids and meshes as a wireframe.</summary>
    public static void ShowWithEdges(UIApplication app, IList<GeometryObject> geometry, object owner = null)
        => ShowColored(app, geometry, null, owner, true);

    /// <summary>Multi-color preview over the same machinery: every element - solid OR mesh - renders in
    /// its own <see cref="ColorWithTransparency"/>. <paramref name="geometry"/> and
    /// <paramref name="colors"/> are parallel and the same length. <paramref name="edges"/>
    /// additionally renders fold-edge wireframes in their own color.</summary>
    internal static void ShowColored(UIApplication app, IList<GeometryObject> geometry,
        IReadOnlyList<ColorWithTransparency> colors, object owner, bool edges = false)
    {
        // A null color list means the one default color. A mismatched length would index colors
        // out of range in Tessellate.
        if (colors != null && colors.Count != geometry.Count)
            throw new ArgumentException("colors must be parallel to geometry (one entry per element)");

        // No active document => nothing to draw into.
        if (app?.ActiveUIDocument?.Document == null) return;
        // A running animation holds the transient display.
        if (HeldForAnimation(app)) return;

        EnsureRegistered();
        // The owner is set before geometry is pushed, so a Clear racing with this call is checked
        // against the new owner.
        _owner = owner;
        ColorCount = colors == null ? 1
            : colors.Select(c => (c.GetRed(), c.GetGreen(), c.GetBlue(), c.GetTransparency())).Distinct().Count();
        _server.SetGeometry(app.ActiveUIDocument.Document, geometry, colors, edges);
        try { app.ActiveUIDocument.RefreshActiveView(); } catch { /* best effort */ }
    }

    /// <summary>Show transient CURVES through the same session server; <paramref name="owner"/> as
    /// <see cref="Show(UIApplication,IList{Solid},object)"/>.</summary>
    public static void ShowLines(UIApplication app, IList<Curve> curves, object owner = null)
    {
        if (app?.ActiveUIDocument?.Document == null) return;
        if (HeldForAnimation(app)) return;
        EnsureRegistered();
        _owner = owner;
        _server.SetCurves(app.ActiveUIDocument.Document, curves);
        try { app.ActiveUIDocument.RefreshActiveView(); } catch { /* best effort */ }
    }

    // The curves the current line preview's owner has added so far.
    private static readonly List<Curve> _ownerCurves = new();

    /// <summary>Adds <paramref name="loops"/> to <paramref name="owner"/>'s transient line preview
    /// (another owner's preview is replaced, the same owner's kept); true when any curve was added
    /// to the shown preview.</summary>
    public static bool Add(UIApplication app, object owner, IList<CurveLoop> loops)
    {
        if (app?.ActiveUIDocument?.Document == null || loops == null) return false;
        if (HeldForAnimation(app)) return false;
        if (owner == null || !ReferenceEquals(owner, _owner)) _ownerCurves.Clear();
        int before = _ownerCurves.Count;
        foreach (CurveLoop loop in loops)
            if (loop != null)
                _ownerCurves.AddRange(loop);
        ShowLines(app, _ownerCurves.ToList(), owner);
        return _ownerCurves.Count > before;
    }

    /// <summary>While an animation is open, every interactive preview shows nothing - the one shared
    /// gate every preview surface rides through.</summary>
    private static bool HeldForAnimation(UIApplication app)
        => Tortabex.Animation.AnimationFramework.IsOpen;

    /// <summary>Clears the transient preview. A clear from a different owner than the current one is
    /// ignored; clears with the default token are unconditional.</summary>
    public static void Clear(UIApplication app, object owner = null)
    {
        if (_server == null) return;
        // A null token, or no current owner, always clears. Otherwise only the owner that showed
        // the preview can clear it, so one surface does not wipe another's preview.
        if (owner != null && _owner != null && !ReferenceEquals(owner, _owner)) return;
        _owner = null;
        // With no document, CanExecute stays false until the next Set* call.
        _server.SetGeometry(null, null);
        try { app?.ActiveUIDocument?.RefreshActiveView(); } catch { }
    }

    /// <summary>Background geometry prep: turns flat triangle soups (nine floats per triangle) into
    /// chunked position/normal runs plus an outline, so the UI thread only uploads buffers. Safe to
    /// run off the UI thread - it touches no Revit API.</summary>
    public static PreparedPreview Prepare(IEnumerable<float[]> soups)
    {
        var r = new PreparedPreview();
        var pos = new List<float>();
        var nrm = new List<float>();
        int inChunk = 0;

        void Flush()
        {
            if (inChunk == 0) return;
            r.Chunks.Add((pos.ToArray(), nrm.ToArray(), inChunk));
            pos = new List<float>();
            nrm = new List<float>();
            inChunk = 0;
        }

        if (soups != null)
        {
            bool full = false;
            foreach (float[] soup in soups)
            {
                if (soup == null) continue;
                // Whole triangles only. A trailing remainder of fewer than 9 floats is ignored, so
                // for example 20 floats yields 2 triangles.
                for (int i = 0; i + 8 < soup.Length; i += 9)
                {
                    // Same budget as MaxTrianglesTotal in the server. Once it is hit, the outer
                    // loop stops too through the full flag.
                    if (r.Triangles >= 900_000) { r.Truncated = true; full = true; break; }
                    // Same 21,000-triangle chunk size as the server's serial path, so the 63,000
                    // vertex indices stay under 65,535.
                    if (inChunk >= 21_000) Flush();

                    float ax = soup[i], ay = soup[i + 1], az = soup[i + 2];
                    float bx = soup[i + 3], by = soup[i + 4], bz = soup[i + 5];
                    float cx = soup[i + 6], cy = soup[i + 7], cz = soup[i + 8];
                    float ux = bx - ax, uy = by - ay, uz = bz - az;
                    float vx = cx - ax, vy = cy - ay, vz = cz - az;
                    float nx = uy * vz - uz * vy;
                    float ny = uz * vx - ux * vz;
                    float nz = ux * vy - uy * vx;
                    float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    // Degenerate triangles are dropped here, while the serial path keeps them with
                    // a +Z normal, so triangle counts can differ between the two paths.
                    if (len < 1e-12f) continue; // degenerate triangle
                    nx /= len; ny /= len; nz /= len;

                    for (int v = 0; v < 9; v += 3)
                    {
                        float x = soup[i + v], y = soup[i + v + 1], z = soup[i + v + 2];
                        pos.Add(x); pos.Add(y); pos.Add(z);
                        nrm.Add(nx); nrm.Add(ny); nrm.Add(nz);
                        if (x < r.MinX) r.MinX = x;
                        if (x > r.MaxX) r.MaxX = x;
                        if (y < r.MinY) r.MinY = y;
                        if (y > r.MaxY) r.MaxY = y;
                        if (z < r.MinZ) r.MinZ = z;
                        if (z > r.MaxZ) r.MaxZ = z;
                    }
                    inChunk++;
                    r.Triangles++;
                }
                if (full) break;
            }
        }

        // Publishes the last partial run. With no input, Chunks stays empty and the outline stays
        // at MaxValue/MinValue.
        Flush();
        return r;
    }

    /// <summary>POD result of the background prep: all <see cref="Array"/> data (flattened triangle
    /// runs) so the UI thread does nothing but upload buffers.</summary>
    public sealed class PreparedPreview
    {
        /// <summary>Total triangles across the payloads.</summary>
        public int Triangles { get; internal set; }

        /// <summary>Hit the triangle budget before finishing.</summary>
        public bool Truncated { get; internal set; }

        /// <summary>Contiguous flat triangle runs, chunked under the same ~21,000-tri vertex-buffer
        /// limit the serial path uses. Index: (positions [x,y,z per vertex], normals per vertex,
        /// triangle count).</summary>
        internal readonly List<(float[] pos, float[] nrm, int tri)> Chunks = new();

        // Outline over the WHOLE payload, built during the prep.
        internal double MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue;
        internal double MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue;
    }

    /// <summary>Show a prepared payload. Only the cheap upload happens here - the heavy conversion
    /// already ran in <see cref="Prepare"/>.</summary>
    public static void ShowPrepared(UIApplication app, PreparedPreview prepared, object owner = null)
    {
        if (app?.ActiveUIDocument?.Document == null) return;
        if (HeldForAnimation(app)) return;
        EnsureRegistered();
        _owner = owner;
        _server.SetPrepared(app.ActiveUIDocument.Document, prepared);
        try { app.ActiveUIDocument.RefreshActiveView(); } catch { /* best effort */ }
    }

    /// <summary>How many distinct colors the last colored preview drew (1 for the one preview color).</summary>
    public static int ColorCount { get; private set; } = 1;

    /// <summary>The status-line note for a preview drawn in <paramref name="colors"/> colors; a
    /// one-color preview needs none.</summary>
    public static string Legend(int colors) => colors > 1 ? $" · {colors} colors" : string.Empty;

    /// <summary>The status-line note for a preview cut short by its triangle budget.</summary>
    public static string TruncationNotice => " (preview shows the first part only)";

    public static int TriangleCount => _server?.TriangleCount ?? 0;
    public static bool Truncated => _server?.Truncated ?? false;

    private static void EnsureRegistered()
    {
        // The server is registered only once per session. Adding a second server with the same
        // fixed id would conflict with the service.
        if (_registered && _server != null) return;
        _server = new PreviewServer();
        var mgr = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService
                  ?? throw new InvalidOperationException("DirectContext3DService is unavailable");
        mgr.AddServer(_server);
        // Multi-server service: our server joins the active ones, so the preview draws alongside them.
        var active = mgr.GetActiveServerIds();
        // The active set is read, then extended, so servers that other add-ins registered stay
        // active.
        active.Add(_server.GetServerId());
        mgr.SetActiveServers(active);
        _registered = true;
    }

    /// <summary>
    /// The DirectContext3D server that draws the transient preview. Every element is tessellated into
    /// flat triangle (or line) runs and uploaded as vertex/index buffers. Buffers are only (re)built
    /// from <see cref="RenderScene"/>, after the Set* methods mark them dirty.
    /// </summary>
    private sealed class PreviewServer : IDirectContext3DServer
    {
        // Cached vertex buffers stop drawing once one reaches ~21k triangles, and indices must stay
        // under the 65,535 short limit, so every preview is chunked under both limits.
        private const int MaxTrianglesPerChunk = 21_000; // stay right under the ~21k cached-buffer cliff
        private const int MaxTrianglesTotal = 900_000;   // safety rail for pathological input
        // Same rails for the line-segment channel.
        private const int MaxSegmentsPerChunk = 30_000;  // 60,000 indices stay inside 65,535
        private const int MaxLineSegmentsTotal = 600_000;

        private readonly object _gate = new();
        // One GPU buffer pair per chunk.
        private readonly List<Chunk> _chunks = new();
        // Set by the Set* methods; consumed by the next RenderScene, which (re)builds the buffers.
        private bool _buffersDirty = true;

        private static readonly Guid ServerId = new("4C616E64-6D81-4EC2-9B93-000000000001");
        private static readonly ColorWithTransparency PreviewColor = new(235, 30, 40, 90);

        /// <summary>Fold edges render in this dark, opaque tone.</summary>
        private static readonly ColorWithTransparency EdgeColor = new(140, 10, 20, 0);

        private Document _doc;
        private int _triangles;
        private int _lineSegments;
        private Outline _outline;

        // Accumulator for the chunk being built by Tessellate/AppendMesh.
        private ColorWithTransparency _accColor;
        private List<float> _accPositions;
        private List<float> _accNormals;
        private int _accTriangles;
        private double _minX, _minY, _minZ, _maxX, _maxY, _maxZ;

        /// <summary>Current preview triangle total.</summary>
        public int TriangleCount => _triangles;

        /// <summary>True when the last update hit the budget (the preview renders partially).</summary>
        public bool Truncated { get; private set; }

        public void SetGeometry(Document doc, IList<GeometryObject> geometry,
            IReadOnlyList<ColorWithTransparency> colors = null, bool edges = false)
        {
            lock (_gate)
            {
                _doc = doc;
                Tessellate(geometry, colors);
                // Reset here because Tessellate leaves the line counter alone, and AddFoldEdges
                // adds onto it.
                _lineSegments = 0;
                // Edges are gathered only after Tessellate, because Tessellate clears _chunks and
                // would throw the edge chunks away. With no triangles drawn, no edges are added.
                if (edges && geometry != null && _triangles > 0) AddFoldEdges(geometry);
                _buffersDirty = true; // RenderScene rebuilds once, on the next draw
            }
        }

        /// <summary>Gather fold edges into the line channel. Solid edges between two nearly coplanar
        /// planar faces (normals within ~12 degrees) are skipped; for meshes, an edge shared by exactly
        /// two triangles with nearly parallel normals is skipped, every other edge draws.</summary>
        private void AddFoldEdges(IList<GeometryObject> geometry)
        {
            // Canonical vertex key on a 1e-5 grid, so shared mesh edges match despite round-off.
            (long, long, long) Q(XYZ p) =>
                ((long)Math.Round(p.X * 100000.0), (long)Math.Round(p.Y * 100000.0), (long)Math.Round(p.Z * 100000.0));

            var positions = new List<float>();
            int segments = 0;

            bool Add(XYZ a, XYZ b)
            {
                // The segment budget covers the whole line channel. Returning false stops Collect
                // at once, and the partial chunk still flushes below.
                if (_lineSegments + segments >= MaxLineSegmentsTotal) return false;
                positions.Add((float)a.X); positions.Add((float)a.Y); positions.Add((float)a.Z);
                positions.Add((float)b.X); positions.Add((float)b.Y); positions.Add((float)b.Z);
                // 30,000 segments is 60,000 indices, which stays under the 16-bit limit of 65,535.
                if (++segments >= MaxSegmentsPerChunk) FlushEdgeChunk();
                return true;
            }

            void FlushEdgeChunk()
            {
                if (segments == 0) return;
                _chunks.Add(new Chunk { Positions = positions.ToArray(), Segments = segments, Color = EdgeColor });
                _lineSegments += segments;
                positions = new List<float>();
                segments = 0;
            }

            void Collect()
            {
                foreach (GeometryObject go in geometry)
                {
                    if (go is Solid solid)
                    {
                        foreach (Edge edge in solid.Edges)
                        {
                            // A dot product above 0.978 is about 12 degrees or less between the
                            // faces, for example cos(12°) ≈ 0.978. Abs also treats opposite-facing
                            // normals as coplanar. An edge counts only when both faces are planar,
                            // so curved neighbours always draw.
                            if (edge.GetFace(0) is PlanarFace f0 && edge.GetFace(1) is PlanarFace f1
                                && Math.Abs(f0.FaceNormal.DotProduct(f1.FaceNormal)) > 0.978)
                                continue;
                            IList<XYZ> pts = edge.Tessellate();
                            for (int i = 0; i + 1 < pts.Count; i++)
                                if (!Add(pts[i], pts[i + 1])) return;
                        }
                        continue;
                    }

                    if (go is Mesh mesh)
                    {
                        var edges = new Dictionary<(long, long, long, long, long, long), (XYZ a, XYZ b, XYZ n1, XYZ n2, int count)>();
                        for (int t = 0; t < mesh.NumTriangles; t++)
                        {
                            MeshTriangle tri = mesh.get_Triangle(t);
                            XYZ p0 = tri.get_Vertex(0), p1 = tri.get_Vertex(1), p2 = tri.get_Vertex(2);
                            XYZ n = (p1 - p0).CrossProduct(p2 - p0);
                            if (n.IsZeroLength()) continue;
                            n = n.Normalize();
                            foreach (var (u, v) in new[] { (p0, p1), (p1, p2), (p2, p0) })
                            {
                                var ku = Q(u);
                                var kv = Q(v);
                                // Ordering the two endpoint keys makes A→B and B→A map to the same
                                // edge, so a shared edge is counted by both triangles.
                                var key = ku.CompareTo(kv) < 0
                                    ? (ku.Item1, ku.Item2, ku.Item3, kv.Item1, kv.Item2, kv.Item3)
                                    : (kv.Item1, kv.Item2, kv.Item3, ku.Item1, ku.Item2, ku.Item3);
                                // An edge seen a third time overwrites n2 and raises count past 2,
                                // so a non-manifold edge always draws.
                                edges[key] = edges.TryGetValue(key, out var e)
                                    ? (e.a, e.b, e.n1, n, e.count + 1)
                                    : (u, v, n, (XYZ)null, 1);
                            }
                        }
                        foreach (var e in edges.Values)
                        {
                            // Only an edge shared by exactly two triangles can be hidden. A
                            // boundary edge has a null n2 and count 1, so it always draws.
                            if (e.count == 2 && Math.Abs(e.n1.DotProduct(e.n2)) > 0.978) continue;
                            if (!Add(e.a, e.b)) return;
                        }
                    }
                }
            }

            // A failure partway through keeps the edges gathered so far, and the flush after the
            // catch still publishes them.
            try { Collect(); } catch { /* best effort */ }
            FlushEdgeChunk();
        }

        public void SetPrepared(Document doc, PreparedPreview p)
        {
            lock (_gate)
            {
                _doc = doc;
                foreach (Chunk c in _chunks) c.Dispose();
                _chunks.Clear();
                _triangles = 0;
                _lineSegments = 0;
                _outline = null;
                Truncated = p?.Truncated ?? false;
                if (p != null)
                {
                    foreach (var (pos, nrm, tri) in p.Chunks)
                        _chunks.Add(new Chunk { Positions = pos, Normals = nrm, Triangles = tri });
                    _triangles = p.Triangles;
                    // The outline is built only when triangles exist, because the empty-payload
                    // bounds are inverted sentinels.
                    if (p.Triangles > 0)
                        _outline = new Outline(new XYZ(p.MinX, p.MinY, p.MinZ), new XYZ(p.MaxX, p.MaxY, p.MaxZ));
                }
                _buffersDirty = true;
            }
        }

        public void SetCurves(Document doc, IList<Curve> curves)
        {
            lock (_gate)
            {
                _doc = doc;
                foreach (Chunk c in _chunks) c.Dispose();
                _chunks.Clear();
                _triangles = 0;
                _lineSegments = 0;
                _outline = null;
                Truncated = false;
                _buffersDirty = true;
                // An empty input still clears the old preview: the state was reset and marked
                // dirty before this return.
                if (curves == null || curves.Count == 0) return;

                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                var positions = new List<float>();
                int segments = 0;

                void Flush()
                {
                    if (segments == 0) return;
                    // Curve chunks carry no color, so they draw in PreviewColor and not EdgeColor.
                    _chunks.Add(new Chunk { Positions = positions.ToArray(), Segments = segments });
                    _lineSegments += segments;
                    positions = new List<float>();
                    segments = 0;
                }

                bool full = false;
                foreach (Curve curve in curves)
                {
                    IList<XYZ> pts;
                    try { pts = curve.Tessellate(); }
                    catch { continue; }
                    if (pts == null || pts.Count < 2) continue;

                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        if (_lineSegments + segments >= MaxLineSegmentsTotal)
                        {
                            Truncated = true;
                            full = true;
                            break;
                        }
                        foreach (XYZ q in new[] { pts[i], pts[i + 1] })
                        {
                            positions.Add((float)q.X); positions.Add((float)q.Y); positions.Add((float)q.Z);
                            if (q.X < minX) minX = q.X;
                            if (q.Y < minY) minY = q.Y;
                            if (q.Z < minZ) minZ = q.Z;
                            if (q.X > maxX) maxX = q.X;
                            if (q.Y > maxY) maxY = q.Y;
                            if (q.Z > maxZ) maxZ = q.Z;
                        }
                        if (++segments >= MaxSegmentsPerChunk) Flush();
                    }
                    if (full) break;
                }

                Flush();
                // minX <= maxX checks that at least one point was written, so the sentinel bounds
                // never become an outline.
                if (_lineSegments > 0 && minX <= maxX)
                    _outline = new Outline(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
            }
        }

        private void Tessellate(IList<GeometryObject> geometry, IReadOnlyList<ColorWithTransparency> colors)
        {
            foreach (Chunk c in _chunks) c.Dispose();
            _chunks.Clear();
            _accPositions = new List<float>();
            _accNormals = new List<float>();
            _accTriangles = 0;
            _triangles = 0;
            _outline = null;
            Truncated = false;
            _minX = _minY = _minZ = double.MaxValue;
            _maxX = _maxY = _maxZ = double.MinValue;
            if (geometry == null || geometry.Count == 0) return;

            // Coarser faceting for larger element counts.
            double detail = geometry.Count > 400 ? 0.0 : geometry.Count > 150 ? 0.15 : 0.35;
            _accColor = null;
            bool full = false;
            for (int i = 0; i < geometry.Count; i++)
            {
                GeometryObject go = geometry[i];
                ColorWithTransparency color = colors != null ? colors[i] : null;
                // Reference comparison, not value comparison: a new chunk opens whenever the color
                // object changes, even if its values match. Only consecutive elements that share
                // one instance share a chunk.
                if (!ReferenceEquals(color, _accColor))
                {
                    CloseChunk();
                    _accColor = color;
                }
                // The color switch above runs before the null skip, so a null element still closes
                // the previous element's chunk.
                if (go == null) continue;

                if (go is Solid solid)
                {
                    foreach (Face face in solid.Faces)
                    {
                        Mesh mesh;
                        try { mesh = face.Triangulate(detail); }
                        catch { continue; }
                        if (!AppendMesh(mesh)) { full = true; break; }
                    }
                    if (full) break;
                }
                else if (go is Mesh m && !AppendMesh(m))
                {
                    break;
                }
            }

            CloseChunk();
            if (_triangles > 0)
                _outline = new Outline(new XYZ(_minX, _minY, _minZ), new XYZ(_maxX, _maxY, _maxZ));
            _accPositions = null;
            _accNormals = null;
        }

        private void CloseChunk()
        {
            if (_accTriangles == 0) return;
            _chunks.Add(new Chunk
            {
                Positions = _accPositions.ToArray(),
                Normals = _accNormals.ToArray(),
                Color = _accColor,
                Triangles = _accTriangles
            });
            _accPositions = new List<float>();
            _accNormals = new List<float>();
            _accTriangles = 0;
        }

        /// <summary>Appends a mesh's triangles to the current chunk; false once the total budget is hit.</summary>
        private bool AppendMesh(Mesh mesh)
        {
            if (mesh == null) return true;
            for (int t = 0; t < mesh.NumTriangles; t++)
            {
                // The budget is checked before adding each triangle, so the total stops at exactly
                // MaxTrianglesTotal and is marked truncated.
                if (_triangles >= MaxTrianglesTotal)
                {
                    Truncated = true;
                    return false;
                }
                // Closes the chunk at 21,000 triangles, which is 63,000 indices, under the 16-bit
                // index limit.
                if (_accTriangles >= MaxTrianglesPerChunk) CloseChunk();

                MeshTriangle tri = mesh.get_Triangle(t);
                XYZ a = tri.get_Vertex(0), b = tri.get_Vertex(1), c = tri.get_Vertex(2);
                XYZ n;
                // A zero-area triangle can fail to normalize or give a zero vector. Both cases
                // fall back to +Z so the vertex still gets a normal.
                try { n = (b - a).CrossProduct(c - a).Normalize(); }
                catch { n = XYZ.BasisZ; }
                if (n.IsZeroLength()) n = XYZ.BasisZ;

                foreach (XYZ p in new[] { a, b, c })
                {
                    _accPositions.Add((float)p.X); _accPositions.Add((float)p.Y); _accPositions.Add((float)p.Z);
                    _accNormals.Add((float)n.X); _accNormals.Add((float)n.Y); _accNormals.Add((float)n.Z);
                    if (p.X < _minX) _minX = p.X;
                    if (p.X > _maxX) _maxX = p.X;
                    if (p.Y < _minY) _minY = p.Y;
                    if (p.Y > _maxY) _maxY = p.Y;
                    if (p.Z < _minZ) _minZ = p.Z;
                    if (p.Z > _maxZ) _maxZ = p.Z;
                }
                _accTriangles++;
                _triangles++;
            }
            return true;
        }

        public Guid GetServerId() => ServerId;

        public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;

        public string GetName() => "Model Preview";

        public string GetVendorId() => "ExampleVendor";

        public string GetDescription() => "Transient preview of generated geometry";

        public string GetApplicationId() => string.Empty;

        public string GetSourceId() => string.Empty;

        public bool UsesHandles() => false;

        /// <summary>
        /// Null while the preview is empty, because the outline is reset together with the chunks.
        /// </summary>
        public Outline GetBoundingBox(View view) => _outline;

        public bool UseInTransparentPass(View view) => true;

        public bool CanExecute(View view)
        {
            lock (_gate)
            {
                // The server draws only for views of the document that the preview was built for,
                // and only when there is something to draw.
                return (_triangles > 0 || _lineSegments > 0)
                       && _doc != null && view != null
                       && view.Document.Equals(_doc);
            }
        }

        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            try
            {
                // Lines draw in the opaque pass, triangles in the transparent pass.
                bool transparentPass = DrawContext.IsTransparentPass();
                lock (_gate)
                {
                    if (_chunks.Count == 0) return;
                    foreach (Chunk chunk in _chunks)
                    {
                        // A chunk draws in only one pass: line chunks when the pass is opaque,
                        // triangle chunks when it is transparent. Flipping this comparison would
                        // draw every chunk twice or never.
                        if (chunk.IsLines == transparentPass) continue;
                        if (_buffersDirty || chunk.VertexBuffer == null || !chunk.VertexBuffer.IsValid()
                            || chunk.IndexBuffer == null || !chunk.IndexBuffer.IsValid())
                            BuildBuffers(chunk);

                        if (chunk.IsLines)
                            DrawContext.FlushBuffer(chunk.VertexBuffer, chunk.Segments * 2, chunk.IndexBuffer,
                                chunk.Segments * 2, chunk.Format, chunk.Effect, PrimitiveType.LineList, 0, chunk.Segments);
                        else
                            DrawContext.FlushBuffer(chunk.VertexBuffer, chunk.Triangles * 3, chunk.IndexBuffer,
                                chunk.Triangles * 3, chunk.Format, chunk.Effect, PrimitiveType.TriangleList, 0, chunk.Triangles);
                    }
                    // The dirty flag clears only after the opaque pass, so triangle chunks skipped
                    // by that pass still get rebuilt in the transparent pass. If the transparent
                    // pass clears it first, line chunks could keep stale buffers.
                    if (!transparentPass) _buffersDirty = false;
                }
            }
            catch (Exception)
            {
                // Any failure while drawing forces a full rebuild on the next frame instead of
                // reusing buffers that may be half built.
                _buffersDirty = true;
            }
        }

        private void BuildBuffers(Chunk chunk)
        {
            if (chunk.IsLines)
            {
                BuildLineBuffers(chunk);
                return;
            }

            int vertices = chunk.Triangles * 3;
            // Frees any earlier GPU buffers for this chunk before making new ones, so a rebuild
            // does not leak them.
            chunk.Dispose();
            chunk.VertexBuffer = new VertexBuffer(VertexPositionNormalColored.GetSizeInFloats() * vertices);
            chunk.VertexBuffer.Map(VertexPositionNormalColored.GetSizeInFloats() * vertices);
            VertexStreamPositionNormalColored vs = chunk.VertexBuffer.GetVertexStreamPositionNormalColored();
            for (int v = 0; v < vertices; v++)
            {
                int o = v * 3;
                vs.AddVertex(new VertexPositionNormalColored(
                    new XYZ(chunk.Positions[o], chunk.Positions[o + 1], chunk.Positions[o + 2]),
                    new XYZ(chunk.Normals[o], chunk.Normals[o + 1], chunk.Normals[o + 2]),
                    chunk.Color ?? PreviewColor));
            }
            chunk.VertexBuffer.Unmap();

            chunk.IndexBuffer = new IndexBuffer(IndexTriangle.GetSizeInShortInts() * chunk.Triangles);
            chunk.IndexBuffer.Map(IndexTriangle.GetSizeInShortInts() * chunk.Triangles);
            IndexStreamTriangle ist = chunk.IndexBuffer.GetIndexStreamTriangle();
            for (int t = 0; t < chunk.Triangles; t++)
                ist.AddTriangle(new IndexTriangle(t * 3, t * 3 + 1, t * 3 + 2));
            chunk.IndexBuffer.Unmap();

            chunk.Format = new VertexFormat(VertexFormatBits.PositionNormalColored);
            chunk.Effect = new EffectInstance(VertexFormatBits.PositionNormalColored);
        }

        private void BuildLineBuffers(Chunk chunk)
        {
            int vertices = chunk.Segments * 2;
            chunk.Dispose();
            chunk.VertexBuffer = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * vertices);
            chunk.VertexBuffer.Map(VertexPositionColored.GetSizeInFloats() * vertices);
            VertexStreamPositionColored vs = chunk.VertexBuffer.GetVertexStreamPositionColored();
            for (int v = 0; v < vertices; v++)
            {
                // Positions hold three floats per vertex, so vertex v starts at offset 3v. Line
                // chunks have no Normals array.
                int o = v * 3;
                vs.AddVertex(new VertexPositionColored(
                    new XYZ(chunk.Positions[o], chunk.Positions[o + 1], chunk.Positions[o + 2]),
                    chunk.Color ?? PreviewColor));
            }
            chunk.VertexBuffer.Unmap();

            chunk.IndexBuffer = new IndexBuffer(IndexLine.GetSizeInShortInts() * chunk.Segments);
            chunk.IndexBuffer.Map(IndexLine.GetSizeInShortInts() * chunk.Segments);
            IndexStreamLine isl = chunk.IndexBuffer.GetIndexStreamLine();
            for (int s = 0; s < chunk.Segments; s++)
                isl.AddLine(new IndexLine(s * 2, s * 2 + 1));
            chunk.IndexBuffer.Unmap();

            chunk.Format = new VertexFormat(VertexFormatBits.PositionColored);
            chunk.Effect = new EffectInstance(VertexFormatBits.PositionColored);
        }

        /// <summary>One GPU buffer pair: either a triangle run or a line-segment run.</summary>
        private sealed class Chunk
        {
            public float[] Positions;
            public float[] Normals;
            public ColorWithTransparency Color;
            public int Triangles;
            public int Segments;
            public VertexBuffer VertexBuffer;
            public IndexBuffer IndexBuffer;
            public VertexFormat Format;
            public EffectInstance Effect;

            /// <summary>
            /// A chunk is a line run exactly when it has segments. Triangle chunks always leave
            /// Segments at 0.
            /// </summary>
            public bool IsLines => Segments > 0;

            public void Dispose()
            {
                try { VertexBuffer?.Dispose(); } catch { }
                try { IndexBuffer?.Dispose(); } catch { }
                VertexBuffer = null;
                IndexBuffer = null;
            }
        }
    }
}
