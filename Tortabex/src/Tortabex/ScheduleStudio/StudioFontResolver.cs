using System;
using System.IO;
using PdfSharp.Fonts;
using PdfSharp.WPFonts;

namespace Tortabex.ScheduleStudio;

/// <summary>
/// Fonts for the PDF export. PDFsharp finds no font by itself, so "Segoe UI" (and any other family
/// the export asks for) is read from the Windows fonts folder, or, where that has no Segoe UI, from
/// the Segoe WP faces that ship inside the PDFsharp package.
/// </summary>
internal sealed class StudioFontResolver : IFontResolver
{
    private static readonly object Gate = new();

    /// <summary>Installs the resolver once, before the first PDF is drawn.</summary>
    public static void Ensure()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new StudioFontResolver();
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(isBold ? "segoeuib" : "segoeui");

    public byte[] GetFont(string faceName)
    {
        string windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName + ".ttf");
        if (OperatingSystem.IsWindows() && File.Exists(windows)) return File.ReadAllBytes(windows);
        return faceName == "segoeuib" ? FontDataHelper.SegoeWPBold : FontDataHelper.SegoeWP;
    }
}
