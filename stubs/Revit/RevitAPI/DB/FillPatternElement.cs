// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An element holding a fill pattern.</summary>
public class FillPatternElement : Element
{
    private readonly FillPattern _pattern;

    private FillPatternElement(Document document, FillPattern pattern) : base(document)
    {
        _pattern = pattern;
        Name = pattern.Name;
    }

    public FillPattern GetFillPattern() => _pattern;

    public static FillPatternElement Create(Document document, FillPattern fillPattern) => new FillPatternElement(document, fillPattern);
}
