/*
 * Turns the user's chosen images or local GLB files into prepared models, one job at a time.
 * BuildJobs groups the input files into jobs, and PrepareAsync walks them in order. For each job
 * it produces a GLB through the client that matches the model's provider, or reuses a GLB the job
 * already has. It then decodes the GLB and passes it to GroupPreparer. Generated GLBs are written
 * under Settings.CacheDirectory, and a thumbnail copy of the first source image goes beside each
 * one. Cleanup, called after a run, deletes only those cached files, and only when the settings
 * ask not to keep them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalvaLia.Core;
using DalvaLia.Fal;
using DalvaLia.Gltf;
using DalvaLia.Hi3D;
using DalvaLia.Imaging;
using DalvaLia.Meshing;
using DalvaLia.Tripo;

namespace DalvaLia.Services;

/// <summary>Drives the whole generation run: uploads, generation, download, decode and preparation.</summary>
public static class GenerationService
{
    /// <summary>One job per part for single-image models (including every local GLB); one job holding every image for multi-image models.</summary>
    public static List<GenerationJob> BuildJobs(FalModel model, IReadOnlyList<string> files)
    {
        // An empty or null file list gives an empty list rather than an exception, so callers can
        // pass the raw selection straight in.
        List<GenerationJob> jobs = [];
        if (files == null || files.Count == 0)
            return jobs;

        // Local models take the GLB files themselves as sources, one job each. PrepareAsync later
        // uses Sources[0] directly as the GLB path.
        if (model.Local)
        {
            foreach (string file in files)
            {
                GenerationJob job = new() { Label = Path.GetFileNameWithoutExtension(file) };
                job.Sources.Add(file);
                jobs.Add(job);
            }

            return jobs;
        }

        if (model.MultiImage)
        {
            // The label is the first file's name plus a count of the extra files. For example,
            // a.png, b.png and c.png give the label "a+2".
            GenerationJob job = new()
            {
                Label = Path.GetFileNameWithoutExtension(files[0]) + (files.Count > 1 ? $"+{files.Count - 1}" : "")
            };

            job.Sources.AddRange(files);
            jobs.Add(job);
            return jobs;
        }

        foreach (string file in files)
        {
            GenerationJob job = new() { Label = Path.GetFileNameWithoutExtension(file) };
            job.Sources.Add(file);
            jobs.Add(job);
        }

        return jobs;
    }

    /// <summary>
    /// Generates a GLB for every job that does not already have one, then decodes and prepares
    /// every job. Jobs that failed simply have their <see cref="GenerationJob.Failure" /> set.
    /// </summary>
    public static async Task PrepareAsync(Settings settings, IReadOnlyList<GenerationJob> jobs, IProgress<ProgressReport> progress,
        CancellationToken ct)
    {
        // Any job already holding a GlbPath skips generation. A network client is only built if at
        // least one job still needs a GLB, and never for local models.
        FalModel model = settings.SelectedModel;

        // The token is resolved per request by the client, so tokens added during a long run take
        // effect without restarting it.
        FalClient fal = null;
        TripoClient tripo = null;
        Hi3DClient hi3d = null;
        bool needsNetwork = false;
        foreach (GenerationJob j in jobs) { if (string.IsNullOrEmpty(j.GlbPath)) { needsNetwork = true; break; } }
        
        try
        {
            Func<string> publishToken = () => settings.EffectivePublishToken;
            // Only the client for the selected provider is created. The per-job branches below
            // pick the same provider, so the client they receive is never the null one.
            if (!model.Local && needsNetwork)
            {
                if (model.ApiProvider == FalModel.KeyTrippo)
                {
                    tripo = new TripoClient(publishToken);
                }
                else if (model.ApiProvider == FalModel.KeyDanke)
                {
                    hi3d = new Hi3DClient(publishToken);
                    // The Hi3D client must be initialised once before any generation call, and it
                    // is done here before the job loop starts.
                    await hi3d.InitializeAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    fal = new FalClient(publishToken);
                }
            }

            // Jobs run sequentially, so a single working line carries all progress updates.
            for (int i = 0; i < jobs.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                GenerationJob job = jobs[i];

                // Each message is prefixed with the job label. Current is the zero-based index of
                // the job, so the first job reports 0 of Total.
                void report(string message)
                {
                    progress?.Report(new ProgressReport
                        { Message = job.Label + ": " + message, Current = i, Total = jobs.Count });
                }

                try
                {
                    report(Strings.MsgPreparing);

                    // A job already carrying a GLB path is only decoded and prepared again. It is
                    // not regenerated.
                    if (!string.IsNullOrEmpty(job.GlbPath))
                    {
                        report(Strings.MsgUsingExistingGlb);
                    }
                    else if (model.Local)
                    {
                        job.GlbPath = job.Sources[0];
                    }
                    else if (model.ApiProvider == FalModel.KeyTrippo)
                    {
                        job.GlbPath =
                            await GenerateWithTripoAsync(tripo, settings, model, job, report, ct)
                                .ConfigureAwait(false);
                    }
                    else if (model.ApiProvider == FalModel.KeyDanke)
                    {
                        job.GlbPath =
                            await GenerateWithHi3DAsync(hi3d, settings, model, job, report, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        job.GlbPath = await GenerateWithFalAsync(fal, settings, model, job, report, ct)
                            .ConfigureAwait(false);
                    }

                    report(Strings.MsgDecodingModel);
                    // GlbPath may hold several paths joined by ';' when the Hi3D split produced
                    // more than one file. LoadAllGlbs merges them into one model.
                    GltfModel loaded = LoadAllGlbs(job.GlbPath, report);

                    // With the split setting on for the Hi3D provider and more than one primitive,
                    // each primitive is prepared as its own part. Prepared is then left unset, and
                    // the results go to PreparedParts instead.
                    if (settings.Hi3DSplitEnabled && model.ApiProvider == FalModel.KeyDanke &&
                        loaded.Primitives.Count > 1)
                    {
                        report($"Preparing {loaded.Primitives.Count} distinct decomposed geometries for high-fidelity split...");
                        foreach (var p in loaded.Primitives)
                        {
                            // Each split model keeps the bounds of the whole merged model rather
                            // than its own, so every part is prepared against the same overall
                            // extent.
                            var splitModel = new GltfModel { Min = loaded.Min, Max = loaded.Max };
                            splitModel.Primitives.Add(p);
                            // Every image goes with each geometry
                            foreach (var img in loaded.Images) splitModel.Images[img.Key] = img.Value;

                            var singlePrepared = GroupPreparer.Prepare(splitModel, settings, report);
                            // Parts for which the preparer returned no groups are dropped. The job
                            // fails only if none of its parts survive.
                            if (singlePrepared.Groups.Count > 0)
                            {
                                job.PreparedParts.Add(singlePrepared);
                            }
                        }

                        if (job.PreparedParts.Count == 0) job.Failure = Strings.MsgEveryPartFilteredOut;
                        else report($"Successfully split into {job.PreparedParts.Count} geometries.");
                    }
                    else
                    {
                        job.Prepared = GroupPreparer.Prepare(loaded, settings, report);
                        if (job.Prepared.Groups.Count == 0) job.Failure = Strings.MsgEveryPartFilteredOut;
                        else if (settings.Hi3DSplitEnabled && model.ApiProvider == FalModel.KeyDanke) report("Split into individual components.");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation and pixel exhaustion mark the current job and then rethrow,
                    // which ends the whole run. The jobs after it keep no Failure text.
                    job.Failure = Strings.MsgCancelled;
                    throw;
                }
                catch (OutOfPixelsException)
                {
                    job.Failure = Strings.MsgProcessingPixelsDepleted;
                    throw;
                }
                catch (Exception e)
                {
                    // Any other error is recorded on the job alone, and the loop moves on to the
                    // next job.
                    job.Failure = e.Message;
                }
            }
        }
        finally
        {
            // The finally block disposes the clients whether the loop ended normally, by
            // cancellation or by a rethrown exception.
            fal?.Dispose();
            tripo?.Dispose();
            hi3d?.Dispose();
        }
    }

    /// <summary>Uploads the job's image, generates the model and returns the path of the downloaded GLB.</summary>
    private static async Task<string> GenerateWithFalAsync(FalClient client, Settings settings, FalModel model,
        GenerationJob job, Action<string> report, CancellationToken ct)
    {
        List<string> urls = [];
        int i = 0;
        // Images are uploaded one after another. The returned references keep the order of
        // job.Sources, and the counter shows "1 of N" style progress.
        foreach (string source in job.Sources)
        {
            ct.ThrowIfCancellationRequested();
            report(string.Format(Strings.MsgUploadingImageOfCountFormat, i + 1, job.Sources.Count));
            LoadedImage image = ImageLoader.Load(source);
            urls.Add(await client.CreateImageReferenceAsync(image.Bytes, image.MimeType, image.FileName, ct).ConfigureAwait(false));
            i++;
        }

        // Progress<T> may post its callback through the captured synchronisation context, so queue
        // messages can arrive after RunAsync has already moved on.
        Progress<string> queueProgress = new(message => report(message));
        JsonElement result =
            await client.RunAsync(model, urls, settings.Detail, queueProgress, ct).ConfigureAwait(false);

        // The output shape varies per model; locate the GLB url regardless of the exact field.
        string glbUrl = FalClient.FindModelUrl(result);
        // If no GLB url can be found, the exception carries up to 500 characters of the raw result
        // so the unexpected shape can be inspected.
        if (string.IsNullOrEmpty(glbUrl))
            throw new FalException(Strings.MsgNoGlbInResultFormat + Summarise(result));

        report(Strings.MsgDownloading);
        string dest = NextCachePath(job.Label);
        await client.DownloadAsync(glbUrl, dest, ct).ConfigureAwait(false);
        SaveThumbnailForGlb(dest, job.Sources);
        return dest;
    }

    /// <summary>Generates a model through Tripo and returns the path of the downloaded GLB.</summary>
    private static async Task<string> GenerateWithTripoAsync(TripoClient client, Settings settings, FalModel model,
        GenerationJob job, Action<string> report, CancellationToken ct)
    {
        if (job.Sources.Count == 0) throw new TripoException(Strings.MsgNoUsableImages);

        // A model id starting with the multiview prefix selects the multi-image path. The version
        // passed on is the id with the matching prefix removed, or the whole id when neither
        // prefix matches.
        bool multiView = model.ModelId.StartsWith(FalModel.UseMultiviewPrefix);
        string tripoVersion = model.ModelId.StartsWith(FalModel.UseTripoPrefix) ? model.ModelId.Substring(FalModel.UseTripoPrefix.Length) : model.ModelId.StartsWith(FalModel.UseMultiviewPrefix) ? model.ModelId.Substring(FalModel.UseMultiviewPrefix.Length) : model.ModelId;

        Progress<string> tripoProgress = new(message => report(message));
        byte[] glb;
        if (multiView)
        {
            report($"Uploading {job.Sources.Count} images & triggering Tripo Multiview v3.1 workflow...");
            var imagesForApi = new (byte[] bytes, string fileName)[job.Sources.Count];
            for (int i = 0; i < job.Sources.Count; i++)
            {
                var li = ImageLoader.Load(job.Sources[i]);
                imagesForApi[i] = (li.Bytes, li.FileName);
            }
            glb = await client.GenerateFromMultiviewAsync(imagesForApi, tripoVersion, tripoProgress, ct)
                .ConfigureAwait(false);
        }
        else
        {
            // Single-view generation only ever sends the first image. Any other images are
            // announced as ignored.
            if (job.Sources.Count > 1) report(Strings.MsgSingleViewModelOverride);
            report(Strings.MsgUploadingImage);
            LoadedImage image = ImageLoader.Load(job.Sources[0]);
            glb = await client.GenerateFromImageAsync(image.Bytes, image.FileName, tripoVersion, tripoProgress, ct).ConfigureAwait(false);
        }

        report(Strings.MsgDownloading);
        string dest = NextCachePath(job.Label);
        // This client returns the GLB as bytes rather than as a url, so they are written straight
        // into the cache.
        await File.WriteAllBytesAsync(dest, glb, ct).ConfigureAwait(false);
        SaveThumbnailForGlb(dest, job.Sources);
        return dest;
    }

    /// <summary>Generates and returns the cached GLB path (or semicolon-separated list on a split).</summary>
    private static async Task<string> GenerateWithHi3DAsync(Hi3DClient client, Settings settings, FalModel model,
        GenerationJob job, Action<string> report, CancellationToken ct)
    {
        if (job.Sources.Count == 0) throw new Hi3DException(Strings.MsgNoUsableImages);

        // The model id must read as KeyDanke:ratio:quality. Fewer than three fields, or a
        // different first field, throws before anything is uploaded.
        string[] parts = model.ModelId.Split(':');
        if (parts.Length < 3 || parts[0] != FalModel.KeyDanke) throw new Hi3DException(Strings.HiVersionFormat + model.ModelId);

        string genRatio = parts[1];
        string enabledQuality = parts[2];
        Progress<string> hiProgress = new(message => report(message));

        report($"Uploading {job.Sources.Count} drawings to 腾讯云 Hunyuan 3D V4.0...");
        var images = new List<(byte[] bytes, string fileName)>();

        // Cap at the max views supported when Multiview is enabled (4), limit to 1 otherwise
        int maxViews = model.MultiImage ? 4 : 1;
        // For example, six sources on a multi-image model send the first four. A single-image
        // model sends only the first source.
        int limitCount = Math.Min(job.Sources.Count, maxViews);
        if (job.Sources.Count > maxViews)
        {
            report($"Note: Hunyuan 3D allows up to {maxViews} view sources; using first {maxViews} images and discarding rest.");
        }

        for (int i = 0; i < limitCount; i++)
        {
            var img = ImageLoader.Load(job.Sources[i]);
            images.Add((img.Bytes, img.FileName));
        }

        bool splitEnabled = settings.Hi3DSplitEnabled;
        string splitType = settings.Hi3DSplitType;
        // The split level comes from the character-part setting only when the split type is the
        // character-part constant. Any other type uses the general level setting.
        string splitLevel = splitType == DalvaLia.Core.Constants.SplitCharacterPart
            ? settings.Hi3DCharacterPart
            : settings.Hi3DGeneralLevel;

        List<byte[]> resultGlbs = await client
            .GenerateWithOptionalSplitAsync(images, genRatio, enabledQuality, splitEnabled,
                splitType, splitLevel, hiProgress, ct).ConfigureAwait(false);

        report($"Successfully downloaded {resultGlbs.Count} model range asset(s).");

        List<string> cachedFiles = new();
        for (int idx = 0; idx < resultGlbs.Count; idx++)
        {
            // When several GLBs come back, each file name gets a "_partN" suffix starting at 1. A
            // single result gets no suffix.
            string dest = NextCachePath(job.Label, resultGlbs.Count > 1 ? $"_part{idx + 1}" : "");
            await File.WriteAllBytesAsync(dest, resultGlbs[idx], ct).ConfigureAwait(false);
            cachedFiles.Add(dest);
            // Every part receives its own thumbnail copy, all taken from the same first source
            // image.
            SaveThumbnailForGlb(dest, job.Sources);
        }

        // The paths are joined with ';', the same separator that LoadAllGlbs and Cleanup split on.
        return string.Join(";", cachedFiles);
    }

    /// <summary>Deletes the generated GLB files when the user asked not to keep them.</summary>
    public static void Cleanup(Settings settings, IReadOnlyList<GenerationJob> jobs)
    {
        // Local runs never delete anything, because their GlbPath points at the user's own files.
        if (settings.KeepGlb || settings.SelectedModel.Local)
        {
            return;
        }

        foreach (GenerationJob job in jobs)
        {
            if (string.IsNullOrEmpty(job.GlbPath))
                continue;

            // Each path of a split job is handled separately, so one locked file does not stop the
            // others from being removed.
            foreach (string path in job.GlbPath.Split(';'))
            {
                try
                {
                    // Never delete a user GLB that was opened in place of a generated one.
                    if (path.StartsWith(Settings.CacheDirectory, StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception)
                {
                    // a file still held open is simply left in place
                }
            }
        }
    }

    /// <summary>
    /// Returns the raw JSON cut to 500 characters with "..." appended, or an empty string if the
    /// element cannot be rendered.
    /// </summary>
    private static string Summarise(JsonElement result)
    {
        try
        {
            string text = result.GetRawText();
            return text.Length <= 500 ? text : text.Substring(0, 500) + "...";
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>Loads one GLB, or if <paramref name="glbPathField" /> is a semicolon-separated list, loads each GLB and merges their primitives.</summary>
    private static GltfModel LoadAllGlbs(string glbPathField, Action<string> report)
    {
        // A path list with no ';' is loaded as is, keeping the bounds the reader computed. Only a
        // multi-path list is trimmed, has empty entries skipped and gets its bounds recomputed.
        string[] paths = glbPathField.Split(';');
        if (paths.Length == 1)
        {
            return GltfReader.Load(paths[0]);
        }

        report?.Invoke($"Merging {paths.Length} distinct geometries into single structure...");
        GltfModel merged = new();
        foreach (string path in paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            GltfModel single = GltfReader.Load(path.Trim());
            foreach (GltfPrimitive p in single.Primitives) merged.Primitives.Add(p);
            foreach (var img in single.Images)
            {
                // When two files share an image key, the first file loaded keeps it.
                if (!merged.Images.ContainsKey(img.Key)) merged.Images[img.Key] = img.Value;
            }
        }

        // Recalculate overall bounding box
        ComputeBounds(merged);
        return merged;
    }

    /// <summary>
    /// Scans the flat Positions array as x, y, z triples. With no positions at all, the
    /// double.MaxValue and double.MinValue starting values cast to float infinities.
    /// </summary>
    private static void ComputeBounds(GltfModel model)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var p in model.Primitives)
        {
            for (int i = 0; i < p.Positions.Length; i += 3)
            {
                if (p.Positions[i] < minX) { minX = p.Positions[i]; }
                if (p.Positions[i] > maxX) { maxX = p.Positions[i]; }
                if (p.Positions[i + 1] < minY) { minY = p.Positions[i + 1]; }
                if (p.Positions[i + 1] > maxY) { maxY = p.Positions[i + 1]; }
                if (p.Positions[i + 2] < minZ) { minZ = p.Positions[i + 2]; }
                if (p.Positions[i + 2] > maxZ) { maxZ = p.Positions[i + 2]; }
            }
        }

        model.Min = new Vector3((float)minX, (float)minY, (float)minZ);
        model.Max = new Vector3((float)maxX, (float)maxY, (float)maxZ);
    }

    /// <summary>A fresh time-stamped cache path, suffixed with a counter when the name is already taken.</summary>
    private static string NextCachePath(string label, string suffix = "")
    {
        // The cache directory is created on demand, since this runs before each write into it.
        Directory.CreateDirectory(Settings.CacheDirectory);
        // The millisecond timestamp keeps names distinct between runs. The counter only covers
        // names that still collide, so a second "x_20240101_120000_000" becomes
        // "x_20240101_120000_000_2" because n is pre-incremented from 1.
        string baseName = Sanitise(label) + suffix + "_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        string path = Path.Combine(Settings.CacheDirectory, baseName + ".glb");
        int n = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(Settings.CacheDirectory, $"{baseName}_{++n}.glb");
        }

        return path;
    }

    private static string Sanitise(string name)
    {
        // Every character that is invalid in a file name becomes '_'. A name that is empty or
        // whitespace afterwards falls back to Strings.Gen.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return string.IsNullOrWhiteSpace(name) ? Strings.Gen : name.Trim();
    }

    private static void SaveThumbnailForGlb(string glbPath, IReadOnlyList<string> sourceImages)
    {
        try
        {
            // Thumbnails are skipped when there is no source, when the GLB was never written, or
            // when the first source image is gone.
            if (sourceImages == null || sourceImages.Count == 0) return;
            if (!File.Exists(glbPath)) return;

            string sourceImage = sourceImages[0];
            if (!File.Exists(sourceImage)) return;

            string directory = Path.GetDirectoryName(glbPath);
            string basename = Path.GetFileNameWithoutExtension(glbPath);
            // The copy takes the GLB's base name and sits beside it. Any extension other than png,
            // jpg or jpeg is replaced by ".png", but the bytes are copied unchanged.
            string extension = Path.GetExtension(sourceImage).ToLowerInvariant();
            
            // Keep standard image formats only
            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg")
            {
                extension = ".png";
            }

            string destPath = Path.Combine(directory, basename + extension);
            // Overwrite is enabled, so running again for the same GLB replaces an earlier
            // thumbnail instead of throwing.
            File.Copy(sourceImage, destPath, true);
        }
        catch
        {
            // Thumbnail copying is a best-effort extension
        }
    }
}
