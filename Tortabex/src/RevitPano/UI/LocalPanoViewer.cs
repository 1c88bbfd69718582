/*
 * Serves one local image to a web browser: Open checks the file, stops any earlier server, starts
 * an HttpListener on a free loopback port and opens that address through the shell. ServeLoop runs
 * on a background task and answers each request with the image, one of two viewer asset files, or
 * a generated HTML page. A two-hour timer task stops the server on its own. The listener and its
 * cancellation source are held in static fields guarded by Gate, so only one viewer runs at a
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RevitPano.UI
{
    /// <summary>
    /// Локальный отдатчик для просмотра изображения в браузере.
    /// </summary>
    public static class LocalPanoViewer
    {
        /// <summary>
        /// Each attempt picks a new port, because a port found free can be taken before the
        /// listener binds it.
        /// </summary>
        private const int StartAttempts = 5;
        /// <summary>
        /// Guards _listener and _cts; Open, the timeout task and StopLocked all read or replace
        /// them under this lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static HttpListener? _listener;
        private static CancellationTokenSource? _cts;

        public static void Open(string? imagePath, string? title = null)
        {
            // A blank path or a missing file shows a warning and starts no server.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                Tortabex.ModernMessageBox.Show(bva.epy.fg(), bva.epy.fH(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, null, null);
                return;
            }

            // Resolved now against the current directory, so later requests read the same file
            // even if that directory changes.
            var fullPath = Path.GetFullPath(imagePath);
            title ??= Path.GetFileNameWithoutExtension(fullPath);

            lock (Gate)
            {
                // Any earlier viewer is shut down first, so a second Open replaces the first
                // server instead of adding another.
                StopLocked();
                HttpListener listener;
                int port;
                // On failure the fields stay null, because StopLocked has already cleared them.
                try { listener = StartListener(out port); }
                catch (Exception ex)
                {
                    Tortabex.ModernMessageBox.Show(bva.epy.fh() + ex.Message, bva.epy.fH(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, null, null);
                    return;
                }
                var cts = new CancellationTokenSource();
                // Stored only after the listener has started, so StopLocked never sees a
                // half-built server.
                _listener = listener; _cts = cts;

                _ = Task.Run(() => ServeLoop(listener, fullPath, title!, cts.Token));
                _ = Task.Run(async () =>
                {
                    // Cancellation here means StopLocked already ran, so the task just exits.
                    try { await Task.Delay(TimeSpan.FromHours(2), cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    // The reference check keeps this timer from stopping a newer server that a
                    // later Open started with its own token source.
                    lock (Gate) { if (ReferenceEquals(_cts, cts)) StopLocked(); }
                });

                // UseShellExecute hands the address to the system's default handler; the port is
                // the one the listener actually bound.
                try { Process.Start(new ProcessStartInfo { FileName = bva.epy.fI() + port + bva.epy.fi(), UseShellExecute = true }); }
                catch (Exception ex)
                {
                    // If nothing can open the address, the server is stopped rather than left
                    // running unseen.
                    StopLocked();
                    Tortabex.ModernMessageBox.Show(bva.epy.fJ() + ex.Message, bva.epy.fH(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, null, null);
                }
            }
        }

        /// <summary>
        /// Callers must hold Gate. Each step is wrapped separately, so one failing step does not
        /// skip the others. Stopping the listener makes ServeLoop's pending wait fail, and the loop
        /// breaks out.
        /// </summary>
        private static void StopLocked()
        {
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            try { _listener?.Close(); } catch { }
            _cts = null; _listener = null;
        }

        private static HttpListener StartListener(out int port)
        {
            Exception? lastError = null;
            for (var attempt = 0; attempt < StartAttempts; attempt++)
            {
                var listener = new HttpListener();
                try
                {
                    // Port 0 lets the OS choose; the same prefix format is used again in Open to
                    // build the browser address.
                    var chosenPort = GetFreePort();
                    listener.Prefixes.Add(bva.epy.fI() + chosenPort + bva.epy.fi());
                    listener.Start();
                    port = chosenPort;
                    return listener;
                }
                catch (Exception ex) when (ex is HttpListenerException or SocketException)
                {
                    lastError = ex;
                    // Only listener and socket errors trigger a retry; any other exception leaves
                    // the method at once.
                    try { listener.Close(); } catch { }
                }
            }

            // After five failed attempts, the last listener error is rethrown so Open can show its
            // message.
            throw lastError ?? new InvalidOperationException(bva.epy.fj());
        }

        private static int GetFreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            // The probe listener is stopped at once to free the port for HttpListener.
            l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        private static async Task ServeLoop(HttpListener listener, string imagePath, string title, CancellationToken ct)
        {
            // The title is HTML-encoded once, and the page is built once for the whole loop.
            var safeTitle = WebUtility.HtmlEncode(title ?? bva.epy.Ii());
            var html = BuildHtml(safeTitle, ViewerShippedLocally);
            while (!ct.IsCancellationRequested && listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                catch { continue; }
                // A request that arrives after cancellation ends the loop instead of being
                // answered.
                if (ct.IsCancellationRequested) break;

                try
                {
                    // Routes are matched case-insensitively; the two asset routes are the same
                    // strings BuildHtml writes into the page when the assets exist locally.
                    var path = ctx.Request.Url?.AbsolutePath ?? bva.epy.fi();
                    if (path.Equals(bva.epy.bCw(), StringComparison.OrdinalIgnoreCase)
                        || path.Equals(bva.epy.bCX(), StringComparison.OrdinalIgnoreCase))
                        await WriteFileAsync(ctx, imagePath, bva.epy.IO(), ct).ConfigureAwait(false);
                    else if (path.Equals(bva.epy.fP(), StringComparison.OrdinalIgnoreCase))
                        await WriteFileAsync(ctx, ViewerAssetPath(bva.epy.fk()), bva.epy.bCx(), ct).ConfigureAwait(false);
                    else if (path.Equals(bva.epy.fn(), StringComparison.OrdinalIgnoreCase))
                        await WriteFileAsync(ctx, ViewerAssetPath(bva.epy.fL()), bva.epy.bCY(), ct).ConfigureAwait(false);
                    else
                    {
                        // Every unmatched path gets the HTML page, so any address on the port
                        // opens the viewer.
                        var body = System.Text.Encoding.UTF8.GetBytes(html);
                        ctx.Response.ContentType = bva.epy.bCy();
                        ctx.Response.ContentLength64 = body.Length;
                        await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length, ct).ConfigureAwait(false);
                    }
                }
                catch { }
                finally
                {
                    // Closing in finally ends each response even after an error, and the empty
                    // catch keeps one bad request from stopping the loop.
                    try { ctx.Response.OutputStream.Close(); } catch { }
                    try { ctx.Response.Close(); } catch { }
                }
            }
        }

        private static async Task WriteFileAsync(System.Net.HttpListenerContext ctx, string path, string contentType, CancellationToken ct)
        {
            // A missing file gives a 404 with an empty body; the caller still closes the response.
            if (!File.Exists(path)) { ctx.Response.StatusCode = 404; return; }
            var body = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            ctx.Response.ContentType = contentType;
            // The whole file is read into memory first, so its length can be set before the body
            // is written.
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length, ct).ConfigureAwait(false);
        }

        private static string ViewerAssetPath(string fileName)
            => Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory, bva.epy.fK(), fileName);

        private static bool ViewerShippedLocally
            => File.Exists(ViewerAssetPath(bva.epy.fk())) && File.Exists(ViewerAssetPath(bva.epy.fL()));

        private static string BuildHtml(string safeTitle, bool localViewer)
            => bva.epy.fl()
                .Replace(bva.epy.fM(), safeTitle, StringComparison.Ordinal)
                .Replace(bva.epy.fm(), localViewer ? bva.epy.fn() : bva.epy.fN(), StringComparison.Ordinal)
                .Replace(bva.epy.fO(), localViewer ? bva.epy.fP() : bva.epy.fo(), StringComparison.Ordinal);
    }
}
