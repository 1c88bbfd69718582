using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Tortabex
{
    /// <summary>
    /// Where a window's errors go on the Revit side: a sink registered for the window (for example
    /// by a host that shows them in its own panel), or none, and the window shows a message box.
    /// </summary>
    internal static class RevitAppActivation
    {
        private static readonly ConditionalWeakTable<Window, Action<string>> Sinks = new();

        internal static void SetErrorSink(Window window, Action<string> sink)
        {
            Sinks.Remove(window);
            if (sink != null) Sinks.Add(window, sink);
        }

        internal static Action<string> ErrorSink(Window window) =>
            window != null && Sinks.TryGetValue(window, out var sink) ? sink : null;
    }
}
