using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaLia.Publishing;

/// <summary>Where the model being published comes from.</summary>
public enum PublishSource { NewExport, CachedGlb }

/// <summary>The user's answer when an unfinished publication is found.</summary>
public enum PublicationRecoveryChoice { Resume, StartNew, Cancel }

/// <summary>A file an optimizer produced, with its size before and after.</summary>
public sealed class OptimizeResult
{
    public string Path { get; set; }
    public long OriginalBytes { get; set; }
    public long OptimizedBytes { get; set; }
    public string Summary { get; set; }
    /// <summary>Optimized over original; 0 when the original size is unknown.</summary>
    public double Ratio => OriginalBytes > 0 ? (double)OptimizedBytes / OriginalBytes : 0.0;
}

/// <summary>Shrinks a GLB before it is published or kept.</summary>
public interface IGlbOptimizer
{
    string Name { get; }
    bool IsAvailable { get; }
    string UnavailableReason { get; }
    Task<OptimizeResult> OptimizeAsync(string inputPath, string workDir, long targetBytes, IProgress<string> progress, CancellationToken ct);
}

/// <summary>Copies the file unchanged.</summary>
public sealed class PassthroughOptimizer : IGlbOptimizer
{
    public string Name => "no optimizer";
    public bool IsAvailable => true;
    public string UnavailableReason => null;

    public Task<OptimizeResult> OptimizeAsync(string inputPath, string workDir, long targetBytes, IProgress<string> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string output = Path.Combine(workDir, Path.GetFileName(inputPath));
        File.Copy(inputPath, output, true);
        long bytes = new FileInfo(output).Length;
        return Task.FromResult(new OptimizeResult { Path = output, OriginalBytes = bytes, OptimizedBytes = bytes, Summary = "Uploaded as is." });
    }
}

/// <summary>
/// Draco compression through a gltf-pipeline package: <c>root/bin/gltf-pipeline.js</c> run by the
/// bundled <c>root/node/node.exe</c>, or by node on the PATH when none is bundled.
/// </summary>
public sealed class DracoFixOptimizer : IGlbOptimizer
{
    private readonly string _root;

    /// <param name="simplifyError">Mesh simplification error from the settings; gltf-pipeline has no
    /// simplify pass, so only Draco compression is applied.</param>
    public DracoFixOptimizer(string root, double simplifyError)
    {
        _root = root;
    }

    public string Name => "gltf-pipeline (Draco)";

    /// <summary>The package root for a picked launcher or script: the file's folder, or its parent
    /// when that folder is bin. Example: <c>&lt;root&gt;\bin\gltf-pipeline.js</c> and
    /// <c>&lt;root&gt;\gltf-pipeline.cmd</c> both give <c>&lt;root&gt;</c>.</summary>
    public static string RootOf(string pickedFile)
    {
        var dir = Path.GetDirectoryName(pickedFile);
        return string.Equals(Path.GetFileName(dir), "bin", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(dir) : dir;
    }

    private string Script
    {
        get
        {
            foreach (var candidate in new[]
            {
                Path.Combine(_root, "bin", "gltf-pipeline.js"),
                Path.Combine(_root, "node_modules", "gltf-pipeline", "bin", "gltf-pipeline.js"),
            })
                if (File.Exists(candidate)) return candidate;
            return null;
        }
    }

    private string Node
    {
        get
        {
            string bundled = Path.Combine(_root, "node", "node.exe");
            return File.Exists(bundled) ? bundled : "node";
        }
    }

    public bool IsAvailable => Directory.Exists(_root) && Script != null;

    public string UnavailableReason => IsAvailable ? null : "no bin/gltf-pipeline.js under " + _root;

    public async Task<OptimizeResult> OptimizeAsync(string inputPath, string workDir, long targetBytes, IProgress<string> progress, CancellationToken ct)
    {
        if (!IsAvailable) throw new PublishException(Name + " is not available: " + UnavailableReason);
        string output = Path.Combine(workDir, Path.GetFileNameWithoutExtension(inputPath) + "-draco.glb");
        var start = new ProcessStartInfo(Node)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        foreach (var arg in new[] { Script, "-i", inputPath, "-o", output, "-d" })
            start.ArgumentList.Add(arg);
        progress?.Report("Compressing with Draco...");
        using var process = Process.Start(start) ?? throw new PublishException("Could not start " + Node);
        using (ct.Register(() => { try { process.Kill(true); } catch (Exception) { } }))
        {
            string error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            if (process.ExitCode != 0 || !File.Exists(output))
                throw new PublishException(Name + " failed: " + error.Trim());
        }
        long original = new FileInfo(inputPath).Length;
        long optimized = new FileInfo(output).Length;
        return new OptimizeResult { Path = output, OriginalBytes = original, OptimizedBytes = optimized, Summary = "Draco-compressed." };
    }
}
