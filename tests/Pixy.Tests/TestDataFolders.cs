using System.Runtime.CompilerServices;

namespace Pixy.Tests;

/// <summary>
/// The add-in keeps its stores (the licence file, settings) under the user's data folders. The
/// test run points those folders (XDG_DATA_HOME, XDG_CONFIG_HOME, which .NET reads for them) at a
/// fresh temp folder before any test runs, so no test reads or writes the machine's own.
/// </summary>
internal static class TestDataFolders
{
    [ModuleInitializer]
    internal static void UseTempFolders()
    {
        string root = Path.Combine(Path.GetTempPath(), "pixy-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch { } };
    }
}
