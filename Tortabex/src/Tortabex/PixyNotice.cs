/*
 * Fetches a notice from a web endpoint in the background and shows it once in a small window,
 * storing the dismissed id in Settings so the same notice is skipped on later fetches.
 * ScheduleFetch runs on the thread pool and parks an accepted notice in _pending; ShowIfPending,
 * called on the UI thread, takes it, builds a NoticeWindow and shows it. If ShowIfPending runs
 * before the fetch has finished it finds nothing, so the notice appears only on a later call. The
 * _shown latch allows one window per process.
 */
using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalvaLia.Core;

namespace Tortabex
{
    // Website notice: fetched in the background, shown once in a small window and remembered
    // as dismissed (the shared settings slot DismissedNoticeId). Everything failure-shaped is
    // swallowed, because a notice must never be able to break a load or a close.
    public static class PixyNotice
    {
        private const string NoticeUrl = "https://notices.example/api/notice?product=pixy-design-v3";

        // A single static client. A failed GET leaves the notice unseen.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Case-insensitive matching is added on top of the JsonPropertyName names, so keys such as
        /// Title or TITLE also bind.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Only Notice is read from the envelope by the code here.
        /// </summary>
        private sealed class NoticeEnvelope
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            [JsonPropertyName("notice")]
            public NoticeData Notice { get; set; }
        }

        private sealed class NoticeData
        {
            [JsonPropertyName("id")]
            public string Id { get; set; }

            [JsonPropertyName("title")]
            public string Title { get; set; }

            [JsonPropertyName("body")]
            public string Body { get; set; }

            [JsonPropertyName("url")]
            public string Url { get; set; }

            [JsonPropertyName("linkText")]
            public string LinkText { get; set; }
        }

        /// <summary>
        /// _pending is written by the background fetch and read and cleared on the UI thread;
        /// _shown is 0 until the first window is shown and then stays 1.
        /// </summary>
        private static NoticeData _pending;
        private static int _shown;

        // The GET runs in the background; the window waits for ShowIfPending.
        public static void ScheduleFetch()
        {
            // The task is discarded; its failures are caught inside it, so nothing reaches the
            // caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    // ConfigureAwait(false) keeps the rest of the work, Settings.Load included, on
                    // the thread pool.
                    string raw = await Http.GetStringAsync(NoticeUrl).ConfigureAwait(false);
                    NoticeData notice = System.Text.Json.JsonSerializer
                        .Deserialize<NoticeEnvelope>(raw, JsonOptions)?.Notice;
                    // A notice without an id could not be remembered as dismissed, so it is
                    // dropped.
                    if (notice == null || string.IsNullOrWhiteSpace(notice.Id))
                    {
                        return;
                    }

                    Settings settings = Settings.Load();
                    // A missing settings object or dismissed id counts as empty, which never
                    // matches a non-blank id; the comparison is ordinal and case-sensitive.
                    if (string.Equals(settings?.DismissedNoticeId ?? string.Empty, notice.Id, StringComparison.Ordinal))
                    {
                        return;
                    }

                    _pending = notice;
                }
                catch
                {
                    // A notice that cannot be fetched simply never appears.
                }
            });
        }

        // Shows the fetched notice on the calling (UI) thread. A show-once latch guards against
        // a second call showing it twice.
        public static void ShowIfPending()
        {
            try
            {
                NoticeData notice = _pending;
                // Checking _pending before the latch keeps early empty calls from using up the
                // single show.
                if (notice == null)
                {
                    return;
                }

                // Interlocked.Exchange returns the old value: the first call sees 0 and goes on,
                // every later one sees 1 and returns.
                if (Interlocked.Exchange(ref _shown, 1) == 1)
                {
                    return;
                }

                // Clearing _pending before the window is built means a failure below loses the
                // notice for this process instead of retrying it.
                _pending = null;

                PixyWpfHost.Ensure();
                var window = new NoticeWindow(notice);
                try
                {
                    // The main window becomes the owner only once it is loaded; otherwise the
                    // notice is shown unowned.
                    Window main = Application.Current?.MainWindow;
                    if (main != null && main.IsLoaded)
                    {
                        window.Owner = main;
                    }
                }
                catch
                {
                }

                window.Show();
            }
            catch (Exception)
            {
            }
        }

        private sealed class NoticeWindow : Window
        {
            private static readonly Brush Navy = Frozen("#0D1B2A");
            private static readonly Brush Muted = Frozen("#64748B");
            private static readonly Brush Line = Frozen("#CBD5E1");
            private static readonly Brush SoftBg = PixyStyles.SoftBrush;

            /// <summary>
            /// A vertical stack of title, body and a right-aligned button row; the width is fixed
            /// at 480 and the height follows the content.
            /// </summary>
            internal NoticeWindow(NoticeData notice)
            {
                Title = PixyStrings.Title;
                Width = 480;
                SizeToContent = SizeToContent.Height; // grows with the body copy
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;
                Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xF9, 0xFB));

                var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };
                // A blank title falls back to PixyStrings.Title, and a null body shows as empty
                // text.
                panel.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(notice.Title) ? PixyStrings.Title : notice.Title,
                    FontSize = 17,
                    FontWeight = FontWeights.Bold,
                    Foreground = Navy,
                    TextWrapping = TextWrapping.Wrap
                });
                panel.Children.Add(new TextBlock
                {
                    Text = notice.Body ?? string.Empty,
                    FontSize = 13,
                    Foreground = Muted,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19,
                    Margin = new Thickness(0, 10, 0, 0)
                });

                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 18, 0, 0)
                };
                // The link button exists only when the notice has a non-blank url; its label falls
                // back to Download.
                if (!string.IsNullOrWhiteSpace(notice.Url))
                {
                    Button link = Pill(string.IsNullOrWhiteSpace(notice.LinkText)
                        ? "Download" : notice.LinkText,
                        SoftBg, Navy, Line);
                    link.Click += (_, __) =>
                    {
                        try
                        {
                            // Only absolute http or https addresses are opened through the shell;
                            // any other value is skipped, but the click still dismisses the
                            // notice.
                            if (Uri.TryCreate(notice.Url, UriKind.Absolute, out Uri target)
                                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = target.AbsoluteUri,
                                    UseShellExecute = true
                                });
                            }
                        }
                        catch
                        {
                        }

                        Dismiss(notice);
                    };
                    buttons.Children.Add(link);
                    // The 8-pixel border only spaces the two buttons apart.
                    buttons.Children.Add(new Border { Width = 8 });
                }

                Button dismiss = Pill(PixyStrings.AlertOk, Navy, System.Windows.Media.Brushes.White, Navy);
                dismiss.Click += (_, __) => Dismiss(notice);
                buttons.Children.Add(dismiss);

                panel.Children.Add(buttons);
                Content = panel;

                PixyWindowChrome.Apply(this, PixyStrings.Title, false, true, false, true, true);
            }

            /// <summary>
            /// Saving the id makes the next ScheduleFetch skip this notice. If loading or saving
            /// fails the window still closes, and the same notice can return on a later fetch.
            /// </summary>
            private void Dismiss(NoticeData notice)
            {
                try
                {
                    Settings settings = Settings.Load();
                    settings.DismissedNoticeId = notice.Id ?? string.Empty;
                    settings.Save();
                }
                catch
                {
                }

                Close();
            }

            /// <summary>
            /// Replacing Template drops the standard Button visuals, so the pill's look comes only
            /// from this Border with corner radius 9, whose background, border brush and thickness
            /// are template-bound to the button's own values, with the content centred inside it.
            /// </summary>
            private static Button Pill(string label, Brush bg, Brush fg, Brush border)
            {
                var button = new Button
                {
                    Content = label,
                    Height = 34,
                    MinWidth = 104,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Background = bg,
                    Foreground = fg,
                    BorderBrush = border,
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Padding = new Thickness(14, 0, 14, 0)
                };

                var template = new ControlTemplate(typeof(Button));
                var chrome = new FrameworkElementFactory(typeof(Border));
                chrome.Name = "PillBorder";
                chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                chrome.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
                var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                chrome.AppendChild(presenter);
                template.VisualTree = chrome;
                button.Template = template;
                return button;
            }

            /// <summary>
            /// Parses a hex colour string into a brush and freezes it, so one static instance can
            /// be shared by every NoticeWindow and cannot be changed.
            /// </summary>
            private static Brush Frozen(string hex)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                return brush;
            }
        }
    }
}
