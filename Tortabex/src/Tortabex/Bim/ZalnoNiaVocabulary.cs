namespace Tortabex.Bim;

/// <summary>Keys of extra values that Schedule Studio shows as whole numbers.</summary>
internal static class ZalnoNiaVocabulary
{
    public const string SheetNumber = "SheetNumber";
    public const string ColoredPinCount = "ColoredPinCount";
    public const string TemporalColorCount = "TemporalColorCount";
}
