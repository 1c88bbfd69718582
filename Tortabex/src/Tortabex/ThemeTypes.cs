using System.Collections.Generic;
using System.Windows;

namespace Tortabex
{
    /// <summary>A theme group of presets, shown by its description.</summary>
    public sealed class ThemeCategory
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public ThemeCategory(string name, string description)
        {
            Name = name;
            Description = description;
        }
    }

    /// <summary>
    /// A four-colour theme: RGB triples for walls, roofs (ceilings), floors and accent, its group
    /// key and description, and optionally its own category-to-rule mapping.
    /// </summary>
    public sealed class ColorPreset
    {
        public string Category { get; set; }
        public string Description { get; set; }
        public byte[] Walls { get; set; }
        public byte[] Roofs { get; set; }
        public byte[] Floors { get; set; }
        public byte[] Accent { get; set; }
        /// <summary>Rule key to category names; null = the default mapping.</summary>
        public Dictionary<string, List<string>> CategoryAssignments { get; set; }

        public ColorPreset()
        {
        }

        public ColorPreset(string category, string description, byte[] walls, byte[] roofs, byte[] floors, byte[] accent)
        {
            Category = category;
            Description = description;
            Walls = walls;
            Roofs = roofs;
            Floors = floors;
            Accent = accent;
        }
    }

    /// <summary>Where a tool window last stood, kept for the Revit session.</summary>
    public sealed class WindowPlacementState
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public WindowState WindowState { get; set; }
    }

    /// <summary>The Theme Generator's key with the pet and the trial badge (as its pet settings use).</summary>
    internal static class ToolFileIo
    {
        internal const string PetToolKey = "theme-generator";
    }
}
