using System;
using System.IO;
using SharpGLTF.Schema2;

namespace DalvaLia.Imaging
{
    /// <summary>
    /// Caches an extracted preview image for each .glb so the request modal
    /// can show thumbnail buttons. Lookup order:
    ///     * cached preview (first-class) -> image written next to the .glb
    ///     * sibling image                -> image file sharing the .glb name
    ///     * embedded image               -> largest image inside the .glb
    ///     * none                         -> no thumbnail
    /// </summary>
    public static class GlbThumbnailCache
    {
        public const string PreviewSuffix = ".preview.jpg";

        /// <summary>
        /// Returns an existing thumbnail file path for a .glb, or null if no
        /// preview can be found. Does not extract anything; purely a file-system
        /// probe. Use <see cref="ResolveOrExtract"/> if the .glb itself may be
        /// the only source.
        /// </summary>
        public static string FindExisting(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            {
                return null;
            }
            try
            {
                string dir = Path.GetDirectoryName(modelPath);
                string stem = Path.GetFileNameWithoutExtension(modelPath);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem))
                {
                    return null;
                }

                // First-class: plugin cache next to the .glb itself.
                string cached = Path.Combine(dir, stem + PreviewSuffix);
                // The cache only counts if it is at least as new as the model; a regenerated .glb
                // makes an older preview stale, so lookup falls through to siblings or
                // re-extraction.
                if (File.Exists(cached)
                    && File.GetLastWriteTimeUtc(cached) >= File.GetLastWriteTimeUtc(modelPath))
                {
                    return cached;
                }

                // Exact siblings: <stem> plus one of the known image extensions.
                foreach (string ext in SiblingExtensions)
                {
                    string candidate = Path.Combine(dir, stem + ext);
                    if (File.Exists(candidate))
                    {
                        // Avoid matching a model file by accident
                        if (!IsModelPath(candidate))
                        {
                            return candidate;
                        }
                    }
                }

                // Shared asset folder: look for any image in that folder whose name
                // shares a prefix with the .glb stem; the longest name wins.
                string best = null;
                foreach (string any in Directory.GetFiles(dir))
                {
                    string extLower = Path.GetExtension(any);
                    if (!Array.Exists(SiblingExtensions, e => string.Equals(e, extLower, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    // Skips other models' cached previews so one model never borrows another's
                    // ".preview.jpg".
                    if (any.EndsWith(PreviewSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string anyStem = Path.GetFileNameWithoutExtension(any);
                    // A match goes either way: "chair" finds "chair_front", and "chair_front"
                    // finds "chair". The 6-character floor stops short stems like "a" or "img"
                    // from matching every model that starts with them.
                    bool share = anyStem.StartsWith(stem, StringComparison.OrdinalIgnoreCase)
                                 || (anyStem.Length >= 6 && stem.StartsWith(anyStem, StringComparison.OrdinalIgnoreCase));
                    // Among matches the longest stem wins; on equal length the first file returned
                    // by Directory.GetFiles stays, so ties depend on listing order.
                    if (share
                        && (best == null || anyStem.Length > Path.GetFileNameWithoutExtension(best).Length))
                    {
                        best = any;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Best-effort: existing preview first, then the embedded image.
        ///     1. Existing preview (cache or sibling image, see <see cref="FindExisting"/>)
        ///     2. Embedded image inside the .glb, written to the cache
        ///     3. null (no thumbnail available)
        /// </summary>
        public static string ResolveOrExtract(string modelPath)
        {
            // A stale cache is ignored here, so an outdated preview is replaced by re-extraction
            // only when no sibling image matches.
            string existing = FindExisting(modelPath);
            if (existing != null)
            {
                return existing;
            }
            return TryExtractEmbedded(modelPath);
        }

        /// <summary>Writes a preview JPG next to the model.</summary>
        public static string WritePreview(string modelPath, byte[] imageBytes)
        {
            // Arrays under 32 bytes are rejected as too small to be a usable image.
            if (string.IsNullOrWhiteSpace(modelPath) || imageBytes == null || imageBytes.Length < 32)
            {
                return null;
            }
            try
            {
                string dir = Path.GetDirectoryName(modelPath);
                string stem = Path.GetFileNameWithoutExtension(modelPath);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem))
                {
                    return null;
                }
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, stem + PreviewSuffix);
                // Overwrites any existing preview, which also updates its write time so the
                // freshness check passes.
                File.WriteAllBytes(path, imageBytes);
                return path;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attempts to pull a preview image embedded inside a .glb. Picks the
        /// largest image in the model so we end up with a previewable thumbnail
        /// rather than a tiny placeholder. Returns null if there are no usable
        /// embedded images.
        /// </summary>
        private static string TryExtractEmbedded(string modelPath)
        {
            try
            {
                string ext = Path.GetExtension(modelPath);
                if (!string.Equals(ext, ".glb", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(ext, ".gltf", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // TryFix lets slightly malformed files load instead of throwing during validation.
                var root = ModelRoot.Load(modelPath, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix });
                Image best = null;
                int bestSize = 0;
                foreach (var img in root.LogicalImages)
                {
                    var mem = img.Content;
                    // Images with empty content are skipped so they never count as a candidate.
                    if (mem.IsEmpty)
                    {
                        continue;
                    }
                    // Size is the encoded byte count, not pixel dimensions.
                    int size = mem.Content.Length;
                    if (size > bestSize)
                    {
                        bestSize = size;
                        best = img;
                    }
                }
                // Under 64 bytes is treated as a placeholder, not a real preview.
                if (best == null || bestSize < 64)
                {
                    return null;
                }
                var bytes = best.Content.Content.ToArray();
                // The embedded bytes are written as-is under the .jpg name, so a PNG image keeps
                // PNG content.
                return WritePreview(modelPath, bytes);
            }
            catch
            {
                return null;
            }
        }

        private static bool IsModelPath(string path)
        {
            return path.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)
                   || path.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase);
        }

        private static readonly string[] SiblingExtensions = new[]
        {
            ".jpg", ".jpeg", ".png", ".webp", ".bmp"
        };
    }
}
