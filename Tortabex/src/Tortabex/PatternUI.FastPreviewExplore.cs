/*
 * Builds the live Revit preview of the pattern on the picked faces, and the Explore entry in the
 * sidebar. RecomputeFastPreview captures one triangulation job per face on the UI thread, runs
 * them through ModelPreview.Prepare on a worker thread, then goes back through the dispatcher and
 * into Revit's API context to show the result. A version number captured at the start is checked
 * at each of these stages, and any mismatch drops the work. FillExploreEntry rebuilds the entry's
 * icon, texts and sparkle, wires the border's handlers once, and ends by calling
 * UpdateExploreEntry.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Tortabex.Animation;
using Tortabex.Pet;
using Tortabex.Pet.ToolSettings;
using Tortabex.Preview;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfBrush = System.Windows.Media.Brush;
using WpfSolidColorBrush_PU = System.Windows.Media.SolidColorBrush;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        /// <summary>
        /// Set on the first FillExploreEntry call so that later rebuilds don't stack duplicate
        /// click, hover and load handlers on the same border.
        /// </summary>
        private bool _exploreEntryHandlersAttached;

        /// <summary>Prepares the live preview of every picked face off the UI
        /// thread and shows it in Revit unless a newer request superseded it.
        /// A stale result keeps whatever was last displayed.</summary>
        private void RecomputeFastPreview()
        {
            if (_loading) return;
            // This captured version is compared with the field before each job, after Prepare, on
            // the dispatcher and inside the Revit context; any mismatch abandons the request
            // without a status update.
            int version = System.Threading.Volatile.Read(ref _fastPreviewVersion);

            // Freeze the face jobs on the UI thread: each Func captures its
            // own reference-resolved face, view transform and params.
            var jobs = new List<Func<float[]>>();
            // Copied to a local so every job uses the depth in effect now, not whatever the field
            // holds when the worker runs.
            double depth = _previewDepth;
            foreach (var fr in _faces)
            {
                try
                {
                    var opts = BuildFastPreviewOptions(fr.View);
                    // A null options object means this face's view has nothing to preview, so the
                    // face is skipped.
                    if (opts == null) continue;
                    PreviewLayout layout;
                    try { layout = _generator.PreviewLayout(fr.Face, opts); }
                    catch { continue; } // face can't host the pattern; skip it
                    var palette = FastPreviewPalette(opts);
                    // Only the formula and mirror settings go to Triangulate; the remaining
                    // options have already shaped the layout and palette.
                    var inputs = new PreviewOptions
                    {
                        FormulaScript = opts.FormulaScript,
                        FormulaParameter = opts.FormulaParameter,
                        FormulaBaseShift = opts.FormulaBaseShift,
                        MirrorX = opts.MirrorX,
                        MirrorY = opts.MirrorY
                    };
                    var (refEl, refInst) = (fr.Element, fr.Instance);
                    // A missing instance, or one whose transform is singular (determinant below
                    // 1e-9 in magnitude, e.g. a zero scale on one axis), falls back to the
                    // identity transform.
                    var xfLocal = (refInst != null &&
                                   Math.Abs(refInst.GetTransform().Determinant) < 1e-9)
                                  ? Autodesk.Revit.DB.Transform.Identity
                                  : (refInst?.GetTransform() ?? Autodesk.Revit.DB.Transform.Identity);
                    // The lambda only captures its inputs; triangulation happens later, on the
                    // worker thread.
                    jobs.Add(() => ModelPreview.Triangulate(
                        layout, inputs, depth, 0.0, refEl, xfLocal, palette, view: null));
                }
                catch { /* this face can't host the pattern; skip it */ }
            }
            // No face produced a job, so report the preview as unavailable and leave the current
            // display alone.
            if (jobs.Count == 0)
            {
                SetLivePreviewStatus(L("ui.livePreview.unavailable"));
                return;
            }
            // This count of queued jobs is what the status message shows, including faces whose
            // jobs later yield null.
            int faces = jobs.Count;

            // Prepare runs off the UI thread.
            _ = Task.Run(() =>
            {
                ModelPreview.PreparedPreview prepared;
                try
                {
                    // Select is lazy, so each job runs only as Prepare enumerates it; once the
                    // version changes, the remaining jobs return null instead of triangulating,
                    // and a job that throws also gives null.
                    prepared = ModelPreview.Prepare(jobs.Select(j =>
                    {
                        if (version != System.Threading.Volatile.Read(ref _fastPreviewVersion)) return null;
                        try { return j(); } catch { return null; }
                    }));
                }
                catch (Exception ex)
                {
                    // When Prepare fails, only the error message is reported and nothing new is
                    // shown.
                    SetLivePreviewStatus(L("ui.livePreview.errorPrefix") + ex.Message);
                    return;
                }

                // Checked again so a superseded result is never queued on the dispatcher.
                if (version != System.Threading.Volatile.Read(ref _fastPreviewVersion)) return;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // On the UI thread the result is also dropped if live preview was switched off
                    // while it was being prepared.
                    if (version != _fastPreviewVersion || !LivePreviewEnabled) return;
                    ToolManager.RunInRevitContext(app =>
                    {
                        // The Revit callback may run later, so the version is checked once more
                        // right before the model is touched.
                        if (version != System.Threading.Volatile.Read(ref _fastPreviewVersion)) return;
                        try
                        {
                            ModelPreview.ShowPrepared(app, prepared, this);
                            // Zero triangles reports no lines; otherwise the status is the full
                            // message with the face count, or the truncated message when Prepare
                            // set Truncated.
                            string status = prepared.Triangles != 0
                                ? (!prepared.Truncated ? L("ui.livePreview.fullPrefix") + faces + L("ui.livePreview.fullSuffix") : L("ui.livePreview.truncated"))
                                : L("ui.livePreview.noLines");
                            SetLivePreviewStatus(status);
                        }
                        catch (Exception ex)
                        {
                            SetLivePreviewStatus(L("ui.livePreview.errorPrefix") + ex.Message);
                        }
                    });
                }));
            });
        }

        /// <summary>Builds the prominent Explore call to action for either
        /// the expanded sidebar or the collapsed rail.</summary>
        private void FillExploreEntry(bool compact)
        {
            // Clearing first lets the method run again to switch between compact and expanded
            // layouts without duplicating children.
            _exploreEntryStack.Children.Clear();
            var glyph = compact ? "\u236F" : "\u25A6";
            var icon = new TextBlock
            {
                Text = glyph,
                FontSize = compact ? 16.5 : 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0)
            };
            // A resource reference makes the icon follow theme changes instead of keeping the
            // brush it had when built.
            icon.SetResourceReference(TextBlock.ForegroundProperty, SoftPetTheme.AccentSoftColorKey);

            var text = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // New blocks on every build; the closing UpdateExploreEntry call sees these fields
            // pointing at them.
            _exploreEntryTitle = new TextBlock { Foreground = FgPrimary, FontSize = 12, FontWeight = FontWeights.SemiBold };
            _exploreEntryStatus = new TextBlock { Foreground = FgMuted, FontSize = 8.5 };
            text.Children.Add(_exploreEntryTitle); text.Children.Add(_exploreEntryStatus);
            _exploreEntryStack.Children.Add(icon);
            _exploreEntryStack.Children.Add(text);

            var sparkle = PixyMotion.CreateSparkle(compact ? 7.5 : 9);
            // Stored in a field because the hover handler, attached only once, must twinkle the
            // sparkle from the latest build.
            _exploreSparkle = sparkle;
            sparkle.VerticalAlignment = VerticalAlignment.Center;
            sparkle.Foreground = null;
            sparkle.SetResourceReference(TextBlock.ForegroundProperty, SoftPetTheme.AccentSoftColorKey);
            _exploreEntryStack.Children.Add(sparkle);

            // Compact mode hides the title and status and removes the sparkle's left gap.
            void ApplyCompact(bool isCompact)
            {
                text.Visibility = isCompact ? Visibility.Collapsed : Visibility.Visible;
                sparkle.Margin = new Thickness(isCompact ? 0 : 4, 0, 0, 0);
            }
            ApplyCompact(compact);

            // These handlers are added only on the first call, so rebuilds reuse the same set on
            // the border.
            if (!_exploreEntryHandlersAttached)
            {
            _exploreEntryHandlersAttached = true;
            _exploreEntryBorder.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                OpenExploreEntry();
            };
            _exploreEntryBorder.MouseEnter += (s, e) => PixyMotion.Twinkle(_exploreSparkle, 1);
            // The refresh after loading is deferred at Background priority.
            _exploreEntryBorder.Loaded += (s, e) =>
                Dispatcher.BeginInvoke(new Action(UpdateExploreEntry), DispatcherPriority.Background);
            }

            // A tooltip is set only in compact mode, where the title text is hidden.
            _exploreEntryToolTip = compact ? L("ui.exploreEntry.compactToolTip") : null;
            UpdateExploreEntry();
        }
    }
}
