namespace Tortabex.Pet.ToolSettings;

/// <summary>A named set of a tool's settings values, saved by the user.</summary>
internal sealed class ToolPreset
{
}

/// <summary>The saved presets of every tool: load, save, apply, coerce to a tool's schema.</summary>
internal static class ToolPresets
{
}
