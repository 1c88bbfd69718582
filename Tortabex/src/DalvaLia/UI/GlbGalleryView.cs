using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalvaLia.Core;
using Autodesk.Revit.UI;
using Clipboard = System.Windows.Clipboard;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace DalvaLia.UI
{
    /// <summary>
    /// Project folder entry — name shown in the list + per-project counts.
    /// Used by the sidebar tree to show the project name with its count
    /// instead of the bare folder name.
    /// </summary>
    public sealed class ProjectFolderItem
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public int Glbs { get; set; }
        public int Panoramas { get; set; }

        /// <summary>
        /// Per-row summary line shown under / next to the project name, e.g.
        /// "2 GLBs · 1 pano" or "10 objects". Distinct from <see cref="Count"/> so the
        /// gallery can show what kinds of items live in a project, not just how many.
        /// </summary>
        public string Summary
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                // The singular label is used only for exactly 1, and a zero count is left out of
                // the summary entirely.
                if (Glbs > 0) parts.Add($"{Glbs} {(Glbs == 1 ? Loc.Lbl('G', 'L', 'B') : Loc.Lbl('G', 'L', 'B', 's'))}");
                if (Panoramas > 0) parts.Add($"{Panoramas} {(Panoramas == 1 ? Loc.Lbl('p', 'a', 'n', 'o') : Loc.Lbl('p', 'a', 'n', 'o', 's'))}");
                // Glbs and Panoramas both zero or negative fall back to Count, e.g. Count 1 gives
                // "1 object" and Count 0 gives "0 objects".
                if (parts.Count == 0) return $"{Count} {(Count == 1 ? Loc.Lbl('o', 'b', 'j', 'e', 'c', 't') : Loc.Lbl('o', 'b', 'j', 'e', 'c', 't', 's'))}";
                return string.Join(Loc.Lbl(' ','I'), parts);
            }
        }
    }

    /// <summary>
    /// Gallery item — one <c>.glb</c> model (3D) or one image (render/panorama)
    /// the user owns on disk. The Name is the logical display name.
    /// </summary>
    public class GlbGalleryItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Only ThumbnailPath raises this event, so other properties must be set before the item is
        /// bound.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public string Name { get; set; }
        public string GlbPath { get; set; }
        public string Category { get; set; }
        /// <summary>Friendly category label for the gallery row's category pill — splits Render vs Panorama for the badge tile.</summary>
        public string DisplayCategory => IsImage ? (IsPanorama ? R.EnumPanorama : R.EnumRender) : R.EnumGlb;
        /// <summary>
        /// Panorama vs render is decided only from the display name, so renaming an image can move
        /// it between the two. Non-images are never panoramas.
        /// </summary>
        public bool IsPanorama => IsImage && !string.IsNullOrEmpty(Name) && Name.Contains(Loc.Lbl('p','a','n','o'), StringComparison.OrdinalIgnoreCase);
        public bool IsRender => IsImage && !IsPanorama;
        public string Project { get; set; } = R.CaptureFolder;
        /// <summary>True when GlbPath is a generated image (render/panorama) rather than a 3D model.</summary>
        public bool IsImage { get; set; }
        public DateTime Created { get; set; }
        public string DateCreated { get; set; }
        public string ModelType { get; set; }
        public string FileSizeMB { get; set; }

        /// <summary>Right-hint shown on the thumbnail overlay.</summary>
        public string ActionHint => IsImage ? R.HintOpen : R.HintImport;

        /// <summary>
        /// Display label that names the host project ("Project · item").
        /// Returns plain <see cref="Name"/> when there is no project or for the
        /// catch-all capture project. When the item name already starts with the
        /// project name or equals it, prefixing would duplicate, so
        /// <see cref="Name"/> is returned as-is in that case as well.
        /// </summary>
        public string PublishDisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Project) || Project == R.CaptureFolder) return Name;
                // With Project "Lobby", Name "Chair" gives "Lobby · Chair", while Name "Lobby ·
                // Chair" or "Lobby" is returned unchanged.
                if (Name.StartsWith(Project + Loc.Lbl(' ','·',' '), StringComparison.OrdinalIgnoreCase) || Name.Equals(Project, StringComparison.OrdinalIgnoreCase)) return Name;
                return Project + Loc.Lbl(' ','·',' ') + Name;
            }
        }

        private string _thumbnailPath;
        public string ThumbnailPath
        {
            get => _thumbnailPath;
            set
            {
                string normalized = value;
                // An empty path is stored as null, so HasThumbnail stays false for it.
                // Setting such a path and then null raises no events.
                if (string.IsNullOrEmpty(normalized)) normalized = null;
                // The comparison ignores case, so a value that differs only in casing raises no
                // notification.
                if (string.Equals(_thumbnailPath, normalized, StringComparison.OrdinalIgnoreCase)) return;
                _thumbnailPath = normalized;
                // HasThumbnail is set only here and is updated before either event fires, so a
                // handler for ThumbnailPath already sees the matching flag.
                HasThumbnail = !string.IsNullOrEmpty(_thumbnailPath);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Loc.Lbl('T','h','u','m','b','n','a','i','l','P','a','t','h')));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Loc.Lbl('H','a','s','T','h','u','m','b','n','a','i','l')));
            }
        }
        public bool HasThumbnail { get; private set; }
    }

    /// <summary>
    /// Boolean-to-Visibility converter with an inverted option. XAML
    /// can carry a "false" string in ConverterParameter to flip the result
    /// (Visible when false, Collapsed when true).
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value counts as false.
            bool b = value is bool v && v;
            // Only an exact, case-sensitive match flips the result.
            if (parameter is string p && p == Loc.Lbl('f','a','l','s','e')) b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Bindings using this converter must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Maps a gallery category string to a brand-tinted brush for the gallery's
    /// category tag. Brushes are frozen once at type-init so repainting a list
    /// doesn't allocate.
    /// </summary>
    public class CategoryToBrushConverter : IValueConverter
    {
        private static Brush Frozen(string hex)
        {
            // ConvertFromString throws on a malformed string, and since this runs from static
            // initializers, that surfaces as a TypeInitializationException on first use of the
            // converter.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        private static readonly Brush Glb = Frozen(Loc.Lbl('#','1','A','B','6','F','F'));
        private static readonly Brush Render = Frozen(Loc.Lbl('#','3','D','9','F','F'));
        private static readonly Brush Panorama = Frozen(Loc.Lbl('#','A','0','1','5','9','E'));
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string category = value as string;
            if (category == R.EnumPanorama || category == Loc.Lbl('A','0','1','5','9','E')) return Panorama;
            if (category == R.EnumRender || category == Loc.Lbl('3','D','9','F','F')) return Render;
            // Null, unknown categories and the GLB category all get this brush.
            return Glb;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// 2D image entry — an image file on disk with a detail line and a thumbnail.
    /// </summary>
    public sealed class ImageEntry
    {
        public string FullPath { get; set; }
        /// <summary>
        /// A null FullPath yields a null FileName rather than throwing.
        /// </summary>
        public string FileName => Path.GetFileName(FullPath);
        public string Detail { get; set; }
        public BitmapImage Thumbnail { get; set; }
    }

    /// <summary>
    /// Row for the Category picker: a display label plus the
    /// ProductCategory enum name it stands for.
    /// </summary>
    public sealed class CategoryOption
    {
        public string Display { get; set; }   // human
        public string EnumName { get; set; }  // matches ProductCategory enum value
        /// <summary>
        /// Returning Display lets a ComboBox show the label without DisplayMemberPath.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Row for the Quality picker. Pairs a FalModel with a DetailLevel
    /// and shows the pixel cost for that combination.
    /// </summary>
    public sealed class ModelOption
    {
        public DalvaLia.Core.FalModel Model { get; set; }
        public DalvaLia.Core.DetailLevel Detail { get; set; } = DalvaLia.Core.DetailLevel.Standard;
        public string Label => Model.Name;
        /// <summary>
        /// Local models show the free label and skip the cost lookup, so changing Detail has no
        /// effect on their text.
        /// </summary>
        public string CostText => Model.Local ? R.Free : $"{ModelRegistry.PixelCost(Model, Detail)} px";
        public override string ToString() => Label + R.ComboSeparator + CostText;
    }
}
