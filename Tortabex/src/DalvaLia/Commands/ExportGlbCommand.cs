/*
 * Exports the open Revit model, or chosen elements, to a GLB or glTF file and can Draco-compress
 * the result. Execute checks for a document and an exportable 3D view and requires a sign-in. It
 * then loops the export dialog so the user can leave it to pick elements in Revit and come back.
 * Confirmed settings are saved, NextExportPath picks a free file name, RunExport writes the file
 * under a wait cursor, Compress runs the optimizer behind a progress window, and Report shows the
 * saved size. Any exception that escapes these steps becomes Result.Failed with Describe's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DalvaLia.Core;
using DalvaLia.Publishing;
using DalvaLia.Revit;
using DalvaLia.Services;
using DalvaLia.UI;
using Settings = DalvaLia.Core.Settings;
namespace DalvaLia.Commands;

/// <summary>
/// Read-only mode: Revit refuses to start transactions in this command, so the export can only read
/// the model.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class ExportGlbCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIDocument? uiDoc = commandData.Application.ActiveUIDocument;
            Document? doc = uiDoc?.Document;
            if (doc == null)
            {
                message = "Open a project first.";
                return Result.Failed;
            }

            View3D? exportView = RevitGlbExporter.FindExportableView(doc);
            if (exportView == null)
            {
                TortabexDialog.Show("Tortabex export", "This model has no 3D view Revit can export geometry from.");
                return Result.Cancelled;
            }

            IntPtr owner = commandData.Application.MainWindowHandle;
            Settings settings = Settings.Load();
            settings = PixyCloudAuth.EnsureToken(settings, owner); // must be signed in before this hits the cloud
            // A null settings object from EnsureToken ends the command as Cancelled with no
            // message.
            if (settings == null)
            {
                return Result.Cancelled;
            }

            // Only when the user has picked elements. With nothing selected the dialog
            // exports "Whole project"; the pick button reads this same selection.
            var picked = uiDoc!.Selection.GetElementIds()?.ToList()
                         ?? new List<ElementId>();

            IGlbOptimizer optimizer = PublishService.ConfigureOptimizer(settings);
            // True only for a real optimizer that reports itself installed, never the pass-through
            // one; the dialog is told whether compression can run.
            bool captureAvailable = optimizer != null
                                    && optimizer is not PassthroughOptimizer
                                    && optimizer.IsAvailable;

            // The dialog reports what the whole project's texture sizes work out to; the user's
            // tile size still wins where there is one.
            double? typicalTileFeet = RevitTextureResolver.TypicalTileFeet(doc, picked);
            ExportGlbWindow dialog;
            bool? confirmed;
            // A fresh window is built each round because a closed WPF window cannot be shown
            // again. The loop ends on any close that did not ask for a pick, leaving confirmed and
            // dialog holding that last round.
            while (true)
            {
                // Recompute per picking round: after a pick the elements in scope are the
                // picked ones, not the whole-project selection captured before the dialog.
                typicalTileFeet = RevitTextureResolver.TypicalTileFeet(doc, picked);
                // Passes the picked count, where zero means nothing was picked, and the dialog
                // starts from the saved GLB export settings.
                dialog = new ExportGlbWindow(settings.GlbExport, picked?.Count ?? 0,
                    captureAvailable, typicalTileFeet, false);
                Attach(dialog, owner);
                confirmed = dialog.ShowDialog();
                if (!dialog.RequestPickInRevit) break;
                try
                {
                    picked = uiDoc.Selection
                        .PickObjects(ObjectType.Element, "Pick the elements to export, then press Enter.")
                        .Select(r => r.ElementId).ToList();
                    // Carry the pick into the project selection so the viewport and whatever
                    // else reads it all agree with what is about to be exported.
                    uiDoc.Selection.SetElementIds(picked);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pressing Escape in the pick just backs out to the dialog with the
                    // previous choice intact, rather than closing it.
                }
            }

            // Anything but an explicit true, or a dialog with no Result, cancels without exporting
            // or saving.
            if (confirmed != true || dialog.Result == null)
            {
                return Result.Cancelled;
            }

            GlbExportSettings glbSettings = dialog.Result;
            settings.GlbExport = glbSettings;
            settings.OptimizerRoot = dialog.OptimizerRoot;
            // A failed save only warns; the export still goes ahead with the in-memory settings.
            if (!settings.Save())
            {
                Settings.WarnOnceIfSaveFailed();
            }

            // The refresh button inside the dialog can have changed what is installed since
            // the pass-through decision was made.
            optimizer = PublishService.ConfigureOptimizer(settings);
            captureAvailable = optimizer != null
                               && optimizer is not PassthroughOptimizer
                               && optimizer.IsAvailable;

            // Format Glb gives ".glb"; every other format gives ".gltf".
            string destination = NextExportPath(doc,
                glbSettings.Format == GlbFormat.Glb ? ".glb" : ".gltf");
            // When the dialog is not limited to the selection, null is passed instead of the
            // picked ids.
            GlbExportResult? exported = RunExport(doc, exportView,
                dialog.UseSelection ? picked : null, glbSettings, destination);
            if (exported == null)
            {
                return Result.Failed;
            }

            string reportedPath = exported.Path;
            // Compression runs only for Draco with an optimizer that is usable after the refresh;
            // otherwise the exporter's own path is reported.
            if (glbSettings.Compression == GlbCompression.Draco && captureAvailable)
            {
                reportedPath = Compress(optimizer!, exported.Path, destination, owner);
            }

            Report(exported, reportedPath, glbSettings);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = Describe(ex);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Builds the output name from the saved file's name, or the title for an unsaved document.
    /// Invalid file-name characters become '_', and a blank name becomes "Project". With Tower.glb
    /// already present the next name is Tower_2.glb, then Tower_3.glb; no "_1" is ever produced.
    /// </summary>
    private static string NextExportPath(Document doc, string extension)
    {
        string projectName = string.IsNullOrEmpty(doc.PathName)
            ? doc.Title
            : Path.GetFileNameWithoutExtension(doc.PathName);
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            projectName = projectName.Replace(invalid, '_');
        }
        if (string.IsNullOrWhiteSpace(projectName))
        {
            projectName = "Project";
        }

        string folder = PixyPaths.ExportsFor(PixyPaths.FromDocumentPath(doc.PathName, doc.Title));
        string candidate = Path.Combine(folder, projectName + extension);
        int index = 1;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(folder, projectName + "_" + ++index + extension);
        }
        return candidate;
    }

    /// <summary>
    /// GlbExportException is shown to the user and turned into null. Other exceptions reach
    /// Execute's catch. The previous cursor is restored in every case.
    /// </summary>
    private static GlbExportResult? RunExport(Document doc, View3D view, ICollection<ElementId>? selection,
        GlbExportSettings settings, string destination)
    {
        Cursor previous = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            return RevitGlbExporter.Export(doc, new RevitGlbExporter.ExportOptions
            {
                View = view,
                ElementIds = selection,
                Settings = settings
            }, destination);
        }
        catch (GlbExportException ex)
        {
            TortabexDialog.Show("Tortabex export", ex.Message);
            return null;
        }
        finally
        {
            Mouse.OverrideCursor = previous;
        }
    }

    /// <summary>
    /// The optimizer writes into a unique temp folder, and its output is copied over destination.
    /// Cancel, error or a missing output file all keep the uncompressed source path. The temp
    /// folder is deleted afterwards, and delete errors are ignored.
    /// </summary>
    private static string Compress(IGlbOptimizer optimizer, string source, string destination, IntPtr owner)
    {
        string working = Path.Combine(Path.GetTempPath(), "Tortabex", "export", Guid.NewGuid().ToString("N"));
        OptimizeResult? optimized = null;
        try
        {
            ProgressWindow progress = new ProgressWindow(async (report, token) =>
            {
                Directory.CreateDirectory(working);
                // The optimizer's text messages become reports fixed at 0 of 1, so the window
                // shows status text without measured progress.
                var forward = new Progress<string>(text => report.Report(new ProgressReport
                {
                    Message = text,
                    Current = 0,
                    Total = 1
                }));
                optimized = await optimizer.OptimizeAsync(source, working, 0, forward, token);
            }, true);
            Attach(progress, owner);
            progress.ShowDialog();

            if (progress.WasCancelled)
            {
                TortabexDialog.Show("Tortabex export", "Compression was cancelled. The uncompressed export was kept.");
                return source;
            }
            if (progress.Error != null)
            {
                TortabexDialog.Show("Tortabex export", "Compression failed: " + Describe(progress.Error));
                return source;
            }
            // optimized is assigned inside the lambda; it is still null if the task ended before
            // OptimizeAsync returned.
            if (optimized == null || !File.Exists(optimized.Path))
            {
                TortabexDialog.Show("Tortabex export", "The optimizer ran but produced no file. The uncompressed export was kept.");
                return source;
            }

            File.Copy(optimized.Path, destination, true);
            return destination;
        }
        catch (Exception ex)
        {
            TortabexDialog.Show("Tortabex export", "Compression failed: " + Describe(ex));
            return source;
        }
        finally
        {
            try { if (Directory.Exists(working)) { Directory.Delete(working, true); } }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The size comes from the file on disk at path and falls back to result.Bytes if that file is
    /// missing or unreadable. At 1,048,576 bytes per MB, 5,242,880 bytes shows as "5.0 MB".
    /// </summary>
    private static void Report(GlbExportResult result, string path, GlbExportSettings settings)
    {
        long bytes = result.Bytes;
        try { if (File.Exists(path)) { bytes = new FileInfo(path).Length; } }
        catch (Exception) { }

        // Wall Paint exports that produced materials but not a single textured one get the texture
        // hint and any UV report.
        bool suggestTextured = (settings.MaterialMode == GlbMaterialMode.WallPaint && result.Materials > 0
                                 && result.TexturedMaterials == 0);
        var body = new System.Text.StringBuilder();
        body.Append($"Saved ({bytes / 1048576.0:N1} MB).\r\n{path}");
        if (suggestTextured)
        {
            body.Append("\r\n\r\nNo material in this export carries an image. Give the Revit material "
                        + "the texture (Materials, Edit, Graphics, Image) and export Wall Paint "
                        + "again to keep it.");
            if (!string.IsNullOrWhiteSpace(result.UvReport))
            {
                body.AppendLine();
                body.AppendLine();
                body.Append(result.UvReport);
            }
        }

        if (!TortabexDialog.Confirm("Tortabex export", body.ToString(), "Show in Explorer", "Not now"))
        {
            return;
        }

        try
        {
            // "/select," makes Explorer open the folder with the file highlighted; launch failures
            // are ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Owning the window by Revit's main window keeps it above Revit; if that fails the window
    /// still shows unowned.
    /// </summary>
    private static void Attach(System.Windows.Window window, IntPtr owner)
    {
        try { new System.Windows.Interop.WindowInteropHelper(window).Owner = owner; }
        catch (Exception) { }
    }

    /// <summary>
    /// Adds one level of inner message when it differs, for example "Export failed; Access denied".
    /// </summary>
    private static string Describe(Exception ex)
    {
        string message = ex.Message;
        if (ex.InnerException != null && ex.InnerException.Message != message)
        {
            message += "; " + ex.InnerException.Message;
        }
        return message;
    }
}
