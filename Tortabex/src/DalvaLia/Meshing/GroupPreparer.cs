/*
 * Runs each glTF primitive through decimation and colouring and collects the results as
 * PreparedGroups. Prepare gives each primitive a triangle budget proportional to its share of the
 * model. It carries the primitive's UV and vertex-colour streams through Decimator so they stay
 * aligned with the reduced vertices. It then takes per-triangle colours from the texture or the
 * vertex colours and either splits them into palette groups or averages them to one colour. Bounds
 * are taken last, over the vertices the groups actually reference.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using DalvaLia.Gltf;

namespace DalvaLia.Meshing
{
    /// <summary>One colour region of a prepared model: its colour and the triangles with it.</summary>
    public sealed class PreparedGroup
    {
        /// <summary>Null when colour is off (geometry only).</summary>
        public Rgb? Color { get; set; }
        public double Alpha { get; set; } = 1.0;
        public double[] Positions { get; set; }
        /// <summary>
        /// Indexes into Positions; groups from one primitive share the same Positions array.
        /// </summary>
        public int[] Indices { get; set; }
    }

    /// <summary>A prepared model, ready to be positioned and written to a document.</summary>
    public sealed class PreparedModel
    {
        public List<PreparedGroup> Groups { get; } = new();
        /// <summary>
        /// Sums only over primitives that kept triangles after reduction.
        /// </summary>
        public int ReducedTriangles { get; set; }
        public int OriginalTriangles { get; set; }
        /// <summary>
        /// Bounds in glTF model space of referenced vertices; left as zero vectors when no group
        /// has an index.
        /// </summary>
        public Vector3 Min { get; set; }
        public Vector3 Max { get; set; }
        public bool UsedTexture { get; set; }
        public bool UsedVertexColors { get; set; }
    }

    /// <summary>
    /// The whole per-model pipeline: reduce each primitive, then colour it.
    /// </summary>
    public static class GroupPreparer
    {
        /// <param name="settings">Effective settings for this model.</param>
        /// <param name="progress">Status note supplier for the UI.</param>
        public static PreparedModel Prepare(GltfModel model, DalvaLia.Core.Settings settings, Action<string> progress = null)
        {
            var prepared = new PreparedModel { OriginalTriangles = model.TriangleCount };

            // The Max guards the share division against a model with no triangles.
            int total = Math.Max(1, model.TriangleCount);
            // Keyed by image index; a failed decode is cached as null so later primitives do not
            // retry it.
            var samplers = new Dictionary<int, TextureSampler>();

            bool wantsColor = settings.ColorMode == Core.ColorMode.Palette || settings.ColorMode == Core.ColorMode.Average;

            foreach (var primitive in model.Primitives)
            {
                double share = (double)primitive.TriangleCount / total;
                // Example: a target of 10000 and a primitive holding 5000 of 50000 triangles gives
                // 1000; a primitive with 500 would get 100, raised to the floor of 200.
                int budget = Math.Max(200, (int)(settings.TargetTriangles * share));

                progress?.Invoke($"{primitive.Name}: {primitive.TriangleCount:N0} triangles...");

                var attributes = new List<MeshAttribute>();
                // Slot positions depend on which streams exist; with no UVs, vertex colours take
                // slot 0.
                int uvSlot = -1, vertexSlot = -1;

                if (primitive.Uvs != null) { uvSlot = attributes.Count; attributes.Add(new MeshAttribute(primitive.Uvs, 2)); }
                if (primitive.Colors != null) { vertexSlot = attributes.Count; attributes.Add(new MeshAttribute(primitive.Colors, 4)); }

                var reduced = Decimator.Decimate(primitive.Positions, primitive.Indices, budget, attributes);
                // A primitive with no triangles left adds no group.
                if (reduced.Indices.Length == 0) continue;

                prepared.ReducedTriangles += reduced.TriangleCount;

                // Reduced streams are averaged per fused vertex, so they index the same vertices
                // as reduced.Positions.
                double[] uvs = uvSlot >= 0 ? reduced.Attributes[uvSlot].Values : null;
                double[] vertexColors = vertexSlot >= 0 ? reduced.Attributes[vertexSlot].Values : null;

                // Geometry only: no colour pass, and the group carries no colour.
                if (settings.ColorMode == Core.ColorMode.None)
                {
                    prepared.Groups.Add(new PreparedGroup { Color = null, Positions = reduced.Positions, Indices = reduced.Indices });
                    continue;
                }

                var factor = primitive.BaseColor;
                var tint = new Rgb(factor.X, factor.Y, factor.Z);
                // The base colour factor's RGB becomes the tint and its W becomes the group alpha.
                double alpha = factor.W;

                Rgb[] triangleColors = null;
                if (wantsColor)
                {
                    var sampler = ResolveSampler(model, primitive.ImageIndex, samplers);
                    // The texture is preferred but needs both a decodable image and UVs; with
                    // neither texture nor vertex colours, triangleColors stays null.
                    if (sampler != null && uvs != null)
                    {
                        progress?.Invoke($"  sampling texture: {primitive.Name}");
                        triangleColors = ColorPalette.FromTexture(uvs, reduced.Indices, sampler, tint);
                        prepared.UsedTexture = true;
                    }
                    else if (vertexColors != null)
                    {
                        progress?.Invoke($"  vertex colours: {primitive.Name}");
                        triangleColors = ColorPalette.FromVertexColors(vertexColors, reduced.Indices, tint);
                        prepared.UsedVertexColors = true;
                    }
                }

                if (settings.ColorMode == Core.ColorMode.Palette && triangleColors != null)
                {
                    // Every palette group shares reduced.Positions and takes its own subset of
                    // reduced.Indices.
                    var quantized = ColorPalette.Quantize(triangleColors, reduced.Indices, settings.PaletteSize, alpha);
                    if (quantized != null)
                    {
                        foreach (var group in quantized)
                        {
                            prepared.Groups.Add(new PreparedGroup { Color = group.Color, Alpha = group.Alpha, Positions = reduced.Positions, Indices = group.Indices });
                        }
                        continue;
                    }
                }

                // Average mode, a single-colour model, or a palette that came out empty:
                // one group with one averaged colour.
                Rgb averaged = triangleColors != null ? ColorPalette.Average(triangleColors) : tint;
                // With no per-triangle colours, which is always the case when wantsColor is false,
                // the flat tint is used.
                prepared.Groups.Add(new PreparedGroup { Color = averaged, Alpha = alpha, Positions = reduced.Positions, Indices = reduced.Indices });
            }

            ComputeBounds(prepared);
            return prepared;
        }

        private static TextureSampler ResolveSampler(GltfModel model, int imageIndex, Dictionary<int, TextureSampler> cache)
        {
            // A negative index means no texture and is not cached.
            if (imageIndex < 0) return null;
            if (cache.TryGetValue(imageIndex, out var existing)) return existing;

            // A missing image entry and bytes that TryCreate cannot decode both give null.
            TextureSampler sampler = model.Images.TryGetValue(imageIndex, out byte[] data) ? TextureSampler.TryCreate(data) : null;
            cache[imageIndex] = sampler;
            return sampler;
        }

        private static void ComputeBounds(PreparedModel prepared)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            foreach (var group in prepared.Groups)
            {
                // Walks indices rather than Positions, so fused vertices unused by any kept
                // triangle do not widen the bounds.
                foreach (int i in group.Indices)
                {
                    int k = i * 3;
                    double x = group.Positions[k], y = group.Positions[k + 1], z = group.Positions[k + 2];
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                    if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
                    any = true;
                }
            }

            // With no indexed vertex, Min and Max keep their default values instead of the
            // sentinels.
            if (!any) return;
            prepared.Min = new Vector3((float)minX, (float)minY, (float)minZ);
            prepared.Max = new Vector3((float)maxX, (float)maxY, (float)maxZ);
        }
    }
}
