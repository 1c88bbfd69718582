using System.Collections.Generic;

namespace Tortabex.PatternLab;

/// <summary>Hashes TriMesh's packed (low id, high id) edge keys by mixing both halves.</summary>
internal sealed class EdgeKeyComparer : IEqualityComparer<long>
{
    public static readonly EdgeKeyComparer Instance = new();
    public bool Equals(long a, long b) => a == b;
    public int GetHashCode(long k) => unchecked((int)(k >> 32) * 486187739 ^ (int)k);
}
