/*
 * Generates model geometry from files the user chooses and places it in the open Revit project.
 * Execute runs in order: sign-in, the options dialog, GenerationService.BuildJobs, a spend
 * confirmation for non-local models, and PrepareAsync on a background thread behind a progress
 * window. It then collects placement points and lets PlaceAll insert every successful job inside
 * one transaction. The finally block passes the settings and jobs to GenerationService.Cleanup
 * whenever both were set, whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DalvaLia.Core;
using DalvaLia.Meshing;
using DalvaLia.Revit;
using DalvaLia.Services;
using DalvaLia.UI;
using Settings = DalvaLia.Core.Settings;
namespace DalvaLia.Commands;

/// <summary>
/// Manual mode lets PlaceAll open its own transaction after point picking, which has to run with no
/// transaction open.
/// </summary>
[Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
public class GenerateCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIDocument? uiDoc = commandData.Application.ActiveUIDocument;
        Document? doc = uiDoc?.Document;
        if (doc == null)
        {
            message = "Open a project before generating.";
            return Result.Failed;
        }
        if (doc.IsFamilyDocument)
        {
            Tortabex.ModernMessageBox.Show(
                "Open a project - a family editor cannot host model geometry.",
                "Tortabex", MessageBoxButton.OK, MessageBoxImage.Warning, null, null);
            return Result.Cancelled;
        }

        IntPtr owner = commandData.Application.MainWindowHandle;
        Settings? settings = null;
        List<GenerationJob>? jobs = null;
        try
        {
            settings = Settings.Load();
            Settings.ActiveProjectName = PixyPaths.FromDocumentPath(doc.PathName, doc.Title);

            // Anything that spends credits or hits the cloud is Tortabex-account only.
            settings = PixyCloudAuth.EnsureToken(settings, owner);
            if (settings == null) return Result.Cancelled;
            PixyActivity.Track("Revit", "Sidebar generation modal opened", null);

            var dialog = new OptionsWindow(settings);
            Attach(dialog, owner);
            if (dialog.ShowDialog() != true) return Result.Cancelled;

            settings = dialog.Settings;
            jobs = GenerationService.BuildJobs(settings.SelectedModel, dialog.SelectedFiles);
            // An empty job list cancels quietly; cleanup still runs in finally.
            if (jobs.Count == 0) return Result.Cancelled;
            // Placed elements are named after the job label with a "Tortabex " prefix.
            foreach (GenerationJob job in jobs) job.ElementName = "Tortabex " + job.Label;

            // Local generation spends nothing, so the wallet check is skipped there.
            bool spendPixels = !settings.SelectedModel.Local;
            if (spendPixels)
            {
                string what = jobs.Count == 1
                    ? "Generate Here will create one job and spend pixels"
                    : "Generate Here will create " + jobs.Count + " jobs and spend pixels";
                if (!PixelSpendPrompts.ConfirmSpend(null, what, null, settings)) return Result.Cancelled;
            }

            // Task.Run moves PrepareAsync off the UI thread, and the same token both cancels the
            // task and flows into the preparation.
            var progress = new ProgressWindow(async (report, token) =>
            {
                await System.Threading.Tasks.Task.Run(
                    () => GenerationService.PrepareAsync(settings!, jobs!, report, token), token);
            }, spendPixels);
            Attach(progress, owner);
            progress.ShowDialog();

            if (progress.WasCancelled) return Result.Cancelled;
            if (progress.Error != null)
            {
                // Running out of pixels gets its own window and counts as Cancelled rather than
                // Failed.
                if (progress.Error is OutOfPixelsException outOfPixels)
                {
                    OutOfPixelsWindow.Show(outOfPixels.Message, settings);
                    return Result.Cancelled;
                }
                Tortabex.ModernMessageBox.Show(
                    Describe(progress.Error),
                    "Tortabex", MessageBoxButton.OK, MessageBoxImage.Warning, null, null);
                return Result.Failed;
            }

            // Only jobs that succeeded get a position and a placement; the failed ones are listed
            // in the results afterwards.
            List<GenerationJob> usable = jobs.Where(j => j.Succeeded).ToList();
            if (usable.Count == 0)
            {
                Tortabex.ModernMessageBox.Show(
                    "Nothing was converted. " + string.Join("; ", jobs.Select(j => j.Label + ": " + j.Failure)),
                    "Tortabex", MessageBoxButton.OK, MessageBoxImage.Warning, null, null);
                return Result.Failed;
            }

            List<Point3>? origins = CollectOrigins(uiDoc!, settings, usable);
            if (origins == null) return Result.Cancelled; // user escaped picking; nothing placed

            List<PlacementResult> results = PlaceAll(doc, settings, jobs, usable, origins);

            var resultsWindow = new ResultsWindow(results, settings.KeepGlb);
            Attach(resultsWindow, owner);
            resultsWindow.ShowDialog();
            // Succeeded when at least one placement succeeded.
            return results.Any(r => r.Succeeded) ? Result.Succeeded : Result.Failed;
        }
        catch (OperationCanceledException)
        {
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            message = Describe(ex);
            return Result.Failed;
        }
        finally
        {
            if (settings != null && jobs != null) GenerationService.Cleanup(settings, jobs);
        }
    }

    /// <summary>
    /// Places each usable job at the origin with the same index, so origins must hold one entry per
    /// usable job. One MaterialFactory is shared across all placements. The BIM run, which may be
    /// null, commits before the transaction does and notifies after it closes. Failed jobs are
    /// appended after the placed ones, with "Not converted." when no failure text exists.
    /// </summary>
    private static List<PlacementResult> PlaceAll(Document doc, Settings settings,
        IReadOnlyList<GenerationJob> allJobs, IReadOnlyList<GenerationJob> usable, IReadOnlyList<Point3> origins)
    {
        var ordered = new List<PlacementResult>();
        Tortabex.Bim.BimRun? run = Tortabex.Bim.BimRun.Begin(doc, Tortabex.Bim.BimTool.AiModeler);
        using (var tx = new Transaction(doc, "Generate Here"))
        {
            tx.Start();
            var materials = new MaterialFactory(doc, "Tortabex");
            for (int i = 0; i < usable.Count; i++)
            {
                PlacementResult result = ShapePlacer.Place(doc, settings, usable[i], origins[i], materials);
                ordered.Add(result);
                ShapePlacer.RegisterBim(run, usable[i], result, settings);
            }
            run?.Commit();
            tx.Commit();
        }
        run?.NotifyIfNeeded();

        foreach (GenerationJob failed in allJobs.Where(j => !j.Succeeded))
        {
            ordered.Add(new PlacementResult { Label = failed.Label, Failure = failed.Failure ?? "Not converted." });
        }
        return ordered;
    }

    // Returns null when the user escaped out of a pick - the caller aborts without placing.
    private static List<Point3>? CollectOrigins(UIDocument uiDoc, Settings settings, IReadOnlyList<GenerationJob> jobs)
    {
        // Without point picking, jobs line up along X from the origin.
        var origins = new List<Point3>(jobs.Count);
        if (!settings.PickPoint)
        {
            // FitSizeMm / 304.8 converts millimetres to Revit's internal feet, and 1.4 leaves a
            // gap. 1000 mm gives about 4.59 ft, so origins fall at 0, 4.59 and 9.19; without fit
            // size the spacing is 5 ft.
            double spacing = settings.FitSize ? settings.FitSizeMm / 304.8 * 1.4 : 5.0;
            for (int i = 0; i < jobs.Count; i++) origins.Add(new Point3(i * spacing, 0, 0));
            return origins;
        }

        foreach (GenerationJob job in jobs)
        {
            try
            {
                // Must happen while no transaction is open.
                XYZ picked = uiDoc.Selection.PickPoint(ObjectSnapTypes.None, "Tortabex: click the position for " + job.Label);
                origins.Add(new Point3(picked.X, picked.Y, picked.Z));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A single Escape abandons every remaining pick, and no job is placed.
                return null;
            }
        }
        return origins;
    }

    /// <summary>
    /// Same owner attachment as in the export command; failures leave the window unowned.
    /// </summary>
    private static void Attach(System.Windows.Window window, IntPtr owner)
    {
        try { new System.Windows.Interop.WindowInteropHelper(window).Owner = owner; }
        catch (Exception) { }
    }

    /// <summary>
    /// Adds one level of inner exception message when it differs from the outer one.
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
