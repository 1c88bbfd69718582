// Hidden strings of the tool-settings descriptors (the Bva… names the settings files read), built
// only so that their callers compile. The original text of these strings is not had here: nothing
// is decoded, no text stands in their place and there is no decoder. Each member returns its own
// name as an opaque token (like bva.epy); Verbatim.TextNeeded marks text that was not kept and is
// empty. A value that can't be had fails closed.
namespace Tortabex.Pet.ToolSettings
{
    internal static class BvaTokens
    {
        internal static readonly string BvaBAD = nameof(BvaBAD);
        internal static readonly string BvaBAE = nameof(BvaBAE);
        internal static readonly string BvaBAG = nameof(BvaBAG);
        internal static readonly string BvaBAL = nameof(BvaBAL);
        internal static readonly string BvaBAY = nameof(BvaBAY);
        internal static readonly string BvaBAZ = nameof(BvaBAZ);
        internal static readonly string BvaBAg = nameof(BvaBAg);
        internal static readonly string BvaBAh = nameof(BvaBAh);
        internal static readonly string BvaBAi = nameof(BvaBAi);
        internal static readonly string BvaBAj = nameof(BvaBAj);
        internal static readonly string BvaBAm = nameof(BvaBAm);
        internal static readonly string BvaBAw = nameof(BvaBAw);
        internal static readonly string BvaBAx = nameof(BvaBAx);
        internal static readonly string BvaBBa = nameof(BvaBBa);
        internal static readonly string BvaBBb = nameof(BvaBBb);
        internal static readonly string BvaBbS = nameof(BvaBbS);
        internal static readonly string BvaBbT = nameof(BvaBbT);
        internal static readonly string BvaBbf = nameof(BvaBbf);
        internal static readonly string BvaBbk = nameof(BvaBbk);
        internal static readonly string BvaBbl = nameof(BvaBbl);
        internal static readonly string BvaBbu = nameof(BvaBbu);
        internal static readonly string BvaBgQ = nameof(BvaBgQ);
        internal static readonly string BvaBgT = nameof(BvaBgT);
        internal static readonly string BvaBgk = nameof(BvaBgk);
        internal static readonly string BvaBjw = nameof(BvaBjw);
        internal static readonly string BvaBno = nameof(BvaBno);
        internal static readonly string BvaBnp = nameof(BvaBnp);
        internal static readonly string BvaBqT = nameof(BvaBqT);
        internal static readonly string BvaBqX = nameof(BvaBqX);
        internal static readonly string BvaBqY = nameof(BvaBqY);
        internal static readonly string BvaBqZ = nameof(BvaBqZ);
        internal static readonly string BvaBra = nameof(BvaBra);
        internal static readonly string BvaBrb = nameof(BvaBrb);
        internal static readonly string BvaBrc = nameof(BvaBrc);
    }

    internal static class Verbatim
    {
        internal const string TextNeeded = "";
    }
}
