using System;
using System.Collections.Generic;
using System.IO;

namespace PixyInstaller.Core
{
    /// <summary>
    /// The `--remove-system-copy &lt;year&gt;...` helper mode: removes the add-in's files from the
    /// machine-wide Addins folder (%ProgramData%\Autodesk\Revit\Addins\&lt;year&gt;) of each year given.
    /// Exit codes: 0 removed (or nothing there), 1 no year given, 2 removal failed.
    /// </summary>
    public static class PixyCleaner
    {
        public static int RunElevatedHelper(string[] args)
        {
            return RunElevatedHelper(args, InstallerEngine.DefaultPayloadFolder, InstallerEngine.DefaultSystemRoot);
        }

        public static int RunElevatedHelper(string[] args, string payloadFolder, string systemRoot)
        {
            var years = new List<int>();
            foreach (string arg in args)
                if (int.TryParse(arg, out int year)) years.Add(year);
            if (years.Count == 0) return 1;

            try
            {
                string[] files = Directory.GetFiles(payloadFolder, "*", SearchOption.AllDirectories);
                foreach (int year in years)
                {
                    string folder = RevitDetector.AddinsFolder(systemRoot, year);
                    foreach (string file in files)
                    {
                        string target = Path.Combine(folder, Path.GetRelativePath(payloadFolder, file));
                        if (File.Exists(target)) File.Delete(target);
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }
    }
}
