/*
 * Revit external command that lets the user choose an image file, loads it downscaled to at most
 * 2048 pixels on its longer side, converts it to Bgra32 and opens one modeless window to turn it
 * into blocks. Requests from the window (pick face, generate, live preview) are wrapped in lambdas
 * and queued into Revit API context through ToolManager.RunInRevitContext. When that call returns
 * false, the request was not accepted, and the window is restored and shows a busy message. A
 * static field holds the open window so a second run can resurface it; the Closed handler clears
 * the field and the preview. Two helpers threshold an image and check that a processed image has a
 * usable dark/light balance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Microsoft.Win32;
using Autodesk.Revit.UI;
using Tortabex.Preview;
namespace Tortabex
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around Execute, so any model change must run
    /// inside transactions the called code opens itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImageToBlocksApplication : IExternalCommand
    {
        /// <summary>
        /// Static so it survives between command runs, letting ExecuteInternal find and resurface
        /// an existing window instead of opening a second one.
        /// </summary>
        private static ImageToBlocksWindow _window;

        /// <summary>
        /// Hands ExecuteInternal to ToolManager.ExecuteTool under the "ImageToBlocks" key and maps
        /// its boolean to Succeeded or Failed; any exception that escapes is shown to the user and
        /// reported as Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc.Document;
                return ToolManager.ExecuteTool("ImageToBlocks", uidoc, doc, ExecuteInternal)
                    ? Result.Succeeded : Result.Failed;
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(
                    Strings.modImageToBlocks.ErrorImportImage_a_d7 + ex.Message,
                    Strings.modImageToBlocks.TitleIdeationMode_r2,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return Result.Failed;
            }
        }

        private void ExecuteInternal(UIDocument uidoc, Document doc)
        {
            try
            {
                // When TryResurface returns true for the held window, that window is reused and no
                // file dialog is shown.
                if (ModelessToolHost.TryResurface(_window)) return;

                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = Strings.modImageToBlocks.Title26_b2c,
                    Filter = Strings.modImageToBlocks.Filter118_f14
                             + Strings.modImageToBlocks.FilterAllFiles_c34
                             + Strings.modImageToBlocks.FilterStar_d19,
                    FilterIndex = 1
                };

                // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or
                // null) ends the command quietly.
                if (openFileDialog.ShowDialog() != true) return;

                BitmapSource image = LoadImage(openFileDialog.FileName, out string resolution);
                if (image == null)
                {
                    ModernMessageBox.Show(
                        Strings.modImageToBlocks.FailedLoadSelectedImage_23c,
                        Strings.modImageToBlocks.TitleIdeationMode_r2,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // The window always receives a Bgra32 image; null here means the format conversion
                // threw.
                BitmapSource workingImage = EnsureCorrectFormat(image);
                if (workingImage == null)
                {
                    ModernMessageBox.Show(
                        Strings.modImageToBlocks.FailedProcessImageFormat_d7d,
                        Strings.modImageToBlocks.TitleIdeationMode_r2,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                ImageToBlocksWindow win = new ImageToBlocksWindow(workingImage, doc, uidoc, openFileDialog.FileName)
                {
                    Resolution = resolution
                };
                // Each callback goes through a static helper that does its Revit work inside
                // RunInRevitContext rather than on the window's UI thread.
                win.RequestPickFace = () => PickFaceModeless(win);
                win.RequestGenerate = () => GenerateModeless(win);
                win.RequestPreview = () => PreviewModeless(win);
                // Clearing the static field lets the next run open a fresh window; the preview is
                // removed in Revit context, and errors are swallowed because the window is already
                // gone.
                win.Closed += (_, __) =>
                {
                    _window = null;
                    ToolManager.RunInRevitContext(app =>
                    {
                        try { ModelPreview.Clear(app, win); }
                        catch { }
                    });
                };
                // owned by Revit: alt-tab can't lose it behind Revit and it never hides when Revit does
                ModelessToolHost.OwnByRevit(win, () => doc);
                // Stored before Show so a repeated command run can already find this window.
                _window = win;
                win.Show();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(
                    Strings.modImageToBlocks.ErrorImportImage_a_d7 + ex.Message,
                    Strings.modImageToBlocks.TitleIdeationMode_r2,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Hides the window so the user can pick in Revit, then rebinds to the current active
        /// document, because it may differ from the one the window was opened on. The finally block
        /// shows and activates the window again on the UI thread. If the request is not accepted,
        /// the window is shown at once with a busy message.
        /// </summary>
        private static void PickFaceModeless(ImageToBlocksWindow win)
        {
            win.Hide();
            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    Document doc = uidoc?.Document
                                   ?? throw new InvalidOperationException(Strings.modImageToBlocks.NoActiveModelDoc_8c8);
                    win.Rebind(uidoc, doc);
                    win.PickFaceInRevitContext();
                }
                catch (Exception ex) { win.SetPreviewStatus(ex.Message); }
                finally
                {
                    ModelessToolHost.OnUi(win, () =>
                    {
                        // A window closed during the pick is not loaded, so it must not be shown
                        // again.
                        if (!win.IsLoaded) return;
                        if (!win.IsVisible) win.Show();
                        win.Activate();
                    });
                }
            }))
            {
                win.Show();
                win.SetPreviewStatus(Strings.modImageToBlocks.RevitBusyTryAgain_693);
            }
        }
        /// <summary>
        /// Marks the window busy before queueing; busy is cleared in finally on the UI thread, or
        /// straight away if Revit does not accept the request. The live preview is cleared before
        /// the inputs are captured and generation runs.
        /// </summary>
        private static void GenerateModeless(ImageToBlocksWindow win)
        {
            win.SetBusy(true);
            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    Document doc = uidoc?.Document
                                   ?? throw new InvalidOperationException(Strings.modImageToBlocks.NoActiveModelDoc_8c8);
                    win.Rebind(uidoc, doc);
                    ModelPreview.Clear(app, win);
                    win.CapturePreviewInputs();
                    win.RunGeneration();
                }
                catch (Exception ex)
                {
                    ModelessToolHost.OnUi(win, () => ModernMessageBox.Show(
                        Strings.modImageToBlocks.ErrorImportImage_a_d7 + ex.Message,
                        Strings.modImageToBlocks.TitleIdeationMode_r2,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error));
                }
                finally { ModelessToolHost.OnUi(win, () => win.SetBusy(false)); }
            }))
            {
                win.SetBusy(false);
                win.SetPreviewStatus(Strings.modImageToBlocks.RevitBusyGeneration_a69);
            }
        }

        // Rebuild the translucent, non-interactive preview group for the current
        // image/grid, entirely inside one Revit API context. Declines silently
        // while Revit is modal (selection/pick): previewing is non-essential and the
        // next input change retriggers it.
        private static void PreviewModeless(ImageToBlocksWindow win)
        {
            // With live preview off, only the existing preview is cleared and nothing is drawn.
            if (!win.LivePreviewEnabled)
            {
                // Clearing the preview must happen in Revit context too: calling
                // TransactionGroup::RollBack / Document::Delete from a UI-thread
                // callback (toggle change, new image, Auto close) invalidates the
                // API context and the reentrant teardown that runs on exit asserts.
                ToolManager.RunInRevitContext(app =>
                {
                    try { ModelPreview.Clear(app, win); }
                    catch { }
                });
                return;
            }
            win.SetPreviewStatus(Strings.modImageToBlocks.Updating_52e);
            // Snapshot taken before queueing. If the inputs change before the lambda runs, the
            // revision moves on and this older request drops out. For example, 4 is captured, a
            // slider change makes it 5, the callback sees 4 != 5 and returns, and the request made
            // at 5 draws instead.
            int revision = win.PreviewRevision;
            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    Document doc = uidoc?.Document
                                   ?? throw new InvalidOperationException(Strings.modImageToBlocks.NoActiveModelDoc_8c8);
                    // The preview is also skipped when the window has closed, the preview was
                    // switched off, or a generation is queued.
                    if (!win.IsLoaded || !win.LivePreviewEnabled || win.GenerationQueued
                        || revision != win.PreviewRevision) return;

                    win.Rebind(uidoc, doc);
                    win.CapturePreviewInputs();
                    List<ImageToBlocksWindow.BlockItem> items = win.PreviewItems();
                    // Colour by the same per-color grouping the baked materials use.
                    var geometry = new List<GeometryObject>();
                    var completionColors = new List<ColorWithTransparency>();
                    // Items whose colour index is below zero are drawn in the generation
                    // material's colour; if that element is not a material, the fallback colour is
                    // null.
                    ElementId bgId = win.GenMaterialId;
                    Autodesk.Revit.DB.Color bgColor = (doc.GetElement(bgId) as Autodesk.Revit.DB.Material)?.Color;
                    ColorWithTransparency fallbackColor = bgColor == null ? null
                        : new ColorWithTransparency((uint)bgColor.Red, (uint)bgColor.Green,
                            (uint)bgColor.Blue, 90);
                    // The geometry and completionColors lists stay parallel: each geometry object
                    // gets one colour entry at the same index. An item with palette index 2 and
                    // three geometry objects adds three entries, each holding Palette[2].
                    foreach (var group in items.GroupBy(item => item.Color))
                    {
                        ColorWithTransparency color = fallbackColor;
                        if (group.Key >= 0)
                        {
                            var rgb = win.GenColorMap.Palette[group.Key];
                            color = new ColorWithTransparency(
                                (uint)rgb.R, (uint)rgb.G, (uint)rgb.B, 90);
                        }
                        foreach (ImageToBlocksWindow.BlockItem item in group)
                            foreach (GeometryObject g in item.Geometry)
                            {
                                geometry.Add(g);
                                completionColors.Add(color);
                            }
                    }
                    ModelPreview.ShowColored(app, geometry, completionColors, win, false);
                    // With n = 0 the status is the "no geometry" text; n = 1 uses the singular
                    // suffix and any other count the plural, so 7 becomes "7" plus the plural
                    // text.
                    int n = items.Count;
                    string status = n == 0 ? Strings.modImageToBlocks.No_geometry_generated_43f
                        : n + (n == 1 ? Strings.modImageToBlocks._element_2a4 : Strings.modImageToBlocks._elements_20d);
                    if (ModelPreview.Truncated) status += Strings.modImageToBlocks._showing_first_elements_ebe;
                    ModelessToolHost.OnUi(win, () =>
                        win.SetPreviewStatus(status + ModelPreview.Legend(ModelPreview.ColorCount) + win.PreviewNotes));
                }
                catch (Exception ex)
                {
                    // A failure part-way clears any partial preview before the error is shown.
                    ModelPreview.Clear(app, win);
                    ModelessToolHost.OnUi(win, () =>
                        win.SetPreviewStatus(Strings.modImageToBlocks.PreviewFailed_1be + ex.Message));
                }
            }))
                win.SetPreviewStatus(Strings.modImageToBlocks.RevitBusyPreview_c92);
        }
        /// <summary>
        /// Reads the first frame with DelayCreation to get the original size without a full decode,
        /// then decodes the same stream again. The decode is downscaled when the longer side
        /// exceeds 2048. The resolution string has one form when the size is unchanged and another
        /// listing both sizes. File or decode errors propagate to the caller's catch.
        /// </summary>
        internal static BitmapSource LoadImage(string filePath, out string resolution)
        {
            using (FileStream fileStream = File.OpenRead(filePath))
            {
                BitmapDecoder decoder = BitmapDecoder.Create(fileStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);

                BitmapSource frame = decoder.Frames[0];
                int originalPixelWidth = frame.PixelWidth;
                int originalPixelHeight = frame.PixelHeight;

                // The first decoder has already read from the stream, so it is rewound before the
                // second decode.
                fileStream.Position = 0;

                BitmapImage loadedImage = new BitmapImage();
                loadedImage.BeginInit();
                // OnLoad decodes all pixels during EndInit, which is required because the stream
                // is disposed when the using block ends.
                loadedImage.CacheOption = BitmapCacheOption.OnLoad;
                loadedImage.StreamSource = fileStream;

                // Setting only one decode dimension keeps the aspect ratio: 4000×3000 gets
                // DecodePixelWidth 2048 and comes out 2048×1536, while 3000×4000 gets
                // DecodePixelHeight 2048 and comes out 1536×2048.
                if (Math.Max(originalPixelWidth, originalPixelHeight) > 2048)
                {
                    if (originalPixelWidth >= originalPixelHeight)
                        loadedImage.DecodePixelWidth = 2048;
                    else
                        loadedImage.DecodePixelHeight = 2048;
                }

                loadedImage.EndInit();
                // A frozen bitmap is immutable and can be used from threads other than the one
                // that created it.
                loadedImage.Freeze();

                resolution = loadedImage.PixelWidth == originalPixelWidth &&
                             loadedImage.PixelHeight == originalPixelHeight
                    ? Strings.modImageToBlocks._0_d0_1_2_7e0(originalPixelWidth, originalPixelHeight)
                    : Strings.modImageToBlocks._0_d0_1_2d0_full_d_0_d0_1_e54(originalPixelWidth, originalPixelHeight, loadedImage.PixelWidth, loadedImage.PixelHeight);
                return loadedImage;
            }
        }
        /// <summary>
        /// Returns the source unchanged if it is already Bgra32; otherwise wraps it in a frozen
        /// FormatConvertedBitmap. Any exception becomes null, which ExecuteInternal reports to the
        /// user.
        /// </summary>
        private BitmapSource EnsureCorrectFormat(BitmapSource source)
        {
            try
            {
                if (source.Format == PixelFormats.Bgra32)
                    return source;

                FormatConvertedBitmap converted = new FormatConvertedBitmap();
                converted.BeginInit();
                converted.Source = source;
                converted.DestinationFormat = PixelFormats.Bgra32;
                converted.EndInit();
                converted.Freeze();
                return converted;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Thin wrapper over ImageToBlocksVision.Process that discards its out value.
        /// </summary>
        public BitmapSource ConvertToNegativeBlackAndWhiteInternal(BitmapSource source, bool invertColors, int userThreshold)
        {
            return ImageToBlocksVision.Process(source, invertColors, userThreshold, out _);
        }

        /// <summary>
        /// Counts pixels darker than tone 128 against the rest, in 4-byte steps. The image passes
        /// only if both shares lie strictly between 5% and 95%: with 100 pixels and 3 dark, the
        /// dark share is 3% and the result is false.
        /// </summary>
        public bool ValidateProcessedImageInternal(BitmapSource image)
        {
            try
            {
                if (image == null) return false;

                int width = image.PixelWidth;
                int height = image.PixelHeight;

                byte[] pixels = ImageToBlocksVision.Pixels(image);

                int blackPixels = 0;
                int whitePixels = 0;
                int totalPixels = 0;

                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // Skips a trailing fragment shorter than three bytes.
                    if (i + 2 < pixels.Length)
                    {
                        totalPixels++;

                        if (ImageToBlocksVision.Tone(pixels, i) < 128.0)
                            blackPixels++;
                        else
                            whitePixels++;
                    }
                }

                // With zero counted pixels, both divisions give NaN, every comparison is false,
                // and the method returns false.
                double blackPercent = ((double)blackPixels / (double)totalPixels) * 100.0;
                double whitePercent = ((double)whitePixels / (double)totalPixels) * 100.0;

                return blackPercent > 5.0 && blackPercent < 95.0 && whitePercent > 5.0 && whitePercent < 95.0;
            }
            catch
            {
                return false;
            }
        }
    }
}
