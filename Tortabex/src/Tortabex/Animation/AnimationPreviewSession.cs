using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex.Animation;

/// <summary>
/// A Preview session bound to one Revit active 3D view.
///
/// A real-time clock drives playback. Each frame is evaluated on a background thread, and the UI
/// thread hands the result to a <see cref="DirectContext3DAnimationRenderer"/>. Revit refresh
/// passes run through a shared ExternalEvent, which also calls
/// <see cref="DirectContext3DAnimationRenderer.EnsureActive"/>.
/// </summary>
public sealed class AnimationPreviewSession : IDisposable
{
    // ---- shared, statically-registered ExternalEvent ---------------------------------------
    //
    // The handler is a single static instance that re-targets the current preview per
    // Start/Dispose. Raising an event with no target is ignored.
    private static ExternalEvent s_frameEvent;
    private static FrameHandler s_frameHandler;

    private sealed class FrameHandler : IExternalEventHandler
    {
        public volatile AnimationPreviewSession Target;

        /// The bound document after a disposed preview — refreshed one last pass
        /// (see <see cref="Dispose"/>).
        public volatile Document FinalRefreshDocument;

        public void Execute(UIApplication app)
        {
            // Take and clear the final-refresh document before anything else, so the last pass of
            // a disposed session runs at most once even if later raises follow.
            var final = FinalRefreshDocument;
            FinalRefreshDocument = null;
            var session = Target;
            // A live target always wins; the pending final document is still consumed and dropped
            // here, because the live session refreshes the view itself.
            if (session is { _disposed: false })
            {
                session.OnRevitFrame(app);
                return;
            }

            // No live session: either a stray raise, or Dispose's last pass.
            if (final == null)
            {
                return;
            }

            try
            {
                var uiDoc = app.ActiveUIDocument;
                // Refresh only when the bound document is still valid and still the active one, so
                // another open document is never touched.
                if (uiDoc != null && final.IsValidObject && uiDoc.Document.Equals(final))
                {
                    uiDoc.RefreshActiveView();
                }
            }
            catch
            {
            }
        }

        public string GetName() => bva.epy.bMj();
    }

    public AnimationScene Scene { get; }
    public AnimationCaptureResult Capture { get; }
    public Document Document { get; }
    public ElementId ViewId { get; }
    public string ViewName { get; }
    public PlaybackState State { get; private set; }
    public double CurrentTime => Scene.CurrentTime;

    public SceneLayout Layout => _layout;
    public PlaybackSettings Playback => _layout?.Definition.Playback ?? new PlaybackSettings();

    /// The last camera captured by the renderer.
    public CameraSnapshot Camera => _renderer.LastCamera;

    /// Fired (UI thread) as the playhead moves.
    public event Action<double> TimeChanged;
    /// Fired (UI thread) when the session transport state changes.
    public event Action<PlaybackState> StateChanged;
    /// Fired (UI thread) when the session can no longer be trusted: reason string.
    public event Action<string> Ended;
    /// Fired (UI thread) when the bound view loses or regains the active slot.
    public event Action<bool> ViewActiveChanged;

    private readonly Dispatcher _ui;
    private readonly DirectContext3DAnimationRenderer _renderer;

    private SceneLayout _layout;
    private FrameBuffer _buffer;
    private bool _evaluating;
    private double? _pendingTime;
    private long _layoutVersion;
    private readonly Stopwatch _wall = new();
    private double _lastWall;
    private readonly DispatcherTimer _timer;
    private bool _viewActive = true;
    private bool _disposed;
    private int _drawnAtLastFrame = -1;

    private AnimationPreviewSession(Dispatcher ui, Document doc, View3D view, AnimationCaptureResult capture)
    {
        _ui = ui;
        Document = doc;
        ViewId = view.Id;
        ViewName = view.Name;
        Capture = capture;
        Scene = capture.Scene;
        _renderer = new DirectContext3DAnimationRenderer(doc, view.Id);

        if (s_frameEvent == null)
        {
            s_frameHandler = new FrameHandler();
            s_frameEvent = ExternalEvent.Create(s_frameHandler);
        }

        s_frameHandler.Target = this;

        // The playhead clock; its interval is set from the playback rate in RestartTimer.
        _timer = new DispatcherTimer(DispatcherPriority.Render, _ui);
        _timer.Tick += (_, __) => OnTick();
    }

    /// <summary>
    /// Starts a preview on the bound view. Scene construction is the caller's (already-performed)
    /// capture when <paramref name="captured"/> is given. Requires an active 3D view and a
    /// non-modifiable document.
    /// </summary>
    public static AnimationPreviewSession Start(
        UIApplication app,
        IAnimationSource source,
        AnimationDefinition initial,
        AnimationCaptureLimits limits = null,
        AnimationCaptureResult captured = null)
    {
        var doc = app?.ActiveUIDocument?.Document
                  ?? throw new InvalidOperationException(bva.epy.azN());

        if (source == null)
        {
            throw new ArgumentNullException(bva.epy.azx());
        }

        var view = doc.ActiveView as View3D;
        if (view == null || view.IsTemplate)
        {
            throw new InvalidOperationException(bva.epy.azO());
        }

        if (doc.IsModifiable)
        {
            throw new InvalidOperationException(bva.epy.azo());
        }

        var capture = captured ?? source.Capture(doc, limits ?? new AnimationCaptureLimits());
        if (capture?.Scene == null || capture.Scene.Parts.Count == 0)
        {
            throw new InvalidOperationException(bva.epy.BAD());
        }

        var session = new AnimationPreviewSession(Dispatcher.CurrentDispatcher, doc, view, capture);
        session.ApplyDefinitionNow(initial);
        return session;
    }

    /// Builds the INITIAL layout on the calling thread, so the first frame is immediate.
    private void ApplyDefinitionNow(AnimationDefinition definition)
    {
        var layout = Scene.SetDefinition(definition);
        InstallLayout(layout);
    }

    /// <summary>
    /// Applies edited definitions: the layout is built on a BACKGROUND thread and installed on the
    /// UI thread. A stale edit (a newer one superseded it) is dropped by the layout version stamp.
    /// </summary>
    public void SetDefinition(AnimationDefinition definition)
    {
        if (_disposed)
        {
            return;
        }

        // Stamp each edit before starting the background build. If edits A and B are queued and A
        // finishes last, A's version no longer matches and its layout is dropped.
        var version = ++_layoutVersion;
        Task.Run(() => Scene.SetDefinition(definition))
            .ContinueWith(t => OnUi(() =>
            {
                if (_disposed || version != _layoutVersion || t.IsFaulted)
                {
                    return;
                }

                // Installing runs on the UI thread, so _layout, _buffer and the renderer are only
                // swapped where frames are presented.
                InstallLayout(t.Result);
            }));
    }

    private void OnUi(Action action)
    {
        try
        {
            _ui.BeginInvoke(action);
        }
        catch
        {
        }
    }

    private void InstallLayout(SceneLayout layout)
    {
        _layout = layout;
        // The frame buffer only grows: a layout with fewer dynamic triangles reuses the larger
        // buffer, and a larger one replaces it.
        if (_buffer == null || _buffer.Capacity < layout.DynamicTriangles)
        {
            _buffer = AnimationScene.CreateFrameBuffer(layout);
        }

        _renderer.Attach(Scene, layout);
        // A shorter new duration can leave the playhead past the end; it restarts from zero
        // instead of clamping to the end.
        if (Scene.CurrentTime > layout.Definition.Playback.DurationSeconds)
        {
            Scene.CurrentTime = 0;
        }

        if (State == PlaybackState.Playing)
        {
            RestartTimer();
        }

        RequestFrame(Scene.CurrentTime);
    }

    public void Play()
    {
        if (_disposed)
        {
            return;
        }

        // Playing from the end (within 1e-6 s) rewinds first; without this a non-looping preview
        // would pause again on the first tick.
        if (Scene.CurrentTime >= Playback.DurationSeconds - 1e-6)
        {
            Scene.CurrentTime = 0;
        }

        SetState(PlaybackState.Playing);
        RestartTimer();
    }

    public void Pause()
    {
        if (_disposed || State != PlaybackState.Playing)
        {
            return;
        }

        _timer.Stop();
        _wall.Stop();
        SetState(PlaybackState.Paused);
    }

    public void Stop()
    {
        if (_disposed)
        {
            return;
        }

        _timer.Stop();
        _wall.Stop();
        SetState(PlaybackState.Stopped);
        // Seek after the state change, so listeners see Stopped before the playhead jumps to zero.
        Seek(0);
    }

    public void Seek(double seconds)
    {
        if (_disposed)
        {
            return;
        }

        // Seeks are clamped to [0, duration]; -3 gives 0, and 12 on a 10 s clip gives 10.
        Scene.CurrentTime = Math.Max(0, Math.Min(Playback.DurationSeconds, seconds));
        TimeChanged?.Invoke(Scene.CurrentTime);
        RequestFrame(Scene.CurrentTime);
    }

    private void RestartTimer()
    {
        // The interval never drops below 15 ms; at 30 fps it is 33.3 ms, at 120 fps it stays 15
        // ms.
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(15d, 1000d / Playback.FramesPerSecond));
        _wall.Restart();
        // Restarting the stopwatch with _lastWall at zero keeps a pause from counting as elapsed
        // playback time.
        _lastWall = 0;
        _timer.Start();
    }

    private void SetState(PlaybackState state)
    {
        if (State == state)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(state);
    }

    private void OnTick()
    {
        if (_disposed || State != PlaybackState.Playing)
        {
            return;
        }

        var wall = _wall.Elapsed.TotalSeconds;
        // At most 0.25 s of wall time advances one tick, so a stalled UI thread skips ahead by a
        // bounded step instead of jumping far.
        var dtWall = Math.Min(0.25, wall - _lastWall); // clamp after a stall / first tick
        _lastWall = wall;

        var playback = Playback;
        var next = Scene.CurrentTime + dtWall * playback.PlaybackSpeed;

        if (next >= playback.DurationSeconds)
        {
            if (playback.Loop)
            {
                // Looping wraps the overshoot: 10.2 s on a 10 s clip continues at 0.2 s.
                next %= playback.DurationSeconds;
            }
            else
            {
                // Without looping the playhead lands exactly on the end, the clock stops and the
                // state becomes Paused rather than Stopped.
                next = playback.DurationSeconds;
                _timer.Stop();
                _wall.Stop();
                SetState(PlaybackState.Paused);
            }
        }

        Scene.CurrentTime = next;
        TimeChanged?.Invoke(next);
        RequestFrame(next);
    }

    private void RequestFrame(double seconds)
    {
        if (_disposed || _layout == null)
        {
            return;
        }

        // At most one evaluation runs at a time; times requested meanwhile overwrite each other,
        // so only the newest is evaluated next.
        if (_evaluating)
        {
            // One frame evaluating + the newest time coalesced.
            _pendingTime = seconds;
            return;
        }

        _evaluating = true;
        var layout = _layout;
        // Capture the layout and buffer now; an edit installed during evaluation must not change
        // what this task writes into.
        var buffer = _buffer;
        Task.Run(() => AnimationScene.EvaluateFrame(Scene, layout, seconds, buffer))
            .ContinueWith(t => OnUi(() =>
            {
                // Clear the flag before the disposed check, so the flag is never left set.
                _evaluating = false;
                if (_disposed)
                {
                    return;
                }

                // A frame evaluated against a replaced layout is not presented; the pending time,
                // if any, still goes through below.
                if (!t.IsFaulted && layout == _layout)
                {
                    _renderer.Present(buffer);
                    // Wake a Revit event cycle so this frame gets a refresh pass.
                    try
                    {
                        s_frameEvent.Raise();
                    }
                    catch
                    {
                    }
                }

                if (_pendingTime.HasValue)
                {
                    var next = _pendingTime.Value;
                    _pendingTime = null;
                    RequestFrame(next);
                }
            }));
    }

    /// <summary>
    /// Called from the Revit UI thread through the shared ExternalEvent. Ends the session when the
    /// document or view is gone, tracks whether the bound view is active, and refreshes it.
    /// </summary>
    private void OnRevitFrame(UIApplication app)
    {
        if (_disposed)
        {
            return;
        }

        string reason = null;
        try
        {
            if (!Document.IsValidObject)
            {
                reason = bva.epy.BAd();
            }
            else if (Document.GetElement(ViewId) is not View3D view || !view.IsValidObject)
            {
                reason = bva.epy.BAE();
            }
        }
        catch
        {
            reason = bva.epy.BAe();
        }

        if (reason != null)
        {
            // Dispose and Ended are posted to the WPF dispatcher, so listeners only hear of the
            // end on the UI thread and after the session is torn down.
            _ui.BeginInvoke(() =>
            {
                Dispose();
                Ended?.Invoke(reason);
            });
            return;
        }

        // Track whether the bound view is the active view and tell the listeners.
        var uiDoc = app.ActiveUIDocument;
        var isActive = uiDoc != null && uiDoc.Document.Equals(Document) && uiDoc.ActiveView?.Id == ViewId;
        // Listeners hear only about transitions, not about every pass.
        if (isActive != _viewActive)
        {
            _viewActive = isActive;
            _ui.BeginInvoke(() => ViewActiveChanged?.Invoke(isActive));
        }

        // Runs on every pass while the session lives, whether or not the bound view is active.
        DirectContext3DAnimationRenderer.EnsureActive();

        if (isActive)
        {
            // Update all open views when the drawn count is unchanged; otherwise refresh the active view.
            var drawn = DirectContext3DAnimationRenderer.Drawn;
            var changed = drawn != _drawnAtLastFrame;
            _drawnAtLastFrame = drawn;
            if (!changed)
            {
                try
                {
                    uiDoc.UpdateAllOpenViews();
                }
                catch
                {
                    // Revit can reject view updates during document/UI transitions; ignore.
                }
            }
            else
            {
                try
                {
                    uiDoc.RefreshActiveView();
                }
                catch
                {
                    // Ignore transient Revit state.
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Mark disposed first; pending continuations and ticks check this flag and back out.
        _disposed = true;
        _timer.Stop();
        _wall.Stop();
        // Set directly rather than through SetState, so StateChanged is not raised during
        // disposal.
        State = PlaybackState.Stopped;

        try
        {
            _renderer.Detach();
        }
        catch
        {
        }

        // Release the static event's reference to this session, then raise ONE final time so
        // Revit runs a refresh pass of the bound document's active view.
        if (s_frameHandler != null)
        {
            // Only clear the target if it is still this session; a newer session that has taken
            // over the shared handler keeps its target.
            if (ReferenceEquals(s_frameHandler.Target, this))
            {
                s_frameHandler.Target = null;
            }

            // The final raise refreshes this document once more, so the view drops the detached
            // renderer's last drawn frame.
            s_frameHandler.FinalRefreshDocument = Document;
            try
            {
                s_frameEvent?.Raise();
            }
            catch
            {
            }
        }
    }
}
