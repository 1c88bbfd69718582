using System.Collections.Generic;
using Autodesk.Revit.DB;
using DbMesh = Autodesk.Revit.DB.Mesh;

namespace Tortabex.Animation
{
    /// <summary>
    /// Extracts Revit solid geometry into a <see cref="TriangleMesh"/> for the library.
    /// Faces are triangulated into world space, optionally through a transform.
    /// </summary>
    public static class RevitGeometryReader
    {
        /// <summary>XYZ to the feet Vec3 the mesh and transforms use.</summary>
        public static Vec3 ToVec(XYZ p) => p != null ? new Vec3(p.X, p.Y, p.Z) : Vec3.Zero;

        /// <summary>
        /// Build one mesh from a geometry enumeration (e.g. element.get_Geometry, or an import instance),
        /// optionally through a transform.
        /// </summary>
        public static TriangleMesh FromGeometry(
            System.Collections.Generic.IEnumerable<GeometryObject> geometry,
            Transform transform = null, double detail = 0.3)
        {
            var dst = new System.Collections.Generic.List<float>();
            if (geometry != null)
            {
                foreach (GeometryObject go in geometry)
                    Append(go, transform, detail, dst);
            }
            // An empty or null enumeration yields a mesh with no triangles.
            return new TriangleMesh(dst.ToArray());
        }

        /// <summary>
        /// Model geometry of a whole element at medium detail. One get_Geometry per call.
        /// Returns empty on failure.
        /// </summary>
        public static TriangleMesh FromElement(Element element, double detail = 0.3)
        {
            var dst = new System.Collections.Generic.List<float>();
            // An invalid or null element yields an empty mesh rather than throwing.
            if (element == null || !element.IsValidObject) return TriangleMesh.Empty;
            GeometryElement g;
            try
            {
                // References are not needed for triangulation, so they are not computed.
                g = element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Medium, ComputeReferences = false });
            }
            catch { return TriangleMesh.Empty; }
            if (g == null) return TriangleMesh.Empty;
            foreach (GeometryObject go in g)
                Append(go, null, detail, dst);
            return new TriangleMesh(dst.ToArray());
        }

        private static void Append(GeometryObject go, Transform transform, double detail, System.Collections.Generic.List<float> dst)
        {
            switch (go)
            {
                case Solid solid when solid.Faces.Size > 0:
                    foreach (Face face in solid.Faces)
                    {
                        DbMesh m;
                        // A face that fails to triangulate is skipped; the other faces still
                        // contribute.
                        try { m = face.Triangulate(detail); } catch { continue; }
                        AppendMesh(m, transform, dst);
                    }
                    break;
                case DbMesh mesh:
                    AppendMesh(mesh, transform, dst);
                    break;
                case GeometryInstance gi:
                    GeometryElement inst;
                    try { inst = gi.GetInstanceGeometry(); } catch { inst = null; }
                    // Instance geometry is already in world coordinates, and the optional
                    // transform is applied once more on top of it.
                    if (inst != null) foreach (GeometryObject c in inst) Append(c, transform, detail, dst);
                    break;
                case GeometryElement ge:
                    foreach (GeometryObject c in ge) Append(c, transform, detail, dst);
                    break;
            }
        }

        private static void AppendMesh(DbMesh mesh, Transform transform, System.Collections.Generic.List<float> dst)
        {
            if (mesh == null) return;
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle tri = mesh.get_Triangle(i);
                for (int v = 0; v < 3; v++)
                {
                    XYZ p = tri.get_Vertex(v);
                    // Without a transform, vertices keep the coordinates Revit returns.
                    if (transform != null) p = transform.OfPoint(p);
                    // Each vertex adds three floats, so the buffer length is always a multiple of
                    // 9, one triangle per 9 values.
                    dst.Add((float)p.X);
                    dst.Add((float)p.Y);
                    dst.Add((float)p.Z);
                }
            }
        }
    }
}
