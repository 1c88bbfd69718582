/*
 * Turns the window's controls into one text prompt and drives the capture, render and publish
 * steps around it. Each Phrase helper maps a slider value or a list selection to a sentence
 * fragment, and a helper returns null when it has nothing to add. ComposePrompt joins these
 * fragments in a fixed order that depends on the mode (interior, site or exterior). Recompose
 * writes that prompt into the editable prompt box. Capture is requested through a delegate and
 * finished by OnCaptureCompleted or OnCaptureFailed, while rendering runs asynchronously from the
 * chosen pano to a saved HDR and an optional published link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QRCoder;

namespace RevitPano.UI;

/// <summary>
/// The panoramic render window: capture the model, compose the render prompt from the current
/// settings, render it with 360 AI Pro and show the saved HDR here.
/// </summary>
public partial class PanoWindow : Window
{
    /// <summary>
    /// Builds the fog, rain and snow fragment for the active mode and joins the checked effects
    /// with "; ". It returns null when no box is checked, so AppendPhrase adds nothing.
    /// </summary>
    private string WeatherEffectsPhrase()
    {
        var fx = new List<string>();
        bool winter = _season.Selected == SeasonWinter;
        // Interior effects are described as seen through the glass, and site effects as spread
        // over the plot. The final branch covers exterior views.
        if (IsInterior)
        {
            if (_fog.IsChecked == true) fx.Add("gentle ground fog around the base");
            if (_rain.IsChecked == true) fx.Add("rain streaking down the black-out glass");
            if (_snow.IsChecked == true) fx.Add("soft snow drifting past the black-out glass");
        }
        else if (IsSite)
        {
            if (_fog.IsChecked == true) fx.Add("gentle fog drifting across the site");
            if (_rain.IsChecked == true) fx.Add("rain falling over the site");
            if (_snow.IsChecked == true) fx.Add("snow dusting across the site");
        }
        else
        {
            if (_fog.IsChecked == true) fx.Add("gentle fog drifting at street level");
            // Rain text depends first on the winter season, then on night-time, then falls back
            // to wet roads.
            if (_rain.IsChecked == true) fx.Add(winter ? "a gentle light drizzle"
                : IsNightTime ? "withered rain in the dark and wind"
                : "light rain and wet road surfaces");
            if (_snow.IsChecked == true) fx.Add("snow dusting on the ground");
        }
        // For example, an exterior with fog and rain checked in winter gives "gentle fog drifting
        // at street level; a gentle light drizzle".
        return fx.Count > 0 ? string.Join("; ", fx) : null;
    }

    /// <summary>Trees/bushes/flowers/lawn as one scene-placement phrase.</summary>
    private string PlantsPhrase()
    {
        // Density bands are closed at the top: 0 or less means no plants, 25 is still sparse, and
        // 40 falls in the "moderately green" band.
        double green = _green.Value;
        if (green <= 0) return "no trees, bushes or plants in the scene";
        string density = green <= 25 ? "sparse, with only a few trees"
            : green <= 50 ? "moderately green, with a few trees and shrubs"
            : green <= 75 ? "green, with multiple trees and dense shrubs"
            : "lush and heavily planted, with many trees, shrubs and planted areas";
        var sb = new StringBuilder(density);
        // A null theme phrase adds nothing. A non-null one follows the density after a single
        // space.
        if (PlantThemePhrases[_plantTheme.Selected] is { } theme)
            sb.Append(' ').Append(theme);
        // Tree maturity is always appended once the green slider is above zero, even at a maturity
        // of 0, which reads as small young trees.
        sb.Append(_treeMaturity.Value <= 25 ? " — small young trees"
            : _treeMaturity.Value <= 50 ? " — mature grown trees"
            : _treeMaturity.Value <= 75 ? " — large mature established trees"
            : " — very large majestic old-growth trees");
        if (_flowering.Value > 0)
        {
            // A null colour phrase becomes an empty string, so the blossom wording keeps its
            // structure without a colour.
            string color = FlowerColorPhrases[_flowerColor.Selected] ?? "";
            sb.Append(_flowering.Value <= 33 ? " — a few trees and shrubs in flower, with " + color + " blossoms"
                : _flowering.Value <= 66 ? " — some trees and shrubs in flower, with " + color + " blossoms"
                : " — many trees and shrubs in flower, with " + color + " blossoms");
        }
        if (_lawn.Value > 0)
            sb.Append(_lawn.Value <= 33 ? ", with a neat grass lawn nearby"
                : _lawn.Value <= 66 ? ", with a well-kept grass lawn in front"
                : ", with a perfectly manicured grass lawn in front");
        return sb.ToString();
    }

    /// <summary>
    /// Only the single decor slider sets the houseplant amount for interiors. The bands are 0, up
    /// to 33, up to 66, then above.
    /// </summary>
    private static string IndoorPlantsPhrase(double v) => v <= 0
        ? "no plants in the room"
        : v <= 33 ? "a few houseplants in the room"
        : v <= 66 ? "some houseplants and a potted plant in the room"
        : "many plants — a potted plant plus trailing and hanging plants";

    /// <summary>
    /// The location wording follows the mode, and the chosen people kind (empty if null) is placed
    /// right after it. Any value at or below 0 returns "no people", so some people phrase is always
    /// appended.
    /// </summary>
    private string PeoplePhrase(double v)
    {
        string loc = IsInterior ? "indoors as natural staffage, "
            : IsSite ? "on the site as natural staffage, "
            : "outdoors as natural staffage, ";
        string kind = PeopleKindPhrases[_peopleKind.Selected] ?? "";
        return v <= 0 ? "no people" : v <= 25
            ? "a few people " + loc + kind + " (purely a scale cue)"
            : v <= 50 ? "several people " + loc + kind + " (purely a scale cue)"
            : v <= 75 ? "a small group of people " + loc + kind + " (purely a scale cue)"
            : "a busy crowd of people " + loc + kind + " (purely a scale cue)";
    }

    private string CarsPhrase()
    {
        // A _carAmount index of 0 means no cars. Index 1 means one car, index 2 means two or
        // three, and any higher index means several.
        if (_carAmount.Selected == 0) return "no cars in frame";
        // A custom car kind gets a trailing space so it reads "parked <kind> car". Without a
        // custom kind the text stays "parked car".
        string kind = CarKindPhrases[_carStyle.Selected] is { } custom ? custom + " " : "";
        string vehicle = IsSite ? " on the site's streets" : "";
        return _carAmount.Selected switch
        {
            1 => $"one parked {kind}car{vehicle} in view as natural staffage (purely a scale and context cue)",
            2 => $"two or three parked {kind}cars{vehicle} as natural staffage (purely a scale and context cue)",
            _ => $"several parked {kind}cars{vehicle} as natural staffage (purely a scale and context cue)"
        };
    }

    /// <summary>Outdoor street furniture for exterior and site views; null when the slider is at zero.</summary>
    private string StreetFurniturePhrase(double v)
    {
        // Returning null at zero keeps any street-furniture wording out of the prompt.
        if (v <= 0) return null;
        string kind = StreetFurnKindPhrases[_streetFurnKind.Selected] ?? "";
        return v <= 33
            ? "sparse street furnishing — just " + kind + " here and there"
            : v <= 66
                ? "moderate street furnishing — " + kind + " along the street"
                : "plenty of street furnishing — " + kind + " along the street";
    }

    private string FurnishingPhrase(double v)
    {
        // custom kinds ("" keeps the look suite's style)
        string s = FurnKindPhrases[_furnKind.Selected] ?? "";
        return v <= 0
            ? "empty, nearly featureless room with minimal furnishing — a couch maybe, a chair or two (not true-to-life)"
            : v <= 33
                ? $"largely empty room with just a few {s} pieces (not true-to-life)"
                : v <= 66
                    ? $"moderately furnished room with several {s} pieces"
                    : $"heavily furnished room full of {s} furniture (not true-to-life)";
    }

    /// <summary>
    /// The selected entry is returned as stored. A null entry is dropped later by AppendPhrase.
    /// </summary>
    private string LightFixturesPhrase() => LightFixtureKindPhrases[_lightFixtures.Selected];

    /// <summary>
    /// Same 0/33/66 banding as the other interior sliders. At zero it states bare floors and walls
    /// rather than saying nothing.
    /// </summary>
    private static string TextilesPhrase(double v) => v <= 0
        ? "no rugs or textiles — bare floors and bare walls"
        : v <= 33 ? "just a few rugs or textiles here and there"
        : v <= 66 ? "several rugs or textiles across the floor with throws, soft furnishings and some wall fabrics"
        : "abundant rugs and textiles everywhere — luxurious layered carpets, heavy curtains and wall hangings";

    private string ArtworkPhrase(double v)
    {
        // The art style is read only when there is artwork. An unset style gives an empty string
        // inside the sentence.
        if (v <= 0) return "no artworks, paintings or framed prints on the walls";
        string s = ArtStyleKindPhrases[_artStyle.Selected] ?? "";
        return v <= 33
            ? "a few small " + s + " artworks, paintings or framed prints on the walls"
            : v <= 66
                ? "a moderate collection of framed " + s + " paintings or artworks as wall accents"
                : "many " + s + " artworks, paintings and framed prints covering the walls, as a gallery-like collection";
    }

    /// <summary>
    /// Weathering uses 15/45/75 bands instead of thirds, so a value of 50 lands in "weathered and
    /// lived-in". Every band keeps the change within the existing materials.
    /// </summary>
    private static string WeatheringPhrase(double v) => v <= 15
        ? "brand-new pristine only within the existing materials — do not add any new surfaces or pipes"
        : v <= 45
            ? "well maintained, with only normal signs of daily use, within the existing materials"
            : v <= 75
                ? "weathered and lived-in, with normal wear, faded paint and visible patina, within the existing materials"
                : "clearly aged and worn, but only as staining, patina, rust, fading and stronger wear on the existing materials — never rusty or bent pipes or corroded metal";

    /// <summary>
    /// The higher the value, the more freedom is given. Even the top band limits changes to the
    /// materials the user named in the override boxes.
    /// </summary>
    private static string MaterialOverridePhrase(double v) => v <= 33
        ? "Keep the exact existing materials from the rendering unchanged — do not alter any surface."
        : v <= 66
            ? "Keep the existing materials from the rendering solid and close; make only very limited changes, never pipes, railings, handrails or any metal."
            : "Change only the materials I named; keep my exact wording and every other surface identical to the rendering — never alter materials I didn't name.";

    private string GeometryPhrase(double v)
    {
        // The site check comes first, so a site view gets cutout wording whether it is a still or
        // a panorama.
        if (IsSite)
            return v <= 33
                ? "Keep the site cutouts exactly as they are — the model geometry as found."
                : v <= 66
                    ? "Keep the site cutouts exactly where they are."
                    : "Keep the site cutout silhouettes locked.";
        // The protected subject is furniture or the room opening indoors, and building proportions
        // outdoors.
        string sub = IsInterior ? "furniture or the room opening" : "the proportions of the building";
        // The still and panorama wordings differ only in the two lower bands. Above 66 both return
        // the same locked-layout sentence.
        if (CurrentIsStill)
            return v <= 33
                ? "Keep the exact existing geometry, closely following all discernible edges, and never change " + sub
                : v <= 66
                    ? "Try to keep all present geometry, closely following all discernible edges, and keep " + sub
                    : "Keep the exact layout locked, with every material and structure inside it flexible.";
        return v <= 33
            ? "Keep the exact existing geometry and " + sub + ", closely following all discernible edges and structure."
            : v <= 66
                ? "Try to keep all present geometry and " + sub + ", closely following all discernible edges and material lines."
                : "Keep the exact layout locked, with every material and structure inside it flexible.";
    }

    private void Recompose()
    {
        // The prompt is left untouched while updates are suppressed, while the user edits it by
        // hand, and before the prompt box exists. A manual edit therefore survives changes to
        // other controls.
        if (_suppress || _manualEdit?.IsChecked == true || _finalPrompt == null) return;
        // The fixed scene text "the captured scene" is used here. The scene wording only shows
        // when no preset matches.
        _finalPrompt.Text = ComposePrompt("the captured scene");
    }

    private string FallbackScene()
    {
        // Site mode wins over still and panorama. Otherwise a still gets "still view" wording and
        // a panorama is named as 360° equirectangular.
        if (IsSite) return "An aerial view of the site model and its plot.";
        if (CurrentIsStill)
            return IsInterior ? "A still view of the interior room." : "A still view of the building exterior.";
        return IsInterior
            ? "A 360° equirectangular panorama of the interior room."
            : "A 360° equirectangular panorama of the building exterior.";
    }

    /// <summary>
    /// Fragment order is fixed: default context, scene or preset, style, lighting, season, weather,
    /// mode-specific settings, plants, furnishing or street items, people, weathering, materials,
    /// exclusions, geometry, then the closing context line.
    /// </summary>
    private string ComposePrompt(string agentScene)
    {
        var sb = new StringBuilder();
        // the default context leads the prompt and closes it
        bool contextFirst = !IsInterior && (IsSite ? _siteContext.Selected == 0 : _context.Selected == 0);
        if (contextFirst)
        {
            sb.Append(IsSite ? SiteContextPhrases[0] : ContextPhrases[0]);
            sb.Append(". ");
        }
        // The preset card whose definition name matches _selectedPresetName supplies its PresetDna
        // text in place of agentScene.
        var preset = _presetCards.FirstOrDefault(p => p.Def?.name == _selectedPresetName).Def;
        if (preset != null) sb.Append(PresetDna(preset));
        else sb.Append(agentScene);
        // With a preset, style index 0 adds no style, so the preset's own description stands.
        // Without a preset, a style is always named, including entry 0.
        if (preset == null || _style.Selected != 0)
            sb.Append(" Style: ").Append(StylePhrases[_style.Selected]);
        sb.Append(". ");

        if (IsInterior)
        {
            // Interior lighting reads as daylight with clouds "outside", while site lighting is
            // framed as "over the site". Each mode then adds its own artificial-light fragment.
            sb.Append($"{InteriorDaylightPhrase(_time.Value)}, {CloudPhrase(_clouds.Value)} outside.");
            AppendPhrase(sb, InteriorArtificialLightPhrase(_artLight.Value));
        }
        else if (IsSite)
        {
            sb.Append(TimePhrase(_time.Value) + ", " + CloudPhrase(_clouds.Value) + " over the site.");
            AppendPhrase(sb, SiteArtificialLightPhrase(_artLight.Value));
        }
        else
        {
            sb.Append($"{TimePhrase(_time.Value)}, {CloudPhrase(_clouds.Value)}.");
            AppendPhrase(sb, ExteriorArtificialLightPhrase(_artLight.Value));
        }

        // Season index 0 adds nothing. Indoors the season is framed as seen through the windows.
        if (_season.Selected > 0)
            AppendPhrase(sb, IsInterior
                ? "through the windows, " + SeasonPhrases[_season.Selected]
                : SeasonPhrases[_season.Selected]);
        AppendPhrase(sb, WeatherEffectsPhrase());

        if (IsInterior)
        {
            if (_intStyle.Selected > 0) AppendPhrase(sb, IntStylePhrases[_intStyle.Selected]);
            if (_windowView.Selected > 0) AppendPhrase(sb, WindowViewPhrases[_windowView.Selected]);
        }
        else if (IsSite)
        {
            // The context fragment is added here only when it did not already open the prompt, so
            // it never appears twice.
            if (!contextFirst) AppendPhrase(sb, SiteContextPhrases[_siteContext.Selected]);
        }
        else
        {
            if (!contextFirst) AppendPhrase(sb, ContextPhrases[_context.Selected]);
            if (_ground.Selected > 0) AppendPhrase(sb, GroundPhrases[_ground.Selected]);
        }

        // Interiors use the decor slider for houseplants, while exterior and site views use the
        // full outdoor planting phrase.
        AppendPhrase(sb, IsInterior ? IndoorPlantsPhrase(_decor.Value) : PlantsPhrase());
        if (IsInterior)
        {
            AppendPhrase(sb, FurnishingPhrase(_furnishing.Value));
            AppendPhrase(sb, LightFixturesPhrase());
            AppendPhrase(sb, TextilesPhrase(_textiles.Value));
            AppendPhrase(sb, ArtworkPhrase(_artwork.Value));
        }
        else
        {
            AppendPhrase(sb, CarsPhrase());
            AppendPhrase(sb, StreetFurniturePhrase(_streetFurniture.Value));
        }
        // People are added in every mode. Weathering is added only to exterior and site prompts.
        AppendPhrase(sb, PeoplePhrase(_people.Value));
        if (!IsInterior)
            AppendPhrase(sb, WeatheringPhrase(_weathering.Value));

        // Only non-blank override boxes count, each given as "name: trimmed text".
        var overrides = _materials.Where(m => !string.IsNullOrWhiteSpace(m.box.Text))
            .Select(m => m.name + ": " + m.box.Text.Trim()).ToList();
        // Clay style skips both the named material changes and the material-freedom sentence, so a
        // clay render gets no material wording.
        if (overrides.Count > 0 && _style.Selected != StyleClay)
            sb.Append($" Change these materials: {string.Join("; ", overrides)}.");
        if (_style.Selected != StyleClay)
            AppendPhrase(sb, MaterialOverridePhrase(_materialOv.Value));

        // Trimmed exclusions are written into the prompt here and are also sent separately as the
        // negative text in StartRender.
        var negative = _negative.Text.Trim();
        if (negative.Length > 0)
            sb.Append($" Do not include: {negative}.");
        sb.Append(GeometryPhrase(_geometryOv.Value));
        if (contextFirst)
            sb.Append(" Keep the surroundings plain and unobtrusive.");
        return sb.ToString();
    }

    private static void AppendPhrase(StringBuilder sb, string phrase)
    {
        // Null and empty fragments are skipped, so optional helpers can return null. Each added
        // fragment is preceded by one space.
        if (!string.IsNullOrEmpty(phrase)) sb.Append(' ').Append(phrase);
    }

    /// <summary>
    /// Capture and render both show _busy, so this reports true during either of them.
    /// </summary>
    public bool IsBusy => _busy.Visibility == Visibility.Visible;

    /// <summary>A live preview image was written: load it into the 640-px preview unless a
    /// capture or render is running.</summary>
    public void OnLivePreviewUpdated(string path)
    {
        if (IsBusy) return;   // a running capture or render owns the preview
        // A failed load leaves the previous image and keeps the hint visible. The hint is
        // collapsed only after a successful load.
        try { _preview.Source = LoadBitmapNoCache(path, 640); }
        catch (Exception) { return; }
        _previewHint.Visibility = Visibility.Collapsed;
    }

    // ---- capture
    private void StartCapture(CaptureKind kind)
    {
        // Both capture buttons stay disabled until OnCaptureCompleted or OnCaptureFailed enables
        // them again.
        _captureBtn.IsEnabled = _captureStillBtn.IsEnabled = false;
        SetStatus(kind == CaptureKind.Snapshot ? "Drawing the model window…" : "Rendering the scene — this takes a while…", false);
        _busy.Visibility = Visibility.Visible;
        // The capture runs elsewhere through this delegate. Its result comes back only through the
        // two callbacks below.
        _requestCapture(kind);
    }

    public void OnCaptureCompleted(string panoPath, string bimFacts, IList<string> materialNames)
    {
        _captureBtn.IsEnabled = _captureStillBtn.IsEnabled = true;
        _busy.Visibility = Visibility.Collapsed;
        // The BIM facts and material list are stored before Recompose, so the rebuilt prompt
        // matches the new capture's materials.
        _bimFacts = bimFacts;
        SetMaterials(materialNames);
        ShowImage(panoPath);
        RefreshThumbnails();
        Recompose();
        SetStatus("Captured " + Path.GetFileName(panoPath) + " — fill in the fields, then Render.", false);
    }

    public void OnCaptureFailed(string message)
    {
        _captureBtn.IsEnabled = _captureStillBtn.IsEnabled = true;
        _busy.Visibility = Visibility.Collapsed;
        SetStatus("Capture failed: " + message, true);
    }

    // ---- render (async end to end)
    private async void StartRender()
    {
        _busy.Visibility = Visibility.Visible;
        SetStatus($"Sending to Cloudflare — rendering for about {WorkerConfig.EstimatedRenderSeconds} seconds…", false);
        try
        {
            // A pano selected in the capture list, whose path is held in the Border's Tag, takes
            // priority. Otherwise the latest captured pano is used.
            string panoPath = _captureBox.SelectedItem is Border panoItem
                ? panoItem.Tag as string
                : null;
            panoPath ??= PanoCapturer.Explorer.LatestPano;
            // File.Exists returns false for a null path, so having no selection and no latest pano
            // both end here with a message.
            if (!File.Exists(panoPath)) throw new Exception("Select a captured pano first.");

            // The remote render runs as a delegate given to _squareBox.EnqueueAsync. The
            // delegate's PNG bytes become png and are also written to _squarePng.
            var png = await _squareBox.EnqueueAsync(async () =>
            {
                // Each progress part name maps to a status line, and unknown parts map to null. A
                // missing timing value is shown as 0 seconds.
                WorkerClient.ProgressCallback progress = (part, seconds) => SetStatus(part switch
                {
                    "pano" => "Converted the pano for 360 AI Pro.",
                    "render" => $"360 AI Pro is rendering — usually under {WorkerConfig.EstimatedRenderSeconds} seconds.",
                    "timing" => $"360 AI Pro took {(int)Math.Round(seconds ?? 0)} seconds.",
                    "download" => "Downloaded the square image. Clearing the current remote job for the next render.",
                    "cleanup" => "Cleaned up the current remote job.",
                    "cleanupError" => "Remote job cleanup needs attention — the next Render will still proceed.",
                    "reuse" => "Reusing the downloaded square image for converter and model-prompt tuning.",
                    _ => null
                }, false);
                var bytes = await _worker.RenderAsync(panoPath, _finalPrompt.Text,
                    negative: _negative.Text, onProgress: progress);
                File.WriteAllBytes(_squarePng, bytes);
                return bytes;
            });
            SetStatus("Converting to a true 360°…", false);
            // Conversion to HDR is started on a thread-pool thread. The result is written under
            // the source pano's file name without its extension.
            var hdr = await Task.Run(() => _worker.ConvertAsync(png));
            var file = _worker.WriteHdrResult(hdr, Path.GetFileNameWithoutExtension(panoPath));
            await PublishAndViewAsync(file);
            SetStatus("Done — " + Path.GetFileName(file) + ".", false);
        }
        catch (WorkerException ex)
        {
            MessageBox.Show(this, ex.Message, "360 AI Pro error", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("Render failed.", true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Pano workflow", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("Render failed.", true);
        }
        finally { _busy.Visibility = Visibility.Collapsed; }
    }

    private async Task PublishAndViewAsync(string panoPath)
    {
        // The result is shown locally before publishing, so a failed or disabled publish still
        // leaves it on screen.
        ShowImage(panoPath);
        try
        {
            // The setting has three states. False skips publishing, null publishes without copying
            // the link, and true publishes and also copies the link to the clipboard.
            var on = WorkerConfig.ReadLocalSettings().PublishPanosToCloud;
            if (on is false) return;
            var job = await _worker.PublishAsync(panoPath);
            // The share link is built from the worker URL, the published job's id and an escaped
            // secret query value.
            var url = WorkerConfig.WorkerUrl + $"/p/{job.Id}?secret={Uri.EscapeDataString(WorkerConfig.Secret)}";
            // The link is kept in the share button's Tag and the button is enabled for later use.
            _shareBtn.Tag = url;
            _shareBtn.IsEnabled = true;
            if (on is true) Clipboard.SetText(url);
            OpenInBrowser(url);
        }
        catch (Exception) { /* publishing is best-effort */ }
    }

    private static void OpenInBrowser(string url)
    {
        // Shell execution lets the operating system open the URL in the default handler. Any
        // failure is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    // ---- presets
    private void SavePreset()
    {
        // A blank or cancelled name saves nothing.
        var name = PromptForName();
        if (string.IsNullOrWhiteSpace(name)) return;
        // Captures every control's current value, including ones unused by the current mode, so
        // switching mode after loading keeps those settings.
        var data = new PresetData
        {
            Mode = _mode.Selected, PresetName = _selectedPresetName, Time = _time.Value,
            Clouds = _clouds.Value, Season = _season.Selected, Style = _style.Selected,
            People = _people.Value, Fog = _fog.IsChecked == true, Rain = _rain.IsChecked == true,
            Snow = _snow.IsChecked == true, Context = _context.Selected, Ground = _ground.Selected,
            SiteContext = _siteContext.Selected,
            Green = _green.Value, PlantTheme = _plantTheme.Selected,
            TreeMaturity = _treeMaturity.Value, Flowering = _flowering.Value, FlowerColor = _flowerColor.Selected,
            Lawn = _lawn.Value, CarAmount = _carAmount.Selected, CarStyle = _carStyle.Selected,
            PeopleKind = _peopleKind.Selected, StreetFurnKind = _streetFurnKind.Selected,
            FurnKind = _furnKind.Selected, LightFixtures = _lightFixtures.Selected,
            Textiles = _textiles.Value, Artwork = _artwork.Value, ArtStyle = _artStyle.Selected,
            StreetFurniture = _streetFurniture.Value,
            Weathering = _weathering.Value, IntStyle = _intStyle.Selected,
            Furnishing = _furnishing.Value, Decor = _decor.Value, ArtLight = _artLight.Value,
            Warmth = _warmth.Selected, WindowView = _windowView.Selected,
            MaterialOv = _materialOv.Value, GeometryOv = _geometryOv.Value, Negative = _negative.Text,
            MaterialOverrides = _materials.Where(m => !string.IsNullOrWhiteSpace(m.box.Text))
                .ToDictionary(m => m.name, m => m.box.Text.Trim())
        };
        Directory.CreateDirectory(PresetDir);
        // The name is sanitized for use as a file name. Saving under an existing name overwrites
        // that preset file.
        var path = Path.Combine(PresetDir, PanoWorkflow.Sanitize(name) + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        RefreshPresetList();
        // The list is refreshed first so the new preset's entry exists before it is selected by
        // its file name.
        _presetList.SelectedItem = Path.GetFileNameWithoutExtension(path);
        SetStatus("Saved preset “" + name + "”.", false);
    }
}
