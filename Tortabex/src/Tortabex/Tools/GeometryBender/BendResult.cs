/*
 * Holds the output of a bend: triangles grouped into named source parts, string-keyed transforms,
 * notes and an optional fold warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortabex.Animation;

namespace Tortabex.Tools.GeometryBender
{
    public readonly struct BendTriangle(Vec3 a, Vec3 b, Vec3 c, long material)
    {
        /// <summary>
        /// Each triangle stores its three corner positions and a material id as read-only fields.
        /// </summary>
        public readonly Vec3 A = a, B = b, C = c; public readonly long Material = material;
    }
    public sealed class BendSource
    {
        public string UniqueId { get; set; }
        public string Name { get; set; }
        public long Category { get; set; }
        public List<BendTriangle> Triangles { get; set; } = [];
        public List<string> Notes { get; set; } = [];
    }
    public sealed class BendResult
    {
        private string FoldWarningStorage;
        public string FoldWarning
        {
            get => FoldWarningStorage;
            internal set => FoldWarningStorage = value;
        }
        public List<BendSource> Parts { get; } = [];
        public Dictionary<string, Affine3> NativeTransforms { get; } = new();
        public List<string> Notes { get; } = [];
        /// <summary>
        /// Summed over all parts on each read, so it reflects later changes to the triangle lists.
        /// </summary>
        public int TriangleCount => Parts.Sum(p => p.Triangles.Count);
    }
}
