using System.Windows;

namespace PixyInstaller.Dialogs
{
    public static class InstallerChrome
    {
        public static void Apply(Window window, string title)
        {
            window.Title                 = title;
            window.Width                 = 760;
            window.Height                = 500;
            window.ResizeMode            = ResizeMode.CanMinimize;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
