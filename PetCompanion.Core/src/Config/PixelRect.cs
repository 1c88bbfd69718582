namespace PetCompanion.Core.Config;

/// <summary>An axis-aligned rectangle in integer pixel coordinates with top-left origin.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);
