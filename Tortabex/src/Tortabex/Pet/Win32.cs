using System.Windows;
using System.Windows.Interop;

namespace Tortabex.Pet;

/// <summary>
/// The top-level WPF windows the add-in has open in Revit's process, wrapped so the pet can find
/// its own window among them, resize it and keep it above Revit.
/// </summary>
internal static class Win32
{
    /// <summary>The manager of the process's WPF windows; there is always one.</summary>
    internal static WindowManager? ControlManager { get; } = new();

    internal sealed class WindowManager
    {
        /// <summary>
        /// Every WPF window with a window handle in this process, optionally only the visible ones.
        /// Only this process's windows can be reached, so the process filter changes nothing.
        /// </summary>
        public IReadOnlyList<ControlWrapper> GetWindows(bool filterByProcessId, bool filterByVisible)
            => PresentationSource.CurrentSources.OfType<HwndSource>()
                .Select(source => source.RootVisual).OfType<Window>()
                .Where(window => !filterByVisible || window.IsVisible)
                .Select(window => new ControlWrapper(window)).ToList();
    }

    /// <summary>One window as the manager lists it.</summary>
    internal sealed class ControlWrapper
    {
        private readonly Window _window;

        internal ControlWrapper(Window window) => _window = window;

        public object WrappedElement => _window;
        public string Title => _window.Title ?? "";
        public object Content => _window.Content;
        public double Width => _window.Width;
        public double Height => _window.Height;

        /// <summary>Keeps the window above the others and brings it forward.</summary>
        public void BringToTop()
        {
            _window.Topmost = true;
            _window.Activate();
        }
    }
}
