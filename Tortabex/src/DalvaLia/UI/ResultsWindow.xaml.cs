/*
 * Summarises a batch of placements. The heading counts successes, and each result gets a row with
 * a green or red background. A button to open the cache folder appears only when files were kept
 * and that folder exists. A balance chip is also attached to the title bar.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DalvaLia.Core;
using DalvaLia.Revit;
using Tortabex;

namespace DalvaLia.UI;

/// <summary>Shows the outcome of each placement.</summary>
public partial class ResultsWindow : Window
{
    private static readonly Brush Success = new SolidColorBrush(Color.FromRgb(0xF1, 0xF7, 0xF1));
    private static readonly Brush Failure = new SolidColorBrush(Color.FromRgb(0xFD, 0xF2, 0xF1));

    public ResultsWindow(IReadOnlyList<PlacementResult> results, bool keptGlb)
    {
        InitializeComponent();
        PixyWindowChrome.Apply(this, "Results", true, false, false, true, true);
        new PixelBalanceChip().AttachToTitleBar(this);
        int placed = results.Count(r => r.Succeeded);
        int failed = results.Count - placed;
        // Example: 3 results with 2 succeeded reads "Placed 2 of 3; 1 did not come through". A
        // single success reads "Placed 1 shape."
        Heading.Text = failed == 0
            ? $"Placed {placed} shape{(placed == 1 ? "" : "s")}."
            : $"Placed {placed} of {results.Count}; {failed} did not come through";
        ResultsList.ItemsSource = results.Select(Describe).ToList();
        OpenFolderButton.Visibility = keptGlb && System.IO.Directory.Exists(Settings.CacheDirectory)
            ? Visibility.Visible
            : Visibility.Collapsed;
        FootNote.Text = keptGlb
            ? "The files are in your cache folder. Nothing of your model has been changed."
            : "Placed in the model only; no files were kept.";
    }

    /// <summary>
    /// Successful rows join their parts with " | ", e.g. "1,200 triangles (from 5,000) | 2
    /// materials | coloured from …".
    /// </summary>
    private static ResultRow Describe(PlacementResult r)
    {
        if (!r.Succeeded)
        {
            return new ResultRow { Title = r.Label, Detail = r.Failure ?? "Did not come through.", Background = Failure };
        }
        var bits = new List<string> { $"{r.Triangles:N0} triangles" };
        // The original count is shown only when the mesh was reduced.
        if (r.OriginalTriangles > r.Triangles)
        {
            bits[0] += $" (from {r.OriginalTriangles:N0})";
        }
        bits.Add($"{r.Materials} material{(r.Materials == 1 ? "" : "s")}");
        bits.Add($"coloured from {r.ColorSource}");
        bits.Add($"{r.SizeMm.Item1:0.#} x {r.SizeMm.Item2:0.#} x {r.SizeMm.Item3:0.#} mm");
        // Stats can be null, which counts as zero skipped; otherwise degenerate and rejected
        // pieces are added together.
        int skipped = r.Stats is null ? 0 : r.Stats.SkippedDegenerate + r.Stats.SkippedRejected;
        if (skipped > 0)
        {
            bits.Add($"{skipped:N0} off-path pieces left out");
        }
        return new ResultRow { Title = r.Label, Detail = string.Join("  |  ", bits), Background = Success };
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute makes the shell open the folder path in its file browser instead of
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo { FileName = Settings.CacheDirectory, UseShellExecute = true });
        }
        catch
        {
            // The folder exists or it does not; a launcher that cannot start is not worth a dialog.
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
