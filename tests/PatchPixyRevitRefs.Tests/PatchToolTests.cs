using System.Diagnostics;
using Mono.Cecil;
using Xunit;

public class PatchToolTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pixy-patch-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // An assembly named `name` at `version` that references each of `refs` at `refVersion`.
    private string MakeAssembly(string name, string version, string refVersion, params string[] refs)
    {
        var path = Path.Combine(_dir, name + ".dll");
        using var asm = AssemblyDefinition.CreateAssembly(
            new AssemblyNameDefinition(name, Version.Parse(version)), name, ModuleKind.Dll);
        foreach (var r in refs)
            asm.MainModule.AssemblyReferences.Add(new AssemblyNameReference(r, Version.Parse(refVersion)));
        asm.Write(path);
        return path;
    }

    private static (int Code, string Out) Run(params string[] args)
    {
        var tool = Path.Combine(AppContext.BaseDirectory, "PatchPixyRevitRefs.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(tool);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    private static Dictionary<string, Version> References(string path)
    {
        using var asm = AssemblyDefinition.ReadAssembly(path);
        return asm.MainModule.AssemblyReferences.ToDictionary(r => r.Name, r => r.Version);
    }

    [Fact]
    public void RewritesRevitReferencesThenReportsThemAlreadyAtTheVersion()
    {
        var dll = MakeAssembly("Pixy", "1.0.0.0", "24.0.0.0", "RevitAPI", "RevitAPIUI", "mscorlib");

        var first = Run(dll, "25.0.0.0");
        Assert.Equal(0, first.Code);
        Assert.Contains("updated 2 Revit assembly reference(s)", first.Out);
        var refs = References(dll);
        Assert.Equal(new Version(25, 0, 0, 0), refs["RevitAPI"]);
        Assert.Equal(new Version(25, 0, 0, 0), refs["RevitAPIUI"]);
        Assert.Equal(new Version(24, 0, 0, 0), refs["mscorlib"]);

        var second = Run(dll, "25.0.0.0");
        Assert.Equal(0, second.Code);
        Assert.Contains("already at 25.0.0.0", second.Out);
    }

    [Fact]
    public void TakesTheVersionFromRevitApiFile()
    {
        var dll = MakeAssembly("Pixy", "1.0.0.0", "24.0.0.0", "RevitAPI", "RevitAPIUI");
        var revitApi = Path.Combine(_dir, "host");
        Directory.CreateDirectory(revitApi);
        var api = MakeAssembly("RevitAPI", "26.0.0.0", "4.0.0.0", "mscorlib");
        var moved = Path.Combine(revitApi, "RevitAPI.dll");
        File.Move(api, moved);

        var result = Run(dll, "--FROM-REVIT-API", moved);
        Assert.Equal(0, result.Code);
        Assert.Equal(new Version(26, 0, 0, 0), References(dll)["RevitAPIUI"]);
    }

    [Fact]
    public void ErrorsExitWithTheirCodes()
    {
        var dll = MakeAssembly("Pixy", "1.0.0.0", "24.0.0.0", "RevitAPI");
        Assert.Equal(1, Run(dll).Code);
        Assert.Equal(1, Run(dll, "--from-revit-api").Code);
        Assert.Equal(2, Run(Path.Combine(_dir, "missing.dll"), "25.0.0.0").Code);
        Assert.Equal(2, Run(dll, "--from-revit-api", Path.Combine(_dir, "none.dll")).Code);
        Assert.Equal(3, Run(dll, "twenty-five").Code);
        File.WriteAllText(Path.Combine(_dir, "bad.dll"), "not an assembly");
        Assert.Equal(3, Run(dll, "--from-revit-api", Path.Combine(_dir, "bad.dll")).Code);
        Assert.Equal(5, Run(Path.Combine(_dir, "bad.dll"), "25.0.0.0").Code);
    }
}
