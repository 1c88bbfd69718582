// The hidden string tables of PetHostInspection's edit planner (R: its messages, P: its request keys),
// built only so that their callers compile. The original text of these strings is not had here:
// nothing is decoded, no text stands in their place and there is no decoder. Each member is its
// own name as an opaque token, so request keys never match what a caller sends and a value that
// can't be had fails closed.
namespace Tortabex.Pet;

internal sealed partial class PetHostInspection
{
    private static class R
    {
        internal const string T = nameof(T);
        internal const string U = nameof(U);
        internal const string V = nameof(V);
        internal const string W = nameof(W);
        internal const string Y = nameof(Y);
        internal const string Z = nameof(Z);
        internal const string a = nameof(a);
        internal const string aa = nameof(aa);
        internal const string ab = nameof(ab);
        internal const string ac = nameof(ac);
        internal const string ad = nameof(ad);
        internal const string ae = nameof(ae);
        internal const string af = nameof(af);
        internal const string ag = nameof(ag);
        internal const string ai = nameof(ai);
        internal const string aj = nameof(aj);
        internal const string ak = nameof(ak);
        internal const string al = nameof(al);
        internal const string am = nameof(am);
        internal const string an = nameof(an);
        internal const string ao = nameof(ao);
        internal const string ap = nameof(ap);
        internal const string aq = nameof(aq);
        internal const string ar = nameof(ar);
        internal const string at = nameof(at);
        internal const string au = nameof(au);
        internal const string av = nameof(av);
        internal const string aw = nameof(aw);
        internal const string ax = nameof(ax);
        internal const string ay = nameof(ay);
        internal const string az = nameof(az);
        internal const string b = nameof(b);
        internal const string ba = nameof(ba);
        internal const string bb = nameof(bb);
        internal const string c = nameof(c);
        internal const string d = nameof(d);
        internal const string e = nameof(e);
        internal const string f = nameof(f);
        internal const string g = nameof(g);
        internal const string h = nameof(h);
        internal const string i = nameof(i);
        internal const string j = nameof(j);
        internal const string k = nameof(k);
        internal const string l = nameof(l);
        internal const string m = nameof(m);
        internal const string n = nameof(n);
        internal const string o = nameof(o);
        internal const string p = nameof(p);
        internal const string q = nameof(q);
        internal const string r = nameof(r);
        internal const string s = nameof(s);
        internal const string t = nameof(t);
        internal const string u = nameof(u);
        internal const string v = nameof(v);
        internal const string w = nameof(w);
        internal const string x = nameof(x);
        internal const string y = nameof(y);
        internal const string z = nameof(z);
    }

    private static class P
    {
        internal const string F = nameof(F);
        internal const string M = nameof(M);
        internal const string N = nameof(N);
        internal const string S = nameof(S);
        internal const string V = nameof(V);
    }
}
