using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PixyInstaller.Core
{
    public static class RevitDetector
    {
        public static readonly int[] SupportedYears = { 2025, 2026, 2027 };

        public static List<RevitInstallation> Detect()
        {
            return Detect(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        /// <summary>One entry per supported year; a year counts as installed when its Revit.exe is
        /// present under the Program Files folder.</summary>
        public static List<RevitInstallation> Detect(string programFilesFolder, string appDataFolder)
        {
            var result = new List<RevitInstallation>();
            foreach (int year in SupportedYears)
            {
                string installPath = Path.Combine(programFilesFolder, "Autodesk", "Revit " + year);
                result.Add(new RevitInstallation
                {
                    Year         = year,
                    InstallPath  = installPath,
                    AddinsFolder = AddinsFolder(appDataFolder, year),
                    IsDetected   = File.Exists(Path.Combine(installPath, "Revit.exe"))
                });
            }
            return result;
        }

        public static bool IsRevitRunning()
        {
            return Process.GetProcessesByName("Revit").Length > 0;
        }

        /// <summary>Revit's Addins folder for a year under a root such as %AppData% (per user) or
        /// %ProgramData% (machine-wide).</summary>
        public static string AddinsFolder(string root, int year)
        {
            return Path.Combine(root, "Autodesk", "Revit", "Addins", year.ToString());
        }
    }
}
