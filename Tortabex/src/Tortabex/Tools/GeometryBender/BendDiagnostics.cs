/*
 * Appends timestamped diagnostic lines, with optional exception text, to a geometry-bender log
 * under the user's local application data folder. It keeps the current file plus one rolled-over
 * copy.
 */
using System;
using System.Globalization;
using System.IO;

namespace Tortabex.Tools.GeometryBender
{
    internal static class BendDiagnostics
    {
        private static readonly object Gate = new object();

        internal static void Write(string message, Exception error = null)
        {
            try
            {
                // The lock serializes writes and rollover across threads in this process.
                lock (Gate)
                {
                    string root = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "DalvaLiaStudio",
                        "debug");
                    Directory.CreateDirectory(root);
                    string path = Path.Combine(root, "geometry-bender.log");
                    // Once the log passes 4,000,000 bytes it is renamed to .previous, replacing
                    // any older copy, so disk use stays near two files.
                    if (File.Exists(path) && new FileInfo(path).Length > 4000000L)
                        File.Move(path, path + ".previous", overwrite: true);
                    // Concatenating the exception calls its ToString, which includes its type,
                    // message and stack trace.
                    File.AppendAllText(
                        path,
                        DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) +
                        "  " + message + Environment.NewLine +
                        (error == null ? string.Empty : error + Environment.NewLine));
                }
            }
            catch
            {
                // Diagnostics must never become a second source of model failures.
            }
        }
    }
}
