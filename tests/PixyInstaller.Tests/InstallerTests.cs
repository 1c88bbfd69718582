using PixyInstaller.Core;
using Xunit;

public class InstallerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pixy-installer-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string relativePath, string content = "x")
    {
        var path = Path.Combine(_dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    // A payload as the build makes it: the manifest, the add-in and a dependency in a subfolder.
    private string MakePayload()
    {
        Write("payload/Pixy.addin", "<RevitAddIns/>");
        Write("payload/Pixy.dll", "addin");
        Write("payload/runtimes/win/lib/dep.dll", "dep");
        return Path.Combine(_dir, "payload");
    }

    private List<RevitInstallation> Targets(params int[] years) =>
        years.Select(y => new RevitInstallation
        {
            Year = y, IsDetected = true,
            AddinsFolder = RevitDetector.AddinsFolder(Path.Combine(_dir, "appdata"), y)
        }).ToList();

    private static (bool Ok, List<InstallProgressEventArgs> Progress) Install(InstallerEngine engine, List<RevitInstallation> targets)
    {
        var progress = new List<InstallProgressEventArgs>();
        engine.Progress += (_, e) => progress.Add(e);
        return (engine.InstallAsync(targets).Result, progress);
    }

    [Fact]
    public void InstallAsync_copies_the_manifest_and_files_into_each_years_addins_folder()
    {
        var engine = new InstallerEngine(MakePayload(), Path.Combine(_dir, "programdata"));
        var (ok, progress) = Install(engine, Targets(2025, 2026));

        Assert.True(ok);
        foreach (var year in new[] { "2025", "2026" })
        {
            var folder = Path.Combine(_dir, "appdata", "Autodesk", "Revit", "Addins", year);
            Assert.Equal("<RevitAddIns/>", File.ReadAllText(Path.Combine(folder, "Pixy.addin")));
            Assert.Equal("addin", File.ReadAllText(Path.Combine(folder, "Pixy.dll")));
            Assert.Equal("dep", File.ReadAllText(Path.Combine(folder, "runtimes", "win", "lib", "dep.dll")));
        }
        Assert.DoesNotContain(progress, e => e.IsError);
        Assert.Equal(progress.Select(e => e.Percent).OrderBy(p => p), progress.Select(e => e.Percent));
        Assert.Equal(100, progress[^1].Percent);
        Assert.Contains("complete", progress[^1].Message);
    }

    [Fact]
    public void InstallAsync_without_the_manifest_in_the_payload_fails_and_writes_nothing()
    {
        Write("payload/Pixy.dll");
        var engine = new InstallerEngine(Path.Combine(_dir, "payload"), Path.Combine(_dir, "programdata"));
        var (ok, progress) = Install(engine, Targets(2025));

        Assert.False(ok);
        Assert.True(progress[^1].IsError);
        Assert.False(Directory.Exists(Path.Combine(_dir, "appdata")));
    }

    [Fact]
    public void Detect_lists_every_supported_year_and_finds_the_installed_one()
    {
        Write("programfiles/Autodesk/Revit 2026/Revit.exe");
        Write("programfiles/Autodesk/Revit 2027/readme.txt");

        var found = RevitDetector.Detect(Path.Combine(_dir, "programfiles"), Path.Combine(_dir, "appdata"));

        Assert.Equal(new[] { 2025, 2026, 2027 }, found.Select(r => r.Year));
        Assert.Equal(new[] { 2026 }, found.Where(r => r.IsDetected).Select(r => r.Year));
        Assert.Equal(Path.Combine(_dir, "appdata", "Autodesk", "Revit", "Addins", "2026"), found[1].AddinsFolder);
    }

    [Fact]
    public void Cleaner_removes_the_machine_wide_copy_of_the_given_years_only()
    {
        var payload = MakePayload();
        var programData = Path.Combine(_dir, "programdata");
        var system2025 = RevitDetector.AddinsFolder(programData, 2025);
        var system2026 = RevitDetector.AddinsFolder(programData, 2026);
        Write(Path.Combine(system2025, "Pixy.addin"));
        Write(Path.Combine(system2025, "Pixy.dll"));
        Write(Path.Combine(system2025, "Other.addin"));
        Write(Path.Combine(system2026, "Pixy.addin"));

        int code = PixyCleaner.RunElevatedHelper(new[] { "--remove-system-copy", "2025" }, payload, programData);

        Assert.Equal(0, code);
        Assert.Equal(new[] { "Other.addin" }, Directory.GetFiles(system2025).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(system2026, "Pixy.addin")));
    }

    [Fact]
    public void Cleaner_exit_codes_for_no_year_and_a_failed_removal()
    {
        var programData = Path.Combine(_dir, "programdata");

        Assert.Equal(1, PixyCleaner.RunElevatedHelper(new[] { "--remove-system-copy" }, MakePayload(), programData));
        Assert.Equal(2, PixyCleaner.RunElevatedHelper(new[] { "--remove-system-copy", "2025" }, Path.Combine(_dir, "missing"), programData));
    }
}
