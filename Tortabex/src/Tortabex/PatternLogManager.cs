namespace Tortabex
{
    /// <summary>The pattern window's diagnostic log: one line to the trace listeners.</summary>
    internal static class LogManager
    {
        internal static void Log(string message) => System.Diagnostics.Trace.WriteLine(message);
    }
}
