using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Tortabex.Animation
{
    /// <summary>
    /// The player beside an animation preview: the motions to play, the transport (play, pause,
    /// stop, scrub) and the video export, which falls back to a PNG image sequence when no
    /// encoder is on the PC.
    /// </summary>
    public sealed class AnimationPlayer : Window
    {
        public const string AnimateHeading = "Animate";
        public const string FabricateHeading = "Fabricate";
        public const string FabricateTooltip =
            "Fabricate\nCutting list and cut sheets of the pieces. Nothing is added to the model.";
        public const string MaterialAluminium = "Aluminium";
        public const string MaterialMildSteel = "Mild steel";
        public const string MaterialStainlessSteel = "Stainless steel";
        public const string MaterialSteel = "Steel";
        public const string MaterialTimber = "Timber";
        public const string MaterialConcrete = "Concrete";
        public const string MaterialFoam = "Foam";
        public const string MaterialCarbon = "Carbon fibre";
        public const string MaterialAramid = "Aramid";

        private readonly AnimationPreviewSession _session;
        private readonly IReadOnlyList<MotionPreset> _presets;
        private readonly List<CheckBox> _chosen = new();
        private readonly ViewContextSnapshot _backdrop;
        private readonly Slider _time;
        private readonly TextBlock _status;
        private readonly Button _export;
        private CancellationTokenSource _exporting;
        private bool _seeking;

        public string ToolId { get; }

        internal AnimationPlayer(string toolId, string title, AnimationPreviewSession session,
            IReadOnlyList<MotionPreset> presets, ViewContextSnapshot backdrop)
        {
            ToolId = toolId;
            _session = session;
            _presets = presets ?? Array.Empty<MotionPreset>();
            _backdrop = backdrop;
            Title = AnimateHeading + " – " + title;
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;

            var root = new StackPanel { Margin = new Thickness(12) };
            root.Children.Add(new TextBlock { Text = "Motions", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            for (int i = 0; i < _presets.Count; i++)
            {
                var box = new CheckBox { Content = _presets[i].Label, ToolTip = _presets[i].Description, IsChecked = i == 0, Margin = new Thickness(0, 2, 0, 2) };
                box.Checked += (_, _) => ApplyChoice();
                box.Unchecked += (_, _) => ApplyChoice();
                _chosen.Add(box);
                root.Children.Add(box);
            }

            _time = new Slider { Minimum = 0, Maximum = session.Playback.DurationSeconds, Margin = new Thickness(0, 10, 0, 6) };
            _time.ValueChanged += (_, e) => { if (!_seeking) _session.Seek(e.NewValue); };
            root.Children.Add(_time);

            var transport = new StackPanel { Orientation = Orientation.Horizontal };
            transport.Children.Add(Action("Play", () => _session.Play()));
            transport.Children.Add(Action("Pause", () => _session.Pause()));
            transport.Children.Add(Action("Stop", () => _session.Stop()));
            root.Children.Add(transport);

            _export = Action("Export video…", Export);
            _export.HorizontalAlignment = HorizontalAlignment.Left;
            _export.Margin = new Thickness(0, 10, 0, 0);
            root.Children.Add(_export);

            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            root.Children.Add(_status);
            var notes = session.Capture.Notes;
            if (notes.Count > 0) _status.Text = string.Join("\n", notes);
            Content = root;

            _session.TimeChanged += OnTime;
            _session.Ended += OnEnded;
            Closed += (_, _) =>
            {
                _exporting?.Cancel();
                _session.TimeChanged -= OnTime;
                _session.Ended -= OnEnded;
                _session.Dispose();
            };
        }

        private Button Action(string text, Action run)
        {
            var button = new Button { Content = text, MinWidth = 72, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += (_, _) => run();
            return button;
        }

        private void OnTime(double seconds)
        {
            _seeking = true;
            _time.Value = seconds;
            _seeking = false;
        }

        private void OnEnded(string reason)
        {
            _status.Text = reason;
            Close();
        }

        private void ApplyChoice()
        {
            var chosen = _presets.Where((_, i) => _chosen[i].IsChecked == true);
            _session.SetDefinition(AnimationFramework.Definition(_session.Playback, chosen));
        }

        private async void Export()
        {
            if (_exporting != null) { _exporting.Cancel(); return; }
            var options = new VideoExportOptions { Backdrop = _backdrop };
            if (VideoEncoderCatalog.FindAvailable(out string whyNot) == null)
            {
                var offer = MessageBox.Show(VideoEncoderCatalog.Requirement + "\n\n" + whyNot + "\n\nSave the PNG image sequence?",
                    AnimateHeading, MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (offer != MessageBoxResult.Yes) return;
                options.FramesOnly = true;
            }
            var pick = new SaveFileDialog
            {
                Title = options.FramesOnly ? "Save PNG frames" : "Export video",
                Filter = options.FramesOnly ? "PNG frames|*.png" : "MP4 video|*.mp4",
                FileName = Path.GetFileName(ToolId ?? "animation") + (options.FramesOnly ? "" : ".mp4")
            };
            if (pick.ShowDialog(this) != true) return;
            options.OutputPath = pick.FileName;

            _exporting = new CancellationTokenSource();
            _export.Content = "Cancel export";
            var progress = new Progress<VideoExportProgress>(p => _status.Text = $"{p.Stage} ({p.Fraction:P0})");
            try
            {
                var result = await VideoExporter.ExportAsync(_session.Scene, _session.Layout, _session.Camera, options, progress, _exporting.Token);
                _status.Text = result.VideoPath != null
                    ? $"Saved {result.VideoPath} ({result.EncoderName}, {result.Frames} frames)."
                    : $"Saved {result.Frames} frames to {result.FramesDirectory}.";
            }
            catch (OperationCanceledException)
            {
                _status.Text = "Export cancelled.";
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
            finally
            {
                _exporting = null;
                _export.Content = "Export video…";
            }
        }
    }

    /// <summary>The fabrication side of the player: the materials it adds to the player's list.</summary>
    public static class FabricationAnimator
    {
        public const string MaterialGlassFibre = "Glass fibre";
    }
}
