// The Kinetic engine's hidden string table (Ops, read by its animation scene), built only so that its
// callers compile. Its text is not had here: nothing is decoded, no text stands in its place and there
// is no decoder. Each member returns its own name as an opaque token (like bva.epy). A value that
// can't be had fails closed.
namespace Tortabex
{
    internal static class Ops
    {
        internal static string a0() => nameof(a0);
        internal static string AG() => nameof(AG);
        internal static string AH() => nameof(AH);
        internal static string AI() => nameof(AI);
        internal static string AJ() => nameof(AJ);
        internal static string AK() => nameof(AK);
        internal static string Bi() => nameof(Bi);
        internal static string bp() => nameof(bp);
        internal static string c() => nameof(c);
        internal static string Ce() => nameof(Ce);
        internal static string Cv() => nameof(Cv);
        internal static string dh() => nameof(dh);
        internal static string eU() => nameof(eU);
        internal static string JI() => nameof(JI);
        internal static string l() => nameof(l);
        internal static string m() => nameof(m);
        internal static string n() => nameof(n);
        internal static string o() => nameof(o);
        internal static string Oy() => nameof(Oy);
        internal static string p() => nameof(p);
        internal static string q() => nameof(q);
        internal static string r() => nameof(r);
        internal static string t() => nameof(t);
        internal static string US() => nameof(US);
        internal static string z() => nameof(z);
    }
}
