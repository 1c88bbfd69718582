using System;
using System.Collections.Generic;
using DalvaLia.Meshing;
using Autodesk.Revit.DB;

namespace DalvaLia.Revit
{
    /// <summary>
    /// One material's share of an import: a flat triangle list, positions as
    /// x, y, z triples and indices three per triangle.
    /// </summary>
    public sealed class GeometryGroup
    {
        /// <summary>
        /// The material the group's faces are given.
        /// </summary>
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Flat x, y, z triples: vertex k sits at indices 3k to 3k+2.
        /// </summary>
        public double[] Positions { get; set; }
        /// <summary>
        /// Three entries per triangle, each a vertex number into Positions.
        /// </summary>
        public int[] Indices { get; set; }
    }

    public sealed class BuildStats
    {
        public int Faces { get; set; }
        public int SkippedDegenerate { get; set; }
        public int SkippedRejected { get; set; }
        public int Batches { get; set; }
    }

    /// <summary>
    /// Converts flat triangle groups into Revit geometry with
    /// TessellatedShapeBuilder, in batches, and places it as a DirectShape.
    /// </summary>
    public static class ShapeBuilder
    {
        /// <summary>
        /// 15000 faces means 45000 indices per batch; each batch is its own builder, so one failed
        /// build loses only that batch.
        /// </summary>
        private const int FacesPerBatch = 15000;
        /// <summary>
        /// In model units after placement, so the threshold applies to placed geometry, not to the
        /// raw input.
        /// </summary>
        private const double MinTriangleArea = 1e-9;

        /// <summary>
        /// Builds the geometry of every group, at most FacesPerBatch faces
        /// per TessellatedShapeBuilder.
        /// </summary>
        public static IList<GeometryObject> Build(IReadOnlyList<GeometryGroup> groups,
            Placement placement, bool trySolid, BuildStats stats)
        {
            // A null stats is replaced locally, so counts are still taken but the caller does not
            // see them.
            if (stats == null) { stats = new BuildStats(); }

            TessellatedShapeBuilderTarget target = trySolid
                ? TessellatedShapeBuilderTarget.Solid
                : TessellatedShapeBuilderTarget.Mesh;
            // Salvage lets a failed solid still give usable geometry; in mesh mode the fallback is
            // simply mesh.
            TessellatedShapeBuilderFallback fallback = trySolid
                ? TessellatedShapeBuilderFallback.Salvage
                : TessellatedShapeBuilderFallback.Mesh;

            // Vertex positions are transformed once per unique vertex rather than
            // once per corner. A welded cube has 8 vertices and 36 corners.
            var result = new List<GeometryObject>();

            foreach (GeometryGroup group in groups)
            {
                if (group.Indices == null || group.Indices.Length == 0) { continue; }
                // One cache per group, shared by all its batches, so vertex indices are only ever
                // looked up within the group's own position array.
                var cache = new Dictionary<int, XYZ>();
                double[] positions = group.Positions;
                int[] indices = group.Indices;

                // Batch edges fall on multiples of three, so a triangle is never split across two
                // builders.
                for (int start = 0; start < indices.Length; start += FacesPerBatch * 3)
                {
                    int end = Math.Min(start + FacesPerBatch * 3, indices.Length);
                    BuildBatch(result, group.MaterialId, positions, indices, start, end,
                        placement, target, fallback, cache, stats);
                }
            }

            return result;
        }

        private static void BuildBatch(List<GeometryObject> objects, ElementId materialId,
            double[] positions, int[] indices, int start, int end, Placement placement,
            TessellatedShapeBuilderTarget target, TessellatedShapeBuilderFallback fallback,
            Dictionary<int, XYZ> cache, BuildStats stats)
        {
            var builder = new TessellatedShapeBuilder
            {
                Target = target,
                Fallback = fallback,
                GraphicsStyleId = ElementId.InvalidElementId,
            };

            // The set is flagged as a possible solid only when the target is Solid.
            builder.OpenConnectedFaceSet(target == TessellatedShapeBuilderTarget.Solid);

            int added = 0;
            // A trailing index count that is not a multiple of three is ignored.
            for (int t = start; t + 2 < end; t += 3)
            {
                XYZ p0 = ToPoint(indices[t], positions, placement, cache);
                XYZ p1 = ToPoint(indices[t + 1], positions, placement, cache);
                XYZ p2 = ToPoint(indices[t + 2], positions, placement, cache);

                if (TriangleArea(p0, p1, p2) < MinTriangleArea)
                {
                    // A degenerate or sliver triangle is skipped and counted.
                    stats.SkippedDegenerate++;
                    continue;
                }

                try
                {
                    builder.AddFace(new TessellatedFace(new List<XYZ> { p0, p1, p2 }, materialId));
                    added++;
                }
                catch (System.Exception)
                {
                    // API rejected the face outright (invalid edge geometry):
                    // count it and move on.
                    stats.SkippedRejected++;
                }
            }

            builder.CloseConnectedFaceSet();
            // A batch where every face was skipped builds nothing and is not counted as a batch.
            if (added == 0) { return; }

            try
            {
                builder.Build();
                foreach (GeometryObject obj in builder.GetBuildResult().GetGeometricalObjects())
                {
                    objects.Add(obj);
                }
                stats.Faces += added;
                stats.Batches++;
            }
            catch (Exception)
            {
                // If the whole build throws, every face added in this batch is counted as rejected
                // and no geometry is kept.
                stats.SkippedRejected += added;
            }
        }

        private static XYZ ToPoint(int vertex, double[] positions, Placement placement,
            Dictionary<int, XYZ> cache)
        {
            if (cache.TryGetValue(vertex, out XYZ hit)) { return hit; }
            // Vertex v's coordinates start at 3v in Positions.
            int o = vertex * 3;
            Point3 p = placement.Point(positions[o], positions[o + 1], positions[o + 2]);
            var point = new XYZ(p.X, p.Y, p.Z);
            cache[vertex] = point;
            return point;
        }

        private static double TriangleArea(XYZ a, XYZ b, XYZ c)
        {
            double abx = b.X - a.X, aby = b.Y - a.Y, abz = b.Z - a.Z;
            double acx = c.X - a.X, acy = c.Y - a.Y, acz = c.Z - a.Z;
            double cx = aby * acz - abz * acy;
            double cy = abz * acx - abx * acz;
            double cz = abx * acy - aby * acx;
            // Half the cross-product length: for (0,0,0), (1,0,0), (0,1,0) this is 0.5.
            return 0.5 * Math.Sqrt(cx * cx + cy * cy + cz * cz);
        }

        /// <summary>
        /// Creates the DirectShape and assigns geometry.
        ///
        /// One shape per import: a model is a single element to select, move or
        /// delete, which is the behaviour anyone expects of “import the mesh”.
        /// </summary>
        public static DirectShape CreateDirectShape(Document doc, IList<GeometryObject> objects,
            string categoryName, string name)
        {
            if (objects == null || objects.Count == 0)
            {
                throw new InvalidOperationException("No geometry to place.");
            }

            // Generic Model is used unless the name parses to a built-in category that DirectShape
            // accepts in this document.
            var categoryId = new ElementId(BuiltInCategory.OST_GenericModel);
            if (!string.IsNullOrWhiteSpace(categoryName)
                && Enum.TryParse(categoryName, out BuiltInCategory wanted))
            {
                var candidate = new ElementId(wanted);
                if (DirectShape.IsValidCategoryId(candidate, doc)) { categoryId = candidate; }
            }

            DirectShape shape = DirectShape.CreateElement(doc, categoryId);
            shape.ApplicationId = "YOUR_APPLICATION_ID";
            // A new GUID for each shape keeps every placement's data id distinct.
            shape.ApplicationDataId = Guid.NewGuid().ToString();
            shape.SetShape(objects);
            // A failing name does not undo the placement.
            try { shape.SetName(name); } catch (Exception) { /* name is cosmetic */ }

            return shape;
        }
    }

    /// <summary>
    /// The outcome of one placement.
    /// </summary>
    public sealed class PlacementResult
    {
        public string Label { get; set; }
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public int Triangles { get; set; }
        public int OriginalTriangles { get; set; }
        public int Materials { get; set; }
        public (double X, double Y, double Z) SizeMm { get; set; }
        public string Failure { get; set; }

        /// <summary>What the geometry's colour came from.</summary>
        public string ColorSource { get; set; }

        /// <summary>Counters from the build.</summary>
        public BuildStats Stats { get; set; }

        /// <summary>How many pieces the geometry was placed as.
        ///
        /// Starts at 1, not 0: a successful placement is one piece, and
        /// `Succeeded` must not depend on remembering to say so.</summary>
        public int PartCount { get; set; } = 1;

        /// <summary>
        /// Success needs both no recorded failure and a real element id.
        /// </summary>
        public bool Succeeded => Failure == null && ElementId != ElementId.InvalidElementId;

        /// <summary>Element ids of every DirectShape this one placement wrote.</summary>
        private readonly List<ElementId> _partIds = new List<ElementId>();
        public List<ElementId> PartIds => _partIds;
    }
}
