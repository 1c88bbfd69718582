// A hidden string table of the add-in (like namespace A's bva.epy), built only so that its callers
// compile. Nothing is decoded and no text stands in its place: each member is its own name as an
// opaque token, so values that can't be had match nothing (fails closed).
namespace Tortabex
{
    internal static class _S
    {
        internal const string BBA = nameof(BBA);
        internal const string BaR = nameof(BaR);
        internal const string BaS = nameof(BaS);
        internal const string BaT = nameof(BaT);
        internal const string BaU = nameof(BaU);
        internal const string BaV = nameof(BaV);
        internal const string BaW = nameof(BaW);
        internal const string BaX = nameof(BaX);
        internal const string BaY = nameof(BaY);
        internal const string BaZ = nameof(BaZ);
        internal const string Bar = nameof(Bar);
        internal const string Bas = nameof(Bas);
        internal const string Bat = nameof(Bat);
        internal const string Bau = nameof(Bau);
        internal const string Bav = nameof(Bav);
        internal const string Baw = nameof(Baw);
        internal const string Bax = nameof(Bax);
        internal const string Bay = nameof(Bay);
        internal const string Baz = nameof(Baz);
        internal const string anQ = nameof(anQ);
        internal const string anR = nameof(anR);
        internal const string anp = nameof(anp);
        internal const string ans = nameof(ans);
        internal const string cD = nameof(cD);
        internal const string fQ = nameof(fQ);
    }
}
