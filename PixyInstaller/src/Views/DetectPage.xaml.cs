/*
 * Builds the Revit selection page. RunDetection asks RevitDetector for installations and adds one
 * card per entry, with a ticked checkbox only on detected ones, or shows a single warning when
 * none is detected. GetSelected then returns the detected installations whose checkbox is still
 * ticked, matched by year. The year-keyed checkbox map is cleared and refilled on every run, and
 * MainWindow starts a run each time it enters the Detect page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PixyInstaller.Core;

namespace PixyInstaller.Views
{
    public partial class DetectPage : UserControl
    {
        private readonly MainWindow _main;
        private List<RevitInstallation> _all = new List<RevitInstallation>();
        /// <summary>
        /// Maps Revit year to the checkbox on that year's card; only detected cards add one, and a
        /// later card with the same year would replace the earlier entry.
        /// </summary>
        private readonly Dictionary<int, CheckBox> _checkboxes = new();

        public DetectPage(MainWindow main)
        {
            _main = main;
            InitializeComponent();
        }

        public void RunDetection()
        {
            // Both collections are emptied first so a repeat run, after going Back and forward
            // again, leaves no stale cards or checkbox references.
            RevitList.Children.Clear();
            _checkboxes.Clear();
            _all = RevitDetector.Detect();

            // All is true on an empty list too, so an empty result and a result with only
            // undetected entries both show the single warning instead of cards.
            if (_all.All(r => !r.IsDetected))
            {
                RevitList.Children.Add(MakeWarning(
                    "⚠  No Revit installations detected.\n\nMake sure Autodesk Revit 2025, 2026, or 2027 is installed, then re-run this installer."));
                return;
            }

            foreach (var inst in _all)
            {
                var card = MakeRevitCard(inst);
                RevitList.Children.Add(card);
            }
        }

        /// <summary>Returns installations the user wants to target.</summary>
        public List<PixyInstaller.Core.RevitInstallation> GetSelected()
        {
            // Keeps the detector's order; IsChecked is a nullable bool, so only an explicit true
            // counts, and undetected entries are dropped since they have no checkbox.
            return _all
                .Where(inst =>
                    inst.IsDetected &&
                    _checkboxes.TryGetValue(inst.Year, out var cb) &&
                    cb.IsChecked == true)
                .ToList();
        }

        // ---------------------------------------------------------------
        //  UI helpers
        // ---------------------------------------------------------------

        private UIElement MakeRevitCard(PixyInstaller.Core.RevitInstallation inst)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(0, 0, 0, 12),
                Padding         = new Thickness(18, 14, 18, 14)
            };

            // Detected versions get the accent border and tinted background; undetected ones are
            // still shown, greyed, as not installed.
            if (inst.IsDetected)
            {
                card.BorderBrush = (Brush)Application.Current.Resources["AccentBrush"];
                card.Background  = new SolidColorBrush(Color.FromRgb(0xEE, 0xF0, 0xFB));
            }
            else
            {
                card.BorderBrush = (Brush)Application.Current.Resources["BorderBrush"];
                card.Background  = Brushes.White;
            }

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textCol = new StackPanel();

            var title = new TextBlock
            {
                Text = $"Autodesk Revit {inst.Year}",
                FontFamily  = new FontFamily("Segoe UI"),
                FontSize    = 14,
                FontWeight  = FontWeights.SemiBold,
                Foreground  = inst.IsDetected
                    ? (Brush)Application.Current.Resources["AccentBrush"]
                    : (Brush)Application.Current.Resources["TextSecondaryBrush"]
            };

            var sub = new TextBlock
            {
                Text = inst.IsDetected
                    ? "✓  " + inst.Summary
                    : "Not installed",
                FontFamily  = new FontFamily("Segoe UI"),
                FontSize    = 11,
                TextWrapping= TextWrapping.Wrap,
                Foreground  = inst.IsDetected ? Brushes.SeaGreen : (Brush)Application.Current.Resources["TextSecondaryBrush"],
                Margin      = new Thickness(0, 4, 0, 0)
            };

            textCol.Children.Add(title);
            textCol.Children.Add(sub);
            Grid.SetColumn(textCol, 0);

            if (inst.IsDetected)
            {
                // Detected versions start ticked, so each visit targets every detected version
                // unless the user unticks it.
                var cb = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
                    Style = (Style)Application.Current.Resources["PixyCheckBox"] };
                _checkboxes[inst.Year] = cb;
                Grid.SetColumn(cb, 1);
                grid.Children.Add(cb);
            }

            grid.Children.Add(textCol);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Used only when nothing is detected; it is static since it touches no page state.
        /// </summary>
        private static UIElement MakeWarning(string message)
        {
            return new Border
            {
                BorderBrush     = Brushes.Orange,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(18, 14, 18, 14),
                Background      = new SolidColorBrush(Color.FromRgb(0xFF, 0xFB, 0xEB)),
                Child = new TextBlock
                {
                    Text = message,
                    FontFamily  = new FontFamily("Segoe UI"),
                    FontSize    = 13,
                    TextWrapping= TextWrapping.Wrap,
                    Foreground  = new SolidColorBrush(Color.FromRgb(0x78, 0x50, 0x00))
                }
            };
        }
    }
}
