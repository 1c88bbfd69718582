using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Tortabex.Tools.GeometryBender;

/// <summary>
/// Counts the writers still open under a transaction name, so a new write waits until an old one
/// (for example one rolling back after a cancel) has finished.
/// </summary>
internal static class TransactionGate
{
    private static readonly Dictionary<string, int> Open = new(StringComparer.Ordinal);

    /// <summary>Marks a writer open under <paramref name="name"/> until the result is disposed.</summary>
    internal static IDisposable Enter(string name)
    {
        lock (Open) Open[name] = (Open.TryGetValue(name, out int n) ? n : 0) + 1;
        return new Exit(name);
    }

    /// <summary>True once no writer is open under <paramref name="name"/>; false when none closed within five seconds.</summary>
    internal static async Task<bool> Idle(string name, CancellationToken token)
    {
        for (int waited = 0; ; waited += 50)
        {
            lock (Open) if (!Open.TryGetValue(name, out int n) || n == 0) return true;
            if (waited >= 5000) return false;
            await Task.Delay(50, token).ConfigureAwait(true);
        }
    }

    private sealed class Exit : IDisposable
    {
        private string _name;
        internal Exit(string name) => _name = name;

        public void Dispose()
        {
            if (_name == null) return;
            lock (Open) if (Open.TryGetValue(_name, out int n)) Open[_name] = Math.Max(0, n - 1);
            _name = null;
        }
    }
}
