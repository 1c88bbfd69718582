namespace DalvaLia.Core;

/// <summary>Detail tier a generation model runs at (ModelRegistry keys its per-tier parameters by it).</summary>
public enum DetailLevel
{
    Draft,
    Standard,
    High,
}

/// <summary>How a generated model is coloured; the order matches the four items of the options window's colour combo.</summary>
public enum ColorMode
{
    Palette,
    Average,
    BaseColor,
    None,
}
