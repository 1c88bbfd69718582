using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PetCompanion.Core.Diagnostics
{
    /// <summary>
    /// Where the add-in's diagnostics go.
    /// </summary>
    public interface IPetLog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception ex = null);
    }

    /// <summary>
    /// Daily log file under %LOCALAPPDATA%, so a user who hits trouble can read it without
    /// Visual Studio. Failing to write a diagnostic must never be able to break the thing being
    /// diagnosed, so every path through this swallows its own exceptions.
    /// </summary>
    public sealed class FileLog : IPetLog
    {
        private readonly string _directory;
        private readonly object _gate = new object();

        public FileLog(string directory)
        {
            _directory = directory;
        }

        public static string DefaultDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PetCompanion", "logs");

        /// <summary>
        /// Uses local time, so the file name rolls over at local midnight and a message near
        /// midnight can land in the next day's file.
        /// </summary>
        public string CurrentFile => Path.Combine(_directory, $"pet-{DateTime.Now:yyyyMMdd}.log");

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);

        public void Error(string message, Exception ex = null) =>
            Write("ERROR", ex == null ? message : $"{message} | {ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

        private void Write(string level, string message)
        {
            try
            {
                lock (_gate)
                {
                    // The folder is recreated on every write, so logging continues if it is
                    // deleted while running.
                    Directory.CreateDirectory(_directory);
                    File.AppendAllText(CurrentFile,
                        $"{DateTime.Now:HH:mm:ss.fff} {level,-5} {message}{Environment.NewLine}",
                        Encoding.UTF8);
                }
            }
            catch
            {
                // Diagnostics are best effort; they must not become the problem.
            }
        }
    }

    /// <summary>Discards everything.</summary>
    public sealed class NullLog : IPetLog
    {
        public static readonly NullLog Instance = new NullLog();
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message, Exception ex = null) { }
    }

    /// <summary>Keeps lines in memory, so tests can assert that a failure was reported.</summary>
    public sealed class MemoryLog : IPetLog
    {
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Returns a copy taken under the lock, so a caller can enumerate it while other threads
        /// keep logging.
        /// </summary>
        public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToList(); } }

        public void Info(string message) { lock (_lines) _lines.Add("INFO " + message); }
        public void Warn(string message) { lock (_lines) _lines.Add("WARN " + message); }
        public void Error(string message, Exception ex = null)
        {
            lock (_lines) _lines.Add("ERROR " + message + (ex == null ? "" : " | " + ex.GetType().Name + ": " + ex.Message));
        }
    }
}
