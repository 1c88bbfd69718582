using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Tortabex
{
    public partial class ImageToBlocksWindow
    {
        /// <summary>
        /// The window's own message table (its generation log and run report). The text is not had
        /// here: nothing is decoded and no text stands in its place; each key is returned as it is,
        /// an opaque token. Declared here, it hides FrameworkElement.Language inside this window.
        /// </summary>
        private new static class Language
        {
            internal static string Word(string key) => key;
        }

        /// <summary>
        /// The window's interface text (placement, material, colour counts and their export). Not
        /// had here: each member returns its own name as an opaque token.
        /// </summary>
        private static class Chrome
        {
            internal static string PlacementFace => nameof(PlacementFace);
            internal static string PlacementNoFaceRef => nameof(PlacementNoFaceRef);
            internal static string PlacementNoFace => nameof(PlacementNoFace);
            internal static string MaterialChoose => nameof(MaterialChoose);
            internal static string MaterialPrefix => nameof(MaterialPrefix);
            internal static string BlocksDepthFromImage => nameof(BlocksDepthFromImage);
            internal static string BlocksDepthFromImageTooltip => nameof(BlocksDepthFromImageTooltip);
            internal static string BlocksMaterialsByColor => nameof(BlocksMaterialsByColor);
            internal static string BlocksMaterialsByColorTooltip => nameof(BlocksMaterialsByColorTooltip);
            internal static string BlocksColorCount => nameof(BlocksColorCount);
            internal static string CellEmpty => nameof(CellEmpty);
            internal static string BlocksSaveCounts => nameof(BlocksSaveCounts);
            internal static string BlocksColorMaterialPrefix => nameof(BlocksColorMaterialPrefix);
            internal static string NameCounterOpen => nameof(NameCounterOpen);
            internal static string NameCounterClose => nameof(NameCounterClose);
            internal static string DoubleQuote => nameof(DoubleQuote);
            internal static string RowMarker => nameof(RowMarker);
            internal static string BlocksThisView => nameof(BlocksThisView);
            internal static string BlocksCells => nameof(BlocksCells);
            internal static string Separator => nameof(Separator);
            internal static string BlocksCsvHeader => nameof(BlocksCsvHeader);
            internal static string DetailSeparator => nameof(DetailSeparator);
            internal static string DefaultText => nameof(DefaultText);
            internal static string HeightFormat => nameof(HeightFormat);
            internal static string TabularFileFilter => nameof(TabularFileFilter);
            internal static string BlocksCountsFileName => nameof(BlocksCountsFileName);
            internal static string BlocksCountsSaveFailedPrefix => nameof(BlocksCountsSaveFailedPrefix);
            internal static string BlocksWindowTitle => nameof(BlocksWindowTitle);
        }

        /// <summary>The output role this window's blocks are written under.</summary>
        private static class TortabexPart
        {
            internal const string ImageToBlocks = nameof(ImageToBlocks);
        }

        /// <summary>
        /// Keeps a run from starting while one is in flight (a second click, or a re-entrant call
        /// from the pump): a run is begun under a key and ended by the key or by disposing its lease.
        /// </summary>
        private static class UiReentrance
        {
            private static readonly HashSet<string> Running = new();

            internal static bool IsBusy(string key) => Running.Contains(key);

            internal static bool CanStart(string key) => Running.Count == 0;

            internal static IDisposable Begin(string key)
            {
                Running.Add(key);
                return new Lease(key);
            }

            internal static void End(string key) => Running.Remove(key);

            private sealed class Lease : IDisposable
            {
                private readonly string _key;
                internal Lease(string key) { _key = key; }
                public void Dispose() => End(_key);
            }
        }

        /// <summary>A hint line shown above a group of the compact layout's controls.</summary>
        private static FrameworkElement Notice(string text) => new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = PixyStyles.TextSecondaryBrush,
            Margin = new Thickness(0, 0, 0, 6)
        };

        // What the companion's settings page reads to show or hide a setting.
        private bool IsFaceSelected() => HasSelectedFace();
        private bool IsScaleToFitSelected() => _radioScaleToFit?.IsChecked == true;
        private bool IsStretchToFaceSelected() => _radioStretchToFace?.IsChecked == true;
        private bool IsMultiColorSelected() => ColorEnabled();
        private bool IsTiledSelected() => IsMultiColorSelected();

        // The compact layout's tab icons.
        private static string Faces() => PixyIcons.Shape;
        private static string Layout() => PixyIcons.Relief;
        private static string Color() => PixyIcons.Pick;
        private static string Surface() => PixyIcons.Section;
    }
}
