// The BIM parameters' hidden string table, built only so that its callers compile.
// The original text of these strings is not had here: nothing is decoded, no text stands in
// their place and there is no decoder. Each member returns its own name as an opaque token, the
// same as namespace A's table (bva.epy).
namespace Tortabex.Bim
{
    internal static class Gef
    {
        internal static string BCC() => nameof(BCC);
        internal static string BFA() => nameof(BFA);
        internal static string BFB() => nameof(BFB);
        internal static string BFC() => nameof(BFC);
        internal static string BFD() => nameof(BFD);
        internal static string BFE() => nameof(BFE);
        internal static string BFF() => nameof(BFF);
        internal static string BFG() => nameof(BFG);
        internal static string BFH() => nameof(BFH);
        internal static string BFI() => nameof(BFI);
        internal static string BFa() => nameof(BFa);
        internal static string BFb() => nameof(BFb);
        internal static string BFc() => nameof(BFc);
        internal static string BFd() => nameof(BFd);
        internal static string BFe() => nameof(BFe);
        internal static string BFf() => nameof(BFf);
        internal static string BFg() => nameof(BFg);
        internal static string BFh() => nameof(BFh);
        internal static string BeY() => nameof(BeY);
        internal static string BeZ() => nameof(BeZ);
        internal static string Bew() => nameof(Bew);
        internal static string Bex() => nameof(Bex);
        internal static string Bey() => nameof(Bey);
        internal static string Bez() => nameof(Bez);
        internal static string GL() => nameof(GL);
        internal static string aa() => nameof(aa);
        internal static string adf() => nameof(adf);
        internal static string azy() => nameof(azy);
        internal static string cD() => nameof(cD);
        internal static string hS() => nameof(hS);
    }
}
