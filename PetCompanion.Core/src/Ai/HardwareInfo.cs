using System.IO;

namespace PetCompanion.Core.Ai;

/// <summary>
/// What this PC offers a local model: total and free memory, graphics memory and processors.
/// A zero means "could not be read".
/// </summary>
public sealed record HardwareInfo(long MemoryBytes, long GpuMemoryBytes, string GpuName)
{
    /// <summary>Memory free right now, with Revit open.</summary>
    public long AvailableMemoryBytes { get; init; }

    public int LogicalProcessors { get; init; } = Environment.ProcessorCount;

    /// <summary>Reads this machine's memory and processors. Graphics memory is not read here and stays zero.</summary>
    public static HardwareInfo Detect()
    {
        var memory = GC.GetGCMemoryInfo();
        return new HardwareInfo(memory.TotalAvailableMemoryBytes, 0, "")
        {
            AvailableMemoryBytes = Math.Max(0, memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes),
        };
    }

    /// <summary>For example "16 GB memory, 8 processors".</summary>
    public string Describe()
    {
        var parts = new List<string>
        {
            MemoryBytes > 0 ? AiCatalog.Size(MemoryBytes) + " memory" : "memory unknown",
            LogicalProcessors + " processors",
        };
        if (GpuMemoryBytes > 0)
            parts.Add((GpuName.Length > 0 ? GpuName : "graphics") + " with " + AiCatalog.Size(GpuMemoryBytes));
        return string.Join(", ", parts);
    }

    /// <summary>The operating system's id for this machine; empty when it can't be read.</summary>
    public static string ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string ?? "";
            }
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        {
            return "";
        }
    }
}
