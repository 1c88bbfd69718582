/*
 * Shows a WPF gallery of cached .glb models and images from the folders that
 * PixyPaths.LibrarySources yields, first as one card per project and then as the items of a chosen
 * project. LoadModelsAsync scans on a worker thread, builds items through CreateGalleryItem, fills
 * _allItems and queues thumbnail extraction. _activeProject, _searchText and _categoryFilter hold
 * the view state, and each handler that changes them calls UpdateFilteredItems before
 * UpdateStatus, because the status counts read the list the filter has just bound. Clicking a
 * model hands it to OnPlaceRequested, and clicking an image opens it with the shell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DalvaLia.Core;
using DalvaLia.Imaging;
using Tortabex;

namespace DalvaLia.UI
{
    public partial class GlbGalleryWindow : Window
    {
        #region Fields

        /// <summary>
        /// Image extensions scanned together whenever a library source asks for "*.png", so that
        /// one image source also picks up jpg, jpeg and tiff files.
        /// </summary>
        private static readonly string[] ImagePatterns = { "*.png", "*.jpg", "*.jpeg", "*.tiff" };
        /// <summary>
        /// Every item from the last load, across all projects; the two views are computed from it
        /// and never change it.
        /// </summary>
        private readonly ObservableCollection<GlbGalleryItem> _allItems;
        private string _activeProject;   // null = vista carpetas
        /// <summary>
        /// Re-entry guard for LoadModelsAsync; it also keeps the empty-state panel hidden while a
        /// scan is still running.
        /// </summary>
        private bool _isLoading;
        // OnPlaceRequested y OnPublishRequested se declaran más abajo con get/set.
        #endregion

        #region Public API

        public Action<string, Settings> OnPlaceRequested { get; set; }
        /// <summary>
        /// When null, publishing is refused with a message instead of being attempted.
        /// </summary>
        public Action<GlbGalleryItem> OnPublishRequested { get; set; }

        #endregion
        /// <summary>
        /// Search text shared by both views: it matches project names in the folder view and item
        /// names or types inside a project.
        /// </summary>
        private string _searchText = string.Empty;

        /// <summary>
        /// Tag of the selected category chip; values other than the three handled in
        /// UpdateFilteredItems, including empty, apply no category filter.
        /// </summary>
        private string _categoryFilter = string.Empty;

        public GlbGalleryWindow()
        {
            // Must run first, because the chrome, the chip and the named controls used below all
            // come from the XAML.
            InitializeComponent();

            PixyWindowChrome.Apply(this, "Galería de modelos", allowMaximize: true, realMinimise: true);
            // Chip de saldo de píxeles: va en la barra de título, no en el hueco del contenido.
            PixelChipHost.Visibility = Visibility.Collapsed;
            new PixelBalanceChip().AttachToTitleBar(this);

            _allItems = new ObservableCollection<GlbGalleryItem>();

            // The first scan starts only once the window is loaded, so the loading text and the
            // item lists already exist when they are updated.
            Loaded += OnWindowLoaded;
            Closing += OnWindowClosing;
        }
        #region Event Handlers

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            await LoadModelsAsync();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // No borramos ficheros al cerrar: la galería refleja lo cacheado.
        }
        #endregion

        #region Methods

        private async Task LoadModelsAsync()
        {
            // A second call while a scan is running, such as a Refresh click, returns at once
            // instead of starting a parallel scan.
            if (_isLoading) return;

            _isLoading = true;
            ShowLoading(true);

            try
            {
                // The scan runs off the UI thread. It returns a sorted list together with the
                // per-folder error messages, so nothing on the worker thread touches _allItems or
                // any control.
                var (items, errors) = await System.Threading.Tasks.Task.Run(() =>
                {
                    var list = new List<GlbGalleryItem>();
                    var errs = new List<string>();

                    foreach (var (directory, category, pattern) in PixyPaths.LibrarySources())
                    {
                        // Missing source folders are skipped silently and are not counted as
                        // errors.
                        if (!Directory.Exists(directory)) continue;

                        List<string> files;
                        try
                        {
                            // An image source is expanded to all four image patterns. Distinct
                            // with a case-insensitive comparer keeps each path only once if two
                            // patterns return the same file.
                            IEnumerable<string> found = pattern == "*.png"
                                ? ImagePatterns.SelectMany(p => Directory.GetFiles(directory, p))
                                : Directory.GetFiles(directory, pattern);
                            files = found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        }
                        catch (Exception ex)
                        {
                            // A folder that cannot be listed is recorded and skipped, so one
                            // failing folder does not stop the rest of the scan.
                            errs.Add($"{directory}: {ex.Message}");
                            continue;
                        }

                        foreach (var path in files)
                        {
                            try
                            {
                                // A file that throws here, for example one removed between listing
                                // and reading its size, is left out without any error entry.
                                list.Add(CreateGalleryItem(path, category));
                            }
                            catch
                            {
                                // Omitir ficheros que falle el analisis.
                            }
                        }
                    }

                    // Newest files first, by creation time.
                    return (list.OrderByDescending(i => i.Created).ToList(), errs);
                }).ConfigureAwait(true);

                // ConfigureAwait(true) resumes here on the UI thread, which is required to change
                // the bound collection and the controls.
                _allItems.Clear();
                foreach (var item in items)
                    _allItems.Add(item);

                // Cleared before filtering so the empty-state panel can appear when the scan found
                // nothing; the finally block clears it again on the failure path.
                _isLoading = false;
                UpdateFilteredItems();
                UpdateStatus();
                QueueMissingThumbnails(items);

                // Runs after UpdateStatus so the warning replaces the normal counts, and the first
                // error message is shown in the subtitle.
                if (errors.Count > 0)
                {
                    StatusText.Text = errors.Count == 1
                        ? "Aviso: una carpeta se omitió"
                        : $"{errors.Count} carpetas se omitieron al leer la galería";
                    if (SubtitleText != null) SubtitleText.Text = errors[0];
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("Error al cargar la galería: " + ex.Message, "Galería", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Always hides the loading text, whether the scan succeeded or failed; the item
                // lists were already made visible again by UpdateFilteredItems.
                ShowLoading(false);
                _isLoading = false;
            }
        }

        private GlbGalleryItem CreateGalleryItem(string filePath, string category)
        {
            // FileInfo supplies the creation time and the size. Reading Length throws if the file
            // has gone, and the caller catches that.
            var fi = new FileInfo(filePath);
            var nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            bool isImage = IsImagePath(filePath);

            var modelType = DescribeType(nameWithoutExt, category, isImage);

            // Miniatura:
            //  · panorama/imagen (foto, no .glb) → la propia foto, si es legible;
            //  · .glb (cualquier tipo, incl. render) → la caché de render; si aún no existe se
            //    deja vacía y la rellena el worker en segundo plano (`QueueMissingThumbnails`).
            //
            // Una foto con extensión falsa (p.ej. un .png que en realidad es HTML) no se usa
            // como miniatura: WPF no sabría decodificarla.
            string thumb;
            // Images are checked by decoding, not only by extension, before being used as their
            // own thumbnail. If an image fails the check, the thumbnail cache is consulted
            // instead.
            if (isImage && IsLoadableImage(filePath))
                thumb = filePath;
            else
                thumb = GlbThumbnailCache.FindExisting(filePath);

            // Example: a 3,145,728-byte file gives 3145728 / 1048576 = 3.00, shown as "3.00 MB".
            return new GlbGalleryItem
            {
                Name = nameWithoutExt,
                GlbPath = filePath,
                Category = category,
                Project = PixyPaths.InferProject(filePath),
                IsImage = isImage,
                Created = fi.CreationTime,
                DateCreated = fi.CreationTime.ToString("dd/MM/yyyy HH:mm"),
                ModelType = modelType,
                ThumbnailPath = thumb,
                FileSizeMB = (fi.Length / (1024.0 * 1024.0)).ToString("F2") + " MB"
            };
        }

        /// <summary>Los renders (.glb) sin miniatura todavía se miniaturizan en un hilo de fondo.</summary>
        private void QueueMissingThumbnails(IReadOnlyList<GlbGalleryItem> items)
        {
            // Only models with a path and no thumbnail yet are queued; images never are, since
            // they use the file itself or nothing.
            var needsWork = items
                .Where(i => !i.IsImage && !i.HasThumbnail && !string.IsNullOrEmpty(i.GlbPath))
                .ToList();
            if (needsWork.Count == 0) return;

            // The task is not awaited, so the window stays responsive while the thumbnails are
            // produced one after another.
            System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var item in needsWork)
                {
                    try
                    {
                        var thumb = GlbThumbnailCache.ResolveOrExtract(item.GlbPath);
                        if (string.IsNullOrEmpty(thumb)) continue;
                        // The property is set through the Dispatcher because this runs on a worker
                        // thread and the item is bound to the UI; a failed or empty result leaves
                        // the item as it was.
                        _ = Dispatcher.BeginInvoke(new Action(() => item.ThumbnailPath = thumb));
                    }
                    catch
                    {
                        // Ignorar: se reintentará en la próxima reapertura del panel.
                    }
                }
            });
        }

        /// <summary>
        /// El contenido de una ruta es una imagen que se deja pintar (ni HTML/JSON ni cualquier
        /// otra cosa). Decodifica a tamaño mínimo para no cargar entera una foto inmensa.
        /// </summary>
        private static bool IsLoadableImage(string path)
        {
            try
            {
                // Opened read-only with FileShare.Read, so other readers of the file are not
                // blocked while the check runs.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;  // no bloquea el fichero
                bmp.DecodePixelWidth = 32;   // solo se comprueba que decodifica; tope mínimo
                bmp.StreamSource = fs;
                // With OnLoad caching, EndInit decodes from the stream straight away. A file that
                // is not a valid image throws here and the method returns false, and the stream
                // can be disposed once the method returns.
                bmp.EndInit();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsImagePath(string path)
        {
            // Only the extension is tested, with any letter case; whether the content really
            // decodes is left to IsLoadableImage.
            var ext = Path.GetExtension(path);
            return ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase);
        }

        private static string DescribeType(string name, string category, bool isImage)
        {
            // For images the name decides the label, checked in order with any letter case.
            // Example: "fachada-grid-selection" contains "grid" and "-selection", giving "Grid ·
            // variaciones"; "vista-variacion-2" gives "Variación"; a name with none of the words
            // gives "Panorámica".
            if (isImage)
            {
                if (name.Contains("grid", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("grid", StringComparison.OrdinalIgnoreCase))
                {
                    return name.Contains("-selection", StringComparison.OrdinalIgnoreCase)
                        ? "Grid · variaciones"
                        : "Grid";
                }
                if (name.Contains("variacion", StringComparison.OrdinalIgnoreCase))
                {
                    return name.Contains("-selection", StringComparison.OrdinalIgnoreCase)
                        ? "Variación · selección"
                        : "Variación";
                }
                return name.Contains("-selection", StringComparison.OrdinalIgnoreCase)
                    ? "Selección"
                    : "Panorámica";
            }

            // For models the source category wins over the name, so anything in these two
            // categories keeps the category label whatever its name contains.
            if (category == "Renders de referencia")
                return "Render referencia";
            if (category == "Zonas GLB")
                return "Zona GLB";

            // The earlier tests win. Example: "planta-zona" becomes "Planta completa" because
            // "planta" is tested first, and a name with no keyword falls through to "Modelo 3D".
            if (name.Contains("planta", StringComparison.OrdinalIgnoreCase))
                return "Planta completa";
            if (name.Contains("fachada", StringComparison.OrdinalIgnoreCase))
                return "Fachada completa";
            if (name.Contains("zone", StringComparison.OrdinalIgnoreCase))
                return "Modelo 3D";
            if (name.Contains("zona", StringComparison.OrdinalIgnoreCase))
                return "Modelo 3D";
            if (name.Contains("pixy", StringComparison.OrdinalIgnoreCase)
                || name.Contains("import", StringComparison.OrdinalIgnoreCase))
                return "GLB exportado";

            return "Modelo 3D";
        }

        private void UpdateFilteredItems()
        {
            // Folder view. Grouping by project ignores letter case, so "Casa" and "casa" form one
            // card, and the search filters cards by name. Example: projects "Zeta", "General" and
            // "alfa" are listed as alfa, Zeta, General.
            if (_activeProject == null)
            {
                // Espacio general: carpetas por proyecto. Los artes sin proyecto real van a «General».
                const string general = "General";

                var folders = _allItems
                    .GroupBy(i => i.Project, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new ProjectFolderItem
                    {
                        Name = g.Key,
                        Count = g.Count(),
                        Glbs = g.Count(i => !i.IsImage),
                        Panoramas = g.Count(i => i.IsImage)
                    })
                    .Where(f => string.IsNullOrWhiteSpace(_searchText)
                        || f.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.Name == general ? 1 : 0)     // «General» al final
                    .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                ProjectFolders.ItemsSource = folders;
                ProjectFolders.Visibility = Visibility.Visible;
                GalleryItems.Visibility = Visibility.Collapsed;
                // The item list is unbound while hidden, so that UpdateStatus reads its count only
                // in the project view.
                GalleryItems.ItemsSource = null;
                BackToProjectsButton.Visibility = Visibility.Collapsed;
                // An empty result shows the hint only once loading has finished, never during a
                // scan.
                EmptyState.Visibility = (folders.Count == 0 && !_isLoading)
                    ? Visibility.Visible : Visibility.Collapsed;
                if (EmptyHint != null)
                    EmptyHint.Text = "No hay proyectos ni planos cacheados todavía";
                return;
            }

            // Vista de un proyecto concreto: aplica búsqueda y filtro por chip.
            ProjectFolders.Visibility = Visibility.Collapsed;
            GalleryItems.Visibility = Visibility.Visible;
            BackToProjectsButton.Visibility = Visibility.Visible;

            // Project view: only items whose project equals the active one, ignoring letter case,
            // then the chip filter and the search are applied one after the other.
            var ordered = _allItems.Where(item => string.Equals(item.Project, _activeProject, StringComparison.OrdinalIgnoreCase));

            if (_categoryFilter == "Modelos GLB")
                ordered = ordered.Where(item => !item.IsImage);
            else if (_categoryFilter == "Panoramas")
                ordered = ordered.Where(item => item.IsPanorama);
            else if (_categoryFilter == "Renders")
                ordered = ordered.Where(item => item.IsRender);

            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                ordered = ordered.Where(item =>
                    item.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                    || item.ModelType.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
            }

            // Materialised once so that the bound list and the empty-state test use the same
            // snapshot.
            var filtered = ordered.ToList();
            GalleryItems.ItemsSource = filtered;
            EmptyState.Visibility = (filtered.Count == 0 && !_isLoading)
                ? Visibility.Visible : Visibility.Collapsed;

            if (EmptyHint != null)
                EmptyHint.Text = "Este proyecto no tiene artes guardados todavía";
        }

        private void UpdateStatus()
        {
            int total = _allItems.Count;

            if (_activeProject == null)
            {
                // Counted with the same case-insensitive comparer as the folder cards, so the
                // number matches the cards shown when no search is active. Example: 2 projects and
                // 1 item give "2 proyectos · 1 modelo".
                int numProyectos = _allItems.Select(i => i.Project)
                                            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                ChipAll.Content = "Todo (" + total + ")";
                ChipGlbs.Content = "Modelos GLB";
                ChipPanoramas.Content = "Panoramas";
                ChipRenders.Content = "Renders";
                StatusText.Text = total == 0
                    ? "No hay modelos todavía · genéralos en SketchUp"
                    : numProyectos + " proyecto" + (numProyectos == 1 ? string.Empty : "s")
                      + " · " + total + " modelo"
                      + (total == 1 ? string.Empty : "s");
                if (SubtitleText != null) SubtitleText.Text = "Modelos y planos cacheados por proyecto";
                return;
            }

            // Contadores de chips restringidos a este proyecto.
            var inProject = _allItems.Where(i => string.Equals(i.Project, _activeProject, StringComparison.OrdinalIgnoreCase)).ToList();
            // The chip counts cover the whole project and ignore the current search and category,
            // so each chip shows what selecting it would give before searching.
            int nGlbs = inProject.Count(i => !i.IsImage);
            int nPanoramas = inProject.Count(i => i.IsPanorama);
            int nRenders = inProject.Count(i => i.IsRender);

            ChipAll.Content = "Todo (" + inProject.Count + ")";
            ChipGlbs.Content = "Modelos GLB (" + nGlbs + ")";
            ChipPanoramas.Content = "Panoramas (" + nPanoramas + ")";
            ChipRenders.Content = "Renders (" + nRenders + ")";

            // Reads the list that UpdateFilteredItems just bound. Example: 10 items in the project
            // with 4 shown gives "4 de 10 coincidencias".
            int visible = GalleryItems.Items.Count;
            StatusText.Text = visible < inProject.Count
                ? visible + " de " + inProject.Count + " coincidencias"
                : inProject.Count + " modelo" + (inProject.Count == 1 ? string.Empty : "s")
                  + " en «" + _activeProject;
            if (SubtitleText != null) SubtitleText.Text = _activeProject;
        }

        #endregion
        private void OnProjectFolderClick(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag carries the folder item, so a click on anything other than a folder
            // card is ignored.
            if (sender is Border b && b.Tag is ProjectFolderItem folder)
            {
                _activeProject = folder.Name;
                UpdateFilteredItems();
                UpdateStatus();
            }
        }

        private void OnBackToProjects(object sender, RoutedEventArgs e)
        {
            _activeProject = null;
            _categoryFilter = string.Empty;
            ChipAll.IsChecked = true;
            UpdateFilteredItems();
            UpdateStatus();
        }

        private void ShowLoading(bool isLoading)
        {
            LoadingText.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            // Only the hiding is done here. Making the lists visible again is left to
            // UpdateFilteredItems, which chooses between the folder view and the item view.
            if (isLoading)
            {
                GalleryItems.Visibility = Visibility.Collapsed;
                ProjectFolders.Visibility = Visibility.Collapsed;
            }
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke refilters the in-memory items; the disk is not scanned again.
            _searchText = SearchBox.Text;
            UpdateFilteredItems();
            UpdateStatus();
        }

        private void OnCategoryChanged(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton rb)
            {
                // A chip with no string Tag resets the filter to empty, which shows every item.
                _categoryFilter = rb.Tag as string ?? string.Empty;
            }

            // The handler can run before the constructor has created _allItems, for example if a
            // chip is checked while the XAML loads; the filter value is still kept for later.
            if (_allItems == null) return;

            UpdateFilteredItems();
            UpdateStatus();
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            // Goes through the same re-entry guard as the initial load.
            await LoadModelsAsync();
        }

        private void OnItemClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                if (border.Tag is GlbGalleryItem item)
                {
                    PlaceModel(item);
                }
            }
        }

        private void OnPublishClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // evita activar la tarjeta contenedora
            // Ignores clicks whose sender or Tag is not a button carrying an item.
            if (!(sender is Button btn) || !(btn.Tag is GlbGalleryItem item)) return;

            if (OnPublishRequested == null)
            {
                ModernMessageBox.Show(
                    "En este entorno no se puede publicar a Scene Kit. Abre la Galería desde el panel de SketchUp.",
                    "Publicar", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // Invoke is synchronous, so the window stays hidden for as long as the callback
                // runs. If the callback throws, the catch block shows the window again before
                // reporting the error.
                Hide();   // la ventana desemboca en el panel; vuelve a abrir al terminar
                OnPublishRequested.Invoke(item);
                Show();
            }
            catch (Exception ex)
            {
                Show();
                ModernMessageBox.Show("Error al preparar la publicación: " + ex.Message, "Publicar",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PlaceModel(GlbGalleryItem item)
        {
            try
            {
                if (item.IsImage)
                {
                    // Images are opened with their default shell application and never reach
                    // OnPlaceRequested.
                    Process.Start(new ProcessStartInfo(item.GlbPath) { UseShellExecute = true });
                    return;
                }

                if (OnPlaceRequested == null)
                {
                    ModernMessageBox.Show(
                        "En este entorno no se puede insertar el GLB en SketchUp. Abre la Galería desde el panel del plugin.",
                        "Galería", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Settings are loaded fresh on each placement and passed along with the model
                // path.
                var settings = Settings.Load();
                // Same hide-invoke-show pattern as publishing; Show also runs in the catch block,
                // so a failing callback cannot leave the window hidden.
                Hide();
                OnPlaceRequested?.Invoke(item.GlbPath, settings);
                Show();
            }
            catch (Exception ex)
            {
                Show();
                ModernMessageBox.Show("Error al insertar el modelo: " + ex.Message, "Galería",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnOpenCacheFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Dentro de un proyecto abre su carpeta; si no, la caché general.
                var folder = PixyPaths.Root;
                // "General" groups items that have no real project, so it maps to the library root
                // rather than to a project folder.
                if (_activeProject != null)
                    folder = _activeProject == "General"
                        ? PixyPaths.Root
                        : PixyPaths.ProjectRoot(_activeProject);

                // Shell execution with the "open" verb lets the system file browser show the
                // folder; any failure is reported in a message box.
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true, Verb = "open" });
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("Error al abrir la carpeta: " + ex.Message, "Galería",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // Closing the window does not delete any cached files.
            Close();
        }
    }
}
