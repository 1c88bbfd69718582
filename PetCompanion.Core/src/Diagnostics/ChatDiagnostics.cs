/*
 * Writes one JSON line per chat event to a per-session file under local application data, and
 * packs that file into a zip on demand. A pair of AsyncLocal slots carries the active instance and
 * turn id along the async flow, so code inside a turn can reach Current without being handed a
 * reference. BeginTurn pushes this instance and a fresh turn id. Disposing its scope logs the end
 * of the turn and restores whatever was active before, so turns can nest. Record, the turn id
 * assignment and Export share one lock, which keeps sequence numbers, file appends and the export
 * read in step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace PetCompanion.Core.Diagnostics
{
    /// <summary>Records a privacy-aware end-to-end chat timeline for the current add-in session.</summary>
    public sealed class ChatDiagnostics
    {
        private static readonly AsyncLocal<ChatDiagnostics> Active = new AsyncLocal<ChatDiagnostics>();
        private static readonly AsyncLocal<string> ActiveTurn = new AsyncLocal<string>();
        public static ChatDiagnostics Current => Active.Value;
        /// <summary>
        /// Inside this instance's own async flow the ambient turn id wins. Elsewhere the id of the
        /// latest BeginTurn on this instance is used, which is null before the first turn.
        /// </summary>
        public string TurnId => ReferenceEquals(Current, this) ? ActiveTurn.Value : _turn;

        private readonly object _gate = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly string _path;
        private long _sequence;
        private string _turn;
        public string Error { get; private set; }

        public ChatDiagnostics()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Addin", "ChatDiagnostics");
            _path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".jsonl");
            Record("session_started", new { version = typeof(ChatDiagnostics).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, clrVersion = Environment.Version.ToString(), os = Environment.OSVersion.VersionString, clock = "UTC timestamps and monotonic elapsed milliseconds; progress labels are UI events, not private model reasoning." });
        }

        public IDisposable BeginTurn(string kind)
        {
            var previous = Active.Value;
            var previousTurn = ActiveTurn.Value;
            Active.Value = this;
            // The id goes into both the ambient slot and _turn, under the same lock Record holds
            // while it reads TurnId.
            lock (_gate) ActiveTurn.Value = _turn = System.Guid.NewGuid().ToString("N");
            Record("turn_started", new { kind });
            // The caller must dispose the returned scope in the same async flow, so that
            // turn_finished is logged and the previous instance and turn are restored.
            return new Scope(this, previous, previousTurn);
        }

        public void RecordFailure(string boundary, Exception error)
        {
            // Only type names, the HResult and at most 12 frames rendered as Type.Method are kept;
            // the exception message is never logged.
            Record("failure", new { boundary, type = error.GetType().FullName, hresult = error.HResult, innerType = error.InnerException?.GetType().FullName, frames = new StackTrace(error, false).GetFrames()?.Take(12).Select(frame => { var method = frame.GetMethod(); return method?.DeclaringType?.FullName + "." + method?.Name; }).ToArray() });
        }

        private sealed class Scope : IDisposable
        {
            private readonly ChatDiagnostics _owner;
            private readonly ChatDiagnostics _prior;
            private readonly string _priorTurn;
            private readonly Stopwatch _clock;
            public Scope(ChatDiagnostics owner, ChatDiagnostics prior, string priorTurn) { _owner = owner; _prior = prior; _priorTurn = priorTurn; _clock = Stopwatch.StartNew(); }
            /// <summary>
            /// turn_finished is recorded before the ambient values are restored, so it still
            /// carries this turn's id.
            /// </summary>
            public void Dispose() { _owner.Record("turn_finished", new { durationMs = _clock.Elapsed.TotalMilliseconds }); Active.Value = _prior; ActiveTurn.Value = _priorTurn; }
        }

        public void Record(string kind, object details = null, string turnId = null)
        {
            try
            {
                lock (_gate)
                {
                    // Runs on every write, so a folder removed during the session is created
                    // again.
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                    // _sequence is incremented inside the lock, so concurrent callers get
                    // distinct, ordered numbers; elapsed_ms comes from the monotonic clock started
                    // with the instance.
                    var line = JsonSerializer.Serialize(new { sequence = ++_sequence, utc = DateTimeOffset.UtcNow, elapsed_ms = _clock.Elapsed.TotalMilliseconds, turn_id = turnId ?? TurnId, kind, details = Redacted(details) });
                    // Scrubs bearer tokens, and sk- keys with at least 12 following characters,
                    // from the whole serialized line. This also catches secrets held in values
                    // under harmless keys.
                    line = Regex.Replace(line, @"(?i)\bBearer\s+[a-z0-9._~+/=-]+|\bsk-[a-z0-9_-]{12,}", "[REDACTED]");
                    File.AppendAllText(_path, line + "\n", Encoding.UTF8);
                    Error = null;
                }
            }
            catch (Exception ex)
            {
                // Failures are swallowed so logging cannot throw into the chat path. Error keeps
                // the type name until the next successful write clears it, and Export refuses to
                // run while it is set.
                Error = "Diagnostic logging unavailable: " + ex.GetType().Name;
            }
        }

        private static JsonNode Redacted(object details)
        {
            void Visit(JsonNode value)
            {
                if (value is JsonObject o)
                {
                    // Iterates over a copy because the loop replaces values in the object it is
                    // walking.
                    foreach (var kv in o.ToArray())
                    {
                        // Separators and case are removed, so 'API_Key' and 'api-key' both become
                        // 'apikey' and match.
                        var key = kv.Key.Replace("_", "").Replace("-", "").ToLowerInvariant();
                        if (key == "apikey" || key == "secret" || key == "authorization" || key == "password" ||
                            key == "accesstoken" || key == "refreshtoken" || key == "licensekey")
                            o[kv.Key] = "[REDACTED]";
                        else Visit(kv.Value);
                    }
                }
                else if (value is JsonArray items)
                {
                    foreach (var item in items) Visit(item);
                }
            }
            // A null details value serializes to a null node, which Visit ignores.
            var node = JsonSerializer.SerializeToNode(details);
            Visit(node);
            return node;
        }

        public void Export(string destination)
        {
            lock (_gate)
            {
                // Holding the lock keeps Record from appending while the log is being read.
                if (!File.Exists(_path) || Error != null) throw new IOException(Error ?? "No diagnostic log is available.");
                // The zip is built beside the destination under a unique name and moved into place
                // only once it is complete; the finally block removes it if any step fails.
                var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
                    {
                        archive.CreateEntryFromFile(_path, "events.jsonl", CompressionLevel.Optimal);
                        using (var txt = new StreamWriter(archive.CreateEntry("chat-log.txt").Open(), Encoding.UTF8))
                        {
                            txt.WriteLine("Add-in chat test log — UTC timestamps, monotonic milliseconds. Contains chat and project/tool observations; review before sharing. No provider prompts or private model reasoning.\n");
                            foreach (var line in File.ReadLines(_path))
                            using (var document = JsonDocument.Parse(line))
                            {
                                var item = document.RootElement;
                                // For example, an elapsed_ms of 1234.5678 prints as +1234.568 ms.
                                txt.WriteLine($"[{item.GetProperty("utc")}] +{item.GetProperty("elapsed_ms").GetDouble():F3} ms | {item.GetProperty("kind")} | turn {item.GetProperty("turn_id")}");
                                txt.WriteLine(JsonSerializer.Serialize(item.GetProperty("details"), new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                                txt.WriteLine();
                            }
                        }
                    }
                    // Runs after the archive's using block has closed, so the zip is fully
                    // written; an existing destination file is overwritten.
                    File.Move(temporary, destination, true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
    }
}
