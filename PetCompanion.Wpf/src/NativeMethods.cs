using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf;

/// <summary>
/// The user32 calls the pet's windows make: extended styles, z-order, focus, the cursor and the
/// monitors' work areas. Everything is in device pixels.
/// </summary>
internal static class NativeMethods
{
    public const long WS_EX_NOACTIVATE = 0x08000000;
    public const long WS_EX_TOOLWINDOW = 0x00000080;
    public const int WM_MOUSEACTIVATE = 0x0021;
    public const int MA_NOACTIVATE = 3;

    private const int GWL_EXSTYLE = -20;
    private const uint GW_OWNER = 4;
    private const uint GW_HWNDPREV = 3;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private static readonly IntPtr HWND_TOP = IntPtr.Zero;
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private static readonly IntPtr HWND_NOTOPMOST = new(-2);
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private const int VK_MBUTTON = 0x04;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr data);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hwnd, uint command);

    [DllImport("user32.dll", EntryPoint = "GetFocus")]
    private static extern IntPtr GetFocusNative();

    [DllImport("user32.dll")]
    private static extern IntPtr SetFocus(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    private static extern uint GetDoubleClickTimeNative();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRectNative(IntPtr hwnd, out RECT rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("kernel32.dll")]
    private static extern uint GetTickCount();

    public static void AddExStyle(IntPtr hwnd, long style)
    {
        if (hwnd == IntPtr.Zero) return;
        var current = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(current | style));
    }

    public static void RemoveExStyle(IntPtr hwnd, long style)
    {
        if (hwnd == IntPtr.Zero) return;
        var current = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(current & ~style));
    }

    /// <summary>Whether the foreground window belongs to this process (Revit, or a window of the pet's own).</summary>
    public static bool IsOwnProcessForeground()
    {
        var foreground = GetForegroundWindow();
        if (foreground == IntPtr.Zero) return false;
        GetWindowThreadProcessId(foreground, out var processId);
        return processId == (uint)Environment.ProcessId;
    }

    /// <summary>Puts the window in or out of the topmost band without activating it; true when the call succeeded.</summary>
    public static bool SetTopmost(IntPtr hwnd, bool topmost) =>
        hwnd != IntPtr.Zero
        && SetWindowPos(hwnd, topmost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>Brings the window to the top of its band without taking focus; true when the call succeeded.</summary>
    public static bool RaiseWithoutFocus(IntPtr hwnd) =>
        hwnd != IntPtr.Zero
        && SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>How many windows sit above this one; 0 is the front. -1 for no window.</summary>
    public static int ZOrderIndex(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return -1;
        var index = 0;
        for (var above = GetWindow(hwnd, GW_HWNDPREV); above != IntPtr.Zero; above = GetWindow(above, GW_HWNDPREV)) index++;
        return index;
    }

    public static IntPtr GetOwner(IntPtr hwnd) => hwnd == IntPtr.Zero ? IntPtr.Zero : GetWindow(hwnd, GW_OWNER);

    /// <summary>Hands the keyboard to <paramref name="hwnd"/>, if it is still a window.</summary>
    public static void GiveFocusTo(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return;
        SetForegroundWindow(hwnd);
        SetFocus(hwnd);
    }

    public static IntPtr GetFocus() => GetFocusNative();

    /// <summary>Gives focus back to the window that held it before; a zero or closed handle is ignored.</summary>
    public static void RestoreFocus(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return;
        SetFocus(hwnd);
    }

    public static int GetDoubleClickTime() => (int)GetDoubleClickTimeNative();

    public static ScreenPoint? GetCursorPosition() =>
        GetCursorPos(out var point) ? new ScreenPoint(point.X, point.Y) : null;

    public static ScreenRect? GetWindowRect(IntPtr hwnd) =>
        hwnd != IntPtr.Zero && GetWindowRectNative(hwnd, out var rect) ? ToScreenRect(rect) : null;

    /// <summary>The owner window's bounds while it is shown and not minimised; null otherwise.</summary>
    public static ScreenRect? GetVisibleOwnerRect(IntPtr owner) =>
        owner != IntPtr.Zero && IsWindow(owner) && IsWindowVisible(owner) && !IsIconic(owner)
            ? GetWindowRect(owner)
            : null;

    /// <summary>Moves the window's top-left corner without resizing, reordering or activating it.</summary>
    public static void MoveWindow(IntPtr hwnd, int x, int y) =>
        SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

    /// <summary>
    /// The work area (the screen less the taskbar) of every monitor, the primary first. Never
    /// empty: with no monitor to read, the primary screen's size stands in.
    /// </summary>
    public static IReadOnlyList<ScreenRect> GetWorkAreas()
    {
        var areas = new List<ScreenRect>();
        var primary = -1;
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr hdc, ref RECT bounds, IntPtr data) =>
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                // MONITORINFOF_PRIMARY
                if ((info.dwFlags & 1) != 0) primary = areas.Count;
                areas.Add(ToScreenRect(info.rcWork));
            }
            return true;
        }, IntPtr.Zero);

        if (primary > 0)
        {
            var first = areas[primary];
            areas.RemoveAt(primary);
            areas.Insert(0, first);
        }
        // SM_CXSCREEN, SM_CYSCREEN
        if (areas.Count == 0) areas.Add(new ScreenRect(0, 0, Math.Max(1, GetSystemMetrics(0)), Math.Max(1, GetSystemMetrics(1))));
        return areas;
    }

    /// <summary>Time since the user last pressed a key or moved the mouse anywhere in the session.</summary>
    public static TimeSpan SinceLastInput()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both counters wrap together, so the unsigned difference stays right across a wrap.
        return TimeSpan.FromMilliseconds(unchecked(GetTickCount() - info.dwTime));
    }

    public static bool IsMouseButtonDown() =>
        (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0
        || (GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0
        || (GetAsyncKeyState(VK_MBUTTON) & 0x8000) != 0;

    private static ScreenRect ToScreenRect(RECT r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
}
