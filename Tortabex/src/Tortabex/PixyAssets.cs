namespace Tortabex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;

// The Pixy library, carried as embedded resources of the assembly rather than as files
// next to it.
internal static class PixyAssets
{
    private const string Prefix = "Pixy.Assets/";

    private static readonly Assembly Assembly = typeof(PixyAssets).Assembly;
    internal static readonly string Root =
        Path.Combine(Path.GetDirectoryName(Assembly.Location) ?? ".", "Pixy");

    /// <summary>
    /// Built once on first use; keys drop the prefix and compare case-insensitively, like Windows
    /// paths, so a path's casing need not match the manifest. Two names differing only in case
    /// would throw here.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Resources = new(() =>
        Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal))
            .ToDictionary(n => n.Substring(Prefix.Length), n => n, StringComparer.OrdinalIgnoreCase));

    // Maps a path back to the resource layout when it sits under the Pixy root — anything
    // else really is a file.
    private static string? ResourceKey(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) { return null; }
        // The trailing separator keeps a sibling such as "PixyOld" from matching the root; the
        // root folder itself yields no key and falls through to disk.
        string root = Path.GetFullPath(Root) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? full.Substring(root.Length).Replace('\\', '/')
            : null;
    }

    internal static bool Exists(string? path)
    {
        string? key = ResourceKey(path);
        return key is null ? File.Exists(path) : Resources.Value.ContainsKey(key);
    }

    internal static Stream OpenRead(string? path)
    {
        string? key = ResourceKey(path);
        if (key is null) { return File.OpenRead(path!); }
        return Resources.Value.TryGetValue(key, out string? full)
            ? Assembly.GetManifestResourceStream(full) ?? throw new FileNotFoundException(path, key)
            : throw new FileNotFoundException(path, key);
    }

    internal static string ReadAllText(string? path)
    {
        using Stream s = OpenRead(path);
        using StreamReader r = new(s);
        return r.ReadToEnd();
    }

    // One folder of the library, taken straight from the manifest: its PNG files only,
    // never a nested folder.
    internal static string[] PngFiles(string? folder)
    {
        string? key = ResourceKey(folder);
        if (key is null)
        {
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder!, "*.png")
                : Array.Empty<string>();
        }
        // TrimEnd plus one slash gives exactly one separator, so "icons" and "icons/" both become
        // "icons/"; an empty key (the root) becomes "/" and matches no resource.
        string prefix = key.TrimEnd('/') + "/";
        return Resources.Value.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
             && k.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
             && k.IndexOf('/', prefix.Length) < 0)
            .Select(k => Path.Combine(Root, k.Replace('/', Path.DirectorySeparatorChar)))
            .ToArray();
    }

    // Bitmaps are frozen so they can be handed across threads.
    internal static BitmapImage LoadBitmap(string? path, int decodeWidth = 0)
    {
        using Stream s = OpenRead(path);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when this
        // method returns; without it the bitmap would read from a closed stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = s;
        if (decodeWidth > 0) { image.DecodePixelWidth = decodeWidth; }
        image.EndInit();
        // Freeze needs the pixels already loaded, hence after EndInit.
        image.Freeze();
        return image;
    }
}
