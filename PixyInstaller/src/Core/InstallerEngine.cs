using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PixyInstaller.Core
{
    public class InstallerEngine
    {
        public const string ManifestName = "Pixy.addin";

        /// <summary>The add-in's files (Pixy.dll, its dependencies, Pixy.addin), which the build copies
        /// from the add-in's output into a payload folder beside the installer.</summary>
        public static string DefaultPayloadFolder => Path.Combine(AppContext.BaseDirectory, "payload");

        /// <summary>Root of the machine-wide copy, %ProgramData%.</summary>
        public static string DefaultSystemRoot =>
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        private readonly string _payloadFolder;
        private readonly string _systemRoot;

        public event EventHandler<InstallProgressEventArgs> Progress;

        public InstallerEngine() : this(DefaultPayloadFolder, DefaultSystemRoot) { }

        public InstallerEngine(string payloadFolder, string systemRoot)
        {
            _payloadFolder = payloadFolder;
            _systemRoot    = systemRoot;
        }

        public Task<bool> InstallAsync(List<RevitInstallation> targets)
        {
            return Task.Run(() => Install(targets));
        }

        private bool Install(List<RevitInstallation> targets)
        {
            try
            {
                if (!File.Exists(Path.Combine(_payloadFolder, ManifestName)))
                {
                    Report("Add-in files not found in " + _payloadFolder, 0, true);
                    return false;
                }
                string[] files = Directory.GetFiles(_payloadFolder, "*", SearchOption.AllDirectories);

                for (int i = 0; i < targets.Count; i++)
                {
                    var target = targets[i];
                    Report($"Installing for Revit {target.Year} into {target.AddinsFolder}…", i * 100 / targets.Count);

                    // Revit would load a machine-wide copy beside this one; it is removed by the
                    // elevated helper mode of this installer.
                    if (File.Exists(Path.Combine(RevitDetector.AddinsFolder(_systemRoot, target.Year), ManifestName)))
                        RemoveSystemCopy(target.Year);

                    foreach (string file in files)
                    {
                        string destination = Path.Combine(target.AddinsFolder, Path.GetRelativePath(_payloadFolder, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(file, destination, true);
                    }
                    Report($"Revit {target.Year}: {files.Length} files installed", (i + 1) * 100 / targets.Count);
                }

                Report("Installation complete", 100);
                return true;
            }
            catch (Exception ex)
            {
                Report("Installation failed: " + ex.Message, 0, true);
                return false;
            }
        }

        private void RemoveSystemCopy(int year)
        {
            Report($"Removing the machine-wide copy for Revit {year} (administrator rights needed)…", 0);
            var start = new ProcessStartInfo(Environment.ProcessPath, "--remove-system-copy " + year)
            {
                UseShellExecute = true,
                Verb            = "runas"
            };
            using var process = Process.Start(start);
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException(
                    $"the machine-wide copy for Revit {year} could not be removed (exit code {process.ExitCode})");
        }

        private void Report(string message, int percent, bool isError = false)
        {
            Progress?.Invoke(this, new InstallProgressEventArgs { Message = message, Percent = percent, IsError = isError });
        }
    }
}
