/*
 * Builds the open-area settings section and turns its switch, zoning choice and three percentage
 * sliders into PatternOptions values. It also rebuilds the window into a compact layout. The title
 * is hidden and the main columns are removed. Existing controls (preview, live-preview row, mode
 * row, gap row, cage row) are detached and re-parented into a preview lane, and each settings card
 * becomes a page of a PixyIconTabs strip. Order matters: BuildOpenAreaSection must run before
 * ArrangeCompact, which moves _openAreaSectionElement into its card. Each control must be detached
 * before it is re-added, because a WPF element can have only one parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LangAccess = bva.epy;
using Tortabex.Pet;
using Tortabex.Pet.ToolSettings;
using Tortabex.Tools;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tortabex;

public partial class PatternUI : Window
{
    /// <summary>
    /// Text of the selected pattern item. It falls back to LangAccess.cD() when the combo is null,
    /// nothing is selected or the item is not a ComboBoxItem. The two preview helpers compare it
    /// with LangAccess.nJ().
    /// </summary>
    private string SelectedPatternName =>
        (_patternTypeCb?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? LangAccess.cD();

    /// <summary>
    /// Builds a header of caption plus switch, a body that starts collapsed, one zoning dropdown
    /// and three slider rows. All three rows are always created; UpdateOpenAreaRows hides the ones
    /// the selected zoning does not use.
    /// </summary>
    private FrameworkElement BuildOpenAreaSection()
    {
        var body = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

        var header = new Grid();
        // Star column for the caption and an Auto column for the switch, so the switch sits at the
        // right edge.
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });

        header.Children.Add(new TextBlock
        {
            Text = LangAccess.PI(),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = LangAccess.Pi()
        });

        // No content: the caption is the TextBlock in column 0, so the checkbox shows only its
        // switch style.
        _openAreaToggle = new CheckBox
        {
            Content = null,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplySwitchStyle(_openAreaToggle);
        Grid.SetColumn(_openAreaToggle, 1);
        header.Children.Add(_openAreaToggle);

        body.Children.Add(header);

        // Starts collapsed; the UpdateOpenAreaRows call at the end sets the real visibility from
        // the switch.
        _openAreaBody = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed
        };

        _openAreaZonesCb = new ComboBox
        {
            Height = 26,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 4)
        };
        PixyStyles.StyleComboBoxModern(_openAreaZonesCb, 26);
        foreach (var name in PatternOpenArea.Zonings)
            _openAreaZonesCb.Items.Add(name);
        // Defaults to the second zoning. This is set before the SelectionChanged handler is
        // attached, so it does not trigger a preview refresh during construction.
        _openAreaZonesCb.SelectedIndex = 1;
        _openAreaBody.Children.Add(_openAreaZonesCb);

        // Default percentages, one per slider. The initial captions come from ZoneNames[2] and are
        // replaced by UpdateOpenAreaRows to match the selected zoning.
        var defaults = new[] { 15.0, 40.0, 40.0 };
        for (int i = 0; i < 3; i++)
        {
            var label = ZoneNames[2][i];
            var row = PixyStyles.CreateInlineSlider(label, out _openAreaSliders[i], 2, 80, defaults[i], 1, LangAccess.Oo(), true, 52, false);
            _openAreaRows[i] = row;
            // The handler is attached after the row is created with its default value, so building
            // the rows causes no redraws.
            _openAreaSliders[i].ValueChanged += (_, _) => RefreshAfterOpenAreaChange();
            _openAreaBody.Children.Add(row);
        }
        body.Children.Add(_openAreaBody);

        // The switch and zoning handlers update rows first, so visibility and captions are correct
        // before the preview is redrawn.
        _openAreaToggle.Checked += (_, _) => { UpdateOpenAreaRows(); RefreshAfterOpenAreaChange(); };
        _openAreaToggle.Unchecked += (_, _) => { UpdateOpenAreaRows(); RefreshAfterOpenAreaChange(); };
        _openAreaZonesCb.SelectionChanged += (_, _) => { UpdateOpenAreaRows(); RefreshAfterOpenAreaChange(); };
        // Syncs visibility once, because Checked and Unchecked have not fired for the initial
        // unchecked state.
        UpdateOpenAreaRows();

        // Kept so ArrangeCompact can detach this section and place it in the open-area tab card.
        _openAreaSectionElement = body;
        return body;
    }

    /// <summary>
    /// Shows or hides the open-area body to match the toggle and shows one
    /// slider row per zone of the selected zoning, relabelled with its zone name.
    /// </summary>
    private void UpdateOpenAreaRows()
    {
        // Returns when the section has not been built yet.
        if (_openAreaBody == null) return;
        _openAreaBody.Visibility = _openAreaToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Clamps both ends. For example, with three arrays in ZoneNames, SelectedIndex -1 gives
        // ZoneNames[0] and an index of 5 gives ZoneNames[2].
        var idx = Math.Max(0, _openAreaZonesCb.SelectedIndex);
        var names = ZoneNames[Math.Min(idx, ZoneNames.Length - 1)];
        for (int i = 0; i < 3; i++)
        {
            // A zoning with two names shows rows 0 and 1 and collapses row 2. FillOpenAreaOptions
            // still sends all three slider values, including hidden ones.
            _openAreaRows[i].Visibility = i < names.Length ? Visibility.Visible : Visibility.Collapsed;
            if (i < names.Length) RelabelInlineSlider(_openAreaRows[i], names[i]);
        }
    }

    /// <summary>
    /// Sets the caption (the first TextBlock) of an inline slider row;
    /// leaves the value and the slider itself untouched.
    /// </summary>
    private static void RelabelInlineSlider(FrameworkElement row, string label)
    {
        // Rows that are not Panels stay unchanged. The loop stops at the first TextBlock, so later
        // TextBlocks in the row keep their text.
        if (row is not Panel panel) return;
        foreach (var child in panel.Children)
        {
            if (child is TextBlock tb) { tb.Text = label; return; }
        }
    }

    /// <summary>
    /// Redraws the pattern preview after an open-area setting changes.
    /// </summary>
    private void RefreshAfterOpenAreaChange()
    {
        // Redraws with the item's content text; with no selected ComboBoxItem the preview is left
        // as it is.
        var item = _patternTypeCb?.SelectedItem as ComboBoxItem;
        if (item != null)
            UpdatePatternPreview(item.Content.ToString());
    }

    /// <summary>
    /// Sets OpenAreaZoning to null when the switch is missing or off. Otherwise it sets the
    /// selected zoning name, or LangAccess.PJ() when nothing is selected, plus exactly three
    /// targets.
    /// </summary>
    private void FillOpenAreaOptions(PatternOptions options)
    {
        if (_openAreaToggle?.IsChecked != true)
        {
            options.OpenAreaZoning = null;
            return;
        }
        options.OpenAreaZoning = _openAreaZonesCb.SelectedItem as string ?? LangAccess.PJ();
        // % to 0-1 weights
        options.OpenAreaTargets = _openAreaSliders.Select(s => (s?.Value ?? 30.0) / 100.0).ToArray();
    }

    /// <summary>
    /// Preview scale from the scale slider, clamped to 0.1-5. The lab
    /// thumbnail and the nJ pattern use a fixed 2.5.
    /// </summary>
    private double ClassicPreviewScale() =>
        _labThumbnail || SelectedPatternName == LangAccess.nJ()
            ? 2.5
            : System.Math.Max(0.1, System.Math.Min(5, _scaleSlider?.Value ?? 2.5));

    /// <summary>
    /// Preview rotation text from the spacing box. The lab thumbnail and the
    /// nJ pattern use the default text.
    /// </summary>
    private string ClassicPreviewRotationText() =>
        _labThumbnail || SelectedPatternName == LangAccess.nJ()
            ? LangAccess.iI()
            : _spacingTextbox?.Text ?? LangAccess.iI();

    // ---- compact body ----

    /// <summary>Removes an element from its parent panel, decorator or content control.</summary>
    private static void Detach(UIElement e)
    {
        // Null is ignored, so callers can pass optional elements directly.
        if (e == null) return;
        // The logical parent is preferred; the visual parent covers an element that has no logical
        // parent.
        var parentObj = LogicalTreeHelper.GetParent(e) ?? VisualTreeHelper.GetParent(e);
        // Any other parent type is left alone and the element stays attached there. A later Add to
        // a new parent then fails, because WPF allows one parent per element.
        switch (parentObj)
        {
            case Panel p:
                p.Children.Remove(e); break;
            // The reference check makes sure a decorator or content control holding a different
            // child is not cleared.
            case Decorator d when ReferenceEquals(d.Child, e):
                d.Child = null; break;
            case ContentControl cc when ReferenceEquals(cc.Content, e):
                cc.Content = null; break;
        }
    }

    /// <summary>The row Grid a control sits in (a Grid of at most three children), else the control itself.</summary>
    private static FrameworkElement RowOf(FrameworkElement control)
    {
        // Treats a parent Grid with at most three children as a caption/field row. A caption
        // TextBlock plus a ComboBox (two children) returns that Grid; a control in a larger Grid
        // returns itself.
        return LogicalTreeHelper.GetParent(control) is Grid g && g.Children.Count <= 3 ? g : control;
    }

    /// <summary>
    /// Detaches the content and zeroes its margin so it fills the tab page, then wraps it in a new
    /// Border. Null content gives an empty Border.
    /// </summary>
    private static Border Page(UIElement content)
    {
        Detach(content);
        if (content is FrameworkElement fe) fe.Margin = new Thickness(0);
        return new Border { Child = content };
    }

    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = PixyStyles.TextPrimaryBrush,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Needs _patternTypeCb to be non-null, since its SelectionChanged is subscribed without a
    /// guard. The removed mainColumns subtree is where the detached controls below are taken from.
    /// </summary>
    private void ArrangeCompact(Grid mainGrid, UIElement title, UIElement mainColumns)
    {
        if (title != null) title.Visibility = Visibility.Collapsed;
        mainGrid.Children.Remove(mainColumns);

        var body = new StackPanel();
        // The compact body takes grid row 2 of the main grid.
        Grid.SetRow(body, 2);
        mainGrid.Children.Add(body);
        _compactBody = body;

        PixyMotion.AttachWindowMotion(this);

        // ---- preview lane, left ----
        var lane = PixyStyles.CreateCard(8, (Thickness?)null, (Thickness?)null);
        lane.Margin = new Thickness(0, 0, 0, 8);
        lane.Padding = new Thickness(10);
        // Lane columns are a 136-px preview, a 12-px gap and a star column for fields. 136 matches
        // the thumbnail Border and the status MaxWidth below.
        var laneGrid = new Grid();
        laneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(136) });
        laneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        laneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        lane.Child = laneGrid;

        // The preview must leave its old parent before becoming the Viewbox child. The Viewbox
        // scales it uniformly into the 136x136 frame inside its 2-px padding.
        Detach(_patternPreview);
        var previewCol = new StackPanel();
        previewCol.Children.Add(new Border
        {
            Width = 136,
            Height = 136,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = PixyStyles.CardBorderBrush,
            Background = Brushes.White,
            ClipToBounds = true,
            Padding = new Thickness(2),
            Child = new Viewbox { Stretch = Stretch.Uniform, Child = _patternPreview }
        });
        // The live-preview row is optional. When present, its status text is capped at the
        // thumbnail's width and left-aligned under it.
        if (_livePreviewRowElement != null)
        {
            Detach(_livePreviewRowElement);
            _livePreviewRowElement.HorizontalAlignment = HorizontalAlignment.Left;
            _livePreviewRowElement.Margin = new Thickness(0, 6, 0, 0);
            if (_livePreviewStatus != null)
            {
                _livePreviewStatus.MaxWidth = 136;
                _livePreviewStatus.TextAlignment = TextAlignment.Left;
            }
            previewCol.Children.Add(_livePreviewRowElement);
        }
        laneGrid.Children.Add(previewCol);

        // ---- fields, right ----
        var fields = new StackPanel();
        Grid.SetColumn(fields, 2);
        laneGrid.Children.Add(fields);

        fields.Children.Add(new TextBlock
        {
            Text = LangAccess.Pj(),
            FontSize = 11,
            Foreground = PixyStyles.TextSecondaryBrush,
            Margin = new Thickness(0, 0, 0, 3)
        });
        fields.Children.Add(BuildPatternPicker());

        // The picker replaces the pattern-type row.
        var seedHere = RowOf(_patternTypeCb);
        // Collapsed rather than removed, so _patternTypeCb stays in the tree and its
        // SelectionChanged still drives UpdateCompactFamily.
        seedHere.Visibility = Visibility.Collapsed;
        ToolBinder.StillApplies(seedHere);

        // Mode segment row, re-parented into the fields column.
        if (_modeGridElement is Grid mg)
        {
            Detach(mg);
            if (mg.ColumnDefinitions.Count > 0)
                mg.ColumnDefinitions[0].Width = new GridLength(RowCaption);
            var modeCaption = mg.Children.OfType<TextBlock>().FirstOrDefault();
            if (modeCaption != null)
            {
                modeCaption.Text = LangAccess.PK();
                modeCaption.FontSize = 12;
            }
            foreach (var seg in mg.Children.OfType<Border>())
            {
                // NaN width means Auto, so each segment stretches across its column instead of
                // keeping a fixed width.
                seg.Width                = double.NaN;
                seg.HorizontalAlignment  = HorizontalAlignment.Stretch;
                PixyStyles.StyleSegmentTrack(seg, 32);
            }
            mg.Margin = new Thickness(0, 9, 0, 0);
            fields.Children.Add(mg);
        }

        // Gap row: the text box gets an inline hint on its right edge.
        var gapRow = RowOf(_thicknessTextbox);
        Detach(gapRow);
        if (gapRow is Grid gg)
        {
            if (gg.ColumnDefinitions.Count > 0)
                gg.ColumnDefinitions[0].Width = new GridLength(RowCaption);
            gg.Margin = new Thickness(0, 8, 0, 0);

            // The column is read so the wrapper takes the cell the text box held.
            var gapCol = Grid.GetColumn(_thicknessTextbox);
            Detach(_thicknessTextbox);
            // Both children share one cell, so the hint is drawn over the text box's right edge.
            // IsHitTestVisible false lets clicks reach the text box.
            var gapWrap = new Grid();
            _thicknessTextbox.Margin = new Thickness(0);
            _thicknessTextbox.Height = 26;
            _thicknessTextbox.HorizontalAlignment = HorizontalAlignment.Stretch;
            gapWrap.Children.Add(_thicknessTextbox);
            gapWrap.Children.Add(new TextBlock
            {
                Text = LangAccess.Pk(),
                FontSize = 11,
                Foreground = PixyStyles.TextSecondaryBrush,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            });
            Grid.SetColumn(gapWrap, gapCol);
            gg.Children.Add(gapWrap);
            fields.Children.Add(gg);
        }
        if (_thicknessLabel != null)
        {
            _thicknessLabel.Content = LangAccess.Ot();
            _thicknessLabel.FontSize = 12;
            _thicknessLabel.ToolTip = LangAccess.PL();
        }

        // Cage row: caption, toggle, status and button on one line.
        if (_cageRowElement is StackPanel cageElem && _cageToggle != null
            && LogicalTreeHelper.GetParent(_cageToggle) is Grid cageGrid)
        {
            Detach(cageElem);
            cageElem.HorizontalAlignment = HorizontalAlignment.Stretch;
            cageGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            cageGrid.Margin = new Thickness(0, 8, 0, 0);
            // Columns: 0 caption, 1 toggle, 2–3 status (Auto plus star), 4 buttons.
            cageGrid.ColumnDefinitions.Clear();
            cageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RowCaption) });
            cageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Every TextBlock goes to column 0. _cageStatus is handled after this loop, so it ends
            // in column 2 even if it was a TextBlock of this grid.
            foreach (var tb in cageGrid.Children.OfType<TextBlock>())
            {
                Grid.SetColumn(tb, 0);
                tb.Margin = new Thickness(0);
                tb.FontWeight = FontWeights.Normal;
            }
            Grid.SetColumn(_cageToggle, 1);
            // Every button in the grid is placed in column 4.
            foreach (var b in cageGrid.Children.OfType<Button>())
            {
                Grid.SetColumn(b, 4);
                b.Margin = new Thickness(6, 0, 0, 0);
            }
            if (_cageStatus != null)
            {
                Detach(_cageStatus);
                _cageStatus.Margin = new Thickness(6, 0, 0, 0);
                _cageStatus.VerticalAlignment = VerticalAlignment.Center;
                // The status spans the star column and trims with an ellipsis, so long status text
                // shortens instead of pushing the button off the row.
                _cageStatus.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid.SetColumn(_cageStatus, 2);
                Grid.SetColumnSpan(_cageStatus, 2);
                cageGrid.Children.Add(_cageStatus);
            }
            fields.Children.Add(cageElem);
        }

        // The lane comes first in the body; the tab strip and tab host follow it.
        body.Children.Add(lane);

        _preferFamily = new CheckBox
        {
            Content = LangAccess.Pl(),
            Margin = new Thickness(4),
            ToolTip = LangAccess.PM(),
            IsChecked = false
        };

        // The section built by BuildOpenAreaSection is moved into its own card. If that section
        // was never built, the card stays empty.
        if (_openAreaSectionElement != null)
            Detach(_openAreaSectionElement);
        var openAreaCard = PixyStyles.CreateCard(8, (Thickness?)null, (Thickness?)null);
        var openAreaBody = _openAreaSectionElement;
        if (openAreaBody != null) openAreaBody.Margin = new Thickness(0);
        openAreaCard.Child = openAreaBody;

        ArrangeInTwoColumns();

        // One page per card.
        _patternTabs = new PixyIconTabs();
        _tabShape = 0;
        _patternTabs.Add(LangAccess.PE(), LangAccess.Pm(), Page(_patternSettingsCard), null, LangAccess.PN());
        _tabFade = 1;
        _patternTabs.Add(LangAccess.Pn(), LangAccess.PO(), Page(_fadeCardBorder), FadeTabInUse, LangAccess.Po());
        _tabDriver = 2;
        // True only when the selected driver's text differs from LangAccess.ED(). With no
        // selection the fallback is LangAccess.ED(), so the predicate is false.
        _patternTabs.Add(LangAccess.oQ(), LangAccess.PP(), Page(_labDriverCard),
            () => (((_labDriverCb?.SelectedItem as ComboBoxItem)?.Content as string) ?? LangAccess.ED()) != LangAccess.ED(),
            LangAccess.Pp());
        _tabOptions = 3;
        _patternTabs.Add(LangAccess.PQ(), LangAccess.Pq(), Page(_labOptionsCard), null, LangAccess.PR());
        _tabOpen = 4;
        _patternTabs.Add(LangAccess.Pr(), LangAccess.PS(), Page(openAreaCard), OpenAreaTabInUse, LangAccess.PI());
        _tabRandom = 5;
        _patternTabs.Add(LangAccess.Ps(), LangAccess.PT(), Page(_randomCardBorder), RandomTabInUse, LangAccess.Pt());
        body.Children.Add(_patternTabs.Strip);
        _patternTabs.Host.Margin = new Thickness(0, 0, 0, 6);
        body.Children.Add(_patternTabs.Host);

        // Only the pattern settings card gets the narrowed caption/field split.
        NarrowFields(_patternSettingsCard);

        // The handler is attached here, and UpdateCompactFamily then runs once so the initial
        // selection is applied.
        _patternTypeCb.SelectionChanged += (_, _) => { UpdateCompactFamily(); };

        UpdateCompactFamily();

        // Runs the pattern motion once the window has loaded.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            new Action(ApplyPatternMotion),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Turns caption/field rows (a fixed 50-140 caption column and a star field
    /// column) into a 0.9:1 star split and lets the fields in the second column,
    /// and the sliders inside them, stretch to the column's width.
    /// </summary>
    private static void NarrowFields(DependencyObject root)
    {
        // Walks the logical tree; a null root does nothing.
        if (root == null) return;
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject d) continue;
            // Match rule: exactly two columns, a fixed first width from 50 to 140, and a star
            // second. A 100-px caption becomes 0.9* against 1*, about 47% of the row. A 160-px
            // caption is left unchanged.
            if (d is Grid row && row.ColumnDefinitions.Count == 2
                && row.ColumnDefinitions[0].Width.IsAbsolute
                && row.ColumnDefinitions[0].Width.Value is >= 50 and <= 140
                && row.ColumnDefinitions[1].Width.IsStar)
            {
                row.ColumnDefinitions[0].Width = new GridLength(0.9, GridUnitType.Star);
                row.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                foreach (var c in row.Children.OfType<FrameworkElement>()
                                      .Where(e => Grid.GetColumn(e) == 1))
                {
                    // TextBlocks in the field column keep their own alignment and width.
                    if (c is TextBlock) continue;
                    c.HorizontalAlignment = HorizontalAlignment.Stretch;
                    c.Width               = double.NaN;
                    c.MaxWidth            = double.PositiveInfinity;
                    // A slider inside an inline slider row carries its own width.
                    if (c is Grid sliderRow)
                        foreach (var s in sliderRow.Children.OfType<Slider>())
                        {
                            s.Width               = double.NaN;
                            s.HorizontalAlignment = HorizontalAlignment.Stretch;
                        }
                }
                // A matched row is not searched further; only the sliders directly inside its
                // column-1 Grids are changed.
                continue;
            }
            // Non-matching children are searched recursively, so nested rows at any depth are
            // found.
            NarrowFields(d);
        }
    }

    /// <summary>
    /// Pairs panel rows side by side: the fade controls, the soft-edge sliders,
    /// the lab cell/rib boxes and the motif dropdowns.
    /// </summary>
    private void ArrangeInTwoColumns()
    {
        // The fade body is the origin combo's grandparent, that is, the panel holding the combo's
        // row. These pairs call PairRows directly, so their caption columns keep fixed widths.
        if (_fadeOriginCb != null &&
            LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(_fadeOriginCb)) is Panel fadeBody)
        {
            CompactLayout.PairRows(fadeBody, _fadeOriginCb, _fadeIntensitySlider, 12);
            CompactLayout.PairRows(fadeBody, _fadeAngleTextbox, _fadeReverseCheckbox, 12);
        }
        // PairNarrow tolerates nulls. _labMotifRow becomes null when it is not a Panel, and that
        // pair is then skipped.
        PairNarrow(_softEdgesBody, _edgeRoundnessSlider, _edgeSoftnessSlider);
        PairNarrow(_labPanel, _labCellTb, _labRibTb);
        PairNarrow(_labMotifRow as Panel, _labMotifGridCb, _labMotifCb);
    }

    /// <summary>
    /// Pairs two rows side by side and lets the fixed caption columns of the
    /// paired rows size to their content.
    /// </summary>
    private static void PairNarrow(Panel body, DependencyObject left, DependencyObject right)
    {
        // Any missing panel or row control means no pairing is done.
        if (body == null || left == null || right == null) return;
        var row = Tortabex.Tools.CompactLayout.PairRows(body, left, right, 12);
        if (row == null) return;
        // Only inner Grids with at least two columns and a fixed first width are changed; star or
        // Auto captions stay as they are.
        foreach (var col in row.Children.OfType<Grid>())
            if (col.ColumnDefinitions.Count >= 2 && col.ColumnDefinitions[0].Width.IsAbsolute)
                col.ColumnDefinitions[0].Width = GridLength.Auto;
    }
}
