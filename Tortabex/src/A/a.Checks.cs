// The licence client's response and signature checks, built from their callers. The verifying key
// and the signed-response scheme are hidden and not had here: nothing is decoded, and every check
// refuses, so no server answer or signed document is ever taken as genuine (fails closed).
using System;
using System.Diagnostics;
using System.Net.Http;

namespace A
{
    internal static class a
    {
        /// <summary>Whether the server's answer carries a valid signature: never, without the key.</summary>
        internal static bool iqz(HttpResponseMessage response) => false;

        /// <summary>Whether the answer was signed at all (chooses the refusal's wording); no signature is recognised.</summary>
        internal static bool A(HttpResponseMessage response) => false;

        /// <summary>Verifies a signature over a payload: refused, without the key.</summary>
        internal static bool A(string payload, string signature) => false;

        /// <summary>A timed diagnostic scope: writes the step and its duration to the trace when disposed.</summary>
        internal static IDisposable iqz(string step) => new Scope(step);

        private sealed class Scope : IDisposable
        {
            private readonly string _step;
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            public Scope(string step) => _step = step;

            public void Dispose() => Trace.WriteLine("Pixy licence: " + _step + " took " + _watch.ElapsedMilliseconds + " ms");
        }
    }
}
