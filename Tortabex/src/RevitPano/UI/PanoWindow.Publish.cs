/*
 * Builds the panorama window's row of selectable chip buttons and its flow for sharing a panorama
 * file online. A chip group creates one button per label, keeps exactly one highlighted and calls
 * back only when the user clicks. Publishing checks the file, reopens the link already stored for
 * it this session, makes sure an account token exists, then sends the file with progress shown in
 * the status line and overlay. Each successful link is stored per file path so a second share of
 * the same file just reopens it.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPano.Ai;
using RevitPano.Imaging;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MediaColor = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace RevitPano.UI;

public partial class PanoWindow : Window
{
    private sealed partial class ChipGroup
    {
        private readonly List<Button> _chips = new();

        public ChipGroup(string[] items, int selected, Action changed)
        {
            _changed = changed;
            for (var i = 0; i < items.Length; i++)
            {
                // Copy the loop counter so each click handler keeps its own index; capturing i
                // itself would leave every chip selecting items.Length.
                var index = i;
                var chip = new Button
                {
                    Content = items[i],
                    Background = ChipBg,
                    Foreground = Fg,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = Cursors.Hand,
                    FontSize = 12
                };
                chip.Click += (_, _) => Select(index, true);
                _chips.Add(chip);
                Panel.Children.Add(chip);
            }
            // Passing false applies the starting highlight without running the change callback
            // during construction.
            Select(selected, false);
        }

        public void Select(int index) => Select(index, false);

        private void Select(int index, bool notify)
        {
            // Out-of-range indexes are clamped, so with three chips, Select(5) highlights chip 2.
            // The items array must not be empty: the range becomes 0..-1 and Math.Clamp throws.
            Selected = Math.Clamp(index, 0, _chips.Count - 1);
            for (var i = 0; i < _chips.Count; i++)
            {
                var on = i == Selected;
                _chips[i].Background = on ? Accent : ChipBg;
                _chips[i].Foreground = on ? Brushes.White : Fg;
            }
            // Only clicks notify; the public Select(int) overload updates the highlight silently.
            if (notify) _changed();
        }
    }
    private async Task DoPublish(string panoPath)
    {
        if (string.IsNullOrWhiteSpace(panoPath) || !File.Exists(panoPath))
        {
            SetStatus("Pick a panorama to share first.", true);
            return;
        }
        // Republish guard — if the user already shared this exact
        // panorama this session, reopen its existing viewer link
        // instead of silently publishing the same image twice.
        if (_publishedPanoramas.TryGetValue(panoPath, out var existingUrl) &&
            !string.IsNullOrWhiteSpace(existingUrl))
        {
            OpenInBrowser(existingUrl);
            SetStatus($"Already shared {Path.GetFileName(panoPath)} - opened its link.", false);
            return;
        }
        var settings = DalvaLia.Core.Settings.Load();
        // The window's native handle is passed along with the loaded settings, and a null result
        // means no usable token, so publishing stops.
        settings = DalvaLia.Core.PixyCloudAuth.EnsureToken(settings, new WindowInteropHelper(this).Handle);
        if (settings == null)
        {
            SetStatus("Connect your account first to share panoramas.", true);
            return;
        }
        var name = Path.GetFileNameWithoutExtension(panoPath);
        SetStatus($"Sharing {name}...", false);
        // The overlay is shown only after all early returns, and the finally block hides it on
        // every path that reaches the try.
        _overlay.Show($"Sharing {name}...", null);
        try
        {
            var request = new DalvaLia.Publishing.PublishRequest
            {
                Source = DalvaLia.Publishing.PublishSource.CachedGlb,
                GlbPath = panoPath,
                DisplayName = name,
                RealScale = false,
                Project = DalvaLia.Core.Settings.ActiveProjectName,
                ChooseRecovery = DalvaLia.UI.PublishWindow.ChoosePublicationRecovery
            };
            // Progress<T> captures the UI synchronization context here, so the status and overlay
            // updates run on the UI thread.
            var progress = new Progress<string>(text =>
            {
                SetStatus($"Sharing {name}: {text}...", false);
                _overlay.SetPhase(text + "...");
            });
            // ConfigureAwait(true) resumes on the UI thread, which the status calls and the
            // dictionary write below rely on.
            var outcome = await DalvaLia.Publishing.PublishService.PublishAsync(settings,
                request, progress, CancellationToken.None).ConfigureAwait(true);
            var url = outcome?.Model?.ShortUrl;
            // The short link is preferred and the full viewer link is the fallback; with neither,
            // nothing is stored, so a later attempt publishes again.
            if (string.IsNullOrWhiteSpace(url)) url = outcome?.Model?.ViewerUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                SetStatus("Sharing died mid-flight. Maybe try again.", true);
                return;
            }
            _publishedPanoramas[panoPath] = url;
            OpenInBrowser(url);
            SetStatus($"{name} lives out there now. Go look at it.", false);
        }
        catch (DalvaLia.Core.OutOfPixelsException ex)
        {
            // This catch must stay before the general one, or the general handler would take this
            // exception and the dedicated window would never open.
            DalvaLia.UI.OutOfPixelsWindow.Show(ex.Message, settings);
        }
        catch (Exception ex)
        {
            SetStatus($"Sharing blew up: {ex.Message}", true);
        }
        finally
        {
            _overlay.Hide();
            // The cloud tokens this publish just spent.
            DalvaLia.UI.PixelBalanceChip.NotifyUsageChanged();
        }
    }
}
