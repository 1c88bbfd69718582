// A second hidden string table of the licence client (beside namespace A's bva.epy), built only
// so that its callers compile. Nothing is decoded and no text stands in its place: each member
// returns its own name as an opaque token (upper-case letters marked with '^', so no two tokens
// differ only by case), so endpoint and header comparisons never match and the
// calls that need the real values fail closed.
namespace Tortabex
{
    internal static class Lb
    {
        /// <summary>The opaque token of a member: its name with every upper-case letter marked by '^', so that
        /// no two tokens differ only by case (tables keyed ignoring case keep them apart).</summary>
        private static string Token(string name)
        {
            var marked = new System.Text.StringBuilder(name.Length * 2);
            foreach (char ch in name)
            {
                if (char.IsUpper(ch)) marked.Append('^');
                marked.Append(ch);
            }
            return marked.ToString();
        }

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
