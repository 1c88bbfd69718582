/*
 * Builds a borderless, topmost WPF dialog entirely in code: a header with a drawn logo and close
 * button, a reason line, a one-off purchase strip, one card per entry of PixyCloudAuth.Plans and a
 * footer. The static Show method is the only way in: it calls PixyWpfHost.Ensure, constructs the
 * window, attaches the application's main window as owner when that window is loaded, and runs the
 * dialog modally. The static brushes are built once, frozen and shared by every instance. Each
 * purchase button opens a checkout through PixyCloudAuth, using the email from settings, and then
 * closes the dialog. A failure in the checkout call is discarded, so the dialog closes either way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DalvaLia.Core;
using Tortabex;
using Shapes = System.Windows.Shapes;

namespace DalvaLia.UI
{
    // Shown when the user is out of pixels: pixel-logo header, the reason, a highlighted
    // Starter Pack (one-time top-up), then the subscription plan cards.
    public sealed class OutOfPixelsWindow : Window
    {
        /// <summary>
        /// These brushes are created when the class is first used. If a brand colour string cannot
        /// be parsed, the exception comes out of the type initializer inside Show's catch-all, and
        /// the dialog simply does not appear.
        /// </summary>
        private static readonly Brush Navy = Frozen(PixyCloudAuth.BrandNavy);
        private static readonly Brush Accent = Frozen(PixyCloudAuth.BrandAccent);
        private static readonly Brush Muted = Frozen(PixyCloudAuth.BrandMuted);
        private static readonly Brush Line = Frozen(PixyCloudAuth.BrandLine);
        private static readonly Brush Surface = Frozen(PixyCloudAuth.BrandSurface);
        private static readonly Brush SoftBg = Frozen(PixyCloudAuth.BrandSurfaceSoft);

        /// <summary>
        /// The constructor is private, so Show is the only caller.
        /// </summary>
        private OutOfPixelsWindow(string reason, Settings settings)
        {
            Title = PixyCloudAuth.AppName + PixyCloudAuth.T("pixels.title");
            Width = 560;
            // The width is fixed and the height follows the content, so adding a plan or
            // lengthening the reason text needs no size change here.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            // With no window chrome, a transparent window and a transparent background, only the
            // rounded shell Border and its drop shadow are drawn. AllowsTransparency must be set
            // before the window is shown, which setting it in the constructor guarantees.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;

            Border shell = new Border
            {
                Background = Surface,
                CornerRadius = new CornerRadius(16),
                Effect = new DropShadowEffect { Color = Colors.Black, Direction = 270, ShadowDepth = 2, BlurRadius = 24, Opacity = 0.22 }
            };
            // Without a title bar, the window is moved by calling DragMove on a left press over
            // the shell. DragMove throws when the left button is no longer down, and the empty
            // catch ignores that.
            shell.MouseLeftButtonDown += (_, e) => { try { DragMove(); } catch { } };
            Content = shell;

            StackPanel root = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
            shell.Child = root;

            // Header — logo + title + close
            Grid header = new Grid();
            // The columns are the auto-sized logo, a star column that gives the title all
            // remaining width, and the auto-sized close button pinned to the right edge.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            UIElement logo = BuildPixelIcon();
            Grid.SetColumn(logo, 0);
            header.Children.Add(logo);
            TextBlock title = new TextBlock
            {
                Text = PixyCloudAuth.T("pixels.header"),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = Navy,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            Button close = new Button
            {
                Content = "\u2715",
                Width = 26,
                Height = 26,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Muted,
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 13
            };
            close.Click += (_, __) => Close();
            // StyleFlatButton replaces the button's template, so the close button loses the
            // default chrome and shows SoftBg only on hover.
            StyleFlatButton(close, Brushes.Transparent, Muted, SoftBg);
            Grid.SetColumn(close, 2);
            header.Children.Add(close);
            root.Children.Add(header);

            // Reason line
            root.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(reason) ? PixyCloudAuth.T("pixels.reason") : reason,
                FontSize = 13,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 14),
                LineHeight = 19
            });

            // Settings may be null. In that case the email is null and is passed unchanged to
            // every checkout call.
            string email = settings == null ? null : settings.CloudEmail;

            // Hero — the Starter Pack, highlighted as a one-time pixel top-up
            root.Children.Add(BuildStarterPackCard(email));

            // Plans — three equal columns
            UniformGrid plans = new UniformGrid { Rows = 1, Columns = PixyCloudAuth.Plans.Length };
            // Plans are laid out in array order in a one-row UniformGrid sized to the array
            // length. For three plans, the 560 window width minus 56 of root margin leaves 504, so
            // each cell is 168 wide including the card's 5-pixel side margins.
            foreach (PixyCloudAuth.PlanInfo plan in PixyCloudAuth.Plans)
            {
                plans.Children.Add(BuildPlanCard(plan, email));
            }
            root.Children.Add(plans);

            root.Children.Add(new TextBlock
            {
                Text = PixyCloudAuth.T("pixels.footer"),
                FontSize = 11,
                Foreground = Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0)
            });
        }

        // The Starter Pack — one-time credit top-up, rendered as a highlighted "buy pixels" strip.
        private UIElement BuildStarterPackCard(string email)
        {
            // The star column lets the name and subtitle take all width left over after the
            // auto-sized buy button.
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textPanel.Children.Add(new TextBlock { Text = PixyCloudAuth.T("pixels.starter.name"), FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Navy, TextWrapping = TextWrapping.Wrap });
            textPanel.Children.Add(new TextBlock { Text = PixyCloudAuth.T("pixels.starter.sub"), FontSize = 11.5, Foreground = Muted, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(textPanel, 0);
            row.Children.Add(textPanel);

            Button buy = new Button
            {
                Content = PixyCloudAuth.T("pixels.starter.buy"),
                Height = 32,
                MinWidth = 132,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            StyleFlatButton(buy, Accent, Brushes.White, Frozen(PixyCloudAuth.BrandAccentHot));
            buy.Click += (_, __) =>
            {
                // The checkout receives the string stored under the "pixels.starter.port" key
                // rather than a plan PriceId. Any exception is discarded, so Close still runs.
                try { PixyCloudAuth.OpenCheckout(PixyCloudAuth.T("pixels.starter.port"), email); } catch { }
                // Closing ends ShowDialog in Show, which then returns to its caller.
                Close();
            };
            Grid.SetColumn(buy, 1);
            row.Children.Add(buy);

            // The 5-pixel side margin matches the plan cards' margins, so the strip's edges line
            // up with the outer plan cards.
            return new Border
            {
                Background = Surface,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(5, 0, 5, 12),
                Padding = new Thickness(16, 12, 14, 12),
                Child = row
            };
        }

        // One of the subscription plan cards.
        private UIElement BuildPlanCard(PixyCloudAuth.PlanInfo plan, string email)
        {
            Border card = new Border
            {
                Background = SoftBg,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(14, 16, 14, 14)
            };
            StackPanel stack = new StackPanel();
            card.Child = stack;

            stack.Children.Add(new TextBlock
            {
                Text = plan.Name,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Navy,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            StackPanel priceRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 2) };
            // The price is "$" joined to MonthlyPriceUsd's default string form; for example, 9
            // becomes "$9".
            priceRow.Children.Add(new TextBlock { Text = "$" + plan.MonthlyPriceUsd, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Navy });
            priceRow.Children.Add(new TextBlock { Text = PixyCloudAuth.T("pixels.plan.per_month"), FontSize = 11, Foreground = Muted, Margin = new Thickness(2, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom });
            stack.Children.Add(priceRow);

            // N0 uses the current culture's group separator and no decimals; for example, 50000
            // shows as "50,000" under en-US.
            stack.Children.Add(new TextBlock
            {
                Text = plan.Pixels.ToString("N0") + PixyCloudAuth.T("pixels.plan.pixels_per_month"),
                FontSize = 11,
                Foreground = Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            });

            Button subscribe = new Button { Content = PixyCloudAuth.T("pixels.plan.subscribe"), Height = 30, FontSize = 12, FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand };
            StyleFlatButton(subscribe, Navy, Brushes.White, Frozen(PixyCloudAuth.BrandNavyHot));
            subscribe.Click += (_, __) =>
            {
                // Since C# 5, each foreach iteration has its own plan variable, so every subscribe
                // button keeps the plan from its own card.
                try { PixyCloudAuth.OpenCheckoutPrice(plan.PriceId, email, plan.Name); } catch { }
                Close();
            };
            stack.Children.Add(subscribe);
            return card;
        }

        // The Pixy brand mark — a rounded accent tile holding a small centered square.
        private static UIElement BuildPixelIcon()
        {
            Shapes.Rectangle tile = new Shapes.Rectangle { Width = 22, Height = 22, RadiusX = 5, RadiusY = 5, Fill = Accent };
            // Centring a 9-pixel square in the 22-pixel grid leaves (22 - 9) / 2 = 6.5 pixels of
            // tile on each side.
            Shapes.Rectangle dot = new Shapes.Rectangle { Width = 9, Height = 9, RadiusX = 2, RadiusY = 2, Fill = Surface, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid icon = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
            icon.Children.Add(tile);
            icon.Children.Add(dot);
            return icon;
        }

        // Flat, rounded button template with an explicit hover background.
        private static void StyleFlatButton(Button button, Brush bg, Brush fg, Brush hoverBg)
        {
            // The template's Border takes its resting colour from Button.Background through a
            // TemplateBinding, so bg is what shows when the mouse is not over the button.
            button.Background = bg;
            button.Foreground = fg;
            button.BorderThickness = new Thickness(0);
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            // The name "bd" is the TargetName the hover Setter uses below. Renaming one without
            // the other breaks the hover colour.
            bd.Name = "bd";
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(content);
            template.VisualTree = bd;
            // While IsMouseOver is true, the trigger sets the named Border's background to
            // hoverBg. A template trigger outranks the TemplateBinding, so the hover colour wins
            // and the bound colour returns when the mouse leaves.
            Trigger hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hot.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "bd"));
            template.Triggers.Add(hot);
            // A new template is built for every call. Because the template only centres the
            // content, the default focus and pressed visuals are gone.
            button.Template = template;
        }

        // Freeze-safe brush from a hex string.
        private static Brush Frozen(string hex)
        {
            // ConvertFromString returns an object that is cast to Color, and it throws for a
            // string it cannot parse. Freezing makes the brush immutable, which allows one
            // instance to be shared across all windows.
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Show blocks until the dialog closes. Every exception from setup or display is swallowed,
        /// so callers never see a failure.
        /// </summary>
        public static void Show(string reason, Settings settings)
        {
            try
            {
                // Ensure runs before the window is constructed, so whatever it prepares is in
                // place before any WPF object here is created.
                PixyWpfHost.Ensure();
                OutOfPixelsWindow window = new OutOfPixelsWindow(reason, settings);
                try
                {
                    // If Application.Current is null, the null-conditional yields null and the
                    // window stays unowned. Owner is assigned only to a loaded window, because WPF
                    // rejects an owner that has not been shown. The inner catch keeps any failure
                    // here from stopping the dialog.
                    Window mainWindow = Application.Current?.MainWindow;
                    if (mainWindow != null && mainWindow.IsLoaded)
                    {
                        window.Owner = mainWindow;
                    }
                }
                catch { }
                // ShowDialog runs the window modally. When an owner is set, that window is
                // disabled until this one closes.
                window.ShowDialog();
            }
            catch { }
        }
    }
}
