using System.Linq;

namespace Tortabex.Tools.Scale
{
    // The Scale tool's localizer tables: their text is not in the repo, so a lookup returns its key
    // and a format returns the key joined with its arguments.
    internal static class RP
    {
        internal static string S(string key) => key;
        internal static string F(string key, params object[] args) => string.Join(" ", new object[] { key }.Concat(args));
    }

    internal static class PixyPipeStrings
    {
        internal static string Get(string key) => key;
    }
}
