// A second hidden string table of the licence client (beside namespace A's bva.epy), built only
// so that its callers compile. Nothing is decoded and no text stands in its place: each member
// returns its own name as an opaque token (its UTF-8 bytes written as upper-case hex, so no two
// tokens differ only by case), so endpoint and header comparisons never match and the
// calls that need the real values fail closed.
namespace Tortabex
{
    internal static class Lb
    {
        /// <summary>The opaque token of a member, as bva.epy makes it.</summary>
        private static string Token(string name) => global::bva.epy.Token(name);

        internal static string uA() => Token(nameof(uA));
        internal static string uM() => Token(nameof(uM));
        internal static string uN() => Token(nameof(uN));
        internal static string uO() => Token(nameof(uO));
        internal static string uP() => Token(nameof(uP));
        internal static string uQ() => Token(nameof(uQ));
        internal static string uR() => Token(nameof(uR));
        internal static string uS() => Token(nameof(uS));
        internal static string uT() => Token(nameof(uT));
        internal static string uU() => Token(nameof(uU));
        internal static string uV() => Token(nameof(uV));
        internal static string uW() => Token(nameof(uW));
        internal static string uX() => Token(nameof(uX));
    }
}
