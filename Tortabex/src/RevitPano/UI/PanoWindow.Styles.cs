/*
 * Builds the panel's preset and parameter logic: switching modes and tabs, loading a JSON style
 * library, drawing one clickable card per style, and turning slider values into prompt phrases. A
 * mode change rebuilds the preset grid, which applies the first matching style. Applying a style
 * resets every control to its defaults, then overlays the style's slider values, then re-runs
 * visibility and Recompose. The flags _suppress and _applyingPreset are shared with
 * OnParameterChanged, so programmatic changes never mark a preset as modified. The time, cloud and
 * light helpers map numeric slider values to fixed text bands, where the first matching bound
 * wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace RevitPano.UI;

/// <summary>
/// Non-modal panel for turning the current 3D view into an AI panorama.
/// </summary>
public partial class PanoWindow : Window
{
    // ------------------------------------------------------------------ logic

    private bool IsInterior => _mode.Selected == (int)PanoMode.Interior;
    /// <summary>
    /// Compares the raw selector index with the PanoMode values, so the selector's item order must
    /// match the enum.
    /// </summary>
    private bool IsSite => _mode.Selected == (int)PanoMode.Site;

    /// <summary>
    /// Night runs before 06:30 and from 18:30 onward. It decides whether the artificial-light panel
    /// is shown, and whether the exterior and site light phrases return any text at all.
    /// </summary>
    private bool IsNightTime => _time.Value < 6.5 || _time.Value >= 18.5;

    /// <summary>
    /// True when the file name carries the still-result marker.
    /// </summary>
    private static bool IsStillFile(string path) =>
        Path.GetFileNameWithoutExtension(path).Contains("preview", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// False while nothing is selected, so callers need no separate null check.
    /// </summary>
    private bool CurrentIsStill => _currentPath != null && IsStillFile(_currentPath);

    /// <summary>
    /// The image a render call sends for the current selection: the edit input
    /// derived from the selected file's base name when that file exists,
    /// otherwise the selected file itself.
    /// </summary>
    private string ResolveRenderInput()
    {
        // Returns null when nothing is selected, and the render call then has no input.
        if (_currentPath == null) return null;
        var stem = Path.GetFileNameWithoutExtension(_currentPath);
        // Only the first underscore counts. For "house_v2.png" the stem is "house_v2", cut is 5,
        // and the candidate becomes "house_editinput.png" in the same folder.
        var cut  = stem.IndexOf("_", StringComparison.OrdinalIgnoreCase);
        // A stem with no underscore has no base name to derive from, so the file is sent as it is.
        if (cut < 0) return _currentPath;
        var input = Path.Combine(Path.GetDirectoryName(_currentPath),
            stem.Substring(0, cut) + "_editinput.png");
        // Falls back to the selected file when no edit-input file is on disk.
        return File.Exists(input) ? input : _currentPath;
    }

    /// <summary>
    /// Shows only the page of the selected tab.
    /// </summary>
    private void OnTabChanged()
    {
        // Pages are matched to tabs by index, so _pages must stay in the same order as the tab
        // items.
        for (int i = 0; i < _pages.Length; i++)
            _pages[i].Visibility = i == _tabs.Selected ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------ mode switch

    private void OnModeChanged()
    {
        // Exactly one of the three flags is true for a known mode, so exactly one context panel is
        // shown.
        bool ext  = _mode.Selected == (int)PanoMode.Exterior;
        bool inte = _mode.Selected == (int)PanoMode.Interior;
        bool site = _mode.Selected == (int)PanoMode.Site;

        _ctxExterior.Visibility = ext  ? Visibility.Visible : Visibility.Collapsed;
        _ctxInterior.Visibility = inte ? Visibility.Visible : Visibility.Collapsed;
        _ctxSite.Visibility     = site ? Visibility.Visible : Visibility.Collapsed;

        // Exterior and site share the greenery, exterior-asset and weathering panels; only
        // interior swaps them for the decor and interior-asset panels.
        _greenPanel.Visibility   = inte ? Visibility.Collapsed : Visibility.Visible;
        _decorPanel.Visibility   = inte ? Visibility.Visible : Visibility.Collapsed;
        _assetsExterior.Visibility = inte ? Visibility.Collapsed : Visibility.Visible;
        _assetsInterior.Visibility = inte ? Visibility.Visible : Visibility.Collapsed;
        _weatheringPanel.Visibility = inte ? Visibility.Collapsed : Visibility.Visible;

        // Rebuilding the grid also applies the first style of the new scope, which resets every
        // parameter. Switching mode therefore discards manual tuning, and the later visibility and
        // compose calls then run on the fresh values.
        RefreshPresetGrid();
        UpdateConditionalVisibility();
        Recompose();
    }

    /// <summary>Rare parameters appear only when relevant.</summary>
    private void UpdateConditionalVisibility()
    {
        // By day the exterior and site light phrases return null, so the slider is hidden there;
        // interior always uses it.
        _artLightPanel.Visibility = IsInterior || IsNightTime ? Visibility.Visible : Visibility.Collapsed;

        bool winter = _season.Selected == SeasonWinter;
        _snow.Visibility = winter ? Visibility.Visible : Visibility.Collapsed;
        // Unchecks snow when it is hidden, so a checkbox the user can no longer see never stays
        // checked.
        if (!winter && _snow.IsChecked == true) _snow.IsChecked = false;
    }

    // -------------------------------------------------- composition & presets

    private void OnParameterChanged()
    {
        // Manual edit of a single parameter makes the preset "modified".
        if (!_suppress && !_applyingPreset && _selectedPresetName != null && !_presetModified)
        {
            // Only the first manual edit after a preset flips the flag and redraws the cards;
            // later edits skip the redraw. Edits made while _suppress or _applyingPreset is set
            // never count.
            _presetModified = true;
            UpdatePresetCardVisuals();
        }
        Recompose();
    }

    private void LoadStyleLibrary()
    {
        // Read through Tortabex.PixyAssets rather than File, so both the existence check and the
        // read go through that same helper.
        var path = Path.Combine(AssetsDir, "style-library.json");
        if (!Tortabex.PixyAssets.Exists(path))
        {
            _styleLibraryError = "style-library.json missing — presets unavailable.";
            return;
        }
        try
        {
            // A null or style-less file leaves _styleLibrary as it was, and only sets the error
            // text.
            var file = JsonSerializer.Deserialize<StyleLibraryFile>(Tortabex.PixyAssets.ReadAllText(path));
            // Any parse or read failure is caught below and recorded as text; the error shows in
            // the preset grid later instead of being thrown.
            if (file?.styles != null && file.styles.Count > 0) _styleLibrary = file.styles;
            else _styleLibraryError = "style-library.json has no styles.";
        }
        catch (Exception ex)
        {
            _styleLibraryError = "style-library.json failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Any unlisted mode value falls back to "ext", matching the default arm used by
    /// PreviewPathFor.
    /// </summary>
    private string ScopeForMode() => _mode.Selected switch
    {
        (int)PanoMode.Interior => "int",
        (int)PanoMode.Site => "site",
        _ => "ext"
    };

    /// <summary>Lower-case slug of a style name: every non-alphanumeric
    /// character becomes a single dash.</summary>
    private static string Slug(string name)
    {
        // char.IsLetterOrDigit also accepts non-ASCII letters, so accented letters stay in the
        // slug.
        var sb = new StringBuilder();
        foreach (var c in name.ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : '-');
        // Runs of dashes are collapsed and the edges trimmed: "Nordic Light & Wood" gives
        // "nordic-light---wood", and then "nordic-light-wood".
        var slug = sb.ToString();
        while (slug.Contains("--")) slug = slug.Replace("--", "-");
        return slug.Trim('-');
    }

    /// <summary>The bundled preview image for a style, or null when none exists.</summary>
    private string PreviewPathFor(StyleDef style)
    {
        // Scopes starting with "site" use the site prefix and "int" uses the interior prefix.
        // Every other scope, including "any", looks for an "ext_" preview.
        var scope = style.scope.StartsWith("site") ? "site" : style.scope == "int" ? "int" : "ext";
        // assets/previews/{scope}_{slug}.jpg
        var path = Path.Combine(AssetsDir, "previews", scope + "_" + Slug(style.name) + ".jpg");
        // A null result means the card gets a text thumbnail and no hover preview.
        return Tortabex.PixyAssets.Exists(path) ? path : null;
    }

    private void RefreshPresetGrid()
    {
        // Cards are rebuilt from scratch, so _presetCards and the grid children always hold the
        // same set of cards.
        _presetGrid.Children.Clear();
        _presetCards.Clear();

        var scope = ScopeForMode();
        // Styles scoped "any" appear in every mode; other styles need an exact scope match.
        var styles = _styleLibrary.Where(s => s.scope == "any" || s.scope == scope).ToList();

        // The "none" card is always first and always present, even when the library failed to
        // load.
        AddPresetCard(null, null); // none — keep current settings
        foreach (var style in styles) AddPresetCard(style, PreviewPathFor(style));

        // With no matching styles, the grid shows the load error if there is one, otherwise a
        // plain "No presets for …" note.
        if (styles.Count == 0)
            _presetGrid.Children.Add(new TextBlock
            {
                Text = _styleLibraryError ?? ("No presets for " + scope + "."),
                Foreground = FgDim, FontSize = 11, TextWrapping = TextWrapping.Wrap
            });

        // With no styles, first is null, so ApplyStylePreset(null) just resets every parameter to
        // its defaults.
        var first = styles.FirstOrDefault();
        ApplyStylePreset(first);
    }

    private void AddPresetCard(StyleDef style, string previewPath)
    {
        // The same fallback label is used in UpdatePresetCardVisuals, which rebuilds the caption
        // text from it.
        var label = style?.name ?? "none — keep current settings";

        FrameworkElement thumb = null;
        if (previewPath != null)
        {
            try
            {
                // LoadBitmap is called while the card is built, so a failed load falls into the
                // catch below.
                thumb = new Border
                {
                    Height = 62, CornerRadius = new CornerRadius(4),
                    Child = new System.Windows.Controls.Image
                    {
                        Source = LoadBitmap(previewPath, 260), Stretch = Stretch.UniformToFill
                    },
                    ClipToBounds = true
                };
            }
            catch { previewPath = null; }
        }
        // A failed thumbnail leaves previewPath null, so the card falls back to text and gets no
        // hover handlers.
        if (thumb == null)
        {
            thumb = new TextBlock
            {
                Text = style == null ? "original view" : label,
                Foreground = FgDim, FontSize = 10, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, Height = 62, Padding = new Thickness(4, 12, 4, 4)
            };
        }

        var capt = new TextBlock
        {
            Text = label, Foreground = FgDim, FontSize = 9.5, TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 0)
        };
        var panel = new StackPanel();
        panel.Children.Add(thumb);
        panel.Children.Add(capt);

        var card = new Border
        {
            Child = panel, Background = FieldBg, BorderThickness = new Thickness(2),
            BorderBrush = FieldBorder, CornerRadius = new CornerRadius(6),
            Margin = new Thickness(3), Padding = new Thickness(2), Cursor = Cursors.Hand,
            ToolTip = style == null ? "clear preset (all parameters at defaults)" : label
        };
        // The lambda captures this card's style; the "none" card passes null and so clears the
        // preset.
        card.MouseLeftButtonUp += (s, e) => ApplyStylePreset(style);

        // Hover shows the finished sample render for this style.
        if (previewPath != null)
        {
            // A local copy is captured so the hover lambdas keep the path that was checked above.
            var hoverPath = previewPath;
            card.MouseEnter += (s, e) => SetPreview(LoadBitmap(hoverPath));
            card.MouseLeave += (s, e) => SetPreview(_current);
        }

        // The caption is kept with the card so that UpdatePresetCardVisuals can add the "*" marker
        // later.
        _presetCards.Add((card, capt, style));
        _presetGrid.Children.Add(card);
    }

    private void ApplyStylePreset(StyleDef style)
    {
        // Set for the whole apply, so that control changes raised by the reset and the slider
        // overlay are not counted as manual edits.
        _applyingPreset = true;
        _selectedPresetName = style?.name;
        _presetModified = false;

        // The reset comes first, so any parameter the style leaves out keeps its default value
        // rather than a value from the previous preset.
        ResetParametersToDefaults();
        if (style != null) _presetLockedView.Text = PresetDna(style);
        else _presetLockedView.Text = "Select a preset to preview its DNA here.";

        // The style's sliders are applied after the reset, so they override the defaults.
        if (style != null) ApplyPresetSliders(style.sliders);
        UpdatePresetCardVisuals();

        // Cleared before Recompose, so the composed prompt reflects the finished state.
        _applyingPreset = false;
        UpdateConditionalVisibility();
        Recompose();

        SetStatus(style == null ? "Ready for next composition." : "Preset: " + style.name + " — now tune any lever.", false);
    }

    private void UpdatePresetCardVisuals()
    {
        // Selection is matched by name, so styles with the same name would all be highlighted; the
        // null "none" card matches when no preset is selected.
        foreach (var (card, cap, style) in _presetCards)
        {
            bool selected = style?.name == _selectedPresetName;
            card.BorderBrush = selected ? Accent : FieldBorder;
            var baseName = style?.name ?? "none — keep current settings";
            // The "*" marks a selected preset that has been changed by hand since it was applied.
            cap.Text = selected && _presetModified ? baseName + "*" : baseName;
            cap.Foreground = selected ? Fg : FgDim;
        }
    }

    /// <summary>
    /// The "locked" creative intent of the preset — the lines of its prompt,
    /// leaving out the "- " list lines and the GUIDELINE lines.
    /// </summary>
    private static string PresetDna(StyleDef style)
    {
        // Line endings are normalised first, so the split works for both CRLF and LF prompts.
        var lines = style.prompt.Replace("\r\n", "\n").Split('\n')
            .Where(line =>
            {
                // Leading whitespace is ignored, so indented "- " list lines and GUIDELINE lines
                // are also dropped.
                var t = line.TrimStart();
                return !t.StartsWith("- ", StringComparison.OrdinalIgnoreCase) &&
                       !t.StartsWith("GUIDELINE", StringComparison.OrdinalIgnoreCase);
            });
        return string.Join("\n", lines);
    }

    private void ResetParametersToDefaults()
    {
        // Every assignment below stays under _suppress, so none of them marks the preset as
        // modified.
        _suppress = true;
        _time.Value = 12;
        _clouds.Value = 15;
        _season.Select(0);
        _artLight.Value = 30;
        _warmth.Select(1);
        _fog.IsChecked = false;
        _rain.IsChecked = false;
        _snow.IsChecked = false;

        _context.Select(0);
        _ground.Select(0);
        _siteContext.Select(0);

        _intStyle.Select(0);
        _windowView.Select(0);
        _green.Value = 20;
        _plantTheme.Select(0);
        _treeMaturity.Value = 50;
        _flowering.Value = 0;
        _flowerColor.Select(0);

        _lawn.Value = 0;

        _decor.Value = 30;
        _carAmount.Select(0);
        _carStyle.Select(0);
        _peopleKind.Select(0);
        _streetFurniture.Value = 0;
        _streetFurnKind.Select(0);
        _people.Value = 0;
        _furnishing.Value = 40;
        _furnKind.Select(0);
        _lightFixtures.Select(0);
        _textiles.Value = 30;
        _artwork.Value = 30;
        _artStyle.Select(0);

        _style.Select(0);
        _materialOv.Value = 50;
        _geometryOv.Value = 0;
        _weathering.Value = 10;

        // Cleared only after every control holds its default.
        _suppress = false;
    }

    /// <summary>Keys match the sliders json key pattern.</summary>
    private void ApplyPresetSliders(Dictionary<string, double> sliders)
    {
        // A style with no sliders block keeps all the defaults set by the reset.
        if (sliders == null) return;
        _suppress = true;
        // Unknown keys match no case and are ignored; if a key repeats, the last value wins.
        foreach (var (key, value) in sliders)
        {
            switch (key)
            {
                case "time": _time.Value = Math.Clamp(value, 0, 24); break;
                case "clouds": _clouds.Value = Math.Clamp(value, 0, 100); break;
                // Selector values are cast with truncation, so 2.7 selects index 2; numeric
                // sliders are clamped to their range instead.
                case "warmth": _warmth.Select((int)value); break;
                case "season": _season.Select((int)value); break;
                case "fog": _fog.IsChecked = value > 0.5; break;
                case "art_light": _artLight.Value = Math.Clamp(value, 0, 100); break;
                // context and site_context are shifted by one, so a json value of 0 selects index
                // 1; index 0 of those two selectors is never chosen by a preset.
                case "context": _context.Select((int)value + 1); break;
                case "ground": _ground.Select((int)value); break;
                case "site_context": _siteContext.Select((int)value + 1); break;
                case "int_style": _intStyle.Select((int)value); break;
                case "window_view": _windowView.Select((int)value); break;
                case "rain": _rain.IsChecked = value > 0.5; break;
                case "green": _green.Value = Math.Clamp(value, 0, 100); break;
                case "plant_theme": _plantTheme.Select((int)value); break;
                case "tree_maturity": _treeMaturity.Value = Math.Clamp(value, 0, 100); break;
                case "flowering": _flowering.Value = Math.Clamp(value, 0, 100); break;
                case "flower_color": _flowerColor.Select((int)value); break;
                case "lawn": _lawn.Value = Math.Clamp(value, 0, 100); break;
                case "decor": _decor.Value = Math.Clamp(value, 0, 100); break;
                case "car_amount": _carAmount.Select((int)value); break;
                case "car_style": _carStyle.Select((int)value); break;
                case "people_kind": _peopleKind.Select((int)value); break;
                case "street_furniture": _streetFurniture.Value = Math.Clamp(value, 0, 100); break;
                case "street_furniture_kind": _streetFurnKind.Select((int)value); break;
                case "people": _people.Value = Math.Clamp(value, 0, 100); break;
                case "furnishing": _furnishing.Value = Math.Clamp(value, 0, 100); break;
                case "furnishing_kind": _furnKind.Select((int)value); break;
                case "light_fixtures": _lightFixtures.Select((int)value); break;
                case "textiles": _textiles.Value = Math.Clamp(value, 0, 100); break;
                case "artwork": _artwork.Value = Math.Clamp(value, 0, 100); break;
                case "art_style": _artStyle.Select((int)value); break;
                case "snow": _snow.IsChecked = value > 0.5; break;
                case "style": _style.Select((int)value); break;
                case "material_overrender": _materialOv.Value = Math.Clamp(value, 0, 100); break;
                case "geometry_overrender": _geometryOv.Value = Math.Clamp(value, 0, 100); break;
                case "weathering": _weathering.Value = Math.Clamp(value, 0, 100); break;
            }
        }
        _suppress = false;
    }

    // ---------------------------------------------------------- time helpers

    private static string FormatHour(double h)
    {
        // 7.99 gives hh 7, and the minutes come from the fraction, not from rounding the hour.
        int hh = (int)h;                  // truncate, not round
        int mm = (int)Math.Round((h - hh) * 60);
        // Rounding can reach 60: 7.995 gives mm 60, which becomes 08:00, and 23.999 wraps to
        // 00:00.
        if (mm == 60) { hh = (hh + 1) % 24; mm = 0; }
        return $"{hh:00}:{mm:00}";
    }

    /// <summary>
    /// Arms are checked in order and each bound is exclusive, so 18.5 falls in "evening twilight"
    /// and 21 or more falls in "late night".
    /// </summary>
    private static string TimeBandName(double h) => h switch
    {
        < 4.5 => "twilight",
        < 6 => "twilight",
        < 7.5 => "early morning",
        < 10 => "morning",
        < 14 => "early afternoon",
        < 16.5 => "afternoon",
        < 18.5 => "late afternoon",
        < 19.5 => "evening twilight",
        < 21 => "night",
        _ => "late night"
    };

    /// <summary>
    /// The bands share their bounds with TimeBandName, so the phrase and the band name for the same
    /// hour come from matching ranges. The text of each band is taken as it stands; hours below 6
    /// map to the night phrases.
    /// </summary>
    private static string TimePhrase(double h) => h switch
    {
        < 4.5 => "deep quiet night with subtle residual artificial illumination",
        < 6 => "night exterior scene with only artificial light sources",
        < 7.5 => "early morning sunlight with long soft shadows and always-on artificial light",
        < 10 => "morning sunlight with soft contact shadows and extended artificial lighting",
        < 14 => "early afternoon sunlight with shortening soft shadows",
        < 16.5 => "warm afternoon sunlight with increasing shadow contrast",
        < 18.5 => "long warm golden-hour light with deepening lamp transition",
        < 19.5 => "early evening twilight with low warm orange sun and emerging lights",
        < 21 => "night exterior scene with only artificial light sources",
        _ => "deep quiet night with subtle residual artificial illumination"
    };

    /// <summary>
    /// The first arm joins both ends of the day, and the second repeats its phrase, so hours below 6
    /// and from 21 onward share the low-light phrase. The bands share their bounds with TimePhrase,
    /// so the interior phrase for an hour matches its band.
    /// </summary>
    private static string InteriorDaylightPhrase(double h) => h switch
    {
        < 4.5 or >= 21 => "low-angle or no direct sunlight with primary artificial lighting",
        < 6 => "low-angle or no direct sunlight with primary artificial lighting",
        < 7.5 => "early morning sunlight with balanced artificial and natural light",
        < 10 => "morning sunlight with extended artificial lighting",
        < 14 => "bright directional sunlight with well-defined window transmission shadows",
        < 16.5 => "early afternoon sunlight with lower angle and natural window shadows",
        < 18.5 => "late afternoon sunlight with increasing lamp contribution",
        < 19.5 => "late afternoon transitional light with stronger artificial contribution",
        _ => "dusk transition with low natural light and primary artificial lighting"
    };

    /// <summary>
    /// The bounds are inclusive upper limits: the default of 15 gives the "few small scattered
    /// cumulus" phrase, and anything above 90 gives full overcast.
    /// </summary>
    private static string CloudPhrase(double v)
    {
        if (v <= 10) return "clear blue sky with minimal cloud cover";
        if (v <= 30) return "clear sky with few small scattered cumulus clouds";
        if (v <= 55) return "partly cloudy sky with moderate scattered cumulus clouds";
        if (v <= 75) return "partially cloudy with larger, denser patchy clouds";
        if (v <= 90) return "mostly overcast sky with continuous heavy cloud cover";
        return "fully overcast sky covered by thick continuous grey cloud";
    }

    private string ExteriorArtificialLightPhrase(double v)
    {
        // Returns null in daytime or when the slider is at 0, so no exterior lighting sentence is
        // produced then.
        if (!IsNightTime || v <= 0) return null;
        // The tone comes from the warmth selector's index into WarmthPhrases, which defaults to
        // index 1 after a reset; the default light level of 30 lands in the first band.
        var tone = WarmthPhrases[_warmth.Selected];
        if (v <= 33) return "Restrained artificial lighting at " + tone + " — minimum safety and wayfinding levels; the facades stay in true darkness apart from the source sourcess";
        if (v <= 66) return "Moderate architectural and path lighting at " + tone + " picking out the facade planes, entries and planting silhouettes where the project model provides them";
        return "Rich architectural and landscape lighting at " + tone + " highlighting facade planes, entries, planting and signature moments where the project model provides them";
    }

    private string SiteArtificialLightPhrase(double v)
    {
        // Uses the same night gate as the exterior phrase, but takes no warmth tone.
        if (!IsNightTime || v <= 0) return null;
        if (v <= 33) return "safety-level street and building lighting, long shadows and calm pools of visibility while preserving a strong night mood";
        if (v <= 66) return "balanced street and building-lighting calibration with convincing shadows, reflections and selective architectural accents";
        return "rich urban lighting calibration with detailed shadows, reflections, architectural accents and visible stadium and atmospheric volume";
    }

    private string InteriorArtificialLightPhrase(double v)
    {
        // Unlike the exterior and site versions this never returns null: interior light text is
        // produced at any hour.
        var tone = WarmthPhrases[_warmth.Selected];
        // At 0 it describes natural light only; values up to 33, up to 66, and above 66 pick
        // rising levels of artificial light.
        if (v <= 0) return "Natural light only: controlled natural lighting with refined window shadows.";
        if (v <= 33) return "Minimal ambient room lighting with low " + tone + "; low-level artificial lighting with calm windows.";
        if (v <= 66) return "Balanced " + tone + " lighting with controlled natural light and level artificial lighting.";
        return "Rich " + tone + " architectural lighting with confident artificial lighting, strong page views and descriptive window shadows.";
    }
}
