using System.IO;
using System.Reflection;
using System.Text;

namespace PetCompanion.Core.Assets;

/// <summary>
/// How Pixy gets at his sprite sheets and atlas. Paths under
/// <see cref="DefaultDirectory"/> are served from resources embedded under
/// `PetCompanion.Assets/` in the core library itself; any other path is read from disk.
/// </summary>
public static class PetAssets
{
    private const string Prefix = "PetCompanion.Assets/";

    private static readonly Assembly Library = typeof(PetAssets).Assembly;

    /// Root that maps onto the embedded resources.
    public static string DefaultDirectory { get; } =
        Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(Library.Location) ?? AppContext.BaseDirectory,
            ".pixy-pet-resources"));

    /// <summary>
    /// Keys are the resource names with the prefix stripped and backslashes turned into slashes,
    /// compared case-insensitively, so "Sheets\Idle.png" and "sheets/idle.png" find the same
    /// resource.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Names =
        new(() => Library.GetManifestResourceNames()
            .Where(name => name.StartsWith(Prefix, StringComparison.Ordinal))
            .ToDictionary(
                name => name[Prefix.Length..].Replace('\\', '/'),
                name => name,
                StringComparer.OrdinalIgnoreCase));

    private static bool EmbeddedPath(string path, out string relative)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator keeps a sibling folder that merely starts with the same name from
        // being treated as embedded.
        var root = DefaultDirectory + Path.DirectorySeparatorChar;
        if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            // Normalised the same way as the resource keys so the lookup in Names matches on any
            // platform.
            relative = full[root.Length..].Replace('\\', '/');
            return true;
        }

        relative = "";
        return false;
    }

    /// True for bundled files (looked up by path) and for anything else that
    /// simply exists on disk.
    public static bool Exists(string path)
    {
        // Null or blank paths report false up front instead of reaching Path.GetFullPath, which
        // throws on them.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            return EmbeddedPath(path, out var relative)
                ? Names.Value.ContainsKey(relative)
                : File.Exists(path);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    public static Stream OpenRead(string path)
    {
        if (EmbeddedPath(path, out var relative))
        {
            if (Names.Value.TryGetValue(relative, out var resource)
                && Library.GetManifestResourceStream(resource) is { } stream)
            {
                return stream;
            }

            // An embedded path never falls back to disk, even if a real file sits at that
            // location.
            throw new FileNotFoundException("Packaged Pixy asset is missing: " + relative);
        }

        return File.OpenRead(path);
    }

    public static string ReadAllText(string path)
    {
        // Only a UTF-8 default; a byte order mark in the stream overrides it.
        using var stream = OpenRead(path);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    public static string Describe(string path) =>
        EmbeddedPath(path, out var relative) ? "embedded:PetCompanion.Core/" + relative : Path.GetFullPath(path);
}
