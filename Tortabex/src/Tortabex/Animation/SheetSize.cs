namespace Tortabex.Animation
{
    /// <summary>
    /// A stock sheet that fabrication pieces are cut from; when Splits is set, pieces larger than
    /// the sheet are split into sub-panels of at most its size.
    /// </summary>
    public sealed record SheetSize(string Name, double LengthMm, double WidthMm, bool Splits);
}
