using System;
using System.Diagnostics;

namespace A
{
    /// <summary>
    /// The licence client's diagnostic lines (claim fallbacks, dispatcher failures), written to the
    /// trace like A.a's timed steps; a failure to write never reaches the licence flow.
    /// </summary>
    internal static class PixyLicenseDiagnosticsLog
    {
        internal static void WriteLine(string message) => TryAppend(message);

        internal static void TryAppend(string message)
        {
            try
            {
                Trace.WriteLine("Pixy licence: " + message);
            }
            catch (Exception)
            {
            }
        }
    }
}
