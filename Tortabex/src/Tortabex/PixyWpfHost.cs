using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;

namespace Tortabex
{
    public static class PixyWpfHost
    {
        private static bool _initialized;

        /// <summary>Ensures a WPF <see cref="Application"/> exists (once per process).</summary>
        public static void Ensure()
        {
            // The flag is set even when Revit already supplies an Application, so the check is
            // done once per process.
            if (_initialized) return;

            if (Application.Current == null)
            {
                // Explicit shutdown keeps the Application alive when a tool window closes; its
                // constructor registers it as Application.Current.
                var app = new Application
                {
                    ShutdownMode = ShutdownMode.OnExplicitShutdown
                };
            }

            _initialized = true;
        }

        /// <summary>Runs the work on the WPF application's (STA) UI thread and returns its result.</summary>
        public static System.Threading.Tasks.Task<T> RunOnStaTaskAsync<T>(System.Func<T> work)
        {
            Ensure();
            var dispatcher = Application.Current?.Dispatcher;
            // Without a dispatcher the work runs inline on the calling thread.
            if (dispatcher == null || dispatcher.CheckAccess())
                return System.Threading.Tasks.Task.FromResult(work());
            return dispatcher.InvokeAsync(work).Task;
        }

        /// <summary>Ensures WPF is available and parents the window to Revit.</summary>
        public static void PrepareModalWindow(Window window, UIApplication uiApp)
        {
            if (window == null) return;

            Ensure();
            SetRevitOwner(window, uiApp);
        }

        /// <summary>Sets the owner to Revit's main window so modal dialogs stack correctly.</summary>
        public static void SetRevitOwner(Window window, UIApplication uiApp)
        {
            if (window == null) return;

            try
            {
                // Prefers Revit's own handle and falls back to the process main window when none
                // is given or it is zero.
                var hwnd = uiApp?.MainWindowHandle ?? System.IntPtr.Zero;
                if (hwnd == System.IntPtr.Zero)
                    hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                // With no handle at all the owner stays unset instead of pointing at nothing.
                if (hwnd != System.IntPtr.Zero)
                    new WindowInteropHelper(window).Owner = hwnd;
            }
            catch
            {
                // leave owner unset if Revit's HWND is unavailable
            }
        }
    }
}
