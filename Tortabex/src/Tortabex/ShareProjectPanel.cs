/*
 * A form for sharing a project: it collects a name, country, email, description and up to five
 * images, then uploads each image through a cloud submit call tagged with a shared group id and
 * part number. Every text edit and consent toggle runs Refresh, which asks Problem for the first
 * unmet requirement and enables or disables the buttons to match. AddImages runs each picked file
 * through Prepare, which shrinks and re-encodes it to fit the size caps, and RenderThumbs redraws
 * the preview strip. The fields _groupId and _sent together hold the resume point: ShareAsync
 * starts from _sent, and removing an already-sent image or finishing successfully starts a new
 * group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalvaLia.Core;

namespace Tortabex;

internal sealed class ShareProjectPanel : StackPanel
{
    private const int MaxImages = 5;
    /// <summary>
    /// Per-image byte cap; a file at or under it whose long side is also at or under MaxSide is
    /// uploaded exactly as read from disk.
    /// </summary>
    private const long MaxBytes = 4500000;
    private const int MaxSide = 2560;
    private const string GalleryUrl = "https://gallery.example/#gallery";

    private readonly TextBox _name, _country, _email, _about;
    private readonly CheckBox _consent;
    private readonly WrapPanel _thumbs;
    private readonly TextBlock _status;
    private readonly Button _add, _share;
    /// <summary>
    /// Image name, upload bytes and preview in pick order; list position i becomes part number i +
    /// 1 in ShareAsync.
    /// </summary>
    private readonly List<(string Name, byte[] Bytes, BitmapSource Thumb)> _images = new();
    /// <summary>
    /// Shared by every part of one submission, so a retry after a partial failure reuses it and the
    /// already-accepted parts stay in the same group.
    /// </summary>
    private string _groupId;
    private int _sent;   // images already accepted in this group (resume point)
    /// <summary>
    /// True while ShareAsync is uploading; Refresh and the remove buttons check it so the buttons
    /// stay locked and the list stays fixed mid-upload.
    /// </summary>
    private bool _sending;

    public ShareProjectPanel()
    {
        _name = new TextBox();
        _country = new TextBox();
        _email = new TextBox();
        _about = new TextBox();
        _consent = new CheckBox();
        _thumbs = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        _status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        _groupId = Guid.NewGuid().ToString("N");

        var settings = Settings.Load();
        bool signedIn = PixyCloudAuth.IsSignedIn(settings);
        // Prefers the cloud account email, falls back to the stored ticket email, and becomes an
        // empty string when settings or both emails are null.
        string acct = (!string.IsNullOrWhiteSpace(settings?.CloudEmail) ? settings.CloudEmail
                    : settings?.SupportTicketEmail) ?? "";

        Children.Add(new TextBlock
        {
            Text = "Show your project to the world — inspire makers everywhere and be part of the Pixy community. Your email stays private; only the project name and country are shown.",
            FontSize = 12, Foreground = PixyStyles.TextSecondaryBrush,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });

        var card = PixyStyles.CreateCard(8, new Thickness(14), new Thickness(0, 0, 0, 10));
        var panel = new StackPanel();
        panel.Children.Add(Field("Project name", _name, "Shown in the gallery with your pictures"));
        panel.Children.Add(Field("Country", _country, null));
        panel.Children.Add(Field("About the project *", _about, "Required — the maker recognises what was offered"));
        panel.Children.Add(Field(signedIn ? "Contact email" : "Your email", _email,
            signedIn ? null : "We verify this once — Pixy's way of knowing the upload is yours"));
        _email.Text = acct;
        // A signed-in user with a known email cannot edit it; with no stored email the box stays
        // editable so the email check can still pass.
        if (signedIn && acct.Length > 0) _email.IsReadOnly = true;
        _about.AcceptsReturn = true;
        _about.TextWrapping = TextWrapping.Wrap;
        card.Child = panel;
        Children.Add(card);

        var filesCard = PixyStyles.CreateCard(8, new Thickness(14), new Thickness(0, 0, 0, 10));
        var fp = new StackPanel();
        fp.Children.Add(PixyStyles.CreateCardHeader("Images", 13));
        fp.Children.Add(new TextBlock
        {
            Text = $"Up to {MaxImages}. Resized automatically if needed (PNG/JPG/WebP).",
            FontSize = 11, Foreground = PixyStyles.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap
        });
        fp.Children.Add(_thumbs);
        _add = PixyStyles.CreateStyledButton("+ Add images", false, 32, 12);
        _add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _add.Margin = new Thickness(0, 10, 0, 0);
        _add.Click += (_, _) => AddImages();
        fp.Children.Add(_add);
        filesCard.Child = fp;
        Children.Add(filesCard);

        _consent.Content = new TextBlock
        {
            Text = "I add these pictures in good faith, represent the work accurately, and license Pixy to display them on gallery.example and promote the community.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = PixyStyles.TextPrimaryBrush
        };
        PixyStyles.StyleToggleSwitch(_consent);
        Children.Add(_consent);

        Children.Add(_status);

        _share = PixyStyles.CreateStyledButton("Share project", true, 36, 13);
        _share.Margin = new Thickness(0, 12, 0, 0);
        _share.Click += async (_, _) => await ShareAsync();
        // Dims the two action buttons to 45% opacity whenever they are disabled, whether Refresh,
        // ShareAsync or ShowThanks changed the state.
        foreach (var b in new[] { _share, _add })
        {
            b.IsEnabledChanged += (s, _) =>
            {
                var el = (UIElement)s;
                el.Opacity = el.IsEnabled ? 1.0 : 0.45;
            };
        }
        Children.Add(_share);

        // Each edit re-runs validation, so the status line always shows the first missing
        // requirement.
        foreach (var t in new TextBox[] { _name, _country, _email, _about })
            t.TextChanged += (_, __) => Refresh();
        _consent.Checked += (_, __) => Refresh();
        _consent.Unchecked += (_, __) => Refresh();
        // Runs once at the end so the panel opens with a disabled Share button and a hint instead
        // of a blank status.
        RenderThumbs();
        Refresh();
    }

    private static UIElement Field(string label, TextBox box, string hint)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        sp.Children.Add(PixyStyles.CreateLabel(label, true));
        PixyStyles.StyleTextBoxRounded(box, 32);
        // The "About" label check picks the multi-line box: it allows 1000 characters, while every
        // other field allows 120.
        box.MaxLength = label.StartsWith("About") ? 1000 : 120;
        if (label.StartsWith("About"))
        {
            // Multi-line placeholder: taller than the rounded-box minimum, top-aligned so
            // the hint isn't jammed against the top edge on close inspection.
            box.Height = 64;
            box.VerticalContentAlignment = VerticalAlignment.Top;
            box.Padding = new Thickness(0, 6, 0, 6);
        }
        AutomationProperties.SetName(box, label);
        sp.Children.Add(box);
        if (!string.IsNullOrEmpty(hint))
            sp.Children.Add(new TextBlock
            {
                Text = hint, FontSize = 10.5, Foreground = PixyStyles.TextMutedBrush,
                Margin = new Thickness(2, 3, 0, 0)
            });
        return sp;
    }

    /// <summary>
    /// Checks in a fixed order and returns only the first failure, so the message names one thing
    /// to fix; null means the form may be sent.
    /// </summary>
    private string? Problem()
    {
        if (_name.Text.Trim().Length == 0) return "Enter a project name.";
        if (_country.Text.Trim().Length == 0) return "Enter your country.";
        var mail = _email.Text.Trim();
        if (mail.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(mail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            return "Enter a valid email address.";
        if (_images.Count == 0) return "Add at least one image to share.";
        if (_consent.IsChecked != true) return "Tick the consent box to continue.";
        return null;
    }

    private void Refresh()
    {
        // While an upload runs, this skips the check so the buttons ShareAsync disabled are not
        // turned back on.
        if (_sending) return;
        string? problem = Problem();
        _share.IsEnabled = problem == null;
        // Add stays usable until five images are held, even when other fields are still empty.
        _add.IsEnabled = _images.Count < MaxImages;
        _status.Foreground = PixyStyles.TextSecondaryBrush;
        _status.Text = problem ?? "";
    }

    private void AddImages()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files|*.*",
            Title = "Add images", Multiselect = true
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        foreach (var path in dlg.FileNames)
        {
            // Files picked beyond the five-image limit are dropped without a message.
            if (_images.Count >= MaxImages) break;
            try
            {
                // Any exception from reading, decoding or encoding lands in the catch, so one bad
                // file skips only that file and the loop keeps going.
                var (bytes, thumb) = Prepare(path);
                _images.Add((Path.GetFileName(path), bytes, thumb));
            }
            catch
            {
                _status.Text = $"{Path.GetFileName(path)} isn't a usable image — skipped.";
            }
        }
        RenderThumbs();
        Refresh();
    }

    /// <summary>
    /// Load an image, shrink it to ≤ <see cref="MaxSide"/> px and re-encode it as JPEG with
    /// falling quality until it fits <see cref="MaxBytes"/>. Throws when the file isn't
    /// decodable, which the caller turns into a friendly skip.
    /// </summary>
    private static (byte[] Bytes, BitmapSource Thumb) Prepare(string path)
    {
        var raw = File.ReadAllBytes(path);
        BitmapSource source;
        // OnLoad decodes all pixels before the stream is disposed, and Freeze lets the frame be
        // used after the using block ends.
        using (var ms = new MemoryStream(raw))
        {
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            source = decoder.Frames[0];
            source.Freeze();
        }
        // Scales the long side to 144 px: a 4000×3000 image gets factor 96/4000×1.5 = 0.036 and a
        // 144×108 preview.
        var thumb = new TransformedBitmap(source, new ScaleTransform(
            96d / Math.Max(source.PixelWidth, source.PixelHeight) * 1.5, 96d / Math.Max(source.PixelWidth, source.PixelHeight) * 1.5));
        thumb.Freeze();

        int longSide = Math.Max(source.PixelWidth, source.PixelHeight);
        // The early return keeps the original format and bytes; only oversized files are
        // re-encoded as JPEG.
        if (raw.Length <= MaxBytes && longSide <= MaxSide)
            return (raw, thumb);

        // Shrinks only when the long side exceeds 2560: a 5120×3840 image gets scale 0.5 and
        // becomes 2560×1920, while a 2000 px image that is only too heavy keeps scale 1.0.
        double scale = Math.Min(1.0, (double)MaxSide / longSide);
        BitmapSource working = scale < 1.0
            ? new TransformedBitmap(source, new ScaleTransform(scale, scale))
            : source;
        // Tries quality 90, 80, 70, 60 and 50 in turn, at most five encodes.
        int quality = 90;
        while (true)
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            // JPEG needs an 8-bit format — convert 16/32-bit PNGs down first.
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(working, System.Windows.Media.PixelFormats.Bgr24, null, 0)));
            using var outMs = new MemoryStream();
            encoder.Save(outMs);
            // At quality 50 the result is returned even if it still exceeds MaxBytes, so the loop
            // always ends.
            if (outMs.Length <= MaxBytes || quality <= 50) return (outMs.ToArray(), thumb);
            quality -= 10;
        }
    }

    private void RenderThumbs()
    {
        _thumbs.Children.Clear();
        for (int i = 0; i < _images.Count; i++)
        {
            // Each handler needs its own copy of the index; capturing the loop variable would give
            // every handler the value left when the loop ended.
            int at = i;
            var image = new Image { Source = _images[i].Thumb, Width = 84, Height = 64, Stretch = System.Windows.Media.Stretch.UniformToFill };
            var remove = new Button
            {
                Content = "✕", Width = 20, Height = 20, FontSize = 12,
                Padding = new Thickness(0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 3, 0),
                Background = System.Windows.Media.Brushes.White,
                Foreground = PixyStyles.PrimaryBlueBrush,
                BorderBrush = PixyStyles.CardBorderBrush,
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Remove " + _images[i].Name
            };
            AutomationProperties.SetName(remove, "Remove " + _images[i].Name);
            remove.Click += (_, _) =>
            {
                if (_sending) return;
                // Removing an image the server already accepted shifts later parts onto earlier
                // positions, so a new group id with _sent at zero makes the next share resend
                // every remaining image.
                if (at < _sent) { _groupId = Guid.NewGuid().ToString("N"); _sent = 0; }
                _images.RemoveAt(at); RenderThumbs(); Refresh();
            };
            var cell = new Grid();
            cell.Children.Add(new Border { CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = image });
            cell.Children.Add(remove);
            _thumbs.Children.Add(new Border
            {
                Margin = new Thickness(0, 8, 8, 0), CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1), BorderBrush = PixyStyles.CardBorderBrush,
                Padding = new Thickness(2), Child = cell
            });
        }
    }

    private async Task ShareAsync()
    {
        // Checks again, since a double click or a state change could reach here while the button
        // looks enabled.
        if (_sending || Problem() != null) return;
        _sending = true;
        // Both buttons lock for the whole upload; Refresh is blocked by _sending, so they stay
        // locked until the loop ends.
        _share.IsEnabled = _add.IsEnabled = false;
        var settings = Settings.Load();
        var name = _name.Text.Trim();
        var country = _country.Text.Trim();
        var email = _email.Text.Trim();
        var about = _about.Text.Trim();
        // Per-image submission with group tagging. Interrupted uploads resume from the
        // first image not yet accepted.
        string? failure = null;

        // Resume rule: start at _sent, the count of images the server already accepted for
        // _groupId, so a retry after a failure skips those and keeps the same group id and part
        // numbers. Removing an already-sent image between attempts starts a fresh group from the
        // first image, so no unsent image is skipped.
        for (int i = _sent; i < _images.Count; i++)
        {
            _status.Foreground = PixyStyles.TextSecondaryBrush;
            _status.Text = _images.Count <= 1 ? "Sending your project…" : $"Sending image {i + 1} of {_images.Count}…";
            // Sends part number i + 1 and the current total, so on resume the server sees the same
            // numbering as before for the group.
            var (ok, msg) = await PixyCloudAuth.SubmitSupportPurchaseAsync(_images[i].Bytes, name, email, country,
                about, _groupId, i + 1, _images.Count, settings);
            if (!ok) { failure = msg; break; }
            // Moves the resume point only after a part succeeds; on failure it still points at the
            // first unsent image.
            _sent = i + 1;
        }

        _sending = false;
        if (failure != null)
        {
            _status.Foreground = PixyStyles.AccentRedBrush;
            // Example: a failure on the third of four images leaves _sent at 2, and the message
            // adds "(2 of 4 sent earlier; you can retry this project.)".
            _status.Text = failure + (_sent > 0 ? $" ({_sent} of {_images.Count} sent earlier; you can retry this project.)" : "");
            // Only Share is re-enabled, so pressing it again resumes from _sent with the same
            // group id.
            _share.IsEnabled = true;
            return;
        }
        ShowThanks(name);
    }

    private void ShowThanks(string name)
    {
        // Replaces the whole form with a thank-you card, so the form controls are no longer shown
        // after a successful share.
        Children.Clear();
        var card = PixyStyles.CreateCard(8, new Thickness(16), new Thickness(0, 0, 0, 0));
        var sp = new StackPanel();
        sp.Children.Add(PixyStyles.CreateCardHeader($"Thanks {name} — your projects are shared!", 15));
        sp.Children.Add(new TextBlock
        {
            Text = "It takes a few minutes to go live on gallery.example — you'll see your pictures there shortly. Thank you for inspiring makers around the world!",
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = PixyStyles.TextPrimaryBrush
        });
        var view = PixyStyles.CreateStyledButton("View the gallery", false, 34, 12.5);
        view.Margin = new Thickness(0, 14, 0, 0);
        view.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        view.Click += (_, _) =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GalleryUrl) { UseShellExecute = true });
            }
            catch
            {
                // browser failed to launch — nothing else to do
            }
        };
        sp.Children.Add(view);
        card.Child = sp;
        Children.Add(card);
        // A new group id with _sent at zero means any later submission starts from the first image
        // under its own group.
        _groupId = Guid.NewGuid().ToString("N");   // the next project is a fresh upload
        _sent = 0;
    }
}
