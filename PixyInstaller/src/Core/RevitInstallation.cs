namespace PixyInstaller.Core
{
    public class RevitInstallation
    {
        public int Year { get; set; }

        /// <summary>Revit's program folder, e.g. C:\Program Files\Autodesk\Revit 2025.</summary>
        public string InstallPath { get; set; }

        /// <summary>The per-user Addins folder the add-in is installed into.</summary>
        public string AddinsFolder { get; set; }

        public bool IsDetected { get; set; }

        public string Summary => "Installed at " + InstallPath;
    }
}
