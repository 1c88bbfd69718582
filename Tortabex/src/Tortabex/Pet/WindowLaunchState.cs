/*
 * Keeps one launch record per ID in a process-wide table, so a modeless window cannot be launched
 * again while an earlier launch of it is still establishing. Reserve creates the record before the
 * command callback, Claim lets the callback find it by window name, and Set, Note and
 * CallbackFinished advance it, writing each step to the diagnostics captured at creation.
 * Presented and OpenDialogTitle query WPF and Win32 window state.
 */
namespace Tortabex.Pet;

/// <summary>Single authoritative lifecycle for one modeless host-window launch.
/// The command callback, dispatcher marshal, reuse, presentation check, cancellation and monitor state advance
/// in one monotonic order.</summary>
internal sealed class WindowLaunchState
{
    private static readonly object Gate = new();
    /// <summary>
    /// IDs compare case-insensitively, so IDs differing only in case share one record.
    /// </summary>
    private static readonly Dictionary<string, WindowLaunchState> Attempts = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _name;
    /// <summary>
    /// Set once by Claim, so two callbacks for the same window name never take the same record.
    /// </summary>
    private bool _claimed;
    /// <summary>
    /// While false, an Uncertain record still counts as establishing, because the callback may
    /// still finish the launch.
    /// </summary>
    private bool _callbackFinished;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, System.Text.StringBuilder name, int max);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, System.Text.StringBuilder text, int max);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern nint MonitorFromWindow(nint hwnd, uint flags);

    /// <summary>How a launch ended, when it did not reach its window.</summary>
    internal static class Outcomes
    {
        public const string TaskFailed = "task_failed";
    }

    public readonly string OperationId = Guid.NewGuid().ToString("N");
    private string _state = WindowLaunchStates.Establishing;
    private string _message = Messages.LaunchEstablishing;
    private readonly PetCompanion.Core.Diagnostics.ChatDiagnostics _trace = PetCompanion.Core.Diagnostics.ChatDiagnostics.Current;
    private readonly string _turn = PetCompanion.Core.Diagnostics.ChatDiagnostics.Current?.TurnId;

    private WindowLaunchState(string name)
    {
        // Names are trimmed here and in Claim so both sides compare the same form.
        _name = name.Trim();
        // Sends the initial state to the trace; the fields already hold it.
        Set(WindowLaunchStates.Establishing, _message);
    }

    public (string State, string Message, bool Establishing) Read()
    {
        // A record counts as establishing while Establishing, Current, or Uncertain with its
        // callback unfinished; any other state frees the ID for Reserve.
        lock (Gate) return (_state, _message, _state == WindowLaunchStates.Establishing || _state == WindowLaunchStates.Current ||
            (_state == InteractiveToolStates.Uncertain && !_callbackFinished));
    }

    public static WindowLaunchState Find(string id)
    {
        lock (Gate) return Attempts.TryGetValue(id, out var state) ? state : null;
    }

    /// <summary>Reject same-window reuse and return the single operation identity before the command callback starts.</summary>
    public static WindowLaunchState Reserve(string id, string name)
    {
        lock (Gate)
        {
            // An establishing record makes Reserve return null; a finished one is overwritten by a
            // record with a new operation ID.
            if (Attempts.TryGetValue(id, out var existing) && existing.Read().Establishing) return null;
            return Attempts[id] = new WindowLaunchState(name);
        }
    }

    /// <summary>Claims the first unclaimed, still establishing attempt for the given window name.</summary>
    public static WindowLaunchState Claim(string name)
    {
        name = name.Trim();
        lock (Gate)
        {
            // Name comparison is ordinal and case-sensitive, unlike the ID lookup; if several
            // records match, whichever the dictionary enumerates first is taken.
            var found = Attempts.Values.FirstOrDefault(a => !a._claimed && a.Read().Establishing && a._name == name);
            if (found != null) found._claimed = true;
            return found;
        }
    }

    public void Set(string state, string message)
    {
        lock (Gate)
        {
            _state = state;
            _message = message;
        }
        // The trace is written after leaving the lock, so diagnostics never run while Gate is
        // held.
        _trace?.Record("window-launch.state", new { operationId = OperationId, windowName = _name, state, message }, _turn);
    }
    public void Note(string stage, double? durationMs = null) =>
        _trace?.Record("window-launch.timing", new { operationId = OperationId, windowName = _name, stage, durationMs }, _turn);
    public void CallbackFinished()
    {
        lock (Gate) _callbackFinished = true;
        Note(WindowLaunchTimingStages.CallbackComplete);
    }

    /// <summary>Current WPF visibility observed through Win32/window state.</summary>
    internal static bool Presented(System.Windows.Window window)
    {
        // WPF checks run first, so a zero size or minimized window fails before any native call.
        if (!window.IsLoaded || !window.IsVisible || window.WindowState == System.Windows.WindowState.Minimized ||
            window.ActualWidth <= 0 || window.ActualHeight <= 0) return false;
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // MonitorFromWindow with flag 0 returns null when the window touches no monitor, so a
        // window placed entirely off-screen does not count as presented.
        return handle != nint.Zero && IsWindowVisible(handle) && !IsIconic(handle) &&
            MonitorFromWindow(handle, 0) != nint.Zero;
    }

    /// <summary>Title of the first visible, non-minimized native dialog owned by this process, or null when none is shown.</summary>
    internal static string OpenDialogTitle()
    {
        uint process = (uint)Environment.ProcessId;
        string found = null;
        // enumeration result is synchronous; no retained callback crosses the native boundary
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out uint owner);
            // Returning true skips windows of other processes and hidden or minimized ones and
            // keeps enumerating.
            if (owner != process || !IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
            var className = new System.Text.StringBuilder(64);
            GetClassName(hwnd, className, className.Capacity);
            // #32770 is the standard Win32 dialog class, so only native dialogs count.
            if (className.ToString() != "#32770") return true;
            var title = new System.Text.StringBuilder(256);
            GetWindowText(hwnd, title, title.Capacity);
            // An untitled dialog yields "" rather than null, so callers can tell it from no
            // dialog; returning false stops at the first match.
            found = title.Length > 0 ? title.ToString() : "";
            return false;
        }, nint.Zero);
        return found;
    }
}
