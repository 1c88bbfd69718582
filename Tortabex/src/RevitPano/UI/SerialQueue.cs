using System;
using System.Threading;
using System.Threading.Tasks;

namespace RevitPano.UI
{
    /// <summary>Runs queued jobs one at a time, in the order they were queued.</summary>
    internal sealed class SerialQueue
    {
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public async Task<T> EnqueueAsync<T>(Func<Task<T>> job)
        {
            await _gate.WaitAsync();
            try { return await job(); }
            finally { _gate.Release(); }
        }
    }
}
