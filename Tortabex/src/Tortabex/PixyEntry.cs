using System;
using System.Threading.Tasks;
using System.Windows;

namespace Tortabex
{
    /// <summary>The add-in's entry state the licence client reads: the licence manager window, while it is open.</summary>
    internal static class PixyEntry
    {
        internal static Window PixyLicenseManagerDialogParent => A.A.LicenseWindow;
    }

    /// <summary>Runs a module's dialog work while its owner window is disabled, as a modal over it.</summary>
    internal static class ModuleDialogLauncher
    {
        internal static async Task<bool> AttachDialogModalAsync(Window owner, Func<Task<bool>> run, bool ownOnlyWhenNoChildModalForms)
        {
            bool wasEnabled = owner?.IsEnabled ?? false;
            try
            {
                if (owner != null) owner.IsEnabled = false;
                return await run().ConfigureAwait(true);
            }
            finally
            {
                if (owner != null) owner.IsEnabled = wasEnabled;
            }
        }
    }
}
