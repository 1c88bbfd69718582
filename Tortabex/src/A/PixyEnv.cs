// Hidden constants of the add-in (like namespace A's bva.epy), built only so that their callers
// compile. Their text is not had here: nothing is decoded and no text stands in their place; each
// is its own name as an opaque token, so comparisons with server or stored data never match
// (fails closed).
namespace Tortabex
{
    internal static class PixyEnv
    {
        internal const string cLW = nameof(cLW);
        internal const string cLn = nameof(cLn);
        internal const string cOE = nameof(cOE);
        internal const string cOI = nameof(cOI);
        internal const string chC = nameof(chC);
        internal const string claa = nameof(claa);
        internal const string clab = nameof(clab);
        internal const string clbb = nameof(clbb);
        internal const string clbc = nameof(clbc);
        internal const string clbd = nameof(clbd);
        internal const string cleW = nameof(cleW);
        internal const string cleY = nameof(cleY);
        internal const string cleZ = nameof(cleZ);
    }

    internal static class PixyUx
    {
        internal const string cLG = nameof(cLG);
    }
}
