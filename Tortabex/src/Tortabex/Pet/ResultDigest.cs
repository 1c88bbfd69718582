using System.Security.Cryptography;
using System.Text;

namespace Tortabex.Pet;

/// <summary>The digest the cloud sends beside a reply: the SHA-256 of the reply's body, in hex.</summary>
internal static class ResultDigest
{
    public static bool Matches(string body, string digest) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body ?? ""))), digest?.Trim(), StringComparison.OrdinalIgnoreCase);
}
