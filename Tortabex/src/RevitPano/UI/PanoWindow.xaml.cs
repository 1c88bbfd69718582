/*
 * Handles the window's render command. It checks the current image, loads settings, gets a cloud
 * token and reads the control values on the UI thread. After a spend confirmation it shows a
 * cancellable overlay. On a background task it builds the prompt from one of three sources:
 * manually edited text, the prompt control or a chosen preset. It then passes that prompt to
 * RenderPipeline.Run under a ten-minute token. Options reach the later steps partly through
 * process-wide environment variables. The result is shown once control returns to the UI thread,
 * and a finally block restores the busy state whether the render succeeds, fails or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using DalvaLia.Core;
using RevitPano.Ai;

namespace RevitPano.UI
{
    public partial class PanoWindow : Window
    {
        private async void OnRender(object sender, RoutedEventArgs e)
        {
            // An async void handler can fire again while an earlier render is still awaited;
            // _rendering blocks that until the finally block clears it.
            if (_rendering) return;
            if (_currentPath == null || !File.Exists(_currentPath))
            { SetStatus(bva.epy.bCp(), true); return; }

            // Declared outside the try so the out-of-pixels catch filter can test it.
            Settings? settings = null;
            try
            {
                var provider = AiProvider.OpenRouter;
                settings = Settings.Load();
                settings = DalvaLia.Core.PixyCloudAuth.EnsureToken(settings, new System.Windows.Interop.WindowInteropHelper(this).Handle);
                // A null result from EnsureToken ends the render with a status message. The
                // finally block still runs on this early return.
                if (settings == null)
                {
                    SetStatus(bva.epy.bCQ(), true);
                    return;
                }
                // The render pipeline calls this lazily, reloading settings each time, so a token
                // that expires during a long render can be renewed mid-run; an empty string is
                // passed when renewal fails. The window handle is read here, on the UI thread, as
                // the pipeline calls from its background task.
                var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                var tokenProvider = new Func<string>(() =>
                    DalvaLia.Core.PixyCloudAuth.EnsureToken(Settings.Load(), owner)?.TortabexCloudToken ?? "");

                // ResolveRenderInput may choose another file than the one shown; when it does, the
                // status line names the file actually used.
                var inputPath = ResolveRenderInput() ?? _currentPath;
                if (inputPath != _currentPath)
                    SetStatus(bva.epy.bCq() + Path.GetFileName(inputPath) + bva.epy.bCR(), false);

                // The selected mode name is lowercased and appended to the BIM facts that all
                // prompt branches receive.
                var bimFacts = _bimFacts + bva.epy.bCr() + Modes[_mode.Selected].ToLowerInvariant() + bva.epy.aD();
                var isInterior = IsInterior;
                bool isStill = IsStillFile(inputPath);
                bool manual = _manualEdit.IsChecked == true;
                string? manualPrompt = _finalPrompt.Text;
                string? renameText = _renameBox.Text;
                int sizeIdx = _size.SelectedIndex;
                bool promptAvailable = IsControlAvailable(this, _finalPrompt);
                var selectionWord = FallbackModeWord();
                bool useOnlyAvailable = IsControlAvailable(this, _useOnlyCb);
                bool needsAgent = !manual && _selectedPresetName == null;
                string? fallbackScene = FallbackScene();
                // SetEnvironmentVariable works at process scope, so these values stay set after
                // this render and are seen by later ones.
                Environment.SetEnvironmentVariable(bva.epy.aj(), (string)_size.SelectedItem);
                // Clamps an index of -1 (nothing selected) to 0, so the first model's id and tag
                // are used.
                var idx = Math.Max(0, _aiModel.SelectedIndex);
                string modelId = AiModelIds[idx];
                string modelTag = AiModelTags[idx];
                if (provider == AiProvider.OpenRouter)
                {
                    Environment.SetEnvironmentVariable(bva.epy.bCS(), modelId);
                }
                // Only non-blank boxes become pins, as key, separator and trimmed text; for
                // example, two filled boxes out of three give two entries joined by the list
                // separator.
                var materialPins = _materials.Where(m => !string.IsNullOrWhiteSpace(m.Box.Text))
                    .Select(m => m.Key + bva.epy.bCJ() + m.Box.Text.Trim()).ToList();
                if (materialPins.Count > 0)
                    bimFacts += bva.epy.bCs() + string.Join(bva.epy.Dr(), materialPins);

                // Declining the spend returns before any busy state is set.
                if (!DalvaLia.UI.PixelSpendPrompts.ConfirmSpend(this, bva.epy.bCT(), null, settings)) return;

                _rendering = true; _renderBtn.IsEnabled = false; _busy.Visibility = Visibility.Visible;
                SetStatus(bva.epy.bCt(), false);
                _renderCts?.Dispose();
                // One token source serves as both the ten-minute timeout and the user's cancel;
                // the local copy keeps the background task on this instance even after the field
                // is cleared.
                _renderCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                var timeout = _renderCts;
                // модальный оверлей с кнопкой «Отменить»
                _overlay.Show(bva.epy.bCU(), () =>
                { if (DalvaLia.UI.PixelSpendPrompts.ConfirmCancel(this)) { _overlay.MarkCancelling(); try { _renderCts?.Cancel(); } catch (ObjectDisposedException) { } } });
                string savedPath;
                // Рендер + агент выполняются вне UI-потока.
                savedPath = await Task.Run(() =>
                {
                    string promptText;
                    if (manual)
                    {
                        string resolvedMode, userBrief;
                        // Splits the manual prompt into a resolved mode and the user's brief.
                        DalvaLia.UI.PromptClarify.ApplyResult(Modes[_mode.Selected], manualPrompt,
                            out resolvedMode, out userBrief);
                        var attachedImages = new List<string>();
                        if (!string.IsNullOrWhiteSpace(_imagePath1))
                            attachedImages.Add(_imagePath1);
                        if (!string.IsNullOrWhiteSpace(_imagePath2))
                            attachedImages.Add(_imagePath2);

                        // An aspect tag is computed only for the "other" picture mode, from the
                        // size index and the selected mode; every other mode gets null.
                        bool picturePad = _mode.Selected == DalvaLia.UI.PromptClarify.ModeIndex(DalvaLia.UI.PromptClarify.ModeOther);
                        string aspectTag = picturePad
                            ? SizePicker.AspectTagForWindow(sizeIdx, _mode.Selected)
                            : null;
                        var clarify = DalvaLia.UI.PromptClarify.Build(
                            resolvedMode, userBrief, renameText, bimFacts,
                            attachedImages: attachedImages,
                            useOnlyWritten: bva.epy.bLD().Equals(Environment.GetEnvironmentVariable(bva.epy.bLE()), StringComparison.OrdinalIgnoreCase),
                            picturePad: picturePad,
                            aspectTag: aspectTag);
                        // A prompt judged to carry no usable instruction aborts the render, and
                        // the message quotes the minimum phrase.
                        if (clarify.Level == DalvaLia.UI.PromptClarify.DclNone)
                            throw new Exception(bva.epy.bLF() + DalvaLia.UI.PromptClarify.DclMinPhrase + bva.epy.bLG());
                        promptText = ResolvePrompt(clarify.Prompt, modelTag);
                        Environment.SetEnvironmentVariable(bva.epy.bLH(), resolvedMode);
                        Environment.SetEnvironmentVariable(bva.epy.bLI(), clarify.UseOnlyWritten ? bva.epy.bLJ() : bva.epy.bLK());
                    }
                    else if (true && promptAvailable)
                    {
                        var clarify = DalvaLia.UI.PromptClarify.Build(
                            Modes[_mode.Selected], manualPrompt, renameText, bimFacts, selectionWord,
                            useOnlyWritten: bva.epy.bLL().Equals(Environment.GetEnvironmentVariable(bva.epy.bLM()), StringComparison.OrdinalIgnoreCase));
                        if (clarify.Level == DalvaLia.UI.PromptClarify.DclNone)
                            throw new Exception(bva.epy.bLN() + DalvaLia.UI.PromptClarify.DclMinPhrase + bva.epy.bLO());
                        promptText = ResolvePrompt(clarify.Prompt, modelTag);
                        Environment.SetEnvironmentVariable(bva.epy.bLP(), clarify.UseOnlyWritten ? bva.epy.bLQ() : bva.epy.bLR());
                        Environment.SetEnvironmentVariable(bva.epy.bLS(), fallbackScene ?? bva.epy.bLT());
                    }
                    else if (_selectedPresetName != null && GetPresetPrompts().TryGetValue(_selectedPresetName, out var presetPrompt))
                    {
                        string ctx = bimFacts;
                        if (needsAgent)
                        {
                            var tz = new TimeZoneWindow(settings, inputPath);
                            var guideUrl = Detected.Match(m => m.Value.GuideUrl, () => "");
                            var run = tz.RunWithAgent(modelId, presetPrompt, inputPath, ctx,
                                fallbackRule: null, fallbackScene: fallbackScene, guideNormalsUrl: guideUrl,
                                windowBounds: WindowRelativeBounds(),
                                aiMode: DalvaLia.Core.ModeNameTranslate.ToEnglish(Modes[_mode.Selected]));
                            promptText = ResolvePrompt(run.FinalPrompt, modelTag);
                        }
                        else
                        {
                            promptText = ResolvePrompt(presetPrompt, modelTag);
                        }
                        // Which environment variable is consulted depends on whether the use-only
                        // control is available.
                        var uoo = useOnlyAvailable
                            ? bva.epy.bLU().Equals(Environment.GetEnvironmentVariable(bva.epy.bLV()), StringComparison.OrdinalIgnoreCase)
                            : bva.epy.bLY().Equals(Environment.GetEnvironmentVariable(bva.epy.bLZ()), StringComparison.OrdinalIgnoreCase);
                        var optionParts = new List<string>();
                        if (uoo) optionParts.Add(bva.epy.bMa() + fallbackScene + bva.epy.bMb());
                        var p = LoadMaterialPins();
                        if (p.Count > 0) optionParts.Add(bva.epy.bMc() + string.Join(bva.epy.bMd(), p));
                        // Options are appended only when there is at least one part; otherwise the
                        // prompt is left unchanged.
                        var optionsText = optionParts.Count > 0 ? (bva.epy.bMe() + string.Join(bva.epy.bMf(), optionParts)) : "";
                        promptText += optionsText;

                        // A negative pick records a default name instead of indexing _promptItems.
                        Environment.SetEnvironmentVariable(bva.epy.bMg(), _presetPick >= 0 ? _promptItems[_presetPick].Name : bva.epy.AF());
                    }
                    else
                    {
                        throw new Exception(bva.epy.bMh());
                    }

                    // The key passed here combines input path, prompt, model id and one
                    // environment value. An animation seed is reused only when the input is a
                    // still file.
                    return RenderPipeline.Run(settings, inputPath, promptText, tokenProvider,
                        Settings.BuildKey(inputPath, promptText, modelId, Environment.GetEnvironmentVariable(bva.epy.bMi()) ?? bva.epy.AF()),
                        animSeed: _animSeed, seed: null, reuseAnimSeed: isStill, timeoutToken: timeout.Token);
                });
                // The await resumes on the UI thread, so the window can be updated directly.
                ShowImage(savedPath);
                RefreshThumbnails();
                SetStatus(bva.epy.bCu() + Path.GetFileName(savedPath), false);
            }
            catch (OperationCanceledException)
            {
                // User cancel and the ten-minute timeout both mark _renderCts as cancelled and get
                // the first message; cancellation from anywhere else gets the second.
                SetStatus(_renderCts != null && _renderCts.IsCancellationRequested ? bva.epy.bCv() : bva.epy.bCV(), false);
            }
            catch (DalvaLia.Core.OutOfPixelsException ope) when (settings != null)
            {
                // Закончились пиксели — предлагаем пополнение.
                SetStatus(string.Empty, false);
                // The filter guarantees settings is non-null here, so the top-up window can use
                // it.
                DalvaLia.UI.OutOfPixelsWindow.Show(ope.Message, settings!);
            }
            catch (Exception ex) { SetStatus(bva.epy.bCW() + ex.Message, true); }
            finally
            {
                // Runs on every exit, including the early returns before the overlay was shown. It
                // resets the busy state and disposes the token source, then asks the balance
                // display to refresh.
                _overlay.Hide();
                _rendering = false; _renderBtn.IsEnabled = true; _busy.Visibility = Visibility.Collapsed;
                try { _renderCts?.Dispose(); } catch { }
                _renderCts = null;
                DalvaLia.UI.PixelBalanceChip.NotifyUsageChanged();
            }
        }
    }
}
