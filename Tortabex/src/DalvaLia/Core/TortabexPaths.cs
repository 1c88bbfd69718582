/*
 * Builds the folder layout under Documents\Tortabex, with four shared category folders at the root
 * and, per project, a folder holding the same four categories. Most getters create the directory
 * they return, as a side effect, through Ensure. Project names are sanitised so that they form
 * valid folder names and never collide with a category folder. InferProject and
 * ExistingProjectNames read the layout back to recover project names, and LibrarySources
 * enumerates every shared and per-project category folder for glb files.
 */
namespace DalvaLia.Core;

public static class PixyPaths
{
    public const string UnsortedProject = "Other";
    /// <summary>
    /// Case-insensitive, so "models" at the root is treated as a category folder and not as a
    /// project.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> CategoryFolderNames = new(System.StringComparer.OrdinalIgnoreCase)
    { "Models", "Exports", "AR", "Renders" };

    /// <summary>
    /// Each access calls CreateDirectory, so merely reading these properties creates the folder
    /// tree.
    /// </summary>
    public static string Root => Ensure(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Tortabex"));
    public static string Models => Ensure(System.IO.Path.Combine(Root, "Models"));
    public static string Exports => Ensure(System.IO.Path.Combine(Root, "Exports"));
    public static string Ar => Ensure(System.IO.Path.Combine(Root, "AR"));
    public static string Renders => Ensure(System.IO.Path.Combine(Root, "Renders"));

    /// <summary>
    /// Blank input becomes "Other". Invalid file-name characters and spaces become underscores, so
    /// "Tower A" becomes "Tower_A", and a result matching a category folder, such as "renders",
    /// becomes "Other".
    /// </summary>
    public static string SanitizeProject(string projectName)
    {
        string name = string.IsNullOrWhiteSpace(projectName) ? UnsortedProject : projectName.Trim();
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        name = name.Replace(' ', '_');
        return string.IsNullOrWhiteSpace(name) || CategoryFolderNames.Contains(name) ? UnsortedProject : name;
    }

    public static string ProjectRoot(string projectName) => Ensure(System.IO.Path.Combine(Root, SanitizeProject(projectName)));
    public static string ModelsFor(string projectName) => Ensure(System.IO.Path.Combine(ProjectRoot(projectName), "Models"));
    public static string ExportsFor(string projectName) => Ensure(System.IO.Path.Combine(ProjectRoot(projectName), "Exports"));
    public static string ArFor(string projectName) => Ensure(System.IO.Path.Combine(ProjectRoot(projectName), "AR"));
    public static string RendersFor(string projectName) => Ensure(System.IO.Path.Combine(ProjectRoot(projectName), "Renders"));

    /// <summary>
    /// Uses the document's file name without its extension, so "Tower A.rvt" gives "Tower_A". A
    /// document with no path falls back to its title.
    /// </summary>
    public static string FromDocumentPath(string? pathName, string title)
        => string.IsNullOrWhiteSpace(pathName) ? SanitizeProject(title) : SanitizeProject(System.IO.Path.GetFileNameWithoutExtension(pathName));

    /// <summary>
    /// Lists the root's immediate subfolders other than category folders, sorted
    /// case-insensitively. Names are returned as they appear on disk, and any I/O error gives an
    /// empty list.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> ExistingProjectNames()
    {
        try
        {
            if (!System.IO.Directory.Exists(Root))
                return System.Array.Empty<string>();

            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Select(System.IO.Directory.GetDirectories(Root), System.IO.Path.GetFileName),
                        static x => !string.IsNullOrWhiteSpace(x) && !CategoryFolderNames.Contains(x!))!,
                    static x => x,
                    System.StringComparer.OrdinalIgnoreCase))!;
        }
        catch
        {
            return System.Array.Empty<string>();
        }
    }

    /// <summary>
    /// Maps a file to the project folder it sits in. The result is "Other" when the path is blank,
    /// lies outside the root, or cannot be resolved.
    /// </summary>
    public static string InferProject(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return UnsortedProject;

        try
        {
            string full = System.IO.Path.GetFullPath(filePath);
            // The trailing separator is added so that a sibling such as "TortabexOld" does not pass
            // the prefix test against "Tortabex".
            string root = System.IO.Path.GetFullPath(Root).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
                return UnsortedProject;

            // For Root\Tower_A\Models\x.glb the parts are Tower_A, Models and x.glb, which gives
            // "Tower_A". Root\Models\x.glb gives "Other", and so does a file directly in the root,
            // because a single part is only a file name.
            string relative = full[root.Length..].TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            string[] parts = relative.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 && !CategoryFolderNames.Contains(parts[0])
                ? SanitizeProject(parts[0])
                : UnsortedProject;
        }
        catch
        {
            return UnsortedProject;
        }
    }

    /// <summary>
    /// Lazily yields folder, type and extension triples, with Renders tagged as the Models type.
    /// The shared folders come first and are created when reached. Per-project paths are only
    /// combined and may not exist, so consumers must check before listing them.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<(string Path, string Type, string Ext)> LibrarySources()
    {
        yield return (Models, FileDescriptor.Models, FileDescriptor.GlbExt);
        yield return (Renders, FileDescriptor.Models, FileDescriptor.GlbExt);
        yield return (Exports, FileDescriptor.Exports, FileDescriptor.GlbExt);
        yield return (Ar, FileDescriptor.Ar, FileDescriptor.GlbExt);
        if (!System.IO.Directory.Exists(Root))
            yield break;

        foreach (var dir in System.IO.Directory.GetDirectories(Root))
        {
            string name = System.IO.Path.GetFileName(dir);
            if (CategoryFolderNames.Contains(name))
                continue;
            yield return (System.IO.Path.Combine(dir, "Models"), FileDescriptor.Models, FileDescriptor.GlbExt);
            yield return (System.IO.Path.Combine(dir, "Renders"), FileDescriptor.Models, FileDescriptor.GlbExt);
            yield return (System.IO.Path.Combine(dir, "Exports"), FileDescriptor.Exports, FileDescriptor.GlbExt);
            yield return (System.IO.Path.Combine(dir, "AR"), FileDescriptor.Ar, FileDescriptor.GlbExt);
        }
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, which lets every getter call
    /// this on each read.
    /// </summary>
    private static string Ensure(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }
}
