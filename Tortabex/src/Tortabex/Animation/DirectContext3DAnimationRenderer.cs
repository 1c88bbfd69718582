/*
 * Draws an animation into one Revit view through the DirectContext3D external service. The public
 * renderer is a thin front for one static server shared by every instance. Attach registers or
 * reactivates that server and binds the scene's palette and layout to it, Present copies each
 * frame into the server's dynamic buffer, and Detach or Dispose unbinds. Revit then calls
 * CanExecute, GetBoundingBox and RenderScene from its draw cycle, and RenderScene builds the GPU
 * buffers in chunks, refills them when needed, flushes them and records the camera. Every server
 * field is guarded by one lock, and the owner reference decides which renderer's calls take
 * effect, so Present does nothing until Attach has bound this instance.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;

namespace Tortabex.Animation
{
    /// <summary>
    /// Revit's own immediate-mode draw pipeline. The vertex buffers are declared with
    /// bounds matching the per-slot worst case.
    /// Registered once for the session as a MultiServer and kept dormant between plays.
    /// </summary>
    public sealed class DirectContext3DAnimationRenderer : IAnimationRenderer, IDisposable
    {
        /// <summary>
        /// One server instance for the whole process. It is created on the first Attach and kept
        /// after Detach, so later Attach calls reuse it.
        /// </summary>
        private static AnimationServer s_server;
        /// <summary>
        /// Set only after registration with the service has succeeded. EnsureActive returns false
        /// while it is unset.
        /// </summary>
        private static bool s_registered;

        private readonly Document _doc;
        private readonly ElementId _viewId;

        public string Name => bva.epy.bMI();

        public DirectContext3DAnimationRenderer(Document doc, ElementId viewId)
        {
            // The constructor only stores its arguments. Registration with Revit waits until
            // Attach.
            _doc = doc ?? throw new ArgumentNullException(bva.epy.Hf());
            _viewId = viewId ?? throw new ArgumentNullException(bva.epy.bMi());
        }

        // The camera the server captured during the last RenderScene pass.
        // Null until Revit has drawn the animation view at least once.
        public CameraSnapshot LastCamera => s_server?.CameraFor(this);

        public void Attach(AnimationScene scene, SceneLayout layout)
        {
            // A null scene or layout leaves this renderer unbound without an error, so its later
            // Present calls are dropped by the server's owner check.
            if (scene == null || layout == null) return;
            // This must run before Bind because s_server is still null on the very first Attach.
            EnsureRegistered();
            // Bind makes this instance the owner. It replaces any other renderer's binding and
            // releases that binding's GPU buffers.
            s_server.Bind(this, _doc, _viewId,
                SceneColors.Palette(scene.Materials), layout);
        }

        /// <summary>
        /// Before any Attach the server is null and this does nothing. After Attach, frames only
        /// take effect while this instance is still the owner.
        /// </summary>
        public void Present(FrameBuffer frame) => s_server?.Present(this, frame);

        /// <summary>
        /// Unbind ignores the call when another renderer has bound since, so disposing an older
        /// renderer cannot clear a newer scene. The server stays registered with Revit.
        /// </summary>
        public void Detach() => s_server?.Unbind(this);

        public void Dispose() => Detach();

        // Debug: how many Revit paint passes found the animation data present.
        internal static int Drawn => System.Threading.Volatile.Read(ref s_drawn);
        /// <summary>
        /// Incremented with Interlocked.Increment inside RenderScene. Drawn reads it with
        /// Volatile.Read so a caller sees the latest value.
        /// </summary>
        private static int s_drawn;

        // Re-point Revit at the Pixy server: registers it again if it is no longer
        // registered and makes it active again if it was deactivated.
        internal static bool EnsureActive()
        {
            // Before the first successful EnsureRegistered there is nothing to re-point.
            if (!s_registered || s_server == null) return false;
            try
            {
                var svc = ExternalServiceRegistry.GetService(
                    ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService;
                if (svc == null) return false;
                // Returns true only when it changed something. It returns false if the server was
                // already registered and active, if the service is missing, or if any call throws.
                Guid id = s_server.GetServerId();
                bool registered = svc.IsRegisteredServerId(id);
                System.Collections.Generic.IList<Guid> ids = svc.GetActiveServerIds();
                if (registered && ids.Contains(id)) return false; // already drawing

                if (!registered) svc.AddServer(s_server);
                // The list from GetActiveServerIds is extended and passed back, so other active
                // servers stay active alongside this one.
                if (!ids.Contains(id)) ids.Add(id);
                svc.SetActiveServers(ids);
                return true;
            }
            catch { return false; }
        }

        private static void EnsureRegistered()
        {
            // On later Attach calls only the registration and activation are checked again.
            if (s_registered && s_server != null)
            {
                EnsureActive();
                return;
            }

            var service = ExternalServiceRegistry.GetService(
                ExternalServices.BuiltInExternalServices.DirectContext3DService)
                as MultiServerService;
            // Unlike EnsureActive, this throws, so Attach fails visibly when the service is
            // unavailable.
            if (service == null)
                throw new InvalidOperationException(bva.epy.bMJ());

            // An existing instance is reused, which keeps a single server and the state bound to
            // it.
            s_server = s_server ?? new AnimationServer();
            service.AddServer(s_server);
            var active = service.GetActiveServerIds();
            if (!active.Contains(s_server.GetServerId()))
            {
                active.Add(s_server.GetServerId());
            }
            service.SetActiveServers(active);
            // Set last, so if AddServer or SetActiveServers throws, the next Attach retries the
            // full registration.
            s_registered = true;
        }
        private sealed class AnimationServer : IDirectContext3DServer
        {
            /// <summary>
            /// A fixed id shared by every instance. EnsureActive looks for it in the service's
            /// registered and active lists.
            /// </summary>
            private static readonly Guid ServerId = new Guid(bva.epy.bVB());

            /// <summary>
            /// Example: 50 000 triangles split into chunks at offsets 0, 21 000 and 42 000, with
            /// capacities 21 000, 21 000 and 8 000.
            /// </summary>
            private const int TrianglesPerChunk = 21000; // sized to the bounds below: 63 000 verts, 21 000 tris

            /// <summary>
            /// Bind, Present, Unbind, CameraFor and each Revit callback take this lock before
            /// touching any field below.
            /// </summary>
            private readonly object _gate = new object();

            /// One VertexBuffer/IndexBuffer pair holds at most 65 535 vertices, which in
            /// this pipeline is 21 845 triangles, so the static and the dynamic buffers
            /// are carved into chunks and each is flushed on its own.
            private sealed class Chunk
            {
                /// <summary>
                /// The index of this chunk's first triangle in the source FrameBuffer.
                /// </summary>
                public int TriOffset;
                /// <summary>
                /// The number of triangles the buffers were allocated for.
                /// </summary>
                public int TriCapacity;
                /// <summary>
                /// The number of triangles filled by the last Upload. Flush skips the chunk when
                /// this is 0.
                /// </summary>
                public int TriCount;
                public VertexBuffer Vertices;
                public IndexBuffer Indices;
                public VertexFormat Format;
                public EffectInstance Effect;

                /// <summary>
                /// If any resource is released or invalid, RenderScene discards and rebuilds the
                /// whole chunk list, not just this chunk.
                /// </summary>
                public bool Valid =>
                    Vertices != null && Vertices.IsValid() &&
                    Indices != null && Indices.IsValid() &&
                    Effect != null && Effect.IsValid() &&
                    Format != null && Format.IsValid();

                /// <summary>
                /// Each Dispose is wrapped on its own so one failure does not leave the others
                /// undisposed. The fields are nulled so Valid turns false.
                /// </summary>
                public void Dispose()
                {
                    try { Vertices?.Dispose(); } catch { }
                    try { Indices?.Dispose(); } catch { }
                    try { Format?.Dispose(); } catch { }
                    try { Effect?.Dispose(); } catch { }
                    Vertices = null;
                    Indices = null;
                    Format = null;
                    Effect = null;
                }
            }

            /// <summary>
            /// The bound renderer, compared by reference in Present, Unbind, CameraFor and
            /// CanExecute.
            /// </summary>
            private object _owner;
            private Document _doc;
            private ElementId _viewId;
            /// <summary>
            /// Indexed by each triangle's slot value in Upload.
            /// </summary>
            private ColorWithTransparency[] _colors;
            /// <summary>
            /// Held by reference from the layout, not copied. The static chunks are only
            /// re-uploaded when their GPU resources become invalid.
            /// </summary>
            private FrameBuffer _static;
            private List<Chunk> _staticChunks;
            /// <summary>
            /// Allocated on each Bind at the layout's worst-case size. Present copies into it, so
            /// the caller may reuse its own frame object.
            /// </summary>
            private FrameBuffer _dynamic;
            // Incremented by Present under the gate. The draw pass re-fills whenever it
            // sees a new number.
            private long _dynamicVersion;
            /// <summary>
            /// After Bind, version 0 with uploaded -1 means no frame has arrived. RenderScene
            /// uploads only when the version is above 0 and differs from this.
            /// </summary>
            private long _uploadedVersion = -1;
            private List<Chunk> _dynamicChunks;

            // The viewport geometry captured by the last RenderScene pass.
            private CameraSnapshot _camera;

            public void Bind(object owner, Document doc, ElementId viewId,
                (byte r, byte g, byte b)[] palette, SceneLayout layout)
            {
                lock (_gate)
                {
                    // The old chunks were sized for the previous layout. Releasing them makes the
                    // next RenderScene allocate chunks for the new sizes.
                    ReleaseGpu();
                    _owner = owner;
                    _doc = doc;
                    _viewId = viewId;
                    _colors = new ColorWithTransparency[palette.Length];
                    for (int i = 0; i < palette.Length; i++)
                    {
                        // The last argument is the transparency, and 0 gives opaque colours.
                        _colors[i] = new ColorWithTransparency(
                            palette[i].r, palette[i].g, palette[i].b, 0u);
                    }
                    _static = layout.Static;
                    _dynamic = new FrameBuffer(layout.DynamicTriangles);
                    _dynamicVersion = 0;
                    _uploadedVersion = -1;
                    // Cleared so that LastCamera returns null until Revit draws the new binding.
                    _camera = null;
                }
            }

            public void Present(object owner, FrameBuffer frame)
            {
                if (frame == null) return;
                lock (_gate)
                {
                    // Frames from a renderer that is no longer the owner are dropped.
                    if (owner != _owner || _dynamic == null) return;
                    // Larger frames are truncated. For example, with capacity 1 000 and a frame of
                    // 1 200 triangles, only the first 1 000 are kept.
                    int n = Math.Min(frame.TriangleCount, _dynamic.Capacity);
                    // There are 9 floats per triangle, three vertices times x, y and z, for both
                    // positions and normals.
                    Array.Copy(frame.Positions, _dynamic.Positions, n * 9);
                    Array.Copy(frame.Normals, _dynamic.Normals, n * 9);
                    Array.Copy(frame.TriangleSlots, _dynamic.TriangleSlots, n);
                    _dynamic.TriangleCount = n;
                    _dynamic.Time = frame.Time;
                    _dynamic.MinX = frame.MinX; _dynamic.MinY = frame.MinY; _dynamic.MinZ = frame.MinZ;
                    _dynamic.MaxX = frame.MaxX; _dynamic.MaxY = frame.MaxY; _dynamic.MaxZ = frame.MaxZ;
                    // Only the version changes here. GPU work happens solely inside Revit's draw
                    // pass, which compares this number with _uploadedVersion.
                    _dynamicVersion++;
                }
            }

            public void Unbind(object owner)
            {
                lock (_gate)
                {
                    // A null owner forces the unbind, whoever is bound.
                    if (owner != null && owner != _owner) return;
                    // The version counters are left as they are. Bind resets them.
                    ReleaseGpu();
                    _owner = null;
                    _doc = null;
                    _viewId = null;
                    _static = null;
                    _dynamic = null;
                    _camera = null;
                }
            }

            public CameraSnapshot CameraFor(object owner)
            {
                lock (_gate)
                    return owner == _owner ? _camera?.Clone() : null;
            }

            /// <summary>
            /// Callers already hold _gate.
            /// </summary>
            private void ReleaseGpu()
            {
                if (_staticChunks != null)
                    foreach (var c in _staticChunks) c.Dispose();
                if (_dynamicChunks != null)
                    foreach (var c in _dynamicChunks) c.Dispose();
                _staticChunks = null;
                _dynamicChunks = null;
            }

            // --- IDirectContext3DServer -------------------------------------------

            public Guid GetServerId() => ServerId;
            public ExternalServiceId GetServiceId() =>
                ExternalServices.BuiltInExternalServices.DirectContext3DService;
            public string GetName() => bva.epy.bVA();
            public string GetVendorId() => bva.epy.ow();
            public string GetDescription() => bva.epy.bVa();
            public string GetApplicationId() => string.Empty;
            public string GetSourceId() => string.Empty;
            public bool UsesHandles() => false;

            /// <summary>
            /// Drawn only in the opaque pass, which matches the zero-transparency palette.
            /// </summary>
            public bool UseInTransparentPass(View view) => false;

            public bool CanExecute(View view)
            {
                lock (_gate)
                {
                    try
                    {
                        // IsValidObject turns false once the bound document is closed.
                        if (_owner == null || _doc == null || !_doc.IsValidObject) return false;
                        // Only the bound view of the bound document is drawn.
                        if (view == null || view.Id != _viewId || !view.Document.Equals(_doc))
                            return false;
                        // Uses triangle counts, so a binding with an empty static buffer and no
                        // presented frame returns false and Revit skips the draw.
                        int n = (_static?.TriangleCount ?? 0) + (_dynamic?.TriangleCount ?? 0);
                        return n > 0;
                    }
                    catch { return false; }
                }
            }

            // Revit calls this from its own draw cycle, so the fields are read under
            // the same lock the other methods use.
            public Outline GetBoundingBox(View view)
            {
                lock (_gate)
                {
                    // The box starts inverted so the first buffer with bounds sets both corners.
                    // If neither buffer has bounds, minX stays above maxX and null is returned.
                    double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                    // Returns the union of both boxes. For example, static X from 0 to 10 and
                    // dynamic X from -2 to 5 give -2 to 10.
                    foreach (var fb in new[] { _static, _dynamic })
                    {
                        if (fb == null || !fb.HasBounds) continue;
                        minX = Math.Min(minX, fb.MinX); minY = Math.Min(minY, fb.MinY); minZ = Math.Min(minZ, fb.MinZ);
                        maxX = Math.Max(maxX, fb.MaxX); maxY = Math.Max(maxY, fb.MaxY); maxZ = Math.Max(maxZ, fb.MaxZ);
                    }
                    if (minX > maxX) return null;
                    return new Outline(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
                }
            }

            public void RenderScene(View view, DisplayStyle displayStyle)
            {
                try
                {
                    lock (_gate)
                    {
                        // The binding may have been removed between CanExecute and this pass.
                        if (_owner == null) return;
                        System.Threading.Interlocked.Increment(ref s_drawn);

                        // Capture the camera this pass draws with.
                        // GetCamera may return null.
                        CaptureCamera();

                        // The static buffer is unchanging and re-flushed every frame, so
                        // it is allocated once and re-filled only when its GPU resources
                        // are no longer valid.
                        if (_static != null && _static.TriangleCount > 0)
                        {
                            // The chunk count is fixed from TriangleCount when the chunks are
                            // allocated, and the static buffer is treated as unchanging.
                            if (_staticChunks == null ||
                                !_staticChunks.TrueForAll(c => c.Valid))
                            {
                                if (_staticChunks != null)
                                    foreach (var c in _staticChunks) c.Dispose();
                                _staticChunks = AllocateChunks(_static.TriangleCount);
                                foreach (var c in _staticChunks) Upload(c, _static);
                            }
                            Flush(_staticChunks);
                        }

                        // Chunks are sized by Capacity, not the current count, so any frame fits
                        // without reallocation. Chunks past the frame's end upload 0 triangles.
                        if (_dynamic != null && _dynamic.Capacity > 0)
                        {
                            if (_dynamicChunks == null ||
                                !_dynamicChunks.TrueForAll(c => c.Valid))
                            {
                                if (_dynamicChunks != null)
                                    foreach (var c in _dynamicChunks) c.Dispose();
                                _dynamicChunks = AllocateChunks(_dynamic.Capacity);
                                // New buffers are empty, so the current frame is forced to upload
                                // again even though its version is unchanged.
                                _uploadedVersion = -1;
                            }
                            // Version 0 means nothing has been presented since Bind.
                            if (_uploadedVersion != _dynamicVersion && _dynamicVersion > 0)
                            {
                                // Every chunk is refilled, including those left with a TriCount of
                                // 0.
                                foreach (var c in _dynamicChunks) Upload(c, _dynamic);
                                _uploadedVersion = _dynamicVersion;
                            }
                            // Once any frame has uploaded, it is flushed on every pass even
                            // without new frames, so the last frame stays on screen.
                            if (_uploadedVersion > 0)
                                Flush(_dynamicChunks);
                        }
                    }
                }
                catch (Exception)
                {
                    // If anything goes wrong inside the Revit draw context, the
                    // graphics resources are released so they are rebuilt next pass.
                    lock (_gate)
                    {
                        // The next pass reallocates both chunk lists and uploads the dynamic frame
                        // again.
                        ReleaseGpu();
                        _uploadedVersion = -1;
                    }
                }
            }

            private void CaptureCamera()
            {
                try
                {
                    // DrawContext is only usable during a draw pass, and CaptureCamera is only
                    // called from RenderScene.
                    var cam = DrawContext.GetCamera();
                    // A null camera keeps the previous snapshot.
                    if (cam == null) return;
                    var rect = DrawContext.GetViewRectangle();
                    // Math.Abs makes the pixel size independent of the rectangle's orientation.
                    _camera = new CameraSnapshot
                    {
                        Eye = RevitGeometryReader.ToVec(cam.EyePosition),
                        Forward = RevitGeometryReader.ToVec(cam.ViewDirection)
                            .Normalized(Vec3.UnitY),
                        Up = RevitGeometryReader.ToVec(cam.UpDirection)
                            .Normalized(Vec3.UnitZ),
                        Perspective = cam.ProjectionMethod == ProjectionMethod.Perspective,
                        HorizontalExtent = cam.HorizontalExtent,
                        VerticalExtent = cam.VerticalExtent,
                        HorizontalOffset = cam.HorizontalOffset,
                        VerticalOffset = cam.VerticalOffset,
                        TargetDistance = cam.TargetDistance,
                        NearDistance = cam.NearDistance,
                        ViewPixelWidth = Math.Abs(rect.Right - rect.Left),
                        ViewPixelHeight = Math.Abs(rect.Bottom - rect.Top),
                    };
                }
                catch { }
            }

            private static List<Chunk> AllocateChunks(int triangles)
            {
                var list = new List<Chunk>();
                // Each step takes at most TrianglesPerChunk triangles, and the last chunk takes
                // the remainder.
                for (int start = 0; start < triangles; start += TrianglesPerChunk)
                {
                    int count = Math.Min(TrianglesPerChunk, triangles - start);
                    var c = new Chunk { TriOffset = start, TriCapacity = count };
                    c.Vertices = new VertexBuffer(
                        VertexPositionNormalColored.GetSizeInFloats() * count * 3);
                    c.Indices = new IndexBuffer(IndexTriangle.GetSizeInShortInts() * count);
                    // Filled once at allocation. Triangle t uses vertices 3t, 3t+1 and 3t+2, so
                    // the same indices serve every later upload and only the vertices change.
                    c.Indices.Map(IndexTriangle.GetSizeInShortInts() * count);
                    var ist = c.Indices.GetIndexStreamTriangle();
                    for (int t = 0; t < count; t++)
                        ist.AddTriangle(new IndexTriangle(t * 3, t * 3 + 1, t * 3 + 2));
                    c.Indices.Unmap();

                    // The format and effect match the VertexPositionNormalColored vertices that
                    // Upload writes.
                    c.Format = new VertexFormat(VertexFormatBits.PositionNormalColored);
                    c.Effect = new EffectInstance(VertexFormatBits.PositionNormalColored);
                    list.Add(c);
                }
                return list;
            }

            /// Uploads the part of the source buffer this chunk owns, colouring each
            /// triangle from the palette entry of its slot.
            private void Upload(Chunk c, FrameBuffer src)
            {
                // Example: with offset 21 000 and capacity 21 000, a source of 30 000 triangles
                // gives 9 000, and a source of 15 000 gives a negative value clamped to 0.
                int n = Math.Max(0, Math.Min(c.TriCapacity, src.TriangleCount - c.TriOffset));
                c.TriCount = n;
                if (n == 0) return;

                // Maps room for exactly n triangles, three vertices each.
                c.Vertices.Map(VertexPositionNormalColored.GetSizeInFloats() * n * 3);
                var vs = c.Vertices.GetVertexStreamPositionNormalColored();
                float[] P = src.Positions, N = src.Normals;
                for (int t = 0; t < n; t++)
                {
                    int srcTri = c.TriOffset + t;
                    // The triangle's slot value selects its palette colour, and all three vertices
                    // share it.
                    var rgb = _colors[src.TriangleSlots[srcTri]];
                    // The triangle's start within Positions and Normals, at 9 floats per triangle.
                    int b = srcTri * 9;
                    for (int v = 0; v < 3; v++)
                    {
                        int off = b + v * 3;
                        vs.AddVertex(new VertexPositionNormalColored(
                            new XYZ(P[off], P[off + 1], P[off + 2]),
                            new XYZ(N[off], N[off + 1], N[off + 2]),
                            rgb));
                    }
                }
                c.Vertices.Unmap();
            }

            private static void Flush(List<Chunk> chunks)
            {
                foreach (var c in chunks)
                {
                    // Chunks left empty by the last Upload are skipped.
                    if (c.TriCount == 0) continue;
                    // The vertex and index counts are TriCount times 3, drawn as TriCount
                    // triangles from index 0 of this chunk's own buffers.
                    DrawContext.FlushBuffer(
                        c.Vertices, c.TriCount * 3,
                        c.Indices, c.TriCount * 3,
                        c.Format, c.Effect,
                        PrimitiveType.TriangleList,
                        0, c.TriCount);
                }
            }
        }
    }
}
