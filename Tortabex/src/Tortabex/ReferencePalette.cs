namespace Tortabex;

/// <summary>A named set of colors whose ink and highlight stay at WCAG AA contrast against surface and fill.</summary>
internal sealed record ReferencePalette(
    string Name,
    byte[] Ink,
    byte[] Surface,
    byte[] Fill,
    byte[] Highlight)
{
}
