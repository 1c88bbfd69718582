using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace DalvaLia.Revit
{
    /// <summary>
    /// Everything the texture work needs from Revit's rendering appearance.
    ///
    /// Two jobs kept in one place: walking an asset to find its bitmap, and
    /// reading the scale that texels-per-unit is computed from. Keeping them
    /// together means callers cannot disagree about either the image or the
    /// scale of it.
    /// </summary>
    public static class RevitTextureResolver
    {
        private const string BitmapProperty = "unifiedbitmap_Bitmap";
        private const string RealWorldScaleX = "texture_RealWorldScaleX";
        private const string RealWorldScaleY = "texture_RealWorldScaleY";
        private const string RealWorldOffsetX = "texture_RealWorldOffsetX";
        private const string RealWorldOffsetY = "texture_RealWorldOffsetY";
        private const string ScaleLockProperty = "texture_WAngle";
        private const double InchesToFeet = 1.0 / 12.0;

        // ---- one-call API ------------------------------------------------

        public static ResolvedTexture Resolve(Document doc, ElementId materialId)
        {
            // Returned on every failure path: a default ResolvedTexture, so callers test HasBitmap
            // instead of checking for null.
            var none = new ResolvedTexture();
            if (doc == null || materialId == null || materialId == ElementId.InvalidElementId)
            {
                return none;
            }

            try
            {
                // A missing material or an appearance that is not an AppearanceAssetElement gives
                // no texture rather than an error.
                if (!(doc.GetElement(materialId) is Material material)) return none;
                if (!(doc.GetElement(material.AppearanceAssetId) is AppearanceAssetElement aae)) return none;

                Asset asset = aae.GetRenderingAsset();
                if (asset == null) return none;

                var result = new ResolvedTexture();

                // Two passes rather than one ranked search: asset property
                // order is not a quality order, and a first-found walk over
                // the whole asset can return a greyscale shading mask ahead
                // of the real colour map.
                //
                // Pass one takes only the diffuse/BaseColor chain. Pass two is
                // the whole-asset walk, kept for assets whose diffuse cannot
                // be produced and which still need something.
                bool found = Walk(asset, result, 0, diffuseOnly: true)
                          || Walk(asset, result, 0, diffuseOnly: false);

                // Neither pass found a non-blank bitmap property.
                if (!found) return none;

                // The asset stores a name or partial path; only a file that exists on disk counts
                // as resolved, so a texture whose file cannot be found yields none.
                result.BitmapPath = LocateOnDisk(result.BitmapPath);
                if (result.BitmapPath == null) return none;
                return result;
            }
            catch (Exception) { return none; }
        }

        private static bool Walk(Asset asset, ResolvedTexture result, int depth, bool diffuseOnly)
        {
            // Depth cap of 8 bounds the recursion through connected and nested assets, so a deep
            // or self-referencing asset graph ends.
            if (asset == null || depth > 8) return false;

            // First match wins, so property order decides between two bitmaps in the same branch.
            for (int i = 0; i < asset.Size; i++)
            {
                AssetProperty ap;
                // A property that throws on access is skipped rather than ending the walk.
                try { ap = asset[i]; } catch (Exception) { continue; }
                if (ap == null) continue;

                if (ap.Name == BitmapProperty && ap is AssetPropertyString bmp
                    && !string.IsNullOrWhiteSpace(bmp.Value))
                {
                    result.BitmapPath = bmp.Value;
                    // Scale, offset and angle are read from the asset that owns the bitmap
                    // property, not from the top-level appearance asset.
                    ReadTransform(asset, result);   // fills scale, offset and angle
                    return true;
                }

                // The filter applies to the branch's name; a bitmap property sitting directly on
                // this asset is taken before any filtering.
                if (!ShouldDescend(ap.Name, diffuseOnly)) continue;

                for (int c = 0; c < ap.NumberOfConnectedProperties; c++)
                {
                    if (!(ap.GetConnectedProperty(c) is Asset sub)) continue;
                    if (Walk(sub, result, depth + 1, diffuseOnly)) return true;
                }
                // Nested assets are searched as well as connected ones, both under the same
                // diffuse rule.
                if (ap is Asset asAsset && Walk(asAsset, result, depth + 1, diffuseOnly))
                    return true;
            }
            return false;
        }

        // ---- diffuse restriction ------------------------------------------

        private static readonly string[] TextureExtensions =
            { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp" };

        // Pass one of Resolve descends only into the diffuse branch named
        // here, because asset property order is not a quality order.
        private static readonly string[] DiffuseSuffixes =
        {
            "generic_diffuse", "diffuse.usd_texture", "diffusecolor",
            "diffcolormap", "base_diffuse",
        };

        // Branches a diffuse map never lives under: tints whose texture, if
        // any, multiplies rather than replaces; and masks/data maps.
        private static readonly string[] NonColourSuffixes =
        {
            "common_tint_toggle",
            "nonuniform", "nonuniformscalemap",
            "glossiness", "reflectivity", "metalness",
            "luminescencetexture", "opacity_map",
        };

        /// <summary>
        /// Whether the walk descends into an asset property.
        ///
        /// Outside diffuse-only resolution the default is descend, so a
        /// shader wrapper a rule has never heard of still reaches its
        /// subtree. Rules exist only for a name that cannot lead to diffuse
        /// and whose subtree would otherwise win first.
        /// </summary>
        private static bool ShouldDescend(string name, bool diffuseOnly)
        {
            // An unnamed branch is searched only in the whole-asset pass.
            if (string.IsNullOrEmpty(name)) return !diffuseOnly;

            // Matching is case-insensitive by lowering once, then comparing ordinally against
            // lowercase suffixes.
            string n = name.ToLowerInvariant();

            foreach (string s in NonColourSuffixes)
            {
                // Exclusions are checked first, so they apply in both passes.
                if (n.EndsWith(s, StringComparison.Ordinal)) return false;
            }

            if (!diffuseOnly) return true;

            foreach (string s in DiffuseSuffixes)
            {
                if (n.EndsWith(s, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // ---- transform ----------------------------------------------------

        private static void ReadTransform(Asset asset, ResolvedTexture result)
        {
            // These parameters are inches; the default tile is 12 in.
            result.ScaleU = ReadDouble(asset, "texture_RealWorldScaleX", 12.0) * InchesToFeet;
            // With the 12 in default, a missing scale gives a 1 ft tile: 12 × 1/12 = 1.0.
            result.ScaleV = ReadDouble(asset, "texture_RealWorldScaleY", 12.0) * InchesToFeet;
            result.OffsetU = ReadDouble(asset, "texture_RealWorldOffsetX", 0.0) * InchesToFeet;
            result.OffsetV = ReadDouble(asset, "texture_RealWorldOffsetY", 0.0) * InchesToFeet;

            // texture_WAngle is a rotation, not a scale.
            result.AngleDegrees = ReadDouble(asset, "texture_WAngle", 0.0);

            // A zero or negative scale becomes 1 ft, so later division by the tile size never
            // meets zero or flips sign.
            if (result.ScaleU <= 0) result.ScaleU = 1.0;
            if (result.ScaleV <= 0) result.ScaleV = 1.0;
        }

        private static double ReadDouble(Asset asset, string name, double fallback)
        {
            try
            {
                // Any lookup failure or an unexpected property type falls back, so a partly filled
                // asset still produces a transform.
                var p = asset.FindByName(name);
                switch (p)
                {
                    case AssetPropertyDouble d: return d.Value;
                    case AssetPropertyDistance dist: return dist.Value;
                    // Integer-valued scales are accepted and widened to double.
                    case AssetPropertyInteger i: return i.Value;
                    default: return fallback;
                }
            }
            catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Returns null when no material anywhere yields an image with a positive scale.
        /// </summary>
        public static double? TypicalTileFeet(Document doc, ICollection<ElementId> elementIds)
        {
            if (doc == null) return null;

            var scales = new List<double>();
            var seenMaterials = new HashSet<ElementId>();

            try
            {
                if (elementIds != null && elementIds.Count > 0)
                {
                    foreach (var id in elementIds)
                    {
                        var element = doc.GetElement(id);
                        if (element == null) continue;

                        ICollection<ElementId> materialIds;
                        try { materialIds = element.GetMaterialIds(false); }
                        catch (Exception) { continue; }

                        foreach (var materialId in materialIds)
                        {
                            // A material shared by several elements is resolved and counted once,
                            // so a heavily reused material does not outweigh the rest.
                            if (!seenMaterials.Add(materialId)) continue;
                            var resolved = Resolve(doc, materialId);
                            if (resolved.HasBitmap && resolved.ScaleU > 0) scales.Add(resolved.ScaleU);
                        }
                    }
                }

                if (scales.Count == 0)
                {
                    // Nothing selected, or none of their materials carried an
                    // image: ask about the whole document.
                    var collector = new FilteredElementCollector(doc).OfClass(typeof(Material));
                    int n = 0;
                    foreach (var e in collector)
                    {
                        // At most 500 materials are resolved in the whole-document fallback,
                        // bounding the cost on large documents.
                        if (++n > 500) break;
                        var resolved = Resolve(doc, e.Id);
                        if (resolved.HasBitmap && resolved.ScaleU > 0) scales.Add(resolved.ScaleU);
                    }
                }
            }
            catch (Exception) { /* a default is cheaper than a failed export */ }

            if (scales.Count == 0) return null;

            // Median rather than mean: a few odd materials do not drag the
            // result away from the typical tile.
            scales.Sort();
            // Upper median for even counts: with scales {1, 2, 3, 4}, Count/2 = 2 picks 3.
            return scales[scales.Count / 2];
        }

        // ---- filesystem ---------------------------------------------------

        private static string LocateOnDisk(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // A stored path may hold several pieces; the first existing
            // piece wins.
            foreach (var piece in raw.Split('|'))
            {
                var trimmed = piece.Trim();
                if (trimmed.Length == 0) continue;

                try
                {
                    if (Path.IsPathRooted(trimmed) && File.Exists(trimmed))
                        return trimmed;

                    foreach (var dir in LibraryPaths())
                    {
                        // Tried as given first, then with each known image extension appended, in
                        // list order.
                        var candidate = Path.Combine(dir, trimmed);
                        if (File.Exists(candidate)) return candidate;

                        foreach (var ext in TextureExtensions)
                        {
                            var withExt = candidate + ext;
                            if (File.Exists(withExt)) return withExt;
                        }
                    }
                }
                catch (Exception) { /* bad character in a path: keep going */ }
            }
            return null;
        }

        /// <summary>
        /// Built once per process and reused; folders created later are not picked up until
        /// restart.
        /// </summary>
        private static List<string> _libraryPaths;

        private static IEnumerable<string> LibraryPaths()
        {
            if (_libraryPaths != null) return _libraryPaths;

            var paths = new List<string>();
            void Add(string p)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(p)) return;
                    // Only folders that exist at first use are kept, so missing install locations
                    // cost nothing in each lookup.
                    if (!Directory.Exists(p)) return;   // existing folders only
                    if (paths.Contains(p)) return;
                    paths.Add(p);
                }
                catch (Exception) { /* junk path entry: skip */ }
            }

            var common = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                @"Autodesk Shared", @"Materials");

            // Order sets search priority: the shared Textures folder first, then its subfolders,
            // then the Materials root.
            Add(Path.Combine(common, "Textures"));
            Add(Path.Combine(common, "Textures", "Generic"));
            Add(Path.Combine(common, "Textures", "Masonry"));
            Add(Path.Combine(common, "Textures", "Roofing"));
            Add(common);

            // ProgramData fallback.
            Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Materials", "Textures"));

            _libraryPaths = paths;
            return _libraryPaths;
        }
    }
}
