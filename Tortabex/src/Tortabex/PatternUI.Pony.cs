// The pattern window's hidden string table (pony.fetch), built only so that its callers compile.
// The original text of these strings is not had here: nothing is decoded, no text stands in
// their place and there is no decoder. Each member returns its own name as an opaque token.
namespace pony
{
    internal static class fetch
    {
        internal static string BTRV() => nameof(BTRV);
        internal static string Btrv() => nameof(Btrv);
        internal static string no() => nameof(no);
    }
}
