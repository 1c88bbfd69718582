/*
 * Stores two per-user yes/no flags as DWORD values under one current-user registry key, so the
 * promo dock can remember which offers to hide. Reads fall back to false and writes are dropped
 * without error when the registry call fails.
 */
using Microsoft.Win32;

namespace Tortabex
{
    /// <summary>
    /// Per-user persisted options for the Revit session promo dock.
    /// </summary>
    internal static class PixyStartupPromoRegistry
    {
        private const string SubKey = "Software\\Tortabex\\RevitAddon\\Startup";

        public static bool IsNewToolsOfferSuppressed()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(SubKey, false);
                // The int pattern treats a missing key, a missing value or a value of another
                // kind, such as a string, as not suppressed; any nonzero DWORD counts as true.
                if (key?.GetValue("SuppressSequenceDimensionOffer") is int v)
                    return v != 0;

                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsTrialOfferSuppressed()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(SubKey, false);
                if (key?.GetValue("SuppressTrialOffer") is int v)
                    return v != 0;

                return false;
            }
            catch
            {
                return false;
            }
        }

        public static void SetSuppressNewToolsOffer(bool suppress)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates the path first if it does not
                // exist, so the first write works on a fresh profile.
                using var key = Registry.CurrentUser.CreateSubKey(SubKey, true);
                key?.SetValue("SuppressSequenceDimensionOffer", suppress ? 1 : 0, RegistryValueKind.DWord);
            }
            catch
            {
            }
        }

        public static void SetSuppressTrialOffer(bool suppress)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(SubKey, true);
                key?.SetValue("SuppressTrialOffer", suppress ? 1 : 0, RegistryValueKind.DWord);
            }
            catch
            {
            }
        }
    }
}
