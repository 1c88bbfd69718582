using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DalvaLia.Meshing;

namespace DalvaLia.Revit
{
    /// <summary>A failed or abandoned export, with a message for the user.</summary>
    public class GlbExportException : Exception
    {
        /// <summary>
        /// The inner exception is kept, so the log still shows what Revit threw while the user sees
        /// one message.
        /// </summary>
        public GlbExportException(string message, System.Exception inner = null)
            : base(message, inner) { }
    }

    /// <summary>The numbers a finished export adds up to, for the queue line.</summary>
    public sealed class GlbExportResult
    {
        public string Path { get; set; }
        public int Triangles { get; set; }
        public int Materials { get; set; }
        public int TexturedMaterials { get; set; }
        public int Elements { get; set; }
        public long Bytes { get; set; }
        public string UvReport { get; set; }

        /// <summary>
        /// Bytes is shown in MiB to one decimal, so 3,145,728 bytes reads 3.0 MB.
        /// </summary>
        public string Describe() =>
            $"{Elements} elements, {Triangles} triangles, {Materials} materials " +
            $"({TexturedMaterials} textured), {Bytes / 1048576.0:F1} MB";
    }

    /// <summary>
    /// Runs Revit's <see cref="CustomExporter"/> over a 3D view and hands the
    /// triangles to the builder. The export itself is synchronous and API-bound.
    /// </summary>
    public static class RevitGlbExporter
    {
        /// <summary>Revit reports everything in feet; glTF wants metres by default.</summary>
        public const double FeetToMetres = 0.3048;

        /// <summary>
        /// What the user picked, gathered in one place. <c>View</c> and
        /// <c>ElementIds</c> are mutable so the command and the queue job can
        /// assign them after Settings has been filled from the store.
        ///
        /// <c>Settings</c> lets callers pass their own
        /// <see cref="GlbExportSettings"/>.
        /// </summary>
        public sealed class ExportOptions
        {
            public View3D View { get; set; }
            public GlbExportSettings Settings { get; set; } = new GlbExportSettings();
            public ICollection<ElementId> ElementIds { get; set; }
            public Func<bool> IsCancelled { get; set; }
            public Action<string> Report { get; set; }
        }

        /// <summary>
        /// Export one view to a GLB (or glTF) file.
        /// </summary>
        public static GlbExportResult Export(Document doc, ExportOptions options, string destinationPath)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (options?.View == null)
            {
                throw new GlbExportException("No 3D view to export.");
            }
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new GlbExportException("No destination path given.");
            }

            // A caller may have cleared Settings; fall back to defaults.
            GlbExportSettings settings = options.Settings ?? new GlbExportSettings();
            // Normalise changes this instance in place, so a caller's options.Settings comes back
            // corrected.
            settings.Normalise();

            var context = new GlbExportContext(doc, settings,
                                               options.ElementIds, options.IsCancelled, options.Report);
            var exporter = new CustomExporter(doc, context)
            {
                // Recoverable warnings must not abort the whole export — a
                // single weird element must never cost the rest of the building.
                ShouldStopOnError = false,

                // Never send curves, points or other geometric objects: we
                // only take solids and meshes.
                IncludeGeometricObjects = false
            };

            try
            {
                exporter.Export(options.View);
            }
            catch (Exception ex)
            {
                throw new GlbExportException("The Revit exporter stopped early: " + ex.Message, ex);
            }

            // This is checked before any folder or file is created, so a view with nothing
            // exportable leaves nothing on disk.
            if (context.TriangleCount == 0)
            {
                throw new GlbExportException(
                    "Nothing exportable in this view. Put the exported elements in a 3D view " +
                    "(Pixy does this automatically) or pass their ids.");
            }

            string folder = Path.GetDirectoryName(destinationPath);
            // A bare file name has no folder part. The file then goes to the process's current
            // directory.
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Building the scene and writing the file share one failure message.
            try
            {
                // SaveGLB writes one self-contained binary file. SaveGLTF writes the JSON and its
                // buffers as separate files next to it.
                SharpGLTF.Schema2.ModelRoot model = context.BuildScene().ToGltf2();

                if (settings.Format == GlbFormat.Gltf)
                {
                    model.SaveGLTF(destinationPath);
                }
                else
                {
                    model.SaveGLB(destinationPath);
                }
            }
            catch (Exception ex)
            {
                throw new GlbExportException("Merging the exported meshes failed: " + ex.Message, ex);
            }

            // The file length is read after saving, so Bytes is the size actually on disk.
            return new GlbExportResult
            {
                Path = destinationPath,
                Triangles = context.TriangleCount,
                Materials = context.MaterialCount,
                TexturedMaterials = context.TexturedMaterialCount,
                Elements = context.ElementCount,
                Bytes = new FileInfo(destinationPath).Length,
                UvReport = context.UvDiagnostics()
            };
        }

        /// <summary>The active 3D view if there is one, otherwise the first
        /// usable one in the document. Null when none exists.</summary>
        public static View3D FindExportableView(Document doc)
        {
            try
            {
                // View templates are skipped in both branches. Any API failure returns null, just
                // as a document with no 3D view does.
                if (doc.ActiveView is View3D view && !view.IsTemplate)
                {
                    return view;
                }
                return new FilteredElementCollector(doc)
                       .OfClass(typeof(View3D))
                       .Cast<View3D>()
                       .FirstOrDefault(v => !v.IsTemplate);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Revit's Z-up, right-handed feet space → glTF's Y-up, right-handed
        /// metres: (x, y, z) → (x, z, -y), the rotation that keeps a building
        /// from lying on its back in Blender.
        /// </summary>
        public static (double X, double Y, double Z) ToGltfAxes(XYZ point)
        {
            if (point == null) throw new ArgumentNullException(nameof(point));

            // The result is always in metres via FeetToMetres, whatever Settings.Unit says. (1, 2,
            // 3) ft gives (0.3048, 0.9144, -0.6096), and negating Y keeps the axes right-handed.
            return (
                point.X * FeetToMetres,
                point.Z * FeetToMetres,
                -point.Y * FeetToMetres);
        }
    }
}
