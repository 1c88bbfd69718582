/*
 * Keeps custom pattern definitions as JSON files in a per-user application-data folder, one file
 * per id. Save is the single write path: Rename, Duplicate and Import all go through it, after
 * Load or ReadFile has parsed the source. List rebuilds the library on every call by scanning and
 * parsing each file, and UniqueName relies on it to avoid name clashes. Ids double as file names,
 * so ValidId guards every path built from one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Tortabex.PatternLab;

public static class CustomPatternLibrary
{
    public const string FileExtension = ".pixypattern";
    public const string FileFilter = "Pixy custom pattern (*.pixypattern)|*.pixypattern|JSON (*.json)|*.json";
    /// <summary>
    /// Recomputed on each access; nothing is cached.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pixy", "CustomPatterns");

    /// <summary>
    /// Name is copied from Definition.Name when the entry is built and does not follow later edits
    /// to Definition.
    /// </summary>
    public sealed class Entry
    {
        public string Id;
        public string Name;
        public DateTime Modified;
        public CustomPatternDefinition Definition;
    }

    static string PathOf(string id) => Path.Combine(Folder, id + ".json");
    /// <summary>
    /// Only letters, digits and hyphens, up to 64 characters, so an id such as "../x" or "a.b" is
    /// rejected and cannot leave Folder; a 32-digit GUID in "N" format passes.
    /// </summary>
    static bool ValidId(string id) => !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(c => char.IsLetterOrDigit(c) || c == '-');

    public static List<Entry> List()
    {
        var o = new List<Entry>();
        try
        {
            if (!Directory.Exists(Folder)) return o;
            foreach (var f in Directory.GetFiles(Folder, "*.json"))
            {
                // Errors on one file are swallowed so the rest of the folder is still listed.
                try
                {
                    string id = Path.GetFileNameWithoutExtension(f);
                    // Files over 20,000,000 bytes or with invalid names are skipped silently.
                    if (!ValidId(id) || new FileInfo(f).Length > 20_000_000) continue;
                    if (!CustomPatternDefinition.TryParse(File.ReadAllText(f), out var def, out _)) continue;
                    o.Add(new Entry { Id = id, Name = def.Name, Definition = def, Modified = File.GetLastWriteTime(f) });
                }
                catch { }
            }
        }
        catch { }
        // Sorted by name, case-insensitively, in the current culture.
        return o.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static string Save(CustomPatternDefinition def, string id = null)
    {
        if (def == null) throw new ArgumentNullException(nameof(def));
        // A null or invalid id creates a new entry under a fresh GUID; a valid id overwrites that
        // entry's file.
        if (!ValidId(id)) id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Folder);
        var clean = def.Clone();
        string p = PathOf(id), tmp = p + ".tmp";
        // Writing to a ".json.tmp" file first and then moving it over the target replaces an
        // existing file in one step; the temporary name does not match List's "*.json" scan.
        File.WriteAllText(tmp, clean.ToJson());
        File.Move(tmp, p, true);
        return id;
    }

    /// <summary>First library entry whose name matches (case-insensitive), or null.</summary>
    /// <summary>The saved entry with the id: Load under the name the library picker calls.</summary>
    public static Entry Find(string id) => Load(id);

    public static Entry FindByName(string name) =>
        List().FirstOrDefault(e => string.Equals(e.Name, name?.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public static void Rename(string id, string name)
    {
        // Load returns null for an invalid id, a missing file or unparseable JSON, and all three
        // become this exception.
        var e = Load(id) ?? throw new InvalidOperationException("Pattern not found.");
        // A blank name keeps the current one; otherwise the trimmed name is stored.
        e.Definition.Name = string.IsNullOrWhiteSpace(name) ? e.Definition.Name : name.Trim();
        Save(e.Definition, id);
    }

    public static string Duplicate(string id)
    {
        var e = Load(id) ?? throw new InvalidOperationException("Pattern not found.");
        // "Grid" becomes "Grid copy", or "Grid copy 2" if that name is already taken.
        e.Definition.Name = UniqueName(e.Definition.Name + " copy");
        return Save(e.Definition, null);
    }

    public static void Delete(string id)
    {
        // Invalid ids and missing files are ignored without error.
        if (ValidId(id) && File.Exists(PathOf(id))) File.Delete(PathOf(id));
    }

    public static Entry Load(string id)
    {
        if (!ValidId(id) || !File.Exists(PathOf(id))) return null;
        if (!CustomPatternDefinition.TryParse(File.ReadAllText(PathOf(id)), out var def, out _)) return null;
        return new Entry { Id = id, Name = def.Name, Definition = def, Modified = File.GetLastWriteTime(PathOf(id)) };
    }

    /// <summary>
    /// Reports failures through error instead of throwing; TryParse's own message is passed through
    /// unchanged.
    /// </summary>
    public static CustomPatternDefinition ReadFile(string path, out string error)
    {
        error = null;
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) { error = "File not found."; return null; }
            if (fi.Length > 20_000_000) { error = "File too large."; return null; }
            return CustomPatternDefinition.TryParse(File.ReadAllText(path), out var def, out error) ? def : null;
        }
        catch (Exception ex) { error = ex.Message; return null; }
    }

    public static string Import(string path, out string error)
    {
        var def = ReadFile(path, out error);
        if (def == null) return null;
        // The imported file always gets a new GUID id, and its name is made unique, so importing
        // the same file twice yields "Name" and "Name 2".
        def.Name = UniqueName(def.Name);
        return Save(def, null);
    }

    public static void Export(CustomPatternDefinition def, string path) => File.WriteAllText(path, def.Clone().ToJson());

    /// <summary>
    /// Reads the whole library through List on each call.
    /// </summary>
    public static string UniqueName(string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? "Custom pattern" : name.Trim();
        var names = new HashSet<string>(List().Select(e => e.Name), StringComparer.CurrentCultureIgnoreCase);
        if (!names.Contains(name)) return name;
        // Counting starts at 2: with "Grid" and "Grid 2" taken, the result is "Grid 3".
        for (int i = 2; ; i++) if (!names.Contains($"{name} {i}")) return $"{name} {i}";
    }
}
