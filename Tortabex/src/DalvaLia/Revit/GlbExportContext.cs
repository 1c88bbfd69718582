/*
 * Builds a glTF scene from Revit's custom-export walk. Revit calls the IExportContext callbacks,
 * which keep a stack of accumulated instance and link transforms and a stack of source documents.
 * Each polymesh becomes triangles with transformed positions, normals and rescaled texture
 * coordinates. Triangles go into one merged mesh, or into a fresh mesh per element when
 * SplitByElement is set, and materials are shared through a colour or bitmap key. BuildScene is
 * meant for after the walk: it optionally recentres the model and, in split mode, names each
 * element node and attaches its properties. UvDiagnostics reports the coordinate ranges gathered
 * along the way.
 */
namespace DalvaLia.Revit
{
    public sealed class GlbExportContext : Autodesk.Revit.DB.IExportContext
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly GlbExportSettings _settings;
        /// <summary>
        /// Element filter. Null means every element is exported, and an empty include collection
        /// also gives null.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> _include;
        private readonly System.Func<bool> _isCancelled;
        private readonly System.Action<string> _report;
        /// <summary>
        /// Materials keyed by "bmp:…", "col:…" or "none", so matching colours or bitmap/scale pairs
        /// reuse one builder; MaterialCount counts these distinct keys.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, SharpGLTF.Materials.MaterialBuilder> _materials =
            new System.Collections.Generic.Dictionary<string, SharpGLTF.Materials.MaterialBuilder>();
        /// <summary>
        /// Resolved textures keyed by material id. Cleared whenever a link is entered or left,
        /// because ids from different documents would clash in one cache.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, ResolvedTexture> _textureCache =
            new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, ResolvedTexture>();
        /// <summary>
        /// Accumulated world transforms. The bottom entry is identity and Pop never removes it, so
        /// Peek always has a value.
        /// </summary>
        private readonly System.Collections.Generic.Stack<Autodesk.Revit.DB.Transform> _transforms =
            new System.Collections.Generic.Stack<Autodesk.Revit.DB.Transform>();
        /// <summary>
        /// Documents being walked, with the root at the bottom; the top is the document whose
        /// material and element ids are currently arriving.
        /// </summary>
        private readonly System.Collections.Generic.Stack<Autodesk.Revit.DB.Document> _documents =
            new System.Collections.Generic.Stack<Autodesk.Revit.DB.Document>();
        /// <summary>
        /// Maps each per-element mesh builder, by reference, to the document that was active when
        /// its element began, so names and properties can later be read from the right link
        /// document.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<object, Autodesk.Revit.DB.Document> _meshDocuments =
            new System.Collections.Generic.Dictionary<object, Autodesk.Revit.DB.Document>();
        /// <summary>
        /// Set per mesh inside BuildScene just before NameFor and PropertiesFor; both fall back to
        /// the host document while it is null.
        /// </summary>
        private Autodesk.Revit.DB.Document _lookupDoc;
        /// <summary>
        /// Receives every triangle unless split mode swaps a per-element mesh in as the target.
        /// </summary>
        private readonly SharpGLTF.Geometry.MeshBuilder<
            SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
            SharpGLTF.Geometry.VertexTypes.VertexTexture1,
            SharpGLTF.Geometry.VertexTypes.VertexEmpty> _merged =
            new SharpGLTF.Geometry.MeshBuilder<
                SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
                SharpGLTF.Geometry.VertexTypes.VertexTexture1,
                SharpGLTF.Geometry.VertexTypes.VertexEmpty>("GlbModel");
        /// <summary>
        /// Per-element meshes in visit order, paired with their element ids; only filled in split
        /// mode.
        /// </summary>
        private readonly System.Collections.Generic.List<System.ValueTuple<
            SharpGLTF.Geometry.MeshBuilder<
                SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
                SharpGLTF.Geometry.VertexTypes.VertexTexture1,
                SharpGLTF.Geometry.VertexTypes.VertexEmpty>,
            Autodesk.Revit.DB.ElementId>> _elementMeshes =
            new System.Collections.Generic.List<System.ValueTuple<
                SharpGLTF.Geometry.MeshBuilder<
                    SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
                    SharpGLTF.Geometry.VertexTypes.VertexTexture1,
                    SharpGLTF.Geometry.VertexTypes.VertexEmpty>,
                Autodesk.Revit.DB.ElementId>>();

        private static readonly ResolvedTexture EmptyTexture = new ResolvedTexture();

        /// <summary>
        /// Target mesh for OnPolymesh: either _merged or the mesh of the element currently open.
        /// </summary>
        private SharpGLTF.Geometry.MeshBuilder<
            SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
            SharpGLTF.Geometry.VertexTypes.VertexTexture1,
            SharpGLTF.Geometry.VertexTypes.VertexEmpty> _currentMesh;
        /// <summary>
        /// Material chosen by the latest OnMaterial. While it is null, OnPolymesh uses the neutral
        /// material.
        /// </summary>
        private SharpGLTF.Materials.MaterialBuilder _currentMaterial;
        /// <summary>
        /// Texture paired with _currentMaterial; UvAt reads its scale, offset and angle.
        /// </summary>
        private ResolvedTexture _currentTexture = EmptyTexture;
        public int TriangleCount { get; private set; }
        public int MaterialCount
        {
            get{ return _materials.Count; }
        }
        public int ElementCount
        {
            get{ return _elementsExported; }
        }
        public int TexturedMaterialCount
        {
            get{ return _texturedMaterials; }
        }
        private Autodesk.Revit.DB.ElementId _currentElementId = Autodesk.Revit.DB.ElementId.InvalidElementId;
        private int _elementsExported;
        private int _texturedMaterials;
        /// <summary>
        /// Running extremes of the feet-scaled UVs and of the final exported UVs, seeded with
        /// opposite extremes so the first sample sets both ends.
        /// </summary>
        private double _rawUMin = double.MaxValue;
        private double _rawUMax = double.MinValue;
        private double _rawVMin = double.MaxValue;
        private double _rawVMax = double.MinValue;
        private double _outUMin = double.MaxValue;
        private double _outUMax = double.MinValue;
        private double _outVMin = double.MaxValue;
        private double _outVMax = double.MinValue;
        /// <summary>
        /// Tile sizes from the most recent UvAt call only, shown in the diagnostics.
        /// </summary>
        private double _lastTileU = 1.0;
        private double _lastTileV = 1.0;
        /// <summary>
        /// Polymeshes seen without and with a UV array.
        /// </summary>
        private int _meshesWithoutUvs;
        private int _meshesWithUvs;
        /// <summary>Shows the range of texture coordinates actually exported, before and after the user's scale, offset, rotation and so on,
        /// so the difference between "the mapping is broken" and "the mapping is correct but is showing you exactly one bitmap-tile" can be seen rather than guessed.</summary>
        public string UvDiagnostics()
        {
            // Returns an empty report when no polymesh carried UVs, since the ranges would still
            // hold their seed values.
            if (_meshesWithUvs == 0) return "";

            double spanU = _rawUMax - _rawUMin;
            double spanV = _rawVMax - _rawVMin;
            double outSpanU = _outUMax - _outUMin;
            double outSpanV = _outVMax - _outVMin;

            var sb = new System.Text.StringBuilder();
            // First block: range and span of the UVs after multiplying by each polymesh's measured
            // feet-per-unit density, before tiling.
            sb.AppendLine(
                $"مسافت مختصات بافت (پس از حرکت ملکی و قبل از ضربدر مقیاس داخل فایل GLB)\n  U: از {_rawUMin:0.########} تا {_rawUMax:0.########}   دهانه = {spanU:0.########} ft\n" +
                $"  V: از {_rawVMin:0.########} تا {_rawVMax:0.########}   دهانه = {spanV:0.########} ft");
            // Second block: range and span of the coordinates actually written, after tiling,
            // offsets, rotation and flip.
            sb.AppendLine(
                $"مختصاتی که خود بافت واقعاً داخل فایل دریافت می‌کند (بعد از مقیاس، انتقال و چرخش تو)\n  U: از {_outUMin:0.########} تا {_outUMax:0.########}   دهانه = {outSpanU:0.########}\n" +
                $"  V: از {_outVMin:0.########} تا {_outVMax:0.########}   دهانه = {outSpanV:0.########}");
            // Tile sizes shown are the last ones computed, not an average over all meshes.
            sb.AppendLine($"یکنواخت‌سازی چیدمان کاشی: {_lastTileU:0.########} فوت در واحد U و {_lastTileV:0.########} فوت در واحد V");

            // The count of meshes without UVs is only mentioned when it is non-zero.
            if (_meshesWithoutUvs > 0)
                sb.AppendLine($"{_meshesWithoutUvs:N0} مش، مختصات بافت صریح نداشتند و فقط بر پایهٔ نگاشت طبیعی زمینه گسترده شده‌اند.");

            // Both output spans under 0.01 mean every vertex landed on nearly the same texture
            // point. Either span over 500 gets a different note about units instead. At most one
            // of the two notes is appended.
            if (outSpanU < 0.01 && outSpanV < 0.01)
            {
                sb.AppendLine();
                sb.Append("تمام probe روی مختصات تقریباً یکسانی افتاده‌اند و این یعنی بافت روی کاشی‌هایی که این سطوح معرفی می‌کنند (قاب کرکره، نمای روشن فلزی، سقف فلزی) اصلاً مختصات بافت که تفکیک داشته باشند ندارند - و این واقعاً بافتی با الگوی راه‌راه است که الگوی نگاشت همسطح Revit طبق نظم عمودی طبیعی روی آن قرار می‌گیرد و بین لبه‌های بالا و پایین همان رنج را ساخته، نه کاشی یکنواختی که توسط مسافت کار می‌شود. پیکربندی فایل خروجی تغییری در این مورد نمی‌دهد؛ araison باید در خود Revit عوض شود.");
            }
            else if (outSpanU > 500 || outSpanV > 500)
            {
                sb.AppendLine();
                sb.Append("دهانهٔ خیلی بزرگ مختصات بافت معمولاً یعنی همچنان باید متر و میلی‌متر اشتباه گرفته شده باشند - اگر خودکار تشخیص داده نشد، یک مقدار قطعی در «تطبیق با واحد Revit» بگذار.");
            }

            return sb.ToString();
        }
        public GlbExportContext(
            Autodesk.Revit.DB.Document doc,
            GlbExportSettings settings,
            System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> include,
            System.Func<bool> isCancelled,
            System.Action<string> report)
        {
            // Only the document is required. A null settings object falls back to defaults, and
            // null callbacks become no-ops that never cancel and report nothing.
            _doc = doc ?? throw new System.ArgumentNullException("doc");
            _settings = settings ?? new GlbExportSettings();
            _isCancelled = isCancelled ?? (() => false);
            _report = report ?? (_ => {});
            // A null or empty include list turns filtering off rather than excluding everything.
            _include = include != null && include.Count > 0
                ? new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>(include)
                : null;
            // This starting state is needed because OnElementBegin, the link callbacks and
            // OnPolymesh peek these stacks before anything else has pushed.
            _currentMesh = _merged;
            _transforms.Push(Autodesk.Revit.DB.Transform.Identity);
            _documents.Push(_doc);
        }
        public bool Start()
        {
            _report("Building the model…");
            return true;
        }
        public void Finish()
        {
            _report(string.Format("Built {0:N0} triangles from {1:N0} elements.", TriangleCount, _elementsExported));
        }
        public bool IsCanceled()
        {
            return _isCancelled();
        }
        public Autodesk.Revit.DB.RenderNodeAction OnViewBegin(Autodesk.Revit.DB.ViewNode node)
        {
            // Tessellation detail for the walk comes from the Detail setting, cast to its integer
            // value.
            node.LevelOfDetail = (int)_settings.Detail;
            return Autodesk.Revit.DB.RenderNodeAction.Proceed;
        }
        public void OnViewEnd(Autodesk.Revit.DB.ElementId elementId)
        {}
        public Autodesk.Revit.DB.RenderNodeAction OnElementBegin(Autodesk.Revit.DB.ElementId elementId)
        {
            // Cancelled or filtered-out elements are skipped before counting, so ElementCount only
            // covers elements that are actually walked.
            if (_isCancelled())
                return Autodesk.Revit.DB.RenderNodeAction.Skip;
            if (_include != null && !_include.Contains(elementId))
                return Autodesk.Revit.DB.RenderNodeAction.Skip;
            _elementsExported++;
            _currentElementId = elementId;
            if (_settings.SplitByElement)
            {
                // One named mesh and node per element, so glTF consumers can pick pieces apart and the
                // embedded property data can be matched back to something.
                _currentMesh = new SharpGLTF.Geometry.MeshBuilder<
                    SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
                    SharpGLTF.Geometry.VertexTypes.VertexTexture1,
                    SharpGLTF.Geometry.VertexTypes.VertexEmpty>("element_" + elementId.ToString());
                _elementMeshes.Add(((
                    SharpGLTF.Geometry.MeshBuilder<
                        SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
                        SharpGLTF.Geometry.VertexTypes.VertexTexture1,
                        SharpGLTF.Geometry.VertexTypes.VertexEmpty>)_currentMesh, elementId));
                // Recorded here because BuildScene runs after the walk, when the documents stack
                // has returned to the root.
                _meshDocuments[_currentMesh] = _documents.Peek();
            }
            // Progress is reported every 25 exported elements, e.g. at 25, 50 and 75.
            if (_elementsExported % 25 == 0)
                _report(string.Format("…elements {0:N0}", _elementsExported));
            return Autodesk.Revit.DB.RenderNodeAction.Proceed;
        }
        public void OnElementEnd(Autodesk.Revit.DB.ElementId elementId)
        {
            // Restores the merged mesh as the target between elements.
            if (_settings.SplitByElement)
                _currentMesh = _merged;
            _currentElementId = Autodesk.Revit.DB.ElementId.InvalidElementId;
        }
        public Autodesk.Revit.DB.RenderNodeAction OnInstanceBegin(Autodesk.Revit.DB.InstanceNode node)
        {
            // Instance transforms compose with the parent's, so geometry in nested instances ends
            // up in host coordinates.
            Push(node.GetTransform());
            return Autodesk.Revit.DB.RenderNodeAction.Proceed;
        }
        public void OnInstanceEnd(Autodesk.Revit.DB.InstanceNode node)
        {
            Pop();
        }
        public Autodesk.Revit.DB.RenderNodeAction OnLinkBegin(Autodesk.Revit.DB.LinkNode node)
        {
            // A skipped link pushes nothing, which is why OnLinkEnd checks the same setting before
            // popping.
            if (!_settings.IncludeLinks)
                return Autodesk.Revit.DB.RenderNodeAction.Skip;
            Push(node.GetTransform());
            // The link's document becomes the source for texture resolution, and the cache is
            // cleared because material ids only mean something inside their own document.
            _documents.Push(node.GetDocument());
            _textureCache.Clear();
            return Autodesk.Revit.DB.RenderNodeAction.Proceed;
        }
        public void OnLinkEnd(Autodesk.Revit.DB.LinkNode node)
        {
            if (_settings.IncludeLinks)
            {
                Pop();
                // The guard keeps the host document at the bottom even if ends outnumber begins.
                if (_documents.Count > 1)
                    _documents.Pop();
                _textureCache.Clear();
            }
        }
        private void Push(Autodesk.Revit.DB.Transform transform)
        {
            // The new top is parent times child, so a point is placed by the child transform first
            // and then by the parent. A null transform repeats the current one, which keeps the
            // matching Pop balanced.
            var current = _transforms.Peek();
            _transforms.Push(transform == null ? current : current.Multiply(transform));
        }
        private void Pop()
        {
            // The identity base is never popped.
            if (_transforms.Count > 1)
                _transforms.Pop();
        }
        public void OnMaterial(Autodesk.Revit.DB.MaterialNode node)
        {
            // Resolve also sets _currentTexture, so material and texture always change together.
            _currentMaterial = Resolve(node);
        }
        private SharpGLTF.Materials.MaterialBuilder Resolve(Autodesk.Revit.DB.MaterialNode node)
        {
            // With materials turned off, every node maps to the one neutral grey and textures are
            // dropped.
            if (_settings.MaterialMode == GlbMaterialMode.None)
            {
                _currentTexture = EmptyTexture;
                return Neutral();
            }
            var colour = node.Color;
            // Light grey (200,200,200) is used when the node has no valid colour.
            byte r = 200, g = 200, b = 200;
            if (colour != null && colour.IsValid)
            {
                r = colour.Red;
                g = colour.Green;
                b = colour.Blue;
            }
            // Transparency is inverted to alpha and clamped to [0,1]; transparency 0.25 gives
            // alpha 0.75.
            float alpha = (float)System.Math.Max(0, System.Math.Min(1, 1.0 - node.Transparency));
            bool useTextures = _settings.MaterialMode == GlbMaterialMode.ColoursAndTextures;
            var texture = useTextures ? ResolveTexture(node.MaterialId) : EmptyTexture;
            _currentTexture = texture;
            // Bitmap materials are keyed on the lower-cased path plus round-trip scales, so colour
            // and alpha don't separate them. Flat materials are keyed on RGB plus alpha in 0–255,
            // e.g. "col:200,200,200,191" for alpha 0.75.
            string key = texture.HasBitmap
                ? "bmp:" + texture.BitmapPath.ToLowerInvariant() + ":" + texture.ScaleU.ToString("R") + ":" + texture.ScaleV.ToString("R")
                : "col:" + r + "," + g + "," + b + "," + (int)(alpha * 255);
            SharpGLTF.Materials.MaterialBuilder existing;
            if (_materials.TryGetValue(key, out existing))
                return existing;
            // Names run m0, m1, … from the current count; every material is double-sided, metallic
            // 0 and roughness 0.5.
            var material = new SharpGLTF.Materials.MaterialBuilder("m" + _materials.Count).WithDoubleSide(true);
            material.WithMetallicRoughnessShader();
            material.WithMetallicRoughness(0f, 0.5f);
            bool textured = false;
            if (texture.HasBitmap)
            {
                try
                {
                    material.WithChannelImage(SharpGLTF.Materials.KnownChannel.BaseColor, texture.BitmapPath);
                    // The whole repeat is already in the coordinates (see UvAt), so the sampler
                    // just wraps. Repeat and linear mip filtering are what keeps the pattern from
                    // shimmering off-axis.
                    material.UseChannel(SharpGLTF.Materials.KnownChannel.BaseColor).Texture
                        .WithSampler(
                            SharpGLTF.Schema2.TextureWrapMode.REPEAT,
                            SharpGLTF.Schema2.TextureWrapMode.REPEAT,
                            SharpGLTF.Schema2.TextureMipMapFilter.LINEAR_MIPMAP_LINEAR,
                            SharpGLTF.Schema2.TextureInterpolationFilter.LINEAR);
                    textured = true;
                    // Counted only once the image has been attached and the sampler set without an
                    // exception.
                    _texturedMaterials++;
                }
                catch (System.Exception)
                {
                    // Unreadable or unsupported image: fall back to the flat colour rather than
                    // aborting the whole export over one bad texture.
                }
            }
            // Textured materials keep the builder's default base colour; the others get the node
            // colour converted to linear, with alpha.
            if (!textured)
                material.WithBaseColor(new System.Numerics.Vector4(
                    SrgbToLinear(r), SrgbToLinear(g), SrgbToLinear(b), alpha));
            // Any transparency switches to blend mode; fully opaque materials keep the default
            // mode.
            if (alpha < 1f)
                material.WithAlpha(SharpGLTF.Materials.AlphaMode.BLEND, 0.5f);
            _materials[key] = material;
            return material;
        }
        private ResolvedTexture ResolveTexture(Autodesk.Revit.DB.ElementId materialId)
        {
            // A missing or invalid material id resolves to the shared empty texture without adding
            // a cache entry.
            if (materialId == null || materialId == Autodesk.Revit.DB.ElementId.InvalidElementId)
                return EmptyTexture;
            ResolvedTexture cached;
            if (_textureCache.TryGetValue(materialId, out cached))
                return cached;
            // Resolved against the document on top of the stack, i.e. the link currently being
            // walked.
            var resolved = RevitTextureResolver.Resolve(_documents.Peek(), materialId);
            _textureCache[materialId] = resolved;
            return resolved;
        }
        private SharpGLTF.Materials.MaterialBuilder Neutral()
        {
            SharpGLTF.Materials.MaterialBuilder existing;
            // Stored under "none", which cannot collide with the "bmp:" or "col:" keys, so this
            // material is built only once.
            if (_materials.TryGetValue("none", out existing))
                return existing;
            var material = new SharpGLTF.Materials.MaterialBuilder("default").WithDoubleSide(true);
            material.WithMetallicRoughnessShader();
            material.WithMetallicRoughness(0f, 0.5f);
            material.WithBaseColor(new System.Numerics.Vector4(0.72f, 0.72f, 0.72f, 1f));
            _materials["none"] = material;
            return material;
        }
        /// <summary>
        /// Revit colours are sRGB while glTF wants linear RGB; treating the bytes as already-linear
        /// is what makes this kind of export look washed-out and painty instead of dull-but-accurate.
        /// </summary>
        private static float SrgbToLinear(byte channel)
        {
            // Standard sRGB decode. For example, 128 → 0.502 → ((0.502+0.055)/1.055)^2.4 ≈ 0.216,
            // while 10 → 0.039 falls in the linear segment and gives about 0.003.
            double value = channel / 255.0;
            return (float)(value <= 0.04045
                ? value / 12.92
                : System.Math.Pow((value + 0.055) / 1.055, 2.4));
        }
        public void OnPolymesh(Autodesk.Revit.DB.PolymeshTopology polymesh)
        {
            if (_isCancelled())
                return;
            var material = _currentMaterial ?? Neutral();
            // One triangle primitive per material within the current mesh; later polymeshes with
            // the same material append to that same primitive.
            var primitive = _currentMesh.UsePrimitive(material, 3);
            var transform = _transforms.Peek();
            var points = polymesh.GetPoints();
            var normals = polymesh.GetNormals();
            var uvs = polymesh.GetUVs();
            var texture = _currentTexture ?? EmptyTexture;
            var distribution = polymesh.DistributionOfNormals;
            if (uvs == null || uvs.Count == 0)
                _meshesWithoutUvs++;
            else
                _meshesWithUvs++;
            // Density is measured once per polymesh and applied to every vertex in it.
            var scale = MeasureUvDensity(polymesh, points, uvs);
            double feetPerU = scale.Item1;
            double feetPerV = scale.Item2;
            var facets = polymesh.GetFacets();
            int normalIndex = 0;
            foreach (var facet in facets)
            {
                // Positions are taken to world space here; ToGltf later applies the unit scale and
                // axis swap.
                var p1 = transform.OfPoint(points[facet.V1]);
                var p2 = transform.OfPoint(points[facet.V2]);
                var p3 = transform.OfPoint(points[facet.V3]);
                Autodesk.Revit.DB.XYZ n1, n2, n3;
                // With normals off, every vertex gets +Z before conversion, which becomes +Y when
                // FlipYz is on.
                if (!_settings.ExportNormals)
                    n1 = n2 = n3 = Autodesk.Revit.DB.XYZ.BasisZ;
                else if (distribution == Autodesk.Revit.DB.DistributionOfNormals.OnePerFace)
                {
                    // For OnePerFace, the single normal applies to every facet of the polymesh.
                    var n = normals.Count > 0 ? normals[0] : Autodesk.Revit.DB.XYZ.BasisZ;
                    n1 = n2 = n3 = transform.OfVector(n);
                }
                else if (distribution == Autodesk.Revit.DB.DistributionOfNormals.OnEachFacet)
                {
                    // normalIndex follows facet order, so facet k takes normal k.
                    var n = normals.Count > normalIndex ? normals[normalIndex] : Autodesk.Revit.DB.XYZ.BasisZ;
                    n1 = n2 = n3 = transform.OfVector(n);
                }
                else
                {
                    // Any other distribution is treated as per-point normals, indexed by vertex
                    // number like the points.
                    n1 = transform.OfVector(NormalAt(normals, facet.V1));
                    n2 = transform.OfVector(NormalAt(normals, facet.V2));
                    n3 = transform.OfVector(NormalAt(normals, facet.V3));
                }
                primitive.AddTriangle(
                    Vertex(p1, n1, UvAt(uvs, facet.V1, texture, feetPerU, feetPerV)),
                    Vertex(p2, n2, UvAt(uvs, facet.V2, texture, feetPerU, feetPerV)),
                    Vertex(p3, n3, UvAt(uvs, facet.V3, texture, feetPerU, feetPerV)));
                TriangleCount++;
                normalIndex++;
            }
        }
        private static Autodesk.Revit.DB.XYZ NormalAt(System.Collections.Generic.IList<Autodesk.Revit.DB.XYZ> normals, int index)
        {
            // A missing normal falls back to +Z.
            if (normals == null || index >= normals.Count)
                return Autodesk.Revit.DB.XYZ.BasisZ;
            return normals[index];
        }
        /// <summary>
        /// The average number of feet that cross the bitmap for one unit of U and V in turn,
        /// computed from the actual geometry and coordinates of this polymesh.
        /// </summary>
        /// <remarks>
        /// Measured per-triangle and then averaged by area.
        /// </remarks>
        private static System.ValueTuple<double, double> MeasureUvDensity(
            Autodesk.Revit.DB.PolymeshTopology polymesh,
            System.Collections.Generic.IList<Autodesk.Revit.DB.XYZ> points,
            System.Collections.Generic.IList<Autodesk.Revit.DB.UV> uvs)
        {
            // Without UVs the density is 1 on both axes, which leaves coordinates unscaled.
            if (uvs == null || uvs.Count == 0)
                return new System.ValueTuple<double, double>(1.0, 1.0);
            double sumU = 0.0, sumV = 0.0, totalArea = 0.0;
            foreach (var facet in polymesh.GetFacets())
            {
                // Facets that reference vertices beyond the UV array are ignored.
                if (facet.V1 >= uvs.Count || facet.V2 >= uvs.Count || facet.V3 >= uvs.Count)
                    continue;
                var e1 = points[facet.V2] - points[facet.V1];
                var e2 = points[facet.V3] - points[facet.V1];
                double du1 = uvs[facet.V2].U - uvs[facet.V1].U, dv1 = uvs[facet.V2].V - uvs[facet.V1].V;
                double du2 = uvs[facet.V3].U - uvs[facet.V1].U, dv2 = uvs[facet.V3].V - uvs[facet.V1].V;
                // A near-zero determinant means the triangle's UV deltas are parallel, so no
                // tangent can be solved.
                double det = du1 * dv2 - du2 * dv1;
                if (System.Math.Abs(det) < 1e-12)
                    continue;
                // Solves e1 = du1·Tu + dv1·Tv and e2 = du2·Tu + dv2·Tv for the world-space
                // derivatives Tu and Tv; their lengths are feet per UV unit. Edges (2,0,0) and
                // (0,3,0) with UV deltas (1,0) and (0,1) give det 1, Tu=(2,0,0) and Tv=(0,3,0), so
                // 2 ft and 3 ft.
                var tangentU = (e1 * dv2 - e2 * dv1) * (1.0 / det);
                var tangentV = (e2 * du1 - e1 * du2) * (1.0 / det);
                // The cross-product length is twice the triangle area; that factor cancels in the
                // weighted mean.
                double area = e1.CrossProduct(e2).GetLength();
                if (area < 1e-12)
                    continue;
                sumU += tangentU.GetLength() * area;
                sumV += tangentV.GetLength() * area;
                totalArea += area;
            }
            if (totalArea < 1e-12)
                return new System.ValueTuple<double, double>(1.0, 1.0);
            double meanU = sumU / totalArea;
            double meanV = sumV / totalArea;
            // A degenerate or NaN mean falls back to 1.
            if (meanU < 1e-9 || double.IsNaN(meanU)) meanU = 1.0;
            if (meanV < 1e-9 || double.IsNaN(meanV)) meanV = 1.0;
            return new System.ValueTuple<double, double>(meanU, meanV);
        }
        /// <summary>
        /// Returns a UV whose every unit is one whole repeat of the texture image (across both
        /// axes); the element's own coordinates are re-expressed in those normalised terms.
        /// </summary>
        private System.Numerics.Vector2 UvAt(System.Collections.Generic.IList<Autodesk.Revit.DB.UV> uvs, int index, ResolvedTexture texture, double feetPerU, double feetPerV)
        {
            // Vertices without a UV get (0,0) and are left out of the ranges.
            if (uvs == null || index >= uvs.Count)
                return System.Numerics.Vector2.Zero;
            var raw = uvs[index];
            // Raw UV times the polymesh's measured density; U 3 at 2 ft per unit gives 6.
            var actual=new Autodesk.Revit.DB.UV(raw.U*feetPerU, raw.V*feetPerV);
            if (actual.U < _rawUMin) _rawUMin = actual.U;
            if (actual.U > _rawUMax) _rawUMax = actual.U;
            if (actual.V < _rawVMin) _rawVMin = actual.V;
            if (actual.V > _rawVMax) _rawVMax = actual.V;
            // Tile size in feet: the setting itself when overriding, otherwise the texture's own
            // scale times the setting.
            double tileU = _settings.UvOverrideScale ? _settings.UvScaleU : texture.ScaleU * _settings.UvScaleU;
            double tileV = _settings.UvOverrideScale ? _settings.UvScaleV : texture.ScaleV * _settings.UvScaleV;
            // Non-positive tile sizes are replaced with 1.
            if (tileU <= 0) tileU = 1;
            if (tileV <= 0) tileV = 1;
            if (_settings.UvSquareTiles)
                tileV = tileU;
            _lastTileU = tileU;
            _lastTileV = tileV;
            // Repeats per foot; 6 ft with a 2 ft tile gives 3 repeats.
            double repeatU = 1.0 / tileU, repeatV = 1.0 / tileV;
            // Texture angle plus user rotation, converted to radians.
            double angle = (texture.AngleDegrees + _settings.UvRotationDegrees) * System.Math.PI / 180.0;
            double cos = System.Math.Cos(angle), sin = System.Math.Sin(angle);
            // Offsets are added in feet, before tiling and rotation.
            double shiftedU = actual.U + texture.OffsetU + _settings.UvOffsetU;
            double shiftedV = actual.V + texture.OffsetV + _settings.UvOffsetV;
            // At 0° this reduces to u = shiftedU/tileU. At 90°, u = shiftedV/tileU and v =
            // -shiftedU/tileV.
            double u = (cos * repeatU * shiftedU) + (sin * repeatU * shiftedV);
            double v = -(sin * repeatV * shiftedU) + (cos * repeatV * shiftedV);
            // The flip negates V after rotation.
            if (_settings.UvFlipV) v = -v;

            if (u < _outUMin) _outUMin = u;
            if (u > _outUMax) _outUMax = u;
            if (v < _outVMin) _outVMin = v;
            if (v > _outVMax) _outVMax = v;
            return new System.Numerics.Vector2((float)u, (float)v);
        }
        private SharpGLTF.Geometry.VertexBuilder<
            SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
            SharpGLTF.Geometry.VertexTypes.VertexTexture1,
            SharpGLTF.Geometry.VertexTypes.VertexEmpty> Vertex(Autodesk.Revit.DB.XYZ position, Autodesk.Revit.DB.XYZ normal, System.Numerics.Vector2 uv)
        {
            var p = ToGltf(position);
            var n = ToGltfDirection(normal);
            // A zero-length normal is replaced by +Y in glTF space, so Normalize is never given a
            // zero vector.
            if (n.LengthSquared()<1e-12f) n=System.Numerics.Vector3.UnitY;
            var vertex = new SharpGLTF.Geometry.VertexTypes.VertexPositionNormal(p, System.Numerics.Vector3.Normalize(n));
            var tex = new SharpGLTF.Geometry.VertexTypes.VertexTexture1(uv);
            return new SharpGLTF.Geometry.VertexBuilder<
                SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
                SharpGLTF.Geometry.VertexTypes.VertexTexture1,
                SharpGLTF.Geometry.VertexTypes.VertexEmpty>(vertex, tex);
        }
        private System.Numerics.Vector3 ToGltf(Autodesk.Revit.DB.XYZ p)
        {
            // Unit scale applies on every axis. With FlipYz, Revit (x,y,z) becomes (x,z,-y), so
            // (1,2,3) becomes (1,3,-2) before scaling.
            double s = _settings.UnitScale;
            if (!_settings.FlipYz)
                return new System.Numerics.Vector3((float)(p.X * s), (float)(p.Y * s), (float)(p.Z * s));
            // Revit is Z-up; glTF consumers almost universally assume Y-up. Swapping Y and Z
            // without also negating one of them mirrors the model.
            return new System.Numerics.Vector3((float)(p.X * s), (float)(p.Z * s), (float)(-p.Y * s));
        }
        private System.Numerics.Vector3 ToGltfDirection(Autodesk.Revit.DB.XYZ v)
        {
            // Directions get the same axis swap without the scale; Vertex normalises them
            // afterwards.
            if (!_settings.FlipYz)
                return new System.Numerics.Vector3((float)v.X, (float)v.Y, (float)v.Z);
            return new System.Numerics.Vector3((float)v.X, (float)v.Z, (float)(-v.Y));
        }
        public Autodesk.Revit.DB.RenderNodeAction OnFaceBegin(Autodesk.Revit.DB.FaceNode node)
        {
            // Faces only pass through; geometry arrives through OnPolymesh.
            return Autodesk.Revit.DB.RenderNodeAction.Proceed;
        }
        public void OnFaceEnd(Autodesk.Revit.DB.FaceNode node)
        { }
        /// <summary>
        /// RPC and light nodes add nothing to the scene.
        /// </summary>
        public void OnRPC(Autodesk.Revit.DB.RPCNode node)
        { }
        public void OnLight(Autodesk.Revit.DB.LightNode node)
        { }
        public SharpGLTF.Scenes.SceneBuilder BuildScene()
        {
            var scene = new SharpGLTF.Scenes.SceneBuilder();
            // Stays identity unless relocation applies.
            var offset = System.Numerics.Matrix4x4.Identity;
            System.Numerics.Vector3 min, max;
            // Bounds are in glTF space after scaling and axis swap, so the up axis is Y when
            // flipped and Z otherwise. Bounds x 0..10, y 2..5, z -4..4 with FlipYz give centre
            // (5,2,0) and translation (-5,-2,0).
            if (_settings.RelocateToOrigin && TryGetBounds(out min, out max))
            {
                // Centred on the footprint and sitting on the lowest point, so the model
                // opens on a grid instead of wherever the Revit project origin happens to be.
                var centre = _settings.FlipYz
                    ? new System.Numerics.Vector3((min.X + max.X) / 2f, min.Y, (min.Z + max.Z) / 2f)
                    : new System.Numerics.Vector3((min.X + max.X) / 2f, (min.Y + max.Y) / 2f, min.Z);
                // The same translation goes on every element node and on the merged mesh, so
                // pieces keep their relative positions.
                offset = System.Numerics.Matrix4x4.CreateTranslation(-centre);
            }
            // Split mode with no element meshes, e.g. when nothing passed the filter, falls back
            // to the merged mesh.
            if (_settings.SplitByElement && _elementMeshes.Count > 0)
            {
                foreach (var pair in _elementMeshes)
                {
                    // Elements that produced no geometry get no node.
                    if (pair.Item1.Primitives.Count == 0)
                        continue;
                    Autodesk.Revit.DB.Document owner;
                    // Meshes without a recorded document read names and properties from the host
                    // document.
                    _lookupDoc = _meshDocuments.TryGetValue(pair.Item1, out owner) ? owner : _doc;
                    var node = new SharpGLTF.Scenes.NodeBuilder(NameFor(pair.Item2)) { LocalMatrix = offset };
                    if (_settings.ExportProperties)
                    {
                        var extras = PropertiesFor(pair.Item2);
                        if (extras != null)
                            node.Extras = extras;
                    }
                    scene.AddRigidMesh(pair.Item1, node);
                }
            }
            else
                scene.AddRigidMesh(_merged, offset);
            return scene;
        }
        private string NameFor(Autodesk.Revit.DB.ElementId id)
        {
            try
            {
                // Uses the element name, else its category name, else "Element", followed by the
                // id. A missing element or any exception falls back to "element_<id>".
                var element = (_lookupDoc ?? _doc).GetElement(id);
                if (element == null)
                    return "element_" + id;
                var category = string.IsNullOrWhiteSpace(element.Name)
                    ? element.Category?.Name ?? "Element"
                    : element.Name;
                return category + "_" + id;
            }
            catch (System.Exception)
            {
                return "element_" + id;
            }
        }
        private System.Text.Json.Nodes.JsonNode PropertiesFor(Autodesk.Revit.DB.ElementId id)
        {
            try
            {
                var element = (_lookupDoc ?? _doc).GetElement(id);
                if (element == null)
                    return null;
                // Stored as the node's glTF extras; id, name and category are always present, with
                // empty strings for missing values.
                var node = new System.Text.Json.Nodes.JsonObject
                {
                    ["elementId"] = id.ToString(),
                    ["name"] = element.Name ?? string.Empty,
                    ["category"] = element.Category?.Name ?? string.Empty,
                };
                // Looked up in the same document as the element; when no level element is found,
                // the key is left out.
                var level = (_lookupDoc ?? _doc).GetElement(element.LevelId);
                if (level != null)
                    node["level"] = level.Name;
                // Family and type are added only for family instances.
                if (element is Autodesk.Revit.DB.FamilyInstance instance)
                {
                    node["family"] = instance.Symbol?.FamilyName ?? string.Empty;
                    node["type"] = instance.Symbol?.Name ?? string.Empty;
                }
                return node;
            }
            catch (System.Exception)
            {
                // Any failure drops the extras for this node rather than stopping the scene build.
                return null;
            }
        }
        private bool TryGetBounds(out System.Numerics.Vector3 min, out System.Numerics.Vector3 max)
        {
            // Seeded with opposite extremes. any stays false when there are no vertices, and
            // BuildScene then skips relocation.
            var low = new System.Numerics.Vector3(float.MaxValue);
            var high = new System.Numerics.Vector3(float.MinValue);
            bool any = false;
            System.Action<SharpGLTF.Geometry.MeshBuilder<
                SharpGLTF.Geometry.VertexTypes.VertexPositionNormal,
                SharpGLTF.Geometry.VertexTypes.VertexTexture1,
                SharpGLTF.Geometry.VertexTypes.VertexEmpty>> scan =
                mesh =>
                {
                    foreach (var primitive in mesh.Primitives)
                        foreach (var vertex in primitive.Vertices)
                        {
                            var p = vertex.Position;
                            low = System.Numerics.Vector3.Min(low, p);
                            high = System.Numerics.Vector3.Max(high, p);
                            any = true;
                        }
                };
            // Scans the same set of meshes that BuildScene will add.
            if (_settings.SplitByElement && _elementMeshes.Count > 0)
                foreach (var pair in _elementMeshes)
                    scan(pair.Item1);
            else
                scan(_merged);
            min = low;
            max = high;
            return any;
        }
    }
}
