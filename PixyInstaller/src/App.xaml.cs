/*
 * Entry point: with --remove-system-copy it runs PixyCleaner.RunElevatedHelper and exits with its
 * result as the exit code; otherwise it opens the installer wizard.
 */
using System;
using System.Linq;
using System.Windows;
using PixyInstaller.Core;

namespace PixyInstaller
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args.Contains("--remove-system-copy"))
            {
                Shutdown(PixyCleaner.RunElevatedHelper(e.Args));
                return;
            }

            new MainWindow().Show();
        }
    }
}
