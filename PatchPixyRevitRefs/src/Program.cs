/*
 * Rewrites the version of every RevitAPI, RevitAPIUI and RevitAPIIFC reference inside a given
 * assembly with Mono.Cecil, then reads the result back to confirm it. Main takes the target
 * version either as literal text or from another assembly's own version, then hands off to
 * PatchFile, which edits the references in place and writes only when something changed.
 * Verification runs CountMismatches on a temporary copy of the written file. Every reader builds
 * its own resolver, seeded with the .NET runtime and reference-pack folders. Exit codes: 0
 * success, 1 usage, 2 missing file, 3 unreadable or invalid version, 4 verification failure, 5
 * patching exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

internal class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine(
                "Usage: PatchPixyRevitRefs <path-to-Pixy.dll> <assembly-version e.g. 25.0.0.0>");
            Console.Error.WriteLine(
                "   or: PatchPixyRevitRefs <path-to-Pixy.dll> --from-revit-api <path-to-RevitAPI.dll>");
            return 1;
        }

        var dllPath = Path.GetFullPath(args[0]);
        if (!File.Exists(dllPath))
        {
            Console.Error.WriteLine("File not found: " + dllPath);
            return 2;
        }

        Version targetVersion;
        if (string.Equals(args[1], "--from-revit-api", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("--from-revit-api requires a path to RevitAPI.dll");
                return 1;
            }

            var revitPath = Path.GetFullPath(args[2]);
            if (!File.Exists(revitPath))
            {
                Console.Error.WriteLine("RevitAPI.dll not found: " + revitPath);
                return 2;
            }

            try
            {
                // The target is the referenced assembly's identity version (Name.Version), which
                // is what the references must match, not any file version.
                targetVersion = ResolveAssemblyVersion(revitPath);
                Console.WriteLine($"PatchPixyRevitRefs: using Revit API version {targetVersion} from {revitPath}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed to read RevitAPI.dll version: " + ex.Message);
                return 3;
            }
        }
        else if (!Version.TryParse(args[1], out targetVersion))
        {
            Console.Error.WriteLine("Invalid version: " + args[1]);
            return 3;
        }

        try
        {
            // Exceptions from patching or verification, including a failed temp copy, end up here
            // as exit code 5.
            return PatchFile(dllPath, targetVersion);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("PatchPixyRevitRefs failed: " + ex.Message);
            return 5;
        }
    }

    /// <summary>
    /// Adds search folders so Cecil can resolve framework types the plugin depends on. These are
    /// every installed version under three shared runtime families, plus the net8.0 and net9.0 ref
    /// folders of each WindowsDesktop reference pack. Folders that don't exist are skipped
    /// silently. If the special folder comes back empty, it falls back to the default Program Files
    /// path.
    /// </summary>
    internal static void AddDotnetFrameworkFolders(DefaultAssemblyResolver resolver)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrEmpty(programFiles))
            programFiles = @"C:\Program Files";

        var shared = Path.Combine(programFiles, "dotnet", "shared");
        if (Directory.Exists(shared))
        {
            foreach (var family in new[] { "Microsoft.WindowsDesktop.App", "Microsoft.NETCore.App", "Microsoft.AspNetCore.App" })
            {
                var familyRoot = Path.Combine(shared, family);
                if (!Directory.Exists(familyRoot))
                    continue;

                // Search all installed runtimes; do not hardcode a minor version.
                foreach (var dir in Directory.GetDirectories(familyRoot))
                    resolver.AddSearchDirectory(dir);
            }
        }

        var packRoot = Path.Combine(programFiles, "dotnet", "packs", "Microsoft.WindowsDesktop.App.Ref");
        if (!Directory.Exists(packRoot))
            return;

        foreach (var versionDir in Directory.GetDirectories(packRoot))
        {
            foreach (var tfm in new[] { "net8.0", "net9.0" })
            {
                var refDir = Path.Combine(versionDir, "ref", tfm);
                if (Directory.Exists(refDir))
                    resolver.AddSearchDirectory(refDir);
            }
        }
    }

    internal static Version ResolveAssemblyVersion(string assemblyPath)
    {
        var resolver = new DefaultAssemblyResolver();
        AddDotnetFrameworkFolders(resolver);

        // InMemory loads the whole file into memory so no handle stays open on it. Deferred mode
        // reads metadata lazily, so only the assembly name is actually parsed.
        var readerParams = new ReaderParameters
        {
            ReadWrite = false,
            InMemory = true,
            AssemblyResolver = resolver,
            ReadingMode = ReadingMode.Deferred
        };

        using (var def = AssemblyDefinition.ReadAssembly(assemblyPath, readerParams))
            return def.Name.Version;
    }

    internal static int CountMismatches(
        string dllPath,
        Version targetVersion,
        out List<string> mismatches)
    {
        mismatches = new List<string>();
        var resolver = new DefaultAssemblyResolver();
        AddDotnetFrameworkFolders(resolver);

        var readerParams = new ReaderParameters
        {
            ReadWrite = false,
            InMemory = true,
            AssemblyResolver = resolver,
            ReadingMode = ReadingMode.Deferred
        };

        var revitAssemblyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RevitAPI",
            "RevitAPIUI",
            "RevitAPIIFC"
        };

        using (var assemblyDef = AssemblyDefinition.ReadAssembly(dllPath, readerParams))
        {
            foreach (var reference in assemblyDef.MainModule.AssemblyReferences)
            {
                if (!revitAssemblyNames.Contains(reference.Name))
                    continue;

                // Version equality compares all four parts, with unspecified parts counted as -1,
                // so a target parsed from "25.0" never equals a reference at 25.0.0.0.
                if (reference.Version != targetVersion)
                    mismatches.Add($"{reference.Name}={reference.Version}");
            }

            return mismatches.Count;
        }
    }

    /// <summary>
    /// Returns true only when no Revit API reference on the copy differs from the target. The GUID
    /// "N" format gives a unique name without dashes, so concurrent runs don't collide.
    /// </summary>
    internal static bool VerifyPatched(string dllPath, Version targetVersion, out List<string> mismatches)
    {
        // Verify on a temporary copy rather than the file itself.
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            "PixyPatchVerify_" + Guid.NewGuid().ToString("N") + ".dll");
        try
        {
            File.Copy(dllPath, tempPath, true);
            return CountMismatches(tempPath, targetVersion, out mismatches) == 0;
        }
        finally
        {
            // Delete failures are swallowed so a leftover temp file can't turn a successful
            // verification into an error.
            try { File.Delete(tempPath); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Returns 0 when the references end at the target version, 4 when verification still finds
    /// mismatches. Exceptions propagate to Main.
    /// </summary>
    internal static int PatchFile(string dllPath, Version targetVersion)
    {
        var revitAssemblyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RevitAPI",
            "RevitAPIUI",
            "RevitAPIIFC"
        };

        // Do not add RevitAPI* search folders; only the .NET runtime folders are used for assembly resolution.
        var resolver = new DefaultAssemblyResolver();
        AddDotnetFrameworkFolders(resolver);

        // ReadWrite with InMemory off keeps the file open for writing back to the same path later.
        var readerParams = new ReaderParameters
        {
            ReadWrite = true,
            InMemory = false,
            AssemblyResolver = resolver,
            ReadingMode = ReadingMode.Deferred
        };

        // The plugin is opened read-write in place, so the patch overwrites the input file;
        // verification afterwards reads a separate copy once this handle is closed, as an open
        // read-write handle would block the copy.
        using (var assemblyDef = AssemblyDefinition.ReadAssembly(dllPath, readerParams))
        {
            var changed = 0;
            foreach (var reference in assemblyDef.MainModule.AssemblyReferences)
            {
                if (!revitAssemblyNames.Contains(reference.Name))
                    continue;

                // References already at the target are not counted, so rerunning on a patched file
                // changes nothing.
                if (reference.Version == targetVersion)
                    continue;

                reference.Version = targetVersion;
                changed++;
            }

            // Writing only on change leaves an already-correct file untouched on disk.
            if (changed > 0)
            {
                var writerParams = new WriterParameters
                {
                    WriteSymbols = false
                };
                // Write with no path saves over the file it was opened from; that is allowed only
                // because ReadWrite is set. No symbol file is produced.
                assemblyDef.Write(writerParams);
                Console.WriteLine($"PatchPixyRevitRefs: updated {changed} Revit assembly reference(s) to {targetVersion} in {dllPath}.");
            }
            else
            {
                Console.WriteLine($"PatchPixyRevitRefs: Revit API references already at {targetVersion} in {dllPath}.");
            }
        }

        // Runs after the using block has released the read-write handle.
        if (!VerifyPatched(dllPath, targetVersion, out var mismatches))
        {
            Console.Error.WriteLine(
                "PatchPixyRevitRefs: verification failed for " + dllPath + ". Still mismatched: " +
                string.Join(", ", mismatches));
            return 4;
        }

        Console.WriteLine($"PatchPixyRevitRefs: verified Revit API refs at {targetVersion}.");
        return 0;
    }
}
