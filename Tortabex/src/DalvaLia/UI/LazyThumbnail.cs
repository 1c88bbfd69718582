/*
 * Attached properties that let an Image show a downscaled picture from a file path without
 * blocking the UI thread. Setting Path clears the image, waits for the element to load if needed,
 * then decodes the file on a thread-pool task at DecodeWidth pixels (default 320). The frozen
 * bitmap returns through the dispatcher and is applied only if Path still names the same file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DalvaLia.UI {
    public static class LazyThumbnail {
        public static readonly DependencyProperty PathProperty =
            DependencyProperty.RegisterAttached(
                "Path", typeof(string), typeof(LazyThumbnail),
                new PropertyMetadata(null, OnPathChanged));

        public static readonly DependencyProperty DecodeWidthProperty =
            DependencyProperty.RegisterAttached(
                "DecodeWidth", typeof(int), typeof(LazyThumbnail),
                new PropertyMetadata(320));

        public static void SetPath(DependencyObject element, string value) {
            element.SetValue(PathProperty, value);
        }

        public static string GetPath(DependencyObject element) {
            return (string)element.GetValue(PathProperty);
        }

        public static void SetDecodeWidth(DependencyObject element, int value) {
            element.SetValue(DecodeWidthProperty, value);
        }

        public static int GetDecodeWidth(DependencyObject element) {
            return (int)element.GetValue(DecodeWidthProperty);
        }

        private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var image = d as Image;
            if (image == null) return;

            // Cleared first so an old picture never lingers while a new one decodes, or when the
            // new path is empty or missing.
            image.Source = null;

            string path = e.NewValue as string;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

            if (image.IsLoaded) {
                BeginLoad(image, path);
            } else {
                RoutedEventHandler handler = null;
                handler = delegate {
                    image.Loaded -= handler;
                    // Reads Path again at load time rather than the captured value, so the latest
                    // path set before loading wins; the handler removes itself so it runs once.
                    BeginLoad(image, GetPath(image));
                };
                image.Loaded += handler;
            }
        }

        private static void BeginLoad(Image image, string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

            // Read here on the UI thread, because the dependency property can't be read from the
            // task.
            int decodeWidth = GetDecodeWidth(image);
            string requested = path;

            Task.Run(delegate() {
                try {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards; Freeze then allows crossing threads.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    // Zero or negative keeps the full source width.
                    if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                    bmp.UriSource = new Uri(requested, UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                } catch {
                    return null;
                }
            }).ContinueWith(delegate(Task<BitmapImage> t) {
                if (t.Status != TaskStatus.RanToCompletion || t.Result == null) return;
                var decoded = t.Result;
                image.Dispatcher.BeginInvoke((Action)delegate {
                    // If Path changed from a.jpg to b.jpg while a.jpg decoded, this check discards
                    // the a.jpg result.
                    if (string.Equals(GetPath(image), requested, StringComparison.OrdinalIgnoreCase)) {
                        image.Source = decoded;
                    }
                });
            }, TaskScheduler.Default);
        }
    }
}
