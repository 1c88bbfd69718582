// A second hidden string table of the licence client (beside namespace A's bva.epy), built only
// so that its callers compile. Nothing is decoded and no text stands in its place: each member
// returns its own name as an opaque token, so endpoint and header comparisons never match and the
// calls that need the real values fail closed.
namespace Tortabex
{
    internal static class Lb
    {
        internal static string uA() => nameof(uA);
        internal static string uM() => nameof(uM);
        internal static string uN() => nameof(uN);
        internal static string uO() => nameof(uO);
        internal static string uP() => nameof(uP);
        internal static string uQ() => nameof(uQ);
        internal static string uR() => nameof(uR);
        internal static string uS() => nameof(uS);
        internal static string uT() => nameof(uT);
        internal static string uU() => nameof(uU);
        internal static string uV() => nameof(uV);
        internal static string uW() => nameof(uW);
        internal static string uX() => nameof(uX);
    }
}
