namespace PixyInstaller.Core
{
    public static class AppInfo
    {
        /// <summary>The installer's version, e.g. "1.0.0", from its assembly.</summary>
        public static string Version => typeof(AppInfo).Assembly.GetName().Version.ToString(3);
    }
}
