/*
 * Builds and shows one modeless WPF support window with a header, a subtitle, a scrollable list of
 * collapsible question-and-answer cards built from a static table, and a button that opens the
 * chat dialog. ShowCenter is the only entry point because the constructor is private. A static
 * field tracks the live instance, so a repeat request brings that window forward instead of
 * opening a second one, and the window's Closed handler clears the field. Each card keeps its open
 * or closed state only in its answer block's Visibility, which a click handler bound to that
 * card's own elements toggles. Palette brushes are created once and shared by every instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Tortabex
{
    /// <summary>
    /// In-app FAQ / support center: a modeless, custom-chrome window with a
    /// navy header, matching the rest of the Pixy Tools window library.
    /// Offers a few common questions inline (expandable accordion) and a
    /// "Start a conversation" button that hands the user off to the live
    /// chat pop-up.
    /// </summary>
    public sealed class SupportCenterWindow : Window
    {
        // ── Palette ──
        private static readonly Brush Navy = Frozen("#2D3F50");
        private static readonly Brush Accent = Frozen("#F02020");
        private static readonly Brush Muted = Frozen("#546E7A");
        private static readonly Brush Line = Frozen("#D5DDE6");
        private static readonly Brush SoftBg = Frozen("#FAFBFC");
        /// <summary>
        /// The one live window, or null when none is open. ShowCenter sets it, and a Closed handler
        /// resets it to null only while it still refers to the window that is closing.
        /// </summary>
        private static SupportCenterWindow _open;

        // Curated, plain-English answers to the questions we get asked most.
        private static readonly (string Q, string A)[] Faq =
        {
            ("How do I get Pixy Tools?",
             "Use the Install button at the top. It copies Pixy into your Revit add-ins folder and the Pixy Tools tab appears the next time you open Revit."),

            ("How do I download and share a project?",
             "Open the Project ribbon group. Use Manage Projects to save, open, or duplicate projects. Use Share / Download to package a project and email it, upload it to your team FTP site, or save a shared download."),

            ("What do the A, B, and C badges mean?",
             "The tiny A, B, and C labels show where a button goes. A is the plugin Actions popup button, B is Help and documentation, and C is the front ribbon button. Each one does its own thing."),

            ("How can I manage my project versions?",
             "Open the Project group with the folder icon. The Manage Projects button, a dropdown arrow on the folder, lists your active projects. Click one to open a menu with Open Project, Duplicate, Archive, and Delete. Active versions stay in your tool for normal updates. Archived versions are moved into the Archive subfolder for cleanup when you are ready."),

            ("How do I reset Pixy settings?",
             "Click Reset Tools in Project Manager. Pixy clears its stored settings for the open model. After that, restart Revit or the workstation, reopen the model, arrange the tool how you want, and click Save to write the settings back into the model folder."),

            ("Why does Pixy Tools use other software?",
             "Some advanced exports do not exist inside Revit, so Pixy opens a trusted plugin that does the work properly. Most export tools use PetCompanion because it already has the model formats, packing, and output handling built in. The 360 custom shot and scene exports use G3D3D instead, because it publishes the 360 files the Pixy viewer needs and it is the app we already have a relationship with. Both are opened through Pixy CLI from a local contract file. You do not need to install PetCompanion for those exports, and G3D3D stays under its own support channel."),

            ("Why do I sometimes see PixyCLIBridge?",
             "PixyCLIBridge is the small Revit-side helper that starts Pixy CLI for the export tools that need PetCompanion or G3D3D. It ships with Pixy Tools and follows your Pixy version, including beta builds. We changed the name in 4.1.0 so it is clearer what it does."),

            ("How does the Revit-side login work now?",
             "In 4.1.0 the Sketchfab upload token is saved on this Windows account, not inside each project folder. You only need to connect once per computer. The Pixy tab opens Revit's connected-services window so we can use Revit's own one-line registration. If Revit cannot finish there, Pixy opens your browser and walks the fallback step by step. Sketchfab export on the ribbon is hidden until the extension list finishes downloading; reinstall with Get Help if a release moved the URL."),

            ("How does the Winston pop-up work?",
             "Winston appears in a small, always-on-top window labeled Winston, playing the shorter idle cartoon on a loop while Pixy thinks. 4.1.0 opens that window in 2.5 seconds at lower precision (v6) so Revit does not stall on slow computers while the Winston library loads in the background; if library load stalls or fails, plain text shows automatically. After it opens, faster precision (v7) applies on the next Winston reply. Press Escape while Winston is open to stop seeing it for the rest of the Revit session on that computer. Short ft, in, cm, mm, and m acknowledgements use your project units and paint into the project for Revit-measured geometry, so normal metric Winston cases stay fast. You can move the window by its top band, resize it from the sides, corners, and bottom, and on Windows 11 the window corners start out rounded. The ai-reply version meter still helps confirm you are not stuck on the fallback. Expert diagnosis always uses the saved local branch you chose."),

            ("Is the 3D asset library offline?",
             "It was, for one release. 4.1.0 signs you in when you open Single family editor and, on the home screen, online 3D search is ready again. The bundled offline cache is still there as a backup."),

            ("How do I change which tools stay visible?",
             "In Project Manager, use the eye checkboxes to hide tools you do not want. Reset Tools still clears stored layout settings for the model. 4.1.0 also fixed a bug where Revit Settings or the Actions lightning button could quietly turn back on after you had archived them. That rule is saved in the model folder."),

            ("How does Pixy handle shared models or worksharing?",
             "Pixy stores its chosen layout and tool visibility in the model's PixyMetadata.json file, not inside the Revit project data. 4.1.0 writes model names like -central as a real .rvt extension so Pixy and the grader read the same path, and duplicate-tool cleanup keeps task models or projects as-is."),

            ("How is the data stored and is it private?",
             "Everything is stored on your computer. Info tools save within the Revit model files. No data is uploaded to the internet."),

            ("Why does Pixy Tools need a support folder?",
             "The .addin file tells Revit where the DLL is, and Pixy Tools needs the DLL to produce those exports. PetCompanion exports need PetCompanion.Core and its native files are bundled with Pixy Tools. G3D3D exports run G3D3DLauncher.exe, which ships next to pixy.exe and uses the same cmd.json dispatch.")
        };

        /// <summary>
        /// Parses a hex string through ColorConverter, which throws on text it cannot read. The
        /// brush is then frozen, which makes it immutable so the same static instance can be shared
        /// by every window and every card without being copied.
        /// </summary>
        private static Brush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        // ── Singleton ──
        private SupportCenterWindow()
        {
            Title = Constants.SUPPORT_CENTER_WINDOW_TITLE;
            // The width is fixed, but SizeToContent makes the height follow the content. Opening
            // answers therefore makes the window taller until it reaches MaxHeight.
            Width = 500;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xF9, 0xFB));

            var root = new StackPanel { Margin = new Thickness(22, 16, 22, 18) };

            root.Children.Add(new TextBlock
            {
                Text = Constants.SUPPORT_CENTER_WINDOW_HEADER,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = Navy
            });

            root.Children.Add(new TextBlock
            {
                Text = Constants.SUPPORT_CENTER_WINDOW_SUBTITLE,
                FontSize = 12,
                Foreground = Muted,
                Margin = new Thickness(0, 3, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });

            // There is one card per Faq entry, added in table order, so the order of the array is
            // the order on screen.
            var faqPanel = new StackPanel();
            foreach (var (q, a) in Faq)
                faqPanel.Children.Add(BuildFaqItem(q, a));

            // The cap of 380 keeps the card list inside the window's 640 limit along with the
            // header and button. Once the open answers pass that height, the list scrolls instead
            // of pushing the chat button out of view.
            var scroll = new ScrollViewer
            {
                Content = faqPanel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 380
            };
            // If the shared styling call throws, the exception is discarded. The scroll viewer
            // keeps its default look and the window is still built.
            try { PixyStyles.ApplyPixyScrollStyle(scroll); } catch {}
            root.Children.Add(scroll);

            var chatBtn = new Button
            {
                Content = Constants.SUPPORT_CENTER_CHAT_BUTTON,
                Height = 36,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 14, 0, 0),
                Background = Navy,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            // A replacement template draws the button as a rounded Border. The Border's background
            // is template-bound to the button's Background, so the Navy set above is what shows,
            // and the default button chrome is not drawn.
            var tpl = new ControlTemplate(typeof(Button));
            var bdr = new FrameworkElementFactory(typeof(Border));
            // The name gives the hover setter below a TargetName, so it can reach this Border
            // inside the template.
            bdr.Name = "B";
            bdr.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));
            bdr.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center);
            bdr.AppendChild(cp);
            tpl.VisualTree = bdr;
            // While the pointer is over the button, this trigger's setter overrides the Border's
            // bound background with a darker brush. When the pointer leaves, the trigger
            // deactivates and the template binding shows Background again.
            var over = new Trigger
            {
                Property = IsMouseOverProperty,
                Value = true
            };
            over.Setters.Add(new Setter(Border.BackgroundProperty,
                Frozen("#0E141B"), "B"));
            tpl.Triggers.Add(over);
            chatBtn.Template = tpl;
            // The click passes this window and the literal "SupportCenter" to the chat dialog.
            // This window stays open.
            chatBtn.Click += (_, __) => SupportChatDialog.Show(this, "SupportCenter", null);
            root.Children.Add(chatBtn);

            Content = root;

            PixyWindowChrome.Apply(this, Constants.SUPPORT_CENTER_WINDOW_TITLE, false, true, false, true, true);

            // A stale window from an earlier ShowCenter can close after a newer one has been
            // stored. The reference check makes sure such a window does not null out the newer
            // instance.
            Closed += (_, __) =>
            {
                if (ReferenceEquals(_open, this)) _open = null;
            };
        }

        // A clickable accordion: tap the question to reveal the answer.
        private UIElement BuildFaqItem(string question, string answer)
        {
            // The answer starts Collapsed, so it takes no layout space and every card opens in its
            // closed state.
            var answerBlock = new TextBlock
            {
                Text = answer,
                FontSize = 12,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 8, 12, 12),
                LineHeight = 18,
                Visibility = Visibility.Collapsed
            };

            var chevron = new TextBlock
            {
                Text = "\u25B8",
                FontSize = 12,
                Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center
            };

            var qBlock = new TextBlock
            {
                Text = question,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Navy,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The question sits in a star-width column so long text wraps. The chevron sits in an
            // auto-width column, which keeps it pinned at the right edge however the question
            // wraps.
            var headGrid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(chevron, 1);
            headGrid.Children.Add(qBlock);
            headGrid.Children.Add(chevron);

            var body = new StackPanel();
            body.Children.Add(headGrid);
            body.Children.Add(answerBlock);

            // The whole card is the hit target, so the click toggles the answer from anywhere on
            // it, including the answer text itself.
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                Child = body
            };

            // The mouse-up event bubbles from whichever child was clicked up to the Border, so one
            // handler covers the question, the chevron and the padding.
            card.MouseLeftButtonUp += (_, __) =>
            {
                // The answer block's current visibility decides the toggle. On the first click it
                // is Collapsed, so open becomes true: the answer shows, the chevron switches to
                // its expanded glyph and the card takes the soft background. A second click
                // reverses all three. Cards do not affect each other, so several can be open at
                // once.
                var open = answerBlock.Visibility != Visibility.Visible;
                answerBlock.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                chevron.Text = open ? "\u25BE" : "\u25B8";
                card.Background = open ? SoftBg : Brushes.White;
            };

            return card;
        }

        public static void ShowCenter()
        {
            // An existing window is reused rather than duplicated. A minimized window is restored
            // before it is activated, so the user actually sees it come forward.
            if (_open != null)
            {
                try
                {
                    if (_open.WindowState == WindowState.Minimized)
                        _open.WindowState = WindowState.Normal;
                    _open.Activate();
                    return;
                }
                catch
                {
                    _open = null;
                }
            }

            // The new window is stored before Show, so a ShowCenter call that arrives while it is
            // opening finds it and reuses it.
            _open = new SupportCenterWindow();
            _open.Show();
        }
    }
}
