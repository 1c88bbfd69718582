/*
 * Builds and drives the compact pattern chooser of the pattern window, along with its motion
 * layer, material button, settings restore and page navigation. The chip from BuildPatternPicker
 * opens a popup grid built on first open from _patternTypeCb's items. Clicking a tile sets the
 * combo's SelectedItem, so the combo's own selection path does the real update, and
 * UpdateCompactFamily then syncs the chip, tab visibility and tile borders. ApplyPatternMotion
 * runs once to attach presses, fades, spinners and status tints, inside one catch so an exception
 * there isn't propagated. Page methods push AI suggestion and explorer pages onto a shared
 * PixyPageHost; a panel snapshot taken before the AI page starts lets KeepUserSettings reapply it
 * later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PetCompanion;
using PetCompanion.Core.Ai;
using PetCompanion.Wpf;

namespace Tortabex {
    public partial class PatternUI : Window {
        /// <summary>
        /// Syncs the compact controls to SelectedPatternName. Fade and Random tabs show for non-lab
        /// patterns only. Driver needs a lab pattern and a visible driver card, and Options needs a
        /// lab pattern that isn't custom. Open hides only for a custom pattern when
        /// CustomDef.NativeLines is set. Example: a lab custom pattern with NativeLines true and
        /// the driver card collapsed shows none of these five tabs.
        /// </summary>
        private void UpdateCompactFamily()
        {
            // Returns before the compact tabs exist, so calls made while the window is still being
            // built do nothing, including the tile highlighting below.
            if (_patternTabs == null) return;
            string name = SelectedPatternName;
            bool isLab = IsLabType(name);
            _patternTabs.SetVisible(_tabFade, !isLab);
            _patternTabs.SetVisible(_tabRandom, !isLab);
            _patternTabs.SetVisible(_tabDriver, isLab && _labDriverCard?.Visibility == Visibility.Visible);
            _patternTabs.SetVisible(_tabOptions, isLab && !IsCustomType(name));
            _patternTabs.SetVisible(_tabOpen, !IsCustomType(name) || !CustomDef.NativeLines);
            if (_pickerName != null) _pickerName.Text = name;
            if (_pickerFamily != null) _pickerFamily.Text = isLab ? Loc.Family.LabPattern : Loc.Family.Pattern;
            if (_pickerThumb != null && !string.IsNullOrEmpty(name)) {
                // Rendering errors are swallowed so a pattern that fails to draw doesn't stop the
                // tile updates that follow.
                try { RenderPreviewToExternalCanvas(_pickerThumb, name); } catch { }
            }
            // grid selection — keep every tile's current thumbnail, change only the border
            foreach (var kv in _pickerTiles) {
                // Matched by name, the key OpenPatternPicker stores tiles under. The selected tile
                // gets a 2px primary border and every other tile is reset to 1px, which clears any
                // previous selection.
                bool sel = kv.Key == name;
                kv.Value.BorderBrush = sel ? PixyStyles.PrimaryBlueBrush : PixyStyles.CardBorderBrush;
                kv.Value.BorderThickness = new Thickness(sel ? 2 : 1);
            }
        }

        // Collapsed form of the left panel: the pattern chooser becomes a popup that
        // holds every pattern at once, so the user picks without cycling through a list.
        private FrameworkElement BuildPatternPicker()
        {
            // Live preview of the selected pattern, the same size as a grid tile.
            _pickerThumb = new Canvas { Width = 120, Height = 120, Background = System.Windows.Media.Brushes.White, ClipToBounds = true };
            // Four columns: thumbnail chip, name (takes the remaining width and trims with an
            // ellipsis), family label and chevron.
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The 120x120 preview canvas is scaled down by the Viewbox into a 26x26 chip;
            // UpdateCompactFamily renders into this same _pickerThumb later.
            var chipThumb = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1), BorderBrush = PixyStyles.CardBorderBrush, ClipToBounds = true,
                Child = new Viewbox { Stretch = Stretch.Uniform, Child = _pickerThumb },
                Margin = new Thickness(0, 0, 8, 0) };
            inner.Children.Add(chipThumb);

            _pickerName = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = PixyStyles.PrimaryBlueBrush, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(_pickerName, 1);
            inner.Children.Add(_pickerName);

            // Unobtrusive family label.
            _pickerFamily = new TextBlock { FontSize = 10.5, Foreground = PixyStyles.TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            Grid.SetColumn(_pickerFamily, 2);
            inner.Children.Add(_pickerFamily);

            var chevron = new TextBlock { Text = Loc.Ui.PatternPickerChevron, FontSize = 12,
                Foreground = PixyStyles.PrimaryBlueBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chevron, 3);
            inner.Children.Add(chevron);

            _pickerButton = new Border {
                Height = 36,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                BorderBrush = PixyStyles.CardBorderBrush,
                Background = System.Windows.Media.Brushes.White,
                Padding = new Thickness(5, 0, 9, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = inner,
                ToolTip = Loc.Tip.PatternPicker
            };
            // Mouse-up anywhere on the border opens the popup, which is only built on its first
            // open.
            _pickerButton.MouseLeftButtonUp += (_, __) => OpenPatternPicker();
            return _pickerButton;
        }

        /// <summary>
        /// Builds the popup on the first call only, then reuses it; the grid is not rebuilt, so it
        /// reflects the combo's items as they were at that first open.
        /// </summary>
        private void OpenPatternPicker()
        {
            if (_pickerPopup == null) {
                var panel = new StackPanel();
                UniformGrid current = null;
                bool? lab = null;
                foreach (var item in _patternTypeCb.Items.OfType<ComboBoxItem>()) {
                    string name = item.Content?.ToString();
                    // Empty names, disabled items and entries that start with three em dashes get
                    // no tile.
                    if (string.IsNullOrEmpty(name) || !item.IsEnabled || name.StartsWith("———", StringComparison.Ordinal)) continue;
                    bool isLab = IsLabType(name);
                    // A header and a new four-column grid start whenever the lab flag differs from
                    // the previous kept item. lab starts null, so the first kept item always opens
                    // a section and current is never null when a tile is added. Interleaved
                    // families make several sections, e.g. normal, lab, normal gives three
                    // headers.
                    if (lab != isLab) {
                        lab = isLab;
                        // Only the first header, added while the panel is still empty, gets no top
                        // margin.
                        panel.Children.Add(new TextBlock { Text = isLab ? Loc.Family.LaboratoryPatterns : Loc.Family.Pattern,
                            FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = PixyStyles.TextSecondaryBrush,
                            Margin = new Thickness(2, panel.Children.Count == 0 ? 0 : 8, 0, 4) });
                        current = new UniformGrid { Columns = 4 };
                        panel.Children.Add(current);
                    }

                    // Each tile carries its own REAL pattern thumbnail — rendered with the
                    // same plotter used on the canvas, so the grid shows the actual pattern
                    // each one is, not a generic icon. White square, pattern fits wholly.
                    var thumb = new Canvas { Width = 120, Height = 120, Background = System.Windows.Media.Brushes.White, ClipToBounds = true };
                    // _labThumbnail is raised only for this render and lowered in finally, so a
                    // failed render doesn't leave it set for later drawing.
                    _labThumbnail = true;
                    try { RenderPreviewToExternalCanvas(thumb, name); } catch { } finally { _labThumbnail = false; }
                    var tileContent = new StackPanel();
                    // Each tile shows the 120px canvas scaled to 58px.
                    tileContent.Children.Add(new Viewbox { Width = 58, Height = 58, Stretch = Stretch.Uniform, Child = thumb });
                    tileContent.Children.Add(new TextBlock { Text = name, FontSize = 10, TextAlignment = TextAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis, Foreground = PixyStyles.TextPrimaryBrush,
                        Margin = new Thickness(0, 2, 0, 0) });

                    var tile = new Border {
                        Margin = new Thickness(2.5), Padding = new Thickness(3), CornerRadius = new CornerRadius(7),
                        BorderThickness = new Thickness(1), BorderBrush = PixyStyles.CardBorderBrush,
                        Background = System.Windows.Media.Brushes.White,
                        Child = tileContent,
                        Cursor = System.Windows.Input.Cursors.Hand, ToolTip = name
                    };
                    // Reads _pickerPopup at click time, when the field has already been assigned
                    // below.
                    tile.MouseLeftButtonUp += (_, __) => {
                        _patternTypeCb.SelectedItem = item;  // same path as the combo → full update
                        _pickerPopup.IsOpen = false;
                    };
                    // Every tile springs on press.
                    PixyMotion.AttachPress(tile, 1.04, 0.96);
                    // Keyed by name: a repeated name overwrites the dictionary entry, so only the
                    // last such tile is highlighted or staggered, though both are shown.
                    _pickerTiles[name] = tile;
                    current.Children.Add(tile);
                }
                var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420, Content = panel };
                PixyStyles.ApplyPixyScrollStyle(scroll);
                // StaysOpen false closes the popup on a click outside it; a tile click closes it
                // explicitly after the pick.
                _pickerPopup = new Popup {
                    PlacementTarget = _pickerButton, Placement = PlacementMode.Bottom,
                    StaysOpen = false, AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.Fade, VerticalOffset = 4,
                    Child = new Border {
                        Width = 316, Background = System.Windows.Media.Brushes.White,
                        BorderBrush = PixyStyles.CardBorderBrush, BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(8),
                        // The shadow needs margin or it is clipped.
                        Margin = new Thickness(0, 0, 10, 10),
                        Child = scroll,
                        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.25 }
                    }
                };
                // The tiles didn't exist during earlier UpdateCompactFamily calls, so the preview
                // and selection border are refreshed now that they do.
                string sel = SelectedPatternName;
                if (!string.IsNullOrEmpty(sel)) UpdatePatternPreview(sel);
                UpdateCompactFamily();
            }
            _pickerPopup.IsOpen = true;
        }

        /// <summary>
        /// Returns a button of the given fixed width whose text is replaced by a brush icon;
        /// clicking opens the material library through OnChooseMaterialClick.
        /// </summary>
        private FrameworkElement BuildMaterialSwatch(double size)
        {
            // A fixed-width material button that shows an icon.
            var btn = PixyStyles.CreateStyledButton(Loc.Family.Empty, false, size, 12);
            btn.Width = size;
            // MinWidth matches Width so the button keeps exactly the requested size.
            btn.MinWidth = btn.Width;
            btn.Padding = new Thickness(0);
            // White material icon at half size.
            btn.Content = PixyIcons.Icon(PixyIcons.Brush, System.Windows.Media.Brushes.White, size * 0.50);
            PixyMotion.ExpandLabel(btn, Loc.Ui.ChooseMaterialFull);
            btn.Click += OnChooseMaterialClick;
            // Watches Content on _materialBtn, so a content assignment such as the one in
            // OnChooseMaterialClick also refreshes that button's tooltip.
            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(System.Windows.Controls.ContentControl.ContentProperty, typeof(System.Windows.Controls.Button))
                ?.AddValueChanged(_materialBtn, (_, __) => RefreshMaterialButton());
            // Run once now so the tooltip matches the current content before any change arrives.
            RefreshMaterialButton();
            return btn;
        }

        // Presentational motion layer, attached once when the window is built.
        private void ApplyPatternMotion()
        {
            // The flag is set before anything is attached, so even a failure part-way stops a
            // second run from adding duplicate handlers; StaggerPicker also checks it.
            if (_motionApplied) return;
            _motionApplied = true;
            try {
                // Only controls in the tree at this moment are reached, since the walk happens
                // once.
                foreach (var b in Descendants<Button>(this))
                { PixyMotion.AttachPress(b, 1.02, 0.97); PixyMotion.AttachRipple(b); }
                // The picker chip is a Border, not a Button, so it is attached separately with a
                // gentler scale.
                if (_pickerButton != null) PixyMotion.AttachPress(_pickerButton, 1.01, 0.985);
                foreach (var cb in Descendants<CheckBox>(this))
                    PixyMotion.AttachSwitchMotion(cb);
                foreach (var sl in Descendants<Slider>(this))
                    PixyMotion.AttachSliderMotion(sl);
                // Mode pills press without growing.
                if (_modeGridElement != null)
                    foreach (var pill in Descendants<RadioButton>(_modeGridElement))
                        PixyMotion.AttachPress(pill, 1.0, 0.96);
                // Compact tabs share one selected indicator that glides between icons.
                if (_patternTabs != null) _patternTabs.Animated = true;
                // Pattern choice pops the preview tile.
                _patternTypeCb.SelectionChanged += (_, __) => {
                    // The preview's parent is treated as its tile; if that parent isn't a
                    // UIElement nothing animates.
                    var tile = _patternPreview?.Parent as UIElement;
                    if (tile != null) PixyMotion.PopIn(tile, 0, 0.96);
                };
                // Options reveal: hosts fade in when they become visible.
                foreach (var item in Descendants<ComboBox>(this))
                    item.DropDownOpened += (_, __) => StaggerPicker();
                // Null hosts are skipped; e.NewValue true means the host just became visible.
                foreach (var host in new FrameworkElement[] { _openAreaBody, _labPanel }) {
                    if (host != null) host.IsVisibleChanged += (s, e) => {
                        if (e.NewValue is bool b && b) PixyMotion.FadeIn((UIElement)s, 4);
                    };
                }
                // Must run only once per window: a second call would wrap the status label again.
                AttachPreviewSpinner();
                WatchText(_livePreviewStatus, false);
                WatchText(_wallStatus, true);
                // Disabling the button counts as generating: the handler passes true when
                // IsEnabled turns false and false when it turns true again.
                if (_generateBtn != null) {
                    // The idle content must be captured before any SetGenerating call replaces it,
                    // since it is what gets restored.
                    _generateIdleContent = _generateBtn.Content;
                    _generateShimmer = PixyMotion.CreateShimmerBar(3);
                    _generateShimmer.Margin = new Thickness(2, 2, 2, 4);
                    _generateShimmer.Visibility = Visibility.Collapsed;
                    // The shimmer is only placed in the layout if _compactBody exists.
                    _compactBody?.Children.Add(_generateShimmer);
                    // The idle content returns whenever the button is enabled again.
                    _generateBtn.IsEnabledChanged += (_, e) => SetGenerating(e.NewValue is bool b && !b);
                }
                // IsCard reads ActualWidth, so only borders already laid out wider than 200
                // qualify when this runs.
                foreach (var border in Descendants<Border>(this).Where(IsCard))
                    AttachCardHover(border);

                // Right-click menu with a reduced-motion switch.
                if (Content is FrameworkElement root) {
                    var motionItem = new MenuItem {
                        Header = Loc.Ui.ReduceMotion,
                        IsCheckable = true,
                        IsChecked = PixyMotion.UserReducedMotion,
                        ToolTip = Loc.Tip.ReduceMotion
                    };
                    // The checked state is written straight to PixyMotion.UserReducedMotion on
                    // every click.
                    motionItem.Click += (_, __) => PixyMotion.UserReducedMotion = motionItem.IsChecked;
                    // Replaces any context menu already set on the root content.
                    root.ContextMenu = new ContextMenu { Items = { motionItem } };
                }
            } catch { /* presentational — never block the tool */ }
        }

        /// <summary>
        /// Swaps the generate button between a spinner row and the saved idle content, and shows
        /// the shimmer only while working. A fresh spinner row is built on every working call.
        /// </summary>
        private void SetGenerating(bool working)
        {
            try {
                if (working) {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                    row.Children.Add(PixyMotion.CreateSpinner(16, System.Windows.Media.Brushes.White));
                    row.Children.Add(new TextBlock { Text = Loc.Ui.PatternLightingCandidates, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                    _generateBtn.Content = row;
                } else {
                    _generateBtn.Content = _generateIdleContent;
                }
                if (_generateShimmer != null) {
                    _generateShimmer.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
                    if (working) PixyMotion.FadeIn(_generateShimmer, 0);
                }
            } catch { }
        }

        // The pattern preview line gains a small "still working" spinner while it
        // is refining, and drops it once the text changes. Implemented by
        // inserting a sibling container around the existing label (XAML untouched),
        // then driving visibility off the label text.
        private void AttachPreviewSpinner()
        {
            if (_livePreviewStatus == null) return;
            // Only a Panel parent can be rewrapped; any other parent leaves the label where it is.
            if (!(LogicalTreeHelper.GetParent(_livePreviewStatus) is Panel host)) return;
            int idx = host.Children.IndexOf(_livePreviewStatus);
            // The label leaves its panel first because an element can have only one logical
            // parent.
            host.Children.Remove(_livePreviewStatus);
            // The wrapper takes over the label's margin and the label's own margin is zeroed, so
            // the row sits where the label did.
            var wrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = _livePreviewStatus.Margin };
            _livePreviewStatus.Margin = new Thickness(0);
            _previewSpinner = PixyMotion.CreateSpinner(11, PixyStyles.PrimaryBlueBrush);
            _previewSpinner.Margin = new Thickness(0, 0, 5, 0);
            _previewSpinner.Visibility = Visibility.Collapsed;
            wrap.Children.Add(_previewSpinner);
            wrap.Children.Add(_livePreviewStatus);
            // Inserted at the label's old index so sibling order is unchanged; Math.Max keeps a -1
            // index from failing.
            host.Children.Insert(Math.Max(0, idx), wrap);
            UpdatePreviewSpinner();
        }

        private void UpdatePreviewSpinner()
        {
            if (_previewSpinner == null) return;
            // Null text counts as empty, so the spinner stays hidden; working means an ordinal
            // prefix match against Loc.Family.Refining.
            bool working = (_livePreviewStatus?.Text ?? Loc.Family.Empty).StartsWith(Loc.Family.Refining, StringComparison.Ordinal);
            _previewSpinner.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        }

        // Picker tiles stagger in as a set.
        private void StaggerPicker()
        {
            // Without the motion layer no tiles animate.
            if (!_motionApplied) return;
            // The delay argument grows by 14 per tile and caps at 320: index 0 gets 0, index 10
            // gets 140, index 23 and later get 320. Any ComboBox drop-down opening triggers this,
            // and it walks whatever tiles have been built so far.
            int i = 0;
            foreach (var t in _pickerTiles.Values)
                PixyMotion.PopIn(t, Math.Min(320, i++ * 14), 0.88);
        }

        // Status text that reports an asynchronous result is watched for changes.
        private void WatchText(TextBlock text, bool result)
        {
            if (text == null) return;
            // Every Text change, whatever the new value, tints the label; result chooses which of
            // TintText's two tints is used.
            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(System.Windows.Controls.TextBlock.TextProperty, typeof(System.Windows.Controls.TextBlock))
                ?.AddValueChanged(text, (_, __) => TintText(text, result));
        }
        /// <summary>
        /// Flashes the foreground: success uses the first tint, otherwise the second. The tint
        /// holds for 1200ms, then fades over 1600ms back to the original colour, ending about 2.8s
        /// after the change, when the original brush object is put back.
        /// </summary>
        private static void TintText(TextBlock text, bool success)
        {
            try {
                // Returns when PixyMotion.Reduced is set, leaving the text colour untouched.
                if (PixyMotion.Reduced) return;
                // Tint the text, fade back to its original colour, then restore the
                // original brush once the animation completes.
                var original = text.Foreground;
                // A non-solid foreground has no Color, so a fixed fallback colour is the fade
                // target; the original brush is still restored at the end.
                var from = (original as SolidColorBrush)?.Color ?? System.Windows.Media.Color.FromRgb(107, 114, 128);
                var tint = success
                    ? System.Windows.Media.Color.FromRgb(46, 160, 90)
                    : System.Windows.Media.Color.FromRgb(235, 30, 40);
                var brush = new System.Windows.Media.SolidColorBrush(tint);
                text.Foreground = brush;
                var fade = new System.Windows.Media.Animation.ColorAnimation(tint, from,
                    new Duration(TimeSpan.FromMilliseconds(1600))) {
                    BeginTime = TimeSpan.FromMilliseconds(1200), EasingFunction = PixyMotion.EaseInOut };
                // Restoring the original brush itself, not a copy of its colour, keeps whatever
                // the label had before the tint.
                fade.Completed += (_, __) => text.Foreground = original;
                brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, fade);
            } catch { }
        }

        // A card is a rounded, bordered, wide border that holds a panel.
        private static bool IsCard(Border b) =>
            b.CornerRadius.TopLeft >= 8 && b.BorderThickness.Left >= 1
            && b.Child is Panel && b.ActualWidth > 200;
        // Hover reveal without adding a border: only the fill moves.
        private static void AttachCardHover(Border card)
        {
            try {
                // The resting colour is read lazily on first hover, after styles have applied. If
                // the background isn't a SolidColorBrush, rest stays empty, the next hover tries
                // again, and leaving does not reset the fill.
                System.Windows.Media.Color? rest = null;
                card.MouseEnter += (_, __) => {
                    if (!rest.HasValue) rest = (card.Background as SolidColorBrush)?.Color;
                    // SetCurrentValue changes the value without replacing the property's existing
                    // value source.
                    card.SetCurrentValue(Border.BackgroundProperty,
                        new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 244, 246)));
                };
                card.MouseLeave += (_, __) => {
                    if (rest.HasValue) card.SetCurrentValue(Border.BackgroundProperty, new SolidColorBrush(rest.Value));
                };
            } catch { }
        }

        /// <summary>Opens the material library picker; the chosen material goes on the material button.</summary>
        private void OnChooseMaterialClick(object sender, RoutedEventArgs e)
        {
            // No document means no picker.
            if (_doc == null) return;
            PixyMaterialLibrary.Pick(this, _doc, _selectedMaterialId, (id, name) =>
            {
                // A null id is stored as InvalidElementId, and that case takes the first branch of
                // the button text.
                _selectedMaterialId = id ?? Autodesk.Revit.DB.ElementId.InvalidElementId;
                if (_materialBtn != null)
                    _materialBtn.Content = _selectedMaterialId == Autodesk.Revit.DB.ElementId.InvalidElementId ? bva.epy.HT() : bva.epy.ado() + name;
            });
        }

        /// <summary>The material button shows the chosen material's name as its tooltip too.</summary>
        private void RefreshMaterialButton()
        {
            // Null content gives a null tooltip.
            if (_materialBtn != null) _materialBtn.ToolTip = _materialBtn.Content?.ToString();
        }

        /// <summary>
        /// Writes a panel snapshot back. With safeOnly, only settings whose control is active now
        /// (shown and enabled) are written, so a restore never reaches a hidden row.
        /// </summary>
        private void Restore(List<KeyValuePair<string, string>> snapshot, bool safeOnly)
        {
            var panel = Tortabex.Pet.ToolSettings.PixyToolSettings.BinderOf(this);
            // A no-op without a settings binder or snapshot.
            if (panel == null || snapshot == null) return;
            // Entries apply in snapshot order and keys missing from the binder's map are skipped.
            // With safeOnly, a binding without an Active check is skipped too, since null never
            // equals true, and Active is called through Safe. Each Set failure is swallowed so the
            // remaining entries still apply.
            foreach (var kv in snapshot)
                if (panel.Map.TryGetValue(kv.Key, out Tortabex.Pet.ToolSettings.SettingBinding b)
                    && (!safeOnly || Safe(() => b.Active?.Invoke() == true)))
                    try { b.Set(kv.Value); } catch { }
        }

        /// <summary>After a page change the 2D preview is drawn again for the current pattern.</summary>
        private void KeepPreviewScene() => UpdatePatternPreview(CurrentPatternTypeName());

        // ---- pages (pattern database + suggestions) ----------------------------

        // Reasserts the user's panel settings after an AI run, unless an AI
        // direction is currently applied.
        internal void KeepUserSettings()
        {
            // Copied to a local so the deferred pass uses this snapshot even if _aiGuard changes
            // before it runs.
            var guard = _aiGuard;
            // Nothing is reasserted without a snapshot, or while _beforeAiDirection marks an
            // applied AI direction.
            if (guard == null || _beforeAiDirection != null) return;
            void Put() => Restore(guard, safeOnly: true);
            Put();
            // Once more after the pending dispatcher work has run.
            Dispatcher.BeginInvoke(new Action(Put), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private FrameworkElement BuildPages(FrameworkElement home)
        {
            // The home element becomes the root page of the host.
            _pages = new PixyPageHost(this, home, PixyLocalizer.T(Loc.Tool.PixyName), new[] { "🔧" });
            PixyBusy.OwnBusy(this);  // show Pix's own busy indicator, not Revit's hourglass
            // Every navigation redraws the 2D preview through KeepPreviewScene.
            _pages.Navigated += _ => KeepPreviewScene();
            var swatch = _patternPreview;
            // Hooked only when a preview exists; _aiPage may still be null when the callback
            // fires, hence the null check.
            if (swatch != null) PixyTheme.Follow(swatch, () => _aiPage?.Invalidate());
            return _pages;
        }

        private void ShowAiSuggestionsPage()
        {
            // Without a page host nothing happens.
            if (_pages == null) return;
            // If the AI page is already in the stack, navigate back to it instead of pushing a
            // second copy and taking a new snapshot.
            if (_aiPage != null && _pages.IsOpen(_aiPage.Body)) { _pages.BackTo(_aiPage.Body); return; }
            // The snapshot is taken before the page is built and started, so it holds the settings
            // from before the AI run; KeepUserSettings restores from it.
            _aiGuard = SnapshotPanel();
            var page = new AiSuggestionsPage(this);
            _aiPage = page;
            _pages.Push(PixyLocalizer.T(Loc.Ui.AiTitle), page.Body, page.BackToHome, true);
            // Start runs only after the page is pushed onto the host.
            page.Start();
        }
        internal void ShowExplorePage(ExplorerPreset preset, PatternAiDirection direction)
        {
            if (_pages == null) return;
            var header = direction != null ? DirectionHeader(direction) : null;
            ExplorerView view;
            // A constructor failure is reported in a message box and nothing is pushed.
            try { view = new ExplorerView(this, preset, header); }
            catch (Exception ex) { ModernMessageBox.Show(PixyLocalizer.T(Loc.Ui.CouldNotBuildExplorer) + ex.Message, Loc.Ui.BrowseSettings, MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // When the AI page is open, the last Push argument is false; otherwise it is true, the
            // same value the AI page itself is pushed with.
            bool backIsAi = (_aiPage != null && _pages.IsOpen(_aiPage.Body));
            // The direction's name titles the page; without a direction a generic title is used.
            string title = direction != null ? direction.Name : PixyLocalizer.T(Loc.Ui.ExploreCandidates);
            _pages.Push(title, view.Body, view.Gone, !backIsAi);
            view.Start();
        }

        // Header shown above the explorer for an AI direction.
        private FrameworkElement DirectionHeader(PatternAiDirection d)
        {
            var body = PatternPageUi.Card(8);
            var grid = new Grid();
            // Layout: a 64px thumbnail, a 10px gap and the text column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dc = d.Preview;
            // A preview with an error or without Outer is passed as null, so only a usable preview
            // is drawn.
            grid.Children.Add(PatternPageUi.Thumb(dc != null && dc.Error == null && dc.Outer != null ? dc : null, 64, 64, false));
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = d.Name, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = PixyStyles.PrimaryBlueBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            var chips = new WrapPanel();
            chips.Children.Add(PatternPageUi.Chip(Loc.Ui.AiPrefix + PixyLocalizer.T(Loc.Ui.AppliedFromPix), true));
            FrameworkElement restore = null;
            // The restore chip appears only if CanRestoreBeforeAi is true when the header is
            // built; the header isn't rebuilt if that changes.
            if (CanRestoreBeforeAi) {
                restore = PatternPageUi.Chip(Loc.Ui.UiBack + PixyLocalizer.T(Loc.Ui.RestorePrevious), false);
                restore.Cursor   = System.Windows.Input.Cursors.Hand;
                restore.ToolTip  = PixyLocalizer.T(Loc.Ui.RestoreSettingsToolTip);
                PixyMotion.AttachPress(restore, 1.05, 0.95);
                restore.MouseLeftButtonUp += (_, __) => {
                    try { RestoreBeforeAi(); } catch (Exception ex) {
                        // Errors go to the window's error sink when one exists, otherwise to a
                        // message box titled with the direction name.
                        var errors = RevitAppActivation.ErrorSink(this);
                        if (errors == null) ModernMessageBox.Show(PixyLocalizer.T(Loc.Ui.CouldNotRestore) + ex.Message, d.Name, MessageBoxButton.OK, MessageBoxImage.Error);
                        else errors(PixyLocalizer.T(Loc.Ui.CouldNotRestore) + ex.Message);
                    }
                };
                chips.Children.Add(restore);
            }
            text.Children.Add(chips);
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);
            body.Child = grid;
            body.ToolTip = PatternPageUi.Tip(d.Why);
            return body;
        }

        /// <summary>
        /// True whenever AiRoute gives anything but None; the route itself is discarded.
        /// </summary>
        internal static bool LocalAiReady(out SmartPet ai)
            => AiRoute(out ai) != ToolAiRoute.None;
        internal static ToolAiRoute AiRoute(out SmartPet ai, bool projectData = false)
        {
            // Cleared first so ai is assigned on every return path.
            ai = null;
            try {
                // None when structured AI isn't available; any exception below also yields None.
                if (!StructuredAiCompatibility.Available) return ToolAiRoute.None;
                ai = Tortabex.Pet.PixyPetHost.LocalAi;
                // If Route throws, ai may already hold the local AI while None is returned.
                var route = StructuredAiCompatibility.Route(ai, projectData);
                // A ReviewableRenderer route becomes None while the current UTC time is before
                // s_aiRestUntil; every other route passes through unchanged.
                return route == ToolAiRoute.ReviewableRenderer && DateTime.UtcNow < s_aiRestUntil ? ToolAiRoute.None : route;
            } catch { return ToolAiRoute.None; }
        }

    }
}
