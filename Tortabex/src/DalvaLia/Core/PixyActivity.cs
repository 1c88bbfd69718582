/*
 * Collects usage events into a bounded in-memory queue and posts them in batches as JSON to the
 * configured publish endpoint, and also sends one-off crash reports. Track trims each event,
 * enqueues it under a shared lock and, on first use, starts a timer that runs FireAndForgetFlush
 * every 45 seconds; Flush starts the same work on demand. FlushAsync takes up to 25 events under
 * the lock, sets a flag so only one post runs at a time, posts them to "events" and clears the
 * flag when done. Both senders attach the device id, assembly version and RevitVersion, and
 * swallow every failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaLia.Core
{
    public static class PixyActivity
    {
        /// <summary>
        /// Sent as revitVersion in every event batch and crash report; it stays null until a caller
        /// sets it.
        /// </summary>
        public static string RevitVersion { get; set; }

        // The panorama command's telemetry id and name. Their text is not had here: each is its
        // own name as an opaque token.
        public const string CommandId = nameof(CommandId);
        public const string CommandName = nameof(CommandName);

        /// <summary>
        /// The property names are lowercase, so the default JsonSerializer writes them as "tool",
        /// "action" and "detail" without any naming options.
        /// </summary>
        private sealed class Event
        {
            public string tool { get; set; }
            public string action { get; set; }
            public string detail { get; set; }
        }

        /// <summary>
        /// Used as both the timer's first delay and its repeat period.
        /// </summary>
        private static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Once 60 events are waiting, each new Track call drops the oldest one to make room.
        /// </summary>
        private const int MaxQueue = 60;
        /// <summary>
        /// A full queue of 60 needs three flushes (25, 25, then 10), one per timer tick or Flush
        /// call.
        /// </summary>
        private const int MaxBatch = 25;

        /// <summary>
        /// Guards Pending, _timer and _flushing, which Track, timer callbacks and FlushAsync share
        /// across threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Queue<Event> Pending = new Queue<Event>();
        private static Timer _timer;
        /// <summary>
        /// True while a batch is being posted; a flush started meanwhile returns at once and leaves
        /// its events queued for a later tick.
        /// </summary>
        private static bool _flushing;

        public static void Track(string tool, string action, string detail = null)
        {
            try
            {
                // Events without a tool or an action are dropped silently.
                if (string.IsNullOrWhiteSpace(tool) || string.IsNullOrWhiteSpace(action)) return;
                lock (Gate)
                {
                    if (Pending.Count >= MaxQueue) Pending.Dequeue();   // bounded - never grow unbounded
                    Pending.Enqueue(new Event
                    {
                        tool = Trim(tool, 64),
                        action = Trim(action, 32).ToLowerInvariant(),
                        detail = string.IsNullOrWhiteSpace(detail) ? null : Trim(detail, 500)
                    });
                    // Created inside the lock, so concurrent first calls cannot start two timers.
                    if (_timer == null) _timer = new Timer(_ => FireAndForgetFlush(), null, FlushEvery, FlushEvery);
                }
            }
            catch (Exception) { /* never let analytics disturb a tool */ }
        }

        // Flush pending events now (e.g. just before Revit closes)
        public static void Flush() => FireAndForgetFlush();

        private static void FireAndForgetFlush()
        {
            // The returned task is discarded; FlushAsync catches its own errors, and this catch
            // only covers a throw before its first await.
            try { _ = FlushAsync(); } catch (Exception) { }
        }

        private static async Task FlushAsync()
        {
            List<Event> batch;
            lock (Gate)
            {
                if (_flushing || Pending.Count == 0) return;
                _flushing = true;
                batch = new List<Event>();
                while (Pending.Count > 0 && batch.Count < MaxBatch) batch.Add(Pending.Dequeue());
            }
            // The network work runs outside the lock, so Track never waits on a slow post.
            try
            {
                var s = Settings.Load();
                var payload = new { deviceId = SafeDeviceId(), appVersion = SafeAppVersion(), revitVersion = RevitVersion, events = batch };
                using var http = new HttpClient { BaseAddress = new Uri(s.EffectivePublishEndpoint + "/"), Timeout = TimeSpan.FromSeconds(10) };
                var token = s?.EffectivePublishToken;
                if (!string.IsNullOrWhiteSpace(token)) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                // The response status is not checked, and the dequeued batch is not requeued if
                // the post fails.
                await http.PostAsync("events", content).ConfigureAwait(false);
            }
            catch (Exception) { /* best effort - never let analytics disturb a tool */ }
            finally { lock (Gate) { _flushing = false; } }
        }

        /// <summary>
        /// Returns true only for a success status; any exception, including the 30-second timeout,
        /// yields false. The log is cut to 204,800 characters and the summary to 500.
        /// </summary>
        public static async Task<bool> SendCrashReportAsync(string summary, string log)
        {
            try
            {
                var s = Settings.Load();
                var payload = new
                {
                    deviceId = SafeDeviceId(),
                    appVersion = SafeAppVersion(),
                    revitVersion = RevitVersion,
                    summary = Trim(summary, 500),
                    log = Trim(log, 200 * 1024)
                };
                using var http = new HttpClient { BaseAddress = new Uri(s.EffectivePublishEndpoint + "/"), Timeout = TimeSpan.FromSeconds(30) };
                var token = s?.EffectivePublishToken;
                if (!string.IsNullOrWhiteSpace(token)) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync("crash", content).ConfigureAwait(false);
                return resp.IsSuccessStatusCode;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returning null on failure lets the payload still be sent, with a null deviceId.
        /// </summary>
        private static string SafeDeviceId()
        {
            try { return Trim(Tortabex.PersistentDeviceId.GetOrCreateDeviceId(), 128); } catch (Exception) { return null; }
        }

        private static string SafeAppVersion()
        {
            try { return Trim(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(), 32); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Null or empty input is returned unchanged; otherwise the first max characters are kept,
        /// so "Export" with max 3 gives "Exp".
        /// </summary>
        private static string Trim(string value, int max) => string.IsNullOrEmpty(value) ? value : value.Substring(0, Math.Min(value.Length, max));
    }
}
