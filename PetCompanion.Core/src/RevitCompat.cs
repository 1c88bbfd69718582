using System;
using System.Linq;

namespace PetCompanion.Core;

/// <summary>The host Revit's release, read from the Revit API assembly loaded in this process.</summary>
public static class RevitCompat
{
    /// <summary>The Revit release year (e.g. 2025 for API version 25); 0 when no Revit API is loaded.</summary>
    public static int CurrentMajor
    {
        get
        {
            var api = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "RevitAPI", StringComparison.OrdinalIgnoreCase));
            int major = api?.GetName().Version?.Major ?? 0;
            return major <= 0 ? 0 : major < 100 ? 2000 + major : major;
        }
    }
}
