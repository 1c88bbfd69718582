/*
 * Defines the add-in's WPF look: a static palette of colors, brushes and shadow effects, plus
 * factory and Style* methods that either build new controls or restyle controls a caller passes
 * in. The Accent* and Card* properties choose between the blue/red set and the Bim set on every
 * read, based on Bim.ZalnoNiaState.Enabled. Control templates are built two ways: as
 * FrameworkElementFactory trees in code, and as XAML strings parsed with XamlReader, where most
 * parse calls catch failures and leave the control's previous template. Cards turned active
 * through SetCardActive are held by weak reference, so RefreshActiveCards can repaint them once
 * the color set changes. The global using makes the class reachable as TortabexStyles across the
 * project.
 */
global using TortabexStyles = Tortabex.PixyStyles;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Windows.Shapes;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Cursors = System.Windows.Input.Cursors;
using FontWeights = System.Windows.FontWeights;

namespace Tortabex
{
    public static class PixyStyles
    {
        /// <summary>
        /// Base palette. Every color is built with FromRgb, so alpha is always 255. The values are
        /// fixed at type initialization and never change at run time.
        /// </summary>
        public static readonly Color PrimaryBlue = Color.FromRgb(0x13, 0x26, 0x4B);
        public static readonly Color AccentRed = Color.FromRgb(0xEB, 0x1E, 0x28);
        public static readonly Color Background = Color.FromRgb(0xF8, 0xF9, 0xFB);
        public static readonly Color CardBackground = Color.FromRgb(0xFF, 0xFF, 0xFF);
        public static readonly Color CardBorder = Color.FromRgb(0xE6, 0xEA, 0xF2);
        /// <summary>
        /// ActiveCardBorder repeats AccentRed's value, so with BimOn false an active card's edge
        /// matches the accent buttons.
        /// </summary>
        public static readonly Color ActiveCardBackground = Color.FromRgb(0xFF, 0xF5, 0xF5);
        public static readonly Color ActiveCardBorder = Color.FromRgb(0xEB, 0x1E, 0x28);
        /// <summary>
        /// TextPrimary has the same value as PrimaryBlue, so primary text and primary buttons match
        /// exactly.
        /// </summary>
        public static readonly Color TextPrimary = Color.FromRgb(0x13, 0x26, 0x4B);
        public static readonly Color TextSecondary = Color.FromRgb(0x7A, 0x85, 0x99);
        public static readonly Color TextMuted = Color.FromRgb(0xA0, 0xA8, 0xB6);
        /// <summary>
        /// The hover and pressed shades feed the triggers in CreateStyledButton. The *Border colors
        /// outline those same buttons.
        /// </summary>
        public static readonly Color PrimaryBlueHover = Color.FromRgb(0x1A, 0x33, 0x66);
        public static readonly Color PrimaryBluePressed = Color.FromRgb(0x0A, 0x1A, 0x33);
        public static readonly Color AccentRedHover = Color.FromRgb(0xFF, 0x33, 0x40);
        public static readonly Color AccentRedPressed = Color.FromRgb(0xC0, 0x18, 0x20);
        public static readonly Color PrimaryBlueBorder = Color.FromRgb(0x0D, 0x1A, 0x3D);
        public static readonly Color AccentRedBorder = Color.FromRgb(0xB8, 0x18, 0x20);

        /// <summary>
        /// The Bim set mirrors the PrimaryBlue family (base, hover, pressed, border) and adds two
        /// tints and an active-card background. The Accent* and Card* properties below draw from it
        /// when BimOn is true.
        /// </summary>
        public static readonly Color BimAccent = Color.FromRgb(0x00, 0x7F, 0x86);
        public static readonly Color BimAccentHover = Color.FromRgb(0x00, 0x6F, 0x75);
        public static readonly Color BimAccentPressed = Color.FromRgb(0x00, 0x5F, 0x64);
        public static readonly Color BimAccentBorder = Color.FromRgb(0x00, 0x57, 0x5C);
        public static readonly Color BimTintHover = Color.FromRgb(0xE6, 0xF2, 0xF3);
        public static readonly Color BimTintSelected = Color.FromRgb(0xCC, 0xE5, 0xE7);
        public static readonly Color BimCardGlow = Color.FromRgb(0x00, 0x7F, 0x86);
        public static readonly Color BimActiveCardBackground = Color.FromRgb(0xF0, 0xF7, 0xF8);

        /// <summary>
        /// Maps a color in the PrimaryBlue family to its Bim counterpart. Besides the named fields,
        /// the keys include literal colors used elsewhere in this class: the hover border in
        /// StyleTextBoxRounded, and the item hover and selected tints in StyleComboBoxModern. Keys
        /// match on exact color value, so a shade one step off finds no entry. With the
        /// indexer-style initializer, a repeated key would silently keep its last value instead of
        /// throwing.
        /// </summary>
        internal static readonly IReadOnlyDictionary<Color, Color> BimAccentMap =
            new Dictionary<Color, Color>
            {
                [PrimaryBlue] = BimAccent,
                [PrimaryBlueHover] = BimAccentHover,
                [Color.FromRgb(0x1D, 0x3A, 0x73)] = BimAccentHover,
                [PrimaryBluePressed] = BimAccentPressed,
                [Color.FromRgb(0x0D, 0x1A, 0x33)] = BimAccentPressed,
                [PrimaryBlueBorder] = BimAccentBorder,
                [Color.FromRgb(0xE8, 0xEF, 0xFF)] = BimTintHover,
                [Color.FromRgb(0xD2, 0xE1, 0xFF)] = BimTintSelected
            };

        /// <summary>
        /// Read on every access, never cached. Each getter below reflects the state at the moment
        /// it runs, while controls already built keep the colors they were given.
        /// </summary>
        private static bool BimOn => Bim.ZalnoNiaState.Enabled;
        /// <summary>
        /// Example: with BimOn false, AccentColor returns PrimaryBlue and CardGlowColor returns
        /// AccentRed. With BimOn true they return BimAccent and BimCardGlow.
        /// </summary>
        public static Color AccentColor => BimOn ? BimAccent : PrimaryBlue;
        public static Color AccentHoverColor => BimOn ? BimAccentHover : PrimaryBlueHover;
        public static Color AccentPressedColor => BimOn ? BimAccentPressed : PrimaryBluePressed;
        public static Color AccentBorderColor => BimOn ? BimAccentBorder : PrimaryBlueBorder;
        public static Color CardGlowColor => BimOn ? BimCardGlow : AccentRed;
        public static Color CardActiveBorderColor => BimOn ? BimCardGlow : ActiveCardBorder;
        public static Color CardActiveBackgroundColor => BimOn ? BimActiveCardBackground : ActiveCardBackground;

        /// <summary>
        /// Freezing makes the brush read-only, so one instance can be shared and used from any
        /// thread. CanFreeze skips brushes that cannot be frozen, and the IsFrozen check makes
        /// repeat calls harmless. The same instance is returned, so the properties below can wrap a
        /// constructor call inline.
        /// </summary>
        private static SolidColorBrush Frozen(SolidColorBrush b)
        {
            if (b.CanFreeze && !b.IsFrozen) b.Freeze();
            return b;
        }

        /// <summary>
        /// Each brush property builds and freezes a new brush on every get, so two reads give equal
        /// colors in different objects. Because they are frozen, setting Color on one throws
        /// instead of recoloring shared UI.
        /// </summary>
        public static SolidColorBrush PrimaryBlueBrush => Frozen(new SolidColorBrush(PrimaryBlue));
        public static SolidColorBrush AccentRedBrush => Frozen(new SolidColorBrush(AccentRed));
        public static SolidColorBrush BackgroundBrush => Frozen(new SolidColorBrush(Background));
        public static SolidColorBrush CardBackgroundBrush => Frozen(new SolidColorBrush(CardBackground));
        public static SolidColorBrush CardBorderBrush => Frozen(new SolidColorBrush(CardBorder));
        public static SolidColorBrush ActiveCardBackgroundBrush => Frozen(new SolidColorBrush(ActiveCardBackground));
        public static SolidColorBrush ActiveCardBorderBrush => Frozen(new SolidColorBrush(ActiveCardBorder));
        public static SolidColorBrush TextPrimaryBrush => Frozen(new SolidColorBrush(TextPrimary));
        public static SolidColorBrush TextSecondaryBrush => Frozen(new SolidColorBrush(TextSecondary));
        public static SolidColorBrush TextMutedBrush => Frozen(new SolidColorBrush(TextMuted));
        public static SolidColorBrush SoftBrush => Frozen(new SolidColorBrush(CardBorder));
        /// <summary>
        /// The only brush here built from an inline color instead of a palette field.
        /// </summary>
        public static SolidColorBrush CardHoverBackgroundBrush => Frozen(new SolidColorBrush(Color.FromRgb(243, 244, 246)));
        public static SolidColorBrush ContainerBorderBrush => Frozen(new SolidColorBrush(TextMuted));

        /// <summary>The name the AI command bar shows for the AI it talks to, and its hint while no AI is set up.</summary>
        public const string AiEndpointName = "Pixy AI";
        public const string AiEndpointSetupHint = "Set up an AI connection to use this";

        /// <summary>
        /// Each effect property returns a new, unfrozen DropShadowEffect per get, so changing one
        /// element's effect never alters another's. GlowOn is always an AccentRed halo with depth
        /// 0, so there is no offset. The active-card glow in SetCardActive builds its own effect
        /// from CardGlowColor instead.
        /// </summary>
        public static DropShadowEffect GlowOn => new DropShadowEffect
        {
            Color = AccentRed,
            BlurRadius = 20,
            ShadowDepth = 0,
            Direction = 0,
            Opacity = 0.55
        };

        /// <summary>
        /// Direction 270 with a depth of 1 (GlowOff) or 2 (ButtonShadow) pushes a soft black shadow
        /// straight below the element.
        /// </summary>
        public static DropShadowEffect GlowOff => new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 6,
            ShadowDepth = 1,
            Direction = 270,
            Opacity = 0.15
        };

        public static DropShadowEffect ButtonShadow => new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 8,
            ShadowDepth = 2,
            Direction = 270,
            Opacity = 0.3
        };

        /// <summary>
        /// Returns a resting card: a 1-px CardBorder edge, the card background and the GlowOff
        /// shadow. These are the same values SetCardActive(card, false) restores. Padding and
        /// margin are nullable because a Thickness cannot be a compile-time default; null means 12
        /// padding and 0 margin.
        /// </summary>
        public static Border CreateCard(double cornerRadius = 8, Thickness? padding = null, Thickness? margin = null)
        {
            var border = new Border
            {
                Background = CardBackgroundBrush,
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(cornerRadius),
                Padding = padding ?? new Thickness(12),
                Margin = margin ?? new Thickness(0),
                Effect = GlowOff
            };
            return border;
        }

        /// <summary>
        /// The 10-px bottom margin separates the header from the card body that follows it.
        /// </summary>
        public static TextBlock CreateCardHeader(string text, double fontSize = 13)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// Attached flag that records whether SetCardActive last made a Border active, with a
        /// default of false. RefreshActiveCards reads it back to decide which tracked cards to
        /// repaint and which to forget.
        /// </summary>
        public static readonly System.Windows.DependencyProperty IsActiveCardProperty =
            System.Windows.DependencyProperty.RegisterAttached(
                "IsActiveCard", typeof(bool), typeof(PixyStyles),
                new System.Windows.PropertyMetadata(false));

        /// <summary>
        /// Weak references, so tracking a card does not keep a discarded Border alive. Entries
        /// whose target has been collected are pruned in TrackActiveCard and RefreshActiveCards.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.WeakReference<Border>> ActiveCards = new();

        public static void SetCardActive(Border card, bool active)
        {
            if (card == null) return;
            // Writing the flag in both branches lets RefreshActiveCards tell a deactivated card
            // from one that is still active.
            card.SetValue(IsActiveCardProperty, active);
            if (active)
            {
                // New, unfrozen brushes are built from the Card* colors at call time. An active
                // card therefore follows a BimOn change only when this method runs on it again.
                card.Background = new SolidColorBrush(CardActiveBackgroundColor);
                card.BorderBrush = new SolidColorBrush(CardActiveBorderColor);
                // The border is 2 px while active versus 1 px at rest. The else branch puts every
                // property this branch changed back to its CreateCard value.
                card.BorderThickness = new Thickness(2);
                card.Effect = new DropShadowEffect
                {
                    Color = CardGlowColor,
                    BlurRadius = 20,
                    ShadowDepth = 0,
                    Direction = 0,
                    Opacity = 0.55
                };
                // Only activation tracks the card. Deactivation leaves any existing entry in
                // place, and RefreshActiveCards later drops it because the flag is false.
                TrackActiveCard(card);
            }
            else
            {
                card.Background = CardBackgroundBrush;
                card.BorderBrush = CardBorderBrush;
                card.BorderThickness = new Thickness(1);
                card.Effect = GlowOff;
            }
        }

        /// <summary>
        /// Adds the card only once: the linear scan returns early if a live entry already targets
        /// this instance, so re-activating a card does not grow the list. Collected entries are
        /// pruned only after an add takes the count past 512, so cleanup does not run on every
        /// call. Example: the 513th add triggers RemoveAll, and if 400 of the targets are gone, 113
        /// entries remain.
        /// </summary>
        private static void TrackActiveCard(Border card)
        {
            foreach (var entry in ActiveCards)
                if (entry.TryGetTarget(out var t) && ReferenceEquals(t, card)) return;

            ActiveCards.Add(new System.WeakReference<Border>(card));
            if (ActiveCards.Count > 512)
                ActiveCards.RemoveAll(w => !w.TryGetTarget(out _));
        }

        /// <summary>
        /// Repaints every tracked card that is still alive and still flagged active by calling
        /// SetCardActive(card, true) again, which re-reads the Card* colors. Calling it after BimOn
        /// flips moves active cards to the other color set. Inactive cards are not touched.
        /// </summary>
        internal static void RefreshActiveCards()
        {
            // Iterates a copy because SetCardActive reaches back into TrackActiveCard. Enumerating
            // the copy stays valid whatever that call does to the list.
            var snapshot = ActiveCards.ToArray();
            foreach (var entry in snapshot)
            {
                if (!entry.TryGetTarget(out var card)) continue;
                // Pattern matching on `is true` treats an unset or non-bool value as inactive.
                var active = card.GetValue(IsActiveCardProperty) is true;
                if (active)
                    SetCardActive(card, true);
            }
            // This final pass drops entries whose card was collected or has since been set
            // inactive. After a refresh, the list holds only live, active cards.
            ActiveCards.RemoveAll(w => !w.TryGetTarget(out var c) || c.GetValue(IsActiveCardProperty) is not true);
        }

        /// <summary>
        /// Builds a filled button whose whole look comes from a code-built ControlTemplate: a
        /// rounded Border holding a centered ContentPresenter. isAccent picks the AccentRed family,
        /// otherwise the PrimaryBlue family. These fields are read directly, not through
        /// AccentColor, so the button does not follow BimOn. Foreground is white in both cases.
        /// </summary>
        public static Button CreateStyledButton(string content, bool isAccent = false, 
            double height = 35, double fontSize = 13)
        {
            var button = new Button
            {
                Content = content,
                Height = height,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Replacing the template removes the stock button chrome, so hover and press feedback
            // comes only from the triggers added below.
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            // The name lets the hover and pressed Setters below reach this Border through
            // TargetName.
            borderFactory.Name = "border";
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // TemplateBinding carries the button's Padding (16,0,16,0, set just below) into the
            // Border, so a caller can change Padding after creation.
            borderFactory.SetValue(Border.PaddingProperty, 
                new TemplateBindingExtension(Button.PaddingProperty));

            button.Padding = new Thickness(16, 0, 16, 0);

            // Resting background and edge. Only the background changes on hover and press; the
            // edge brush stays the same.
            if (isAccent)
            {
                borderFactory.SetValue(Border.BackgroundProperty, AccentRedBrush);
                borderFactory.SetValue(Border.BorderBrushProperty, 
                    new SolidColorBrush(AccentRedBorder));
            }
            else
            {
                borderFactory.SetValue(Border.BackgroundProperty, PrimaryBlueBrush);
                borderFactory.SetValue(Border.BorderBrushProperty, 
                    new SolidColorBrush(PrimaryBlueBorder));
            }

            borderFactory.SetValue(Border.EffectProperty, ButtonShadow);

            // Centering the presenter keeps the text in the middle even though the button
            // stretches horizontally.
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, 
                HorizontalAlignment.Center);
            contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, 
                VerticalAlignment.Center);

            borderFactory.AppendChild(contentPresenter);
            template.VisualTree = borderFactory;

            // When two triggers set the same property, the later one wins. Pressing (with the
            // mouse still over the button) therefore shows the pressed color rather than the hover
            // color.
            var hoverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            if (isAccent)
            {
                hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, 
                    new SolidColorBrush(AccentRedHover), "border"));
            }
            else
            {
                hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, 
                    new SolidColorBrush(PrimaryBlueHover), "border"));
            }
            template.Triggers.Add(hoverTrigger);

            var pressedTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
            if (isAccent)
            {
                pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, 
                    new SolidColorBrush(AccentRedPressed), "border"));
            }
            else
            {
                pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, 
                    new SolidColorBrush(PrimaryBluePressed), "border"));
            }
            template.Triggers.Add(pressedTrigger);

            // The template is assigned last, once its visual tree and both triggers are in place.
            button.Template = template;
            return button;
        }

        /// <summary>
        /// Sets local values only and keeps the stock TextBox template. Unlike most Style* methods
        /// it has no null check, so a null argument throws NullReferenceException.
        /// </summary>
        public static void StyleTextBox(TextBox textBox, double height = 32)
        {
            textBox.Height = height;
            textBox.FontSize = 13;
            textBox.Padding = new Thickness(8, 4, 8, 4);
            textBox.BorderBrush = CardBorderBrush;
            textBox.BorderThickness = new Thickness(1);
            textBox.Background = Brushes.White;
            textBox.Foreground = TextPrimaryBrush;
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Same settings as StyleTextBox, applied to a ComboBox that keeps its stock template.
        /// StyleComboBoxModern is the templated variant. A null argument throws here as well.
        /// </summary>
        public static void StyleComboBox(ComboBox comboBox, double height = 32)
        {
            comboBox.Height = height;
            comboBox.FontSize = 13;
            comboBox.Padding = new Thickness(8, 4, 8, 4);
            comboBox.BorderBrush = CardBorderBrush;
            comboBox.BorderThickness = new Thickness(1);
            comboBox.Background = Brushes.White;
            comboBox.Foreground = TextPrimaryBrush;
            comboBox.VerticalContentAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Example: isHeader true gives size 14, SemiBold, TextPrimary; false gives size 12,
        /// Normal, TextSecondary.
        /// </summary>
        public static TextBlock CreateLabel(string text, bool isHeader = false)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = isHeader ? 14 : 12,
                FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = isHeader ? TextPrimaryBrush : TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// Returns a vertical panel: a header grid with the label on the left (star column) and the
        /// live value on the right (auto column), followed by the slider. The slider is handed back
        /// through the out parameter so the caller can read it or hook events while the panel goes
        /// into the layout. With tick snapping on, user moves land only on multiples of
        /// tickFrequency counted from the minimum.
        /// </summary>
        public static StackPanel CreateSliderWithLabel(string labelText, out Slider slider,
            double min, double max, double defaultValue, double tickFrequency, string unit = "", 
            bool showInteger = false, bool isAccent = false, bool patternStyleLabels = false)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // The star column lets the label take all free width, which pushes the value text to
            // the right edge.
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock label;
            // patternStyleLabels gives a lighter label (12, Normal, TextPrimary) instead of the
            // CreateLabel header look.
            if (patternStyleLabels)
            {
                label = new TextBlock
                {
                    Text = labelText,
                    FontSize = 12,
                    FontWeight = FontWeights.Normal,
                    Foreground = TextPrimaryBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 5)
                };
            }
            else
            {
                label = CreateLabel(labelText, true);
            }
            Grid.SetColumn(label, 0);
            headerGrid.Children.Add(label);

            var valueText = new TextBlock
            {
                FontSize = 12,
                Foreground = TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Example with unit "mm" and a default of 3.46: showInteger gives "3 mm", because the
            // int cast truncates rather than rounds, and otherwise "3.5 mm" from F1, using the
            // current culture's decimal separator. A null or empty unit adds no trailing space.
            if (showInteger)
                valueText.Text = $"{(int)defaultValue}{(string.IsNullOrEmpty(unit) ? "" : " " + unit)}";
            else
                valueText.Text = $"{defaultValue:F1}{(string.IsNullOrEmpty(unit) ? "" : " " + unit)}";
            Grid.SetColumn(valueText, 1);
            headerGrid.Children.Add(valueText);

            panel.Children.Add(headerGrid);

            // Capture slider ke local variable supaya lambda ga pakai out-parameter.
            Slider capturedSlider;

            // Minimum and Maximum are set before Value in the initializer, so an in-range default
            // is kept as given. An out-of-range default is coerced into range by the Slider, while
            // the header text above still shows the raw default.
            slider = new Slider
            {
                Minimum = min,
                Maximum = max,
                Value = defaultValue,
                TickFrequency = tickFrequency,
                IsSnapToTickEnabled = true,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // StyleSlider replaces the template, so any template set on the slider before this
            // call is lost.
            StyleSlider(slider, isAccent);
            capturedSlider = slider;
            // Fires on every value change, including ones made in code, and formats exactly like
            // the initial text above.
            slider.ValueChanged += (s, e) =>
            {
                if (showInteger)
                    valueText.Text = $"{(int)capturedSlider.Value}{(string.IsNullOrEmpty(unit) ? "" : " " + unit)}";
                else
                    valueText.Text = $"{capturedSlider.Value:F1}{(string.IsNullOrEmpty(unit) ? "" : " " + unit)}";
            };

            panel.Children.Add(slider);
            return panel;
        }

        /// <summary>
        /// Single-row variant: the label sits in a fixed-width column (labelWidth, 62 by default),
        /// the slider fills the star column, and the value sits in an auto column on the right. The
        /// label trims with an ellipsis and repeats its full text as a tooltip, so long names stay
        /// readable on hover.
        /// </summary>
        public static Grid CreateInlineSlider(string labelText, out Slider slider,
            double min, double max, double defaultValue, double tickFrequency, string unit = "",
            bool showInteger = false, double labelWidth = 62,
            bool isAccent = false)
        {
            Slider captured;
            // The 6-px bottom margin spaces stacked rows apart.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = labelText,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = labelText
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            slider = new Slider
            {
                Minimum = min,
                Maximum = max,
                Value = defaultValue,
                TickFrequency = tickFrequency,
                IsSnapToTickEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 50,
                Margin = new Thickness(4, 0, 6, 0)
            };
            StyleSlider(slider, isAccent);
            Grid.SetColumn(slider, 1);
            grid.Children.Add(slider);

            // MinWidth reserves 26 for integers or 32 for one decimal place. Short values can then
            // change without the slider column changing width.
            var valueText = new TextBlock
            {
                Text = FormatInlineValue(defaultValue),
                FontSize = 11,
                Foreground = TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                MinWidth = showInteger ? 26 : 32
            };
            Grid.SetColumn(valueText, 2);
            grid.Children.Add(valueText);

            // Lambdas cannot capture out parameters, so the slider is copied into a local before
            // subscribing.
            captured = slider;
            slider.ValueChanged += (s, e) =>
            {
                valueText.Text = FormatInlineValue(captured.Value);
            };

            // Local function shared by the initial text and the handler. Unlike
            // CreateSliderWithLabel, it puts the unit straight after the number with no space; for
            // example, 45.0 with unit "%" and showInteger gives "45%".
            string FormatInlineValue(double v)
            {
                if (showInteger)
                    return $"{(int)v}{(string.IsNullOrEmpty(unit) ? "" : unit)}";
                return $"{v:F1}{(string.IsNullOrEmpty(unit) ? "" : unit)}";
            }

            return grid;
        }

        /// <summary>
        /// Builds a rounded pill holding the text and a small x button. The button only invokes
        /// onRemove, skipping it when null; removing the chip from its parent is left to that
        /// callback. The chip background is an inline color not taken from the palette.
        /// </summary>
        public static Border CreateChip(string text, Action onRemove)
        {
            var chip = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(237, 242, 250)),
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 4, 4, 4),
                Margin = new Thickness(0, 0, 6, 6)
            };
            // Horizontal stack, so the x button always follows the text on the same line.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            var label = new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            panel.Children.Add(label);
            // A 16x16 size with zero padding keeps the glyph inside the chip's 4-px right padding.
            var removeBtn = new Button
            {
                Content = "x",
                Width = 16,
                Height = 16,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(AccentRed),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Every click calls onRemove again, so a callback that does not remove the chip can
            // run more than once.
            removeBtn.Click += (s, e) =>
            {
                onRemove?.Invoke();
            };
            panel.Children.Add(removeBtn);
            chip.Child = panel;
            return chip;
        }

        /// <summary>
        /// Null is ignored. The template is rebuilt from XAML on every call rather than shared
        /// between sliders.
        /// </summary>
        public static void StyleSlider(Slider slider, bool isAccent = false)
        {
            if (slider == null) return;
            slider.Height = 22;
            // A null FocusVisualStyle means keyboard focus draws no dashed rectangle around the
            // slider.
            slider.FocusVisualStyle = null;
            slider.Background = Brushes.Transparent;
            slider.BorderBrush = Brushes.Transparent;
            slider.VerticalAlignment = VerticalAlignment.Center;
            slider.Template = CreateSliderTemplate(isAccent);
        }

        /// <summary>
        /// Builds the slider look as a XAML string with colors spliced in, then parses it. The
        /// accent literal matches AccentRed when isAccent is true and PrimaryBlue otherwise; it is
        /// fixed when the template is built and ignores BimOn. There is no try/catch, so a parse
        /// error reaches the StyleSlider caller.
        /// </summary>
        private static ControlTemplate CreateSliderTemplate(bool isAccent)
        {
            var accentColor = isAccent ? "#EB1E28" : "#13264B";
            var accentHoverColor = isAccent ? "#FF3340" : "#1A3366";
            var accentPressedColor = isAccent ? "#C01820" : "#0A1A33";

            var xaml = @"<ControlTemplate TargetType=""Slider"" xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <Border Padding=""2,3"">
        <Grid VerticalAlignment=""Center"">
            <Grid.RowDefinitions>
                <RowDefinition Height=""1*""/>
                <RowDefinition Height=""6*""/>
                <RowDefinition Height=""1*""/>
            </Grid.RowDefinitions>

            <Rectangle Grid.Row=""1"" Fill=""#E0E0E0"" Height=""4"" RadiusX=""2"" RadiusY=""2""/>

            <Rectangle Grid.Row=""1"" Fill=""" + accentColor + @""" Height=""4"" RadiusX=""2"" RadiusY=""2"" 
                       HorizontalAlignment=""Left"" 
                       Width=""{Binding ElementName=PART_Track, Path=DecreaseRepeatButton.ActualWidth}""/>

            <Track Grid.Row=""1"" x:Name=""PART_Track"" Margin=""0"">
                <Track.DecreaseRepeatButton>
                    <RepeatButton Focusable=""False"">
                        <RepeatButton.Template>
                            <ControlTemplate TargetType=""RepeatButton"">
                                <Border Background=""Transparent""/>
                            </ControlTemplate>
                        </RepeatButton.Template>
                    </RepeatButton>
                </Track.DecreaseRepeatButton>
                <Track.Thumb>
                    <Thumb Width=""2"" Height=""18"">
                        <Thumb.Template>
                            <ControlTemplate TargetType=""Thumb"">
                                <Border Width=""2"" Height=""18"" Background=""" + accentColor + @""" CornerRadius=""1"" 
                                            BorderBrush=""" + accentColor + @""" BorderThickness=""0""
                                            Effect=""{x:Null}"">
                                </Border>
                            </ControlTemplate>
                        </Thumb.Template>
                    </Thumb>
                </Track.Thumb>
            </Track>
        </Grid>
    </Border>
</ControlTemplate>";

            // The string declares the standard WPF XAML namespaces on its root, which
            // XamlReader.Parse needs in order to resolve the element names. The cast matches the
            // ControlTemplate root.
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Turns a CheckBox into an on/off switch: a 42x22 pill track with an 18-px round knob, and
        /// ON/OFF captions that swap visibility with IsChecked. Checking moves the knob by changing
        /// its HorizontalAlignment from Left to Right, so the change is instant, with no animation.
        /// The CheckBox's own Content still shows to the right of the track. Null is ignored.
        /// </summary>
        public static void StyleToggleSwitch(CheckBox checkBox)
        {
            if (checkBox == null) return;
            var xaml = @"
<ControlTemplate TargetType=""CheckBox""
                 xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <StackPanel Orientation=""Horizontal"">
    <Border x:Name=""TrackBorder""
            Width=""42""
            Height=""22""
            CornerRadius=""11""
            Background=""#D4D7DE""
            BorderThickness=""0""
            VerticalAlignment=""Center""
            Cursor=""Hand"">
        <Border.Effect>
            <DropShadowEffect Color=""Black"" BlurRadius=""3"" ShadowDepth=""1"" Opacity=""0.15"" Direction=""270""/>
        </Border.Effect>
        <Grid ClipToBounds=""True"">
            <!-- ON label, left of thumb -->
            <TextBlock x:Name=""LabelOn"" Text=""ON""
                       FontSize=""9"" FontWeight=""Bold""
                       Foreground=""White""
                       Margin=""8,0,0,0""
                       VerticalAlignment=""Center""
                       Visibility=""Collapsed"">
                <TextBlock.Effect>
                    <DropShadowEffect Color=""#00562F"" BlurRadius=""2"" ShadowDepth=""0.5"" Opacity=""0.6"" Direction=""270""/>
                </TextBlock.Effect>
            </TextBlock>
            <!-- OFF label, right of thumb -->
            <TextBlock x:Name=""LabelOff"" Text=""OFF""
                       FontSize=""9"" FontWeight=""Bold""
                       Foreground=""#3A4556""
                       Margin=""0,0,8,0""
                       HorizontalAlignment=""Right""
                       VerticalAlignment=""Center""
                       Visibility=""Visible"">
                <TextBlock.Effect>
                    <DropShadowEffect Color=""White"" BlurRadius=""1.5"" ShadowDepth=""0.5"" Opacity=""0.5"" Direction=""270""/>
                </TextBlock.Effect>
            </TextBlock>
            <!-- Thumb / knob -->
            <Border x:Name=""Thumb""
                    Width=""18""
                    Height=""18""
                    CornerRadius=""9""
                    HorizontalAlignment=""Left""
                    VerticalAlignment=""Center"">
                <Border.Background>
                    <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">
                        <GradientStop Color=""#FFFFFF"" Offset=""0""/>
                        <GradientStop Color=""#E6EAF0"" Offset=""1""/>
                    </LinearGradientBrush>
                </Border.Background>
                <Border.Effect>
                    <DropShadowEffect Color=""Black"" BlurRadius=""3"" ShadowDepth=""1"" Opacity=""0.35"" Direction=""270""/>
                </Border.Effect>
            </Border>
        </Grid>
    </Border>
    <!-- The box's own text, right of the track -->
    <ContentPresenter Margin=""8,0,0,0"" VerticalAlignment=""Center""/>
  </StackPanel>
    <ControlTemplate.Triggers>
        <Trigger Property=""IsMouseOver"" Value=""True"">
            <Setter TargetName=""TrackBorder"" Property=""Opacity"" Value=""0.92""/>
        </Trigger>
        <Trigger Property=""IsChecked"" Value=""True"">
            <Setter TargetName=""TrackBorder"" Property=""Background"" Value=""#FF6F6A""/>
            <Setter TargetName=""Thumb"" Property=""HorizontalAlignment"" Value=""Right""/>
            <Setter TargetName=""LabelOn"" Property=""Visibility"" Value=""Visible""/>
            <Setter TargetName=""LabelOff"" Property=""Visibility"" Value=""Collapsed""/>
        </Trigger>
        <Trigger Property=""IsEnabled"" Value=""False"">
            <Setter TargetName=""TrackBorder"" Property=""Opacity"" Value=""0.5""/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";

            // A parse failure is caught here, and the CheckBox keeps the template it had before
            // the call.
            try
            {
                checkBox.Template = (ControlTemplate)XamlReader.Parse(xaml);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Forwards to StyleToggleSwitch, so both names give the same result.
        /// </summary>
        public static void StyleCheckboxAsSwitch(CheckBox checkBox)
        {
            StyleToggleSwitch(checkBox);
        }

        /// <summary>
        /// Builds a switch that starts on, with a status line under it. Both are returned through
        /// out parameters so the caller can react to the toggle and write messages into the status.
        /// The status starts empty, wraps, and uses the muted text color.
        /// </summary>
        public static StackPanel CreateLivePreviewRow(out CheckBox toggle, out TextBlock status, string what)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // what is spliced into the tooltip sentence; for example, "wall" yields "When on, your
            // wall appears ...".
            toggle = new CheckBox
            {
                Content = "Live 3D preview",
                IsChecked = true,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                ToolTip = "When on, your " + what + " appears in the Revit 3D view as you edit."
            };
            StyleToggleSwitch(toggle);
            panel.Children.Add(toggle);
            status = new TextBlock
            {
                Text = string.Empty,
                FontSize = 10,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = TextMutedBrush
            };
            panel.Children.Add(status);
            return panel;
        }

        /// <summary>
        /// Converts a DisplayMemberPath into an equivalent ItemTemplate (a TextBlock bound to that
        /// path) and clears the path, because WPF rejects having both DisplayMemberPath and an
        /// ItemTemplate set. It returns early when there is no path, or when the caller already
        /// supplied a template or template selector, so it never replaces a caller's template.
        /// </summary>
        private static void UseDisplayMemberTemplate(ComboBox comboBox)
        {
            var path = comboBox.DisplayMemberPath;
            if (string.IsNullOrEmpty(path) || comboBox.ItemTemplate != null || comboBox.ItemTemplateSelector != null)
                return;

            var textBlock = new FrameworkElementFactory(typeof(TextBlock));
            textBlock.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));

            // The path is cleared before the template is set; in the reverse order both would be
            // set at once and the ItemTemplate assignment would throw.
            comboBox.DisplayMemberPath = string.Empty;
            comboBox.ItemTemplate = new DataTemplate { VisualTree = textBlock };
        }

        /// <summary>
        /// Restyles a ComboBox with a flat rounded toggle and a popup list, plus an item container
        /// style with hover and selected tints. The display-path conversion runs now and again on
        /// Loaded, which catches a DisplayMemberPath assigned after styling. Null is ignored, and
        /// if the template XAML fails to parse, the item style is still applied.
        /// </summary>
        public static void StyleComboBoxModern(ComboBox comboBox, double height = 32)
        {
            if (comboBox == null) return;
            UseDisplayMemberTemplate(comboBox);

            // Loaded can fire each time the box re-enters the visual tree, and every call to this
            // method adds another handler. The early return in UseDisplayMemberTemplate makes
            // repeat runs do nothing once the path has been converted.
            comboBox.Loaded += (s, e) => UseDisplayMemberTemplate(comboBox);

            comboBox.Height = height;
            comboBox.FontSize = 13;
            comboBox.Foreground = TextPrimaryBrush;
            comboBox.VerticalContentAlignment = VerticalAlignment.Center;

            // The ToggleButton shows SelectionBoxItem through SelectionBoxItemTemplate, and its
            // IsChecked is two-way bound to IsDropDownOpen: pressing it (ClickMode Press) opens
            // the popup, and closing the popup unchecks it. PART_Popup is the name the ComboBox
            // looks up for its drop-down. StaysOpen False closes the popup on a click outside it.
            var xaml = @"
<ControlTemplate TargetType=""ComboBox""
                 xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <Grid>
        <!-- Main button -->
        <ToggleButton Name=""ToggleButton""
                      Grid.Column=""0""
                      Foreground=""{TemplateBinding Foreground}""
                      Background=""#F0F2F6""
                      BorderThickness=""1""
                      BorderBrush=""#E6EAF2""
                      Padding=""8,4,8,4""
                      HorizontalContentAlignment=""Left""
                      Content=""{TemplateBinding SelectionBoxItem}""
                      ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                      IsChecked=""{Binding Path=IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}""
                      ClickMode=""Press"">
            <ToggleButton.Template>
                <ControlTemplate TargetType=""ToggleButton"">
                    <Border Name=""Border""
                            Background=""{TemplateBinding Background}""
                            BorderBrush=""{TemplateBinding BorderBrush}""
                            BorderThickness=""{TemplateBinding BorderThickness}""
                            CornerRadius=""6""
                            SnapsToDevicePixels=""True"">
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width=""*""/>
                                <ColumnDefinition Width=""Auto""/>
                            </Grid.ColumnDefinitions>
                            <ContentPresenter Grid.Column=""0""
                                            Content=""{TemplateBinding Content}""
                                            ContentTemplate=""{TemplateBinding ContentTemplate}""
                                            Margin=""{TemplateBinding Padding}"" VerticalAlignment=""Center""/>
                            <Path Grid.Column=""1"" x:Name=""Arrow"" Data=""M 0 0 L 4 4 L 8 0 Z""
                                  Fill=""#13264B""
                                  Margin=""0,0,8,0""
                                  HorizontalAlignment=""Right""
                                  VerticalAlignment=""Center""/>
                        </Grid>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""Border"" Property=""Background"" Value=""#E5E9F2""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </ToggleButton.Template>
        </ToggleButton>

        <!-- Dropdown list -->
        <Popup Name=""PART_Popup""
               Placement=""Bottom""
               IsOpen=""{TemplateBinding IsDropDownOpen}""
               AllowsTransparency=""True""
               StaysOpen=""False""
               PopupAnimation=""Fade"">
            <Border Background=""White"" BorderBrush=""#E6EAF2"" BorderThickness=""1"" CornerRadius=""6"" Padding=""0"">
                <Border.Effect>
                    <DropShadowEffect Color=""Black"" BlurRadius=""10"" ShadowDepth=""2"" Opacity=""0.2"" Direction=""270""/>
                </Border.Effect>
                <ScrollViewer VerticalScrollBarVisibility=""Auto"" Padding=""4"">
                                        <ItemsPresenter Margin=""{TemplateBinding Padding}""
                                                                        KeyboardNavigation.DirectionalNavigation=""Contained""/>
                </ScrollViewer>
            </Border>
        </Popup>
    </Grid>
</ControlTemplate>";

            // A parse failure is swallowed; the box keeps its earlier template and still gets the
            // item style below.
            try
            {
                comboBox.Template = (ControlTemplate)XamlReader.Parse(xaml);
            }
            catch (Exception) { }

            // Style triggers without a TargetName set the item's own Background. The selected
            // trigger is added after hover, so a selected item under the mouse keeps the selected
            // tint. Both tints also appear as keys in BimAccentMap.
            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextPrimaryBrush));
            itemStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
            itemStyle.Setters.Add(new Setter(Control.CursorProperty, Cursors.Hand));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            var hover = new Trigger { Property = ComboBoxItem.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(232, 239, 255))));
            itemStyle.Triggers.Add(hover);
            var selected = new Trigger { Property = ComboBoxItem.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(210, 225, 255))));
            selected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            itemStyle.Triggers.Add(selected);

            comboBox.ItemContainerStyle = itemStyle;
        }

        /// <summary>
        /// Gives a TextBox a rounded Border template whose Background, BorderBrush, BorderThickness
        /// and Effect come from the TextBox through TemplateBinding, so callers color it by setting
        /// those properties. The text host is named PART_ContentHost, the part TextBox uses for its
        /// editing surface. Hover and focus swap the border brush through triggers; focus also
        /// thickens it to 2 and, being listed last, wins when both apply.
        /// </summary>
        public static void StyleTextBoxRounded(TextBox textBox, double height = 32)
        {
            if (textBox == null) return;

            textBox.Height = height;
            textBox.FontSize = 13;
            textBox.Foreground = TextPrimaryBrush;
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            // Padding is zeroed because the template applies its own fixed 8,4,8,4 margin around
            // the text host and does not bind Padding.
            textBox.Padding = new Thickness(0);

            var xaml = @"
<ControlTemplate TargetType=""TextBox"" 
                 xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <Border x:Name=""border"" 
            Background=""{TemplateBinding Background}""
            BorderBrush=""{TemplateBinding BorderBrush}""
            BorderThickness=""{TemplateBinding BorderThickness}""
            CornerRadius=""6""
            Effect=""{TemplateBinding Effect}"">
        <ScrollViewer Margin=""8,4,8,4"" x:Name=""PART_ContentHost""
                      VerticalScrollBarVisibility=""{TemplateBinding VerticalScrollBarVisibility}""
                      HorizontalScrollBarVisibility=""{TemplateBinding HorizontalScrollBarVisibility}""/>
    </Border>
    <ControlTemplate.Triggers>
        <Trigger Property=""IsMouseOver"" Value=""True"">
            <Setter Property=""BorderBrush"" Value=""#1D3A73"" TargetName=""border""/>
        </Trigger>
        <Trigger Property=""IsFocused"" Value=""True"">
            <Setter Property=""BorderBrush"" Value=""#EB1E28"" TargetName=""border""/>
            <Setter Property=""BorderThickness"" Value=""2"" TargetName=""border""/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";

            try
            {
                // A parse failure is swallowed and the TextBox keeps its previous template.
                textBox.Template = (ControlTemplate)XamlReader.Parse(xaml);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sets only text properties and the cursor; the stock radio template stays.
        /// </summary>
        public static void StyleRadioButton(RadioButton rb)
        {
            if (rb == null) return;
            rb.Foreground = TextPrimaryBrush;
            rb.FontSize = 13;
            rb.VerticalContentAlignment = VerticalAlignment.Center;
            rb.Cursor = System.Windows.Input.Cursors.Hand;
        }

        /// <summary>
        /// Sets the initial check state and swaps in the shared template from SegmentTabTemplate.
        /// </summary>
        public static void StyleSegmentedRadioButton(RadioButton radioButton, CornerRadius cornerRadius, bool isSelectedDefault = false)
        {
            if (radioButton == null) return;

            radioButton.IsChecked = isSelectedDefault;
            radioButton.Cursor = System.Windows.Input.Cursors.Hand;
            radioButton.Template = SegmentTabTemplate();
        }

        /// <summary>
        /// Cache for the parsed segment template. One ControlTemplate instance is shared by every
        /// radio button styled this way, which WPF supports because each control builds its own
        /// visual tree from the template.
        /// </summary>
        static ControlTemplate s_segmentTab;
        /// <summary>
        /// Parses the XAML on the first successful call and returns the cached template after that.
        /// If parsing throws, the cache stays null, this call returns null, and the next call tries
        /// to parse again.
        /// </summary>
        public static ControlTemplate SegmentTabTemplate()
        {
            if (s_segmentTab != null) return s_segmentTab;

            // Each tab is a rounded Chrome border with content above a 3-px AccentBar row. Where
            // mouse-over and an IsChecked trigger set the same property, the IsChecked trigger
            // comes later in the list and takes effect. The True and False triggers set the same
            // group of properties, so a change in check state always resets background, border,
            // text color and bar opacity together.
            string xaml = @"
<ControlTemplate TargetType=""RadioButton"" 
                 xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <Border x:Name=""Chrome""
            Background=""#FFFFFF""
            BorderBrush=""#E0E4EF""
            BorderThickness=""1""
            CornerRadius=""8""
            Padding=""14,0"">
        <Border.Effect>
            <DropShadowEffect Color=""#13264B"" BlurRadius=""10"" 
                              ShadowDepth=""2"" Opacity=""0.08"" Direction=""90""/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height=""Auto""/>
                <RowDefinition Height=""3""/>
            </Grid.RowDefinitions>
            <ContentPresenter x:Name=""ContentHost""
                              Grid.Row=""0""
                              VerticalAlignment=""Center""
                              HorizontalAlignment=""Center""/>
            <Rectangle x:Name=""AccentBar""
                       Grid.Row=""1""
                       Height=""3""
                       RadiusX=""1.5"" RadiusY=""1.5""
                       Fill=""#EB1E28""
                       VerticalAlignment=""Stretch""
                       Opacity=""0""/>
        </Grid>
    </Border>
    <ControlTemplate.Triggers>
        <Trigger Property=""IsMouseOver"" Value=""True"">
            <Setter TargetName=""Chrome"" Property=""Background"" Value=""#F5F7FB""/>
            <Setter TargetName=""Chrome"" Property=""BorderBrush"" Value=""#C5CCD9""/>
            <Setter TargetName=""ContentHost"" Property=""Opacity"" Value=""0.85""/>
            <Setter TargetName=""AccentBar"" Property=""Opacity"" Value=""0.35""/>
        </Trigger>
        <Trigger Property=""IsChecked"" Value=""True"">
            <Setter TargetName=""Chrome"" Property=""Background"" Value=""#FFF6F6""/>
            <Setter TargetName=""Chrome"" Property=""BorderBrush"" Value=""#EB1E28""/>
            <Setter TargetName=""ContentHost"" Property=""TextElement.Foreground"" Value=""#13264B""/>
            <Setter TargetName=""ContentHost"" Property=""TextElement.FontWeight"" Value=""SemiBold""/>
            <Setter TargetName=""AccentBar"" Property=""Opacity"" Value=""1""/>
            <Setter TargetName=""Chrome"" Property=""Effect"">
                <Setter.Value>
                    <DropShadowEffect Color=""#EB1E28"" BlurRadius=""12"" 
                                      ShadowDepth=""0"" Opacity=""0.25"" Direction=""90""/>
                </Setter.Value>
            </Setter>
        </Trigger>
        <Trigger Property=""IsChecked"" Value=""False"">
            <Setter TargetName=""Chrome"" Property=""Background"" Value=""#FFFFFF""/>
            <Setter TargetName=""Chrome"" Property=""BorderBrush"" Value=""#E0E4EF""/>
            <Setter TargetName=""ContentHost"" Property=""TextElement.Foreground"" Value=""#8A93A6""/>
            <Setter TargetName=""AccentBar"" Property=""Opacity"" Value=""0""/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";

            try
            {
                // Only a successful parse fills the cache.
                s_segmentTab = (ControlTemplate)XamlReader.Parse(xaml);
            }
            catch
            {
               // fallback default control template if parsing fails
            }

            return s_segmentTab;
        }

        /// <summary>
        /// Background rail for a segmented toggle. In CreateSegmentedToggle the tabs are siblings
        /// of this border in the grid, not its children, so this padding does not move them; their
        /// own 3-px margins reproduce the same inset. Null is ignored.
        /// </summary>
        public static void StyleSegmentTrack(Border track, double height = 34)
        {
            if (track == null) return;
            track.Background = new SolidColorBrush(Color.FromRgb(236, 239, 244)); 
            track.BorderBrush = new SolidColorBrush(Color.FromRgb(223, 227, 234));
            track.BorderThickness = new Thickness(1);
            track.CornerRadius = new CornerRadius(10);
            track.Padding = new Thickness(3);
            track.Height = height;
            track.ClipToBounds = false;
        }

        /// <summary>
        /// In voids mode the fill is transparent, so only the stroke from GetPreviewStrokeBrush
        /// shows. Both methods use PrimaryBlue directly, not the Bim-aware AccentColor.
        /// </summary>
        public static Brush GetPreviewFillBrush(bool isVoidsMode)
        {
            if (isVoidsMode)
                return Brushes.Transparent;
            
            return PrimaryBlueBrush;
        }

        public static Brush GetPreviewStrokeBrush()
        {
            return PrimaryBlueBrush;
        }

        /// <summary>
        /// Builds PrimaryBlue with the given alpha: 0.3 gives 255 * 0.3 = 76.5, which the byte cast
        /// truncates to 76. Opacity needs to stay between 0 and 1, because the cast to byte does
        /// not clamp values outside that range.
        /// </summary>
        public static Brush GetGridOverlayBrush(double opacity = 0.3)
        {
            return new SolidColorBrush(Color.FromArgb((byte)(255 * opacity), 
                PrimaryBlue.R, PrimaryBlue.G, PrimaryBlue.B));
        }

        /// <summary>
        /// Two-tab switch in a 34-high grid: the track spans both equal columns behind the tabs,
        /// and radio1 starts checked. When groupName is null, a new GUID becomes the group name, so
        /// this pair forms its own group and does not uncheck radio buttons elsewhere in the same
        /// window.
        /// </summary>
        public static Grid CreateSegmentedToggle(string option1, string option2, 
            out RadioButton radio1, out RadioButton radio2, string groupName = null)
        {
            var grid = new Grid();
            grid.Height = 34;
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // Segment track behind both tabs.
            var track = new Border();
            StyleSegmentTrack(track, 34);
            Grid.SetColumnSpan(track, 2);
            grid.Children.Add(track);

            radio1 = new RadioButton { Content = option1, GroupName = groupName ?? Guid.NewGuid().ToString() };
            // radio2 takes radio1's group name, so at most one of the pair is checked at a time.
            radio2 = new RadioButton { Content = option2, GroupName = radio1.GroupName };

            StyleSegmentedRadioButton(radio1, new CornerRadius(5, 0, 0, 5), true);
            StyleSegmentedRadioButton(radio2, new CornerRadius(0, 5, 5, 0), false);

            // Outer margins of 3 inset the tabs to line up with the track's padding, and zero
            // margins on the inner sides keep the two tabs touching in the middle.
            radio1.Margin = new Thickness(3, 3, 0, 3);
            Grid.SetColumn(radio1, 0);
            grid.Children.Add(radio1);

            radio2.Margin = new Thickness(0, 3, 3, 3);
            Grid.SetColumn(radio2, 1);
            grid.Children.Add(radio2);
            return grid;
        }

        /// <summary>
        /// Outlined button in BimAccent regardless of BimOn. With ghost true, the background and
        /// border width drop away, leaving only colored text. The template binds Background,
        /// BorderBrush, BorderThickness and Padding to the button, so values set here, or later by
        /// a caller, show through.
        /// </summary>
        public static Button CreateSecondaryButton(string text, bool ghost = false)
        {
            var btn = new Button
            {
                Content = text,
                Height = 34,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = ghost ? Brushes.Transparent : CardBackgroundBrush,
                BorderBrush = new SolidColorBrush(PixyStyles.BimAccent),
                BorderThickness = new Thickness(ghost ? 0 : 1),
                Foreground = new SolidColorBrush(PixyStyles.BimAccent)
            };
            // The factory is named "border" so the hover and focus setters can target it.
            var template = new FrameworkElementFactory(typeof(Border), "border");
            template.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            template.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            template.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            template.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            template.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            template.AppendChild(content);

            var tpl = new ControlTemplate(typeof(Button)) { VisualTree = template };

            // Hover fills the Border with BimActiveCardBackground. Keyboard focus widens its edge
            // to 2, which shows even on a ghost button whose own thickness is 0.
            var hover = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(BimActiveCardBackground), "border"));
            tpl.Triggers.Add(hover);

            var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focusTrigger.Setters.Add(new Setter(Border.BorderThicknessProperty,
                new Thickness(2), "border"));
            tpl.Triggers.Add(focusTrigger);

            // With no TargetName, this setter acts on the Button itself, so a disabled button
            // fades to 45% opacity together with its content.
            var pressed = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            tpl.Triggers.Add(pressed);

            btn.Template = tpl;
            return btn;
        }

        /// <summary>
        /// Restyles a DataGrid in one pass: grid colors and sizes, a replacement column header
        /// template, a cell style, grid-scoped implicit styles for TextBlock and TextBox, and the
        /// thin scroll bars. Headers and selection use the Bim colors directly, not through BimOn.
        /// There is no null check, so a null grid throws on the first assignment.
        /// </summary>
        public static void StyleDataGrid(DataGrid grid)
        {
            grid.Background = CardBackgroundBrush;
            grid.Foreground = TextPrimaryBrush;
            grid.BorderThickness = new Thickness(0);
            grid.BorderBrush = CardBorderBrush;
            grid.RowBackground = CardBackgroundBrush;
            grid.AlternatingRowBackground = BackgroundBrush;
            grid.HorizontalGridLinesBrush = CardBorderBrush;
            grid.VerticalGridLinesBrush = CardBorderBrush;
            grid.GridLinesVisibility = DataGridGridLinesVisibility.All;
            grid.RowHeight = 34;
            grid.ColumnHeaderHeight = 36;
            // Only column headers are shown; row headers are hidden.
            grid.HeadersVisibility = DataGridHeadersVisibility.Column;

            // Header background and edge come from this style and reach the template below through
            // TemplateBinding. The 1-px right edge draws the divider between columns.
            var columnHeaderStyle = new Style(typeof(DataGridColumnHeader));
            columnHeaderStyle.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(BimAccent)));
            columnHeaderStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            columnHeaderStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            columnHeaderStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 6, 10, 6)));
            columnHeaderStyle.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush(BimAccentBorder)));
            columnHeaderStyle.Setters.Add(new Setter(Control.BorderThicknessProperty,
                new Thickness(0, 0, 1, 0)));

            // This template replaces the stock header, so it rebuilds what a column header needs:
            // a presenter for the header content, a sort indicator, and the two gripper thumbs
            // added below.
            var headerTemplate = new FrameworkElementFactory(typeof(Grid));
            var headerBorder = new FrameworkElementFactory(typeof(Border));
            headerBorder.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));
            headerBorder.SetValue(Border.BorderBrushProperty,
                new TemplateBindingExtension(Control.BorderBrushProperty));
            headerBorder.SetValue(Border.BorderThicknessProperty,
                new TemplateBindingExtension(Control.BorderThicknessProperty));
            headerBorder.SetValue(Border.PaddingProperty,
                new TemplateBindingExtension(Control.PaddingProperty));

            var headerPanel = new FrameworkElementFactory(typeof(DockPanel));

            // Docked right and added before the content, so the content fills the remaining
            // DockPanel space and the sort glyph sits at the right edge. It is named so the sort
            // triggers can set its text.
            var sortIcon = new FrameworkElementFactory(typeof(TextBlock), "DataGridHeaderSortTextBlock");
            sortIcon.SetValue(DockPanel.DockProperty, Dock.Right);
            sortIcon.SetValue(TextBlock.FontSizeProperty, 9.0);
            sortIcon.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
            sortIcon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            headerPanel.AppendChild(sortIcon);

            var headerContent = new FrameworkElementFactory(typeof(ContentPresenter));
            headerContent.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            headerPanel.AppendChild(headerContent);

            headerBorder.AppendChild(headerPanel);
            headerTemplate.AppendChild(headerBorder);

            // DataGridColumnHeader looks up thumbs named PART_LeftHeaderGripper and
            // PART_RightHeaderGripper to drive column resizing. Seven-pixel transparent thumbs at
            // both edges keep drag-to-resize working with no visible handle.
            foreach (var side in new[] { HorizontalAlignment.Left, HorizontalAlignment.Right })
            {
                var thumb = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Thumb),
                    side == HorizontalAlignment.Left ? "PART_LeftHeaderGripper" : "PART_RightHeaderGripper");
                thumb.SetValue(FrameworkElement.WidthProperty, 7.0);
                thumb.SetValue(FrameworkElement.HorizontalAlignmentProperty, side);
                thumb.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.SizeWE);
                var transparent = new FrameworkElementFactory(typeof(Border));
                transparent.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                thumb.SetValue(Control.TemplateProperty,
                    new ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb)) { VisualTree = transparent });
                headerTemplate.AppendChild(thumb);
            }

            var headerTpl = new ControlTemplate(typeof(DataGridColumnHeader))
            {
                VisualTree = headerTemplate
            };

            // One trigger per direction writes the glyph into the named TextBlock. When
            // SortDirection is null (unsorted), neither trigger fires and the block stays empty.
            foreach (var pair in new[]
            {
                new { dir = System.ComponentModel.ListSortDirection.Ascending, icon = "▲" },
                new { dir = System.ComponentModel.ListSortDirection.Descending, icon = "▼" }
            })
            {
                var t = new Trigger { Property = DataGridColumnHeader.SortDirectionProperty, Value = pair.dir };
                t.Setters.Add(new Setter(TextBlock.TextProperty, pair.icon, "DataGridHeaderSortTextBlock"));
                headerTpl.Triggers.Add(t);
            }

            columnHeaderStyle.Setters.Add(new Setter(Control.TemplateProperty, headerTpl));
            grid.ColumnHeaderStyle = columnHeaderStyle;

            // Cells have no border and no dashed focus rectangle. The 10-px horizontal padding
            // spaces the content from the grid lines.
            var cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 0, 10, 0)));
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextPrimaryBrush));
            cellStyle.Setters.Add(new Setter(Control.FocusVisualStyleProperty, null));
            
            // Selected cells get the BimTintSelected background, and the foreground is pinned to
            // TextPrimary so selected text keeps its color.
            var selectedTrigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(BimTintSelected)));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, TextPrimaryBrush));
            cellStyle.Triggers.Add(selectedTrigger);
            
            // IsKeyboardFocusWithin also covers an editor inside the cell holding focus, so the
            // 1-px BimAccent edge stays visible while a cell is being edited.
            var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focusTrigger.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush(BimAccent)));
            focusTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            cellStyle.Triggers.Add(focusTrigger);
            
            grid.CellStyle = cellStyle;

            // Keyed by type in the grid's resources, this style becomes the implicit TextBlock
            // style within the grid's scope, centering text vertically, adding an 8-px horizontal
            // margin and trimming with an ellipsis.
            var textBlockStyle = new Style(typeof(TextBlock));
            textBlockStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            textBlockStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0)));
            textBlockStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            grid.Resources[typeof(TextBlock)] = textBlockStyle;

            // A throwaway TextBox is styled only to borrow the rounded template that
            // StyleTextBoxRounded parses; the style below then reuses that template for TextBoxes
            // in the grid.
            var textBoxTemplate = new TextBox();
            StyleTextBoxRounded(textBoxTemplate, 30);
            
            var editTextStyle = new Style(typeof(TextBox));
            editTextStyle.Setters.Add(new Setter(Control.TemplateProperty, textBoxTemplate.Template));
            editTextStyle.Setters.Add(new Setter(Control.BackgroundProperty, CardBackgroundBrush));
            editTextStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextPrimaryBrush));
            editTextStyle.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush(BimAccent)));
            editTextStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            editTextStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2)));
            // Implicit style for TextBoxes inside the grid that do not carry a Style of their own,
            // with a 1-px BimAccent border.
            grid.Resources[typeof(TextBox)] = editTextStyle;

            // DataGrid is a Control, so ApplyPixyScrollStyle stores the scroll bar style in the
            // grid's own resources.
            ApplyPixyScrollStyle(grid);
        }

        /// <summary>
        /// Replaces the Expander template with a vertical StackPanel: a full-width header
        /// ToggleButton above a content presenter that stays collapsed until IsExpanded is true.
        /// The toggle's IsChecked is two-way bound to IsExpanded, so clicking the header and
        /// setting IsExpanded in code stay in step. Header and HeaderTemplate pass through as the
        /// toggle's content. There is no null check on expander.
        /// </summary>
        public static void StyleExpander(Expander expander)
        {
            expander.Foreground = TextPrimaryBrush;
            
            var template = new FrameworkElementFactory(typeof(StackPanel));
            
            // Header toggle button spanning the full header width
            var toggleButton = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            toggleButton.SetValue(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            toggleButton.SetValue(System.Windows.Controls.Control.FontWeightProperty, System.Windows.FontWeights.SemiBold);
            toggleButton.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsExpanded")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
                Mode = System.Windows.Data.BindingMode.TwoWay
            });
            toggleButton.SetBinding(System.Windows.Controls.ContentControl.ContentProperty, new System.Windows.Data.Binding("Header")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
            toggleButton.SetBinding(System.Windows.Controls.ContentControl.ContentTemplateProperty, new System.Windows.Data.Binding("HeaderTemplate")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });

            // Named so the hover and focus setters in the toggle template can reach it. It starts
            // transparent, so only hover shows a fill.
            var headerBorder = new FrameworkElementFactory(typeof(Border), "HeaderBorder");
            headerBorder.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            headerBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            headerBorder.SetValue(Border.PaddingProperty, new Thickness(8));

            var headerPanel = new FrameworkElementFactory(typeof(DockPanel));
            
            // The IsChecked trigger below swaps this glyph from right-pointing to down-pointing.
            var toggleIcon = new FrameworkElementFactory(typeof(TextBlock), "ToggleIcon");
            toggleIcon.SetValue(TextBlock.TextProperty, "▸");
            toggleIcon.SetValue(TextBlock.FontSizeProperty, 17.0);
            toggleIcon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            toggleIcon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            headerPanel.AppendChild(toggleIcon);

            // Inside the toggle's template, a ContentPresenter with no explicit content picks up
            // the toggle's Content and ContentTemplate, which are bound to the Expander's Header
            // and HeaderTemplate.
            var headerContent = new FrameworkElementFactory(typeof(ContentPresenter));
            headerContent.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            headerPanel.AppendChild(headerContent);

            headerBorder.AppendChild(headerPanel);
            var toggleTemplate = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton)) { VisualTree = headerBorder };

            // HEADER HOVER & FOCUS HIGHLIGHTS
            var hoverTrigger = new Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(BimActiveCardBackground), "HeaderBorder"));
            toggleTemplate.Triggers.Add(hoverTrigger);

            // Because IsChecked follows IsExpanded, the down-pointing glyph shows exactly while
            // the content is expanded.
            var activeTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
            activeTrigger.Setters.Add(new Setter(TextBlock.TextProperty, "▾", "ToggleIcon"));
            toggleTemplate.Triggers.Add(activeTrigger);

            // Keyboard focus outlines the header in BimAccent at 1 px. Otherwise no thickness is
            // set, so the header has no edge.
            var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty,
                new SolidColorBrush(BimAccent), "HeaderBorder"));
            focusTrigger.Setters.Add(new Setter(Border.BorderThicknessProperty,
                new Thickness(1), "HeaderBorder"));
            toggleTemplate.Triggers.Add(focusTrigger);

            toggleButton.SetValue(Control.TemplateProperty, toggleTemplate);
            template.AppendChild(toggleButton);

            // EXPANDER CONTENT PANEL
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter), "ExpandContentPresenter");
            // ContentSource "Content" binds this presenter to the Expander's Content. It is
            // collapsed by default, and only the IsExpanded trigger makes it visible, with no
            // animation.
            contentPresenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            contentPresenter.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            contentPresenter.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 4, 8, 8));
            template.AppendChild(contentPresenter);

            var expanderTemplate = new ControlTemplate(typeof(Expander))
            {
                VisualTree = template
            };

            // A template trigger on the Expander itself; the setter reaches the presenter by its
            // name.
            var expandedTrigger = new Trigger
            {
                Property = Expander.IsExpandedProperty,
                Value = true
            };
            expandedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "ExpandContentPresenter"));
            expanderTemplate.Triggers.Add(expandedTrigger);

            expander.Template = expanderTemplate;
        }

        /// <summary>
        /// Turns a ListBox into a horizontal row of card-like items. The items panel is a
        /// horizontal StackPanel, vertical scrolling is disabled, and a horizontal scroll bar
        /// appears only when needed. No null check.
        /// </summary>
        public static void StyleCardSelector(ListBox selector)
        {
            selector.Background = Brushes.Transparent;
            selector.BorderThickness = new Thickness(0);
            selector.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,
                System.Windows.Controls.ScrollBarVisibility.Auto);
            selector.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,
                System.Windows.Controls.ScrollBarVisibility.Disabled);

            var itemsPanel = new FrameworkElementFactory(typeof(StackPanel));
            itemsPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            selector.ItemsPanel = new ItemsPanelTemplate(itemsPanel);

            // Item looks are set in a Style whose triggers change Background, BorderBrush and
            // BorderThickness. The Border template reads those values through TemplateBinding, so
            // the triggers show up without naming a template part.
            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 8, 12, 8)));
            itemStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 4)));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, CardBackgroundBrush));
            itemStyle.Setters.Add(new Setter(Control.BorderBrushProperty, CardBorderBrush));
            itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextPrimaryBrush));
            itemStyle.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));

            // The replacement template has only a rounded Border and a ContentPresenter, so the
            // stock selection highlight is gone and selection shows only through the triggers
            // below.
            var itemTemplate = new FrameworkElementFactory(typeof(Border));
            itemTemplate.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            itemTemplate.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));
            itemTemplate.SetValue(Border.BorderBrushProperty,
                new TemplateBindingExtension(Control.BorderBrushProperty));
            itemTemplate.SetValue(Border.BorderThicknessProperty,
                new TemplateBindingExtension(Control.BorderThicknessProperty));
            itemTemplate.SetValue(Border.PaddingProperty,
                new TemplateBindingExtension(Control.PaddingProperty));
            itemTemplate.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            itemStyle.Setters.Add(new Setter(Control.TemplateProperty,
                new ControlTemplate(typeof(ListBoxItem)) { VisualTree = itemTemplate }));

            // Selected items take the Bim active background and a BimAccent edge, the same pairing
            // an active card gets in SetCardActive when BimOn is true.
            var selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(BimActiveCardBackground)));
            selectedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush(BimAccent)));
            itemStyle.Triggers.Add(selectedTrigger);

            // Listed after the selected trigger, but both set the same BorderBrush, so a hovered
            // item that is also selected looks the same either way.
            var hoverTrigger = new Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush(BimAccent)));
            itemStyle.Triggers.Add(hoverTrigger);

            // Focus within the item doubles the edge to 2 px. It sets only thickness, so it
            // combines with the selected and hover colors.
            var focusTrigger = new Trigger { Property = System.Windows.UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focusTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            itemStyle.Triggers.Add(focusTrigger);

            selector.ItemContainerStyle = itemStyle;

            ApplyPixyScrollStyle(selector);
        }

        /// <summary>
        /// Parses a new scroll bar Style on every call. The vertical template is a transparent
        /// 14-wide strip with a 6-px rounded thumb pushed to the right edge, and
        /// IsDirectionReversed puts the minimum at the top. The Orientation trigger swaps in the
        /// horizontal template and resizes the strip to 14 high. Neither template has arrow
        /// buttons. Parse errors are not caught.
        /// </summary>
        public static Style GetPixyScrollBarStyle()
        {
            string xaml = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""ScrollBar"">
    <Setter Property=""Background"" Value=""White""/>
    <Setter Property=""Width"" Value=""14""/>
    <Setter Property=""Template"">
        <Setter.Value>
            <ControlTemplate TargetType=""ScrollBar"">
                <Grid Background=""Transparent"" HorizontalAlignment=""Right"">
                    <Track x:Name=""PART_Track"" IsDirectionReversed=""true"">
                        <Track.Thumb>
                            <Thumb>
                                <Thumb.Template>
                                    <ControlTemplate TargetType=""Thumb"">
                                        <Border Background=""#BFC6D0"" CornerRadius=""4"" Width=""6""
                                                Margin=""0,2,4,2"" HorizontalAlignment=""Right""/>
                                    </ControlTemplate>
                                </Thumb.Template>
                            </Thumb>
                        </Track.Thumb>
                    </Track>
                </Grid>
                <ControlTemplate.Triggers>
                    <Trigger Property=""IsMouseOver"" Value=""true"">
                        <Setter Property=""Opacity"" Value=""1""/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
    <Style.Triggers>
        <Trigger Property=""Orientation"" Value=""Horizontal"">
            <Setter Property=""Width"" Value=""Auto""/>
            <Setter Property=""Height"" Value=""14""/>
            <Setter Property=""Template"">
                <Setter.Value>
                    <ControlTemplate TargetType=""ScrollBar"">
                        <Grid Background=""Transparent"" VerticalAlignment=""Bottom"">
                            <Track x:Name=""PART_Track"">
                                <Track.Thumb>
                                    <Thumb>
                                        <Thumb.Template>
                                            <ControlTemplate TargetType=""Thumb"">
                                                <Border Background=""#BFC6D0"" CornerRadius=""4"" Height=""6""
                                                        Margin=""2,0,2,4"" VerticalAlignment=""Bottom""/>
                                            </ControlTemplate>
                                        </Thumb.Template>
                                    </Thumb>
                                </Track.Thumb>
                            </Track>
                        </Grid>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Trigger>
    </Style.Triggers>
</Style>";
            return (Style)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Forwards to ApplyPixyScrollStyle under the project's other name.
        /// </summary>
        public static void ApplyTortabexScrollStyle(FrameworkElement element) => ApplyPixyScrollStyle(element);

        /// <summary>Sets the Pixy text face on the element; its children inherit it.</summary>
        public static void ApplyFonts(FrameworkElement element)
        {
            if (element == null) return;
            // A new FontFamily is created on each call. As an inherited attached property, it
            // reaches descendants that do not set their own font.
            System.Windows.Documents.TextElement.SetFontFamily(element, new FontFamily("Segoe UI"));
        }

        /// <summary>
        /// Stores a freshly parsed scroll bar style under the ScrollBar type key in the element's
        /// resources, replacing any earlier entry, so it becomes the implicit style for scroll bars
        /// inside that element. Window matches first, and any other Control takes the second
        /// branch. Elements that are not Controls, such as panels, are left unchanged.
        /// </summary>
        public static void ApplyPixyScrollStyle(FrameworkElement element)
        {
            var scrollBarStyle = GetPixyScrollBarStyle();
            
            if (element is System.Windows.Window window)
            {
                // Checking Contains before choosing the indexer or Add avoids the
                // ArgumentException that ResourceDictionary.Add raises for a key that is already
                // present.
                if (window.Resources.Contains(typeof(ScrollBar)))
                    window.Resources[typeof(ScrollBar)] = scrollBarStyle;
                else
                    window.Resources.Add(typeof(ScrollBar), scrollBarStyle);
            }
            else if (element is System.Windows.Controls.Control ctrl)
            {
                if (ctrl.Resources.Contains(typeof(ScrollBar)))
                    ctrl.Resources[typeof(ScrollBar)] = scrollBarStyle;
                else
                    ctrl.Resources.Add(typeof(ScrollBar), scrollBarStyle);
            }
            else if (element is System.Windows.Controls.ScrollViewer sv)
            {
                if (sv.Resources.Contains(typeof(ScrollBar)))
                    sv.Resources[typeof(ScrollBar)] = scrollBarStyle;
                else
                    sv.Resources.Add(typeof(ScrollBar), scrollBarStyle);
            }
        }
    }
}
