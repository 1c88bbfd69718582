/*
 * Maps pattern names to their per-pattern defaults and flags, and maps driver names to LabDriver
 * values. Each name is fetched from a bva.epy accessor and matched with ordinal, case-sensitive
 * string equality. Lookups that cannot find a name fall back to a fixed default instead of
 * throwing. The only state is the two readonly arrays, which are filled once when the class is
 * first used.
 */
namespace Tortabex.PatternLab;

/// <summary>
/// Built-in pattern catalog.
/// </summary>
public static class PatternLabCatalog
{
    public const string CustomName = "Model Line to Pattern";

    /// <summary>
    /// Also accepts BIm(), which is not in Names. For that name IsCustom, and therefore IsLab, is
    /// true, but DefaultDriver and Describe fall through to their defaults.
    /// </summary>
    public static bool IsCustom(string name) { return name == bva.epy.Ol() || name == bva.epy.BIm(); }
    /// <summary>
    /// These are the 18 names in the same order as the properties below, ending with the Custom
    /// name. IsLab searches this array with Array.IndexOf, so a name must match an entry exactly,
    /// including case.
    /// </summary>
    public static readonly string[] Names = new[]
    {
        bva.epy.zV(), bva.epy.BIN(), bva.epy.PH(), bva.epy.BIP(), bva.epy.BIQ(), bva.epy.Pf(), bva.epy.aBa(), bva.epy.BIp(),
        bva.epy.BIq(), bva.epy.BIn(), bva.epy.BIO(), bva.epy.PF(), bva.epy.BIr(), bva.epy.PG(), bva.epy.BIR(), bva.epy.BIo(),
        bva.epy.Pd(), bva.epy.Ol()
    };

    // The built-in patterns by name, each one of the Names above (and Custom the last).
    public static string Odonata => bva.epy.zV();
    public static string LeafFall => bva.epy.BIN();
    public static string Braille => bva.epy.PH();
    public static string Cerulean => bva.epy.BIP();
    public static string Fibonacci => bva.epy.BIQ();
    public static string Kawaii => bva.epy.Pf();
    public static string Jasper => bva.epy.aBa();
    public static string Mosaic => bva.epy.BIp();
    public static string Honeycomb => bva.epy.BIq();
    public static string Firefly => bva.epy.BIn();
    public static string Luminescence => bva.epy.BIO();
    public static string Bubbles => bva.epy.PF();
    public static string Iris => bva.epy.BIr();
    public static string Lichen => bva.epy.PG();
    public static string Pixel => bva.epy.BIR();
    public static string Sakura => bva.epy.BIo();
    public static string Motif => bva.epy.Pd();
    public static string Custom => bva.epy.Ol();

    // Motif pattern defaults (as LabSettings starts them) and the Braille text when none is given.
    public static string MotifGridParam => bva.epy.ok();
    public static string MotifParam => bva.epy.ol();
    public static string MotifDriveParam => bva.epy.om();
    public static string BraillePlaceholder => bva.epy.ow();

    /// <summary>
    /// The null check means a null name returns false unless IsCustom matched it first.
    /// </summary>
    public static bool IsLab(string name) => IsCustom(name) || (name != null && System.Array.IndexOf(Names, name) >= 0);

    /// <summary>Driver names, indexed by LabDriver value.</summary>
    public static readonly string[] DriverNames = new[]
    {
        bva.epy.ED(), bva.epy.Rf(), bva.epy.nx(), bva.epy.aBB(), bva.epy.aBb(),
        bva.epy.oZ(), bva.epy.ox(), bva.epy.aBC(), bva.epy.BiB()
    };

    /// <summary>
    /// Turns a stored driver name back into the enum. The position found in DriverNames is cast
    /// directly to LabDriver, so the array order must match the enum's numeric values. For example,
    /// the entry at index 2 becomes (LabDriver)2.
    /// </summary>
    public static LabDriver ParseDriver(string s)
    {
        // A null input is replaced by cD() before the search. Any string not found gives index -1,
        // which falls back to LabDriver.Point.
        int i = System.Array.IndexOf(DriverNames, s ?? bva.epy.cD());
        return i >= 0 ? (LabDriver)i : LabDriver.Point;
    }

    /// <summary>
    /// This is the inverse of ParseDriver. A LabDriver value outside 0 to 8 throws
    /// IndexOutOfRangeException, because the array holds nine names.
    /// </summary>
    public static string DriverName(LabDriver d) => DriverNames[(int)d];

    /// <summary>Default driver for a built-in name.</summary>
    public static LabDriver DefaultDriver(string name) => name switch
    {
        { } n when n == bva.epy.zV() => LabDriver.OpeningsAndFloors,
        { } n when n == bva.epy.BIN() => LabDriver.WaveBand,
        { } n when n == bva.epy.PH() => LabDriver.Text,
        { } n when n == bva.epy.BIP() => LabDriver.Point,
        { } n when n == bva.epy.BIQ() => LabDriver.Noise,
        { } n when n == bva.epy.Pf() => LabDriver.None,
        { } n when n == bva.epy.aBa() => LabDriver.Shadows,
        { } n when n == bva.epy.BIp() => LabDriver.Line,
        { } n when n == bva.epy.BIq() => LabDriver.Point,
        { } n when n == bva.epy.BIn() => LabDriver.Noise,
        { } n when n == bva.epy.BIO() => LabDriver.Line,
        { } n when n == bva.epy.PF() => LabDriver.Point,
        { } n when n == bva.epy.BIr() => LabDriver.Point,
        { } n when n == bva.epy.PG() => LabDriver.None,
        { } n when n == bva.epy.BIR() => LabDriver.Line,
        { } n when n == bva.epy.BIo() => LabDriver.None,
        { } n when n == bva.epy.Pd() => LabDriver.WaveBand,
        { } n when n == bva.epy.Ol() => LabDriver.None,
        _ => LabDriver.Point
    };

    // Default Cell_cm per built-in pattern name.
    public static double DefaultCellCm(string name) => name switch
    {
        { } n when n == bva.epy.PH() => 12,
        { } n when n == bva.epy.BIP() => 60,
        { } n when n == bva.epy.BIQ() => 40,
        { } n when n == bva.epy.Pf() => 40,
        { } n when n == bva.epy.aBa() => 25,
        { } n when n == bva.epy.BIp() => 20,
        { } n when n == bva.epy.BIq() => 24,
        { } n when n == bva.epy.BIn() => 25,
        { } n when n == bva.epy.BIO() => 25,
        { } n when n == bva.epy.PF() => 22,
        { } n when n == bva.epy.BIr() => 25,
        { } n when n == bva.epy.PG() => 10,
        { } n when n == bva.epy.BIR() => 15,
        { } n when n == bva.epy.BIo() => 30,
        { } n when n == bva.epy.Pd() => 25,
        _ => 30,
    };

    /// <summary>
    /// Applies only to Fibonacci, Pixel and Sakura, compared by exact string equality.
    /// </summary>
    public static bool IsAlwaysSolid(string name) => name == bva.epy.BIQ() || name == bva.epy.BIR() || name == bva.epy.BIo();

    // True for built-ins whose data driver is ignored.
    public static bool IgnoresDriver(string name) => name == bva.epy.PG() || name == bva.epy.BIo();

    /// <summary>
    /// Applies only to Lichen. Braille defaults to the Text driver but is not listed here, so its
    /// use of text depends on the chosen driver.
    /// </summary>
    public static bool UsesTextAlways(string name) => name == bva.epy.PG();

    /// <summary>Short description of each catalog pattern.</summary>
    public static string Describe(string name) => name switch
    {
        { } n when n == bva.epy.zV() => bva.epy.BIS(),
        { } n when n == bva.epy.BIN() => bva.epy.BIs(),
        { } n when n == bva.epy.PH() => bva.epy.BIT(),
        { } n when n == bva.epy.BIP() => bva.epy.BIt(),
        { } n when n == bva.epy.BIQ() => bva.epy.BIU(),
        { } n when n == bva.epy.Pf() => bva.epy.BIu(),
        { } n when n == bva.epy.aBa() => bva.epy.BIV(),
        { } n when n == bva.epy.BIp() => bva.epy.BIv(),
        { } n when n == bva.epy.BIq() => bva.epy.BIW(),
        { } n when n == bva.epy.BIn() => bva.epy.BIw(),
        { } n when n == bva.epy.BIO() => bva.epy.BIX(),
        { } n when n == bva.epy.PF() => bva.epy.BIx(),
        { } n when n == bva.epy.BIr() => bva.epy.BIY(),
        { } n when n == bva.epy.PG() => bva.epy.BIy(),
        { } n when n == bva.epy.BIR() => bva.epy.BIZ(),
        { } n when n == bva.epy.BIo() => bva.epy.BIz(),
        { } n when n == bva.epy.Pd() => bva.epy.BiA(),
        { } n when n == bva.epy.Ol() => bva.epy.Bia(),
        _ => bva.epy.cD()
    };
}
