using System;
using System.Windows;

namespace Tortabex
{
    /// <summary>Where a window's errors go on the Revit side.</summary>
    internal static class RevitAppActivation
    {
        /// <summary>
        /// The Revit-side error sink of the window. No host registers one in this build, so there
        /// is none and the window shows its own message box.
        /// </summary>
        internal static Action<string> ErrorSink(Window window) => null;
    }
}
