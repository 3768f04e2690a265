using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CynoTra.Native;

/// <summary>Bounds, visibility and titles of other windows, and the click-through overlay frame.</summary>
public static class Win32TopmostWindow
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private static readonly IntPtr HWND_NOTOPMOST = new(-2);
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", SetLastError = true)]
    private static extern int GetWindowTextLength(IntPtr hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);

    /// <summary>Click-through, unfocusable, layered tool window: the border never takes input.</summary>
    public static void ApplyClickThroughBorderStyles(IntPtr hwnd)
    {
        long ex = Win32WindowStyles.GetExStyle(hwnd);
        Win32WindowStyles.SetExStyle(hwnd, ex | Win32WindowStyles.WS_EX_TRANSPARENT | Win32WindowStyles.WS_EX_LAYERED
            | Win32WindowStyles.WS_EX_TOOLWINDOW | Win32WindowStyles.WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// The visible bounds in physical pixels: the DWM frame bounds, which leave out the invisible
    /// resize border, else the window rectangle. False when the window is gone.
    /// </summary>
    public static bool TryGetVisualBoundsPx(IntPtr hwnd, out RECT rect)
    {
        rect = default;
        if (!IsWindow(hwnd)) return false;
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out rect, Marshal.SizeOf<RECT>()) == 0)
            return true;
        return GetWindowRect(hwnd, out rect);
    }

    public static bool IsVisibleAndNotMinimized(IntPtr hwnd) =>
        IsWindow(hwnd) && IsWindowVisible(hwnd) && !IsIconic(hwnd);

    /// <summary>
    /// Places the overlay topmost at physical pixel bounds, without activating it; the size is
    /// only applied when it changed.
    /// </summary>
    public static void MoveOverlayWindowPx(IntPtr hwnd, int x, int y, int w, int h, bool sizeChanged)
    {
        uint flags = Win32WindowStyles.SWP_NOACTIVATE | Win32WindowStyles.SWP_SHOWWINDOW
            | (sizeChanged ? 0 : Win32WindowStyles.SWP_NOSIZE);
        Win32WindowStyles.SetWindowPos(hwnd, HWND_TOPMOST, x, y, w, h, flags);
    }

    /// <summary>The window's caption text, or "" when it has none or cannot be read.</summary>
    public static string GetWindowTitle(IntPtr hwnd)
    {
        int length = GetWindowTextLength(hwnd);
        if (length <= 0) return string.Empty;
        var sb = new StringBuilder(length + 1);
        return GetWindowText(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : string.Empty;
    }

    /// <summary>
    /// Puts the window into (or out of) the topmost band without moving, sizing or activating it.
    /// False when the system refuses, e.g. ERROR_ACCESS_DENIED for an elevated window while this
    /// process is not elevated.
    /// </summary>
    public static bool SetTopmost(IntPtr hwnd, bool topmost) =>
        Win32WindowStyles.SetWindowPos(hwnd, topmost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0,
            Win32WindowStyles.SWP_NOMOVE | Win32WindowStyles.SWP_NOSIZE | Win32WindowStyles.SWP_NOACTIVATE);

    /// <summary>
    /// The owning process's name without ".exe", or "" when the window or process is gone. The name
    /// comes from the process list, so it is read for elevated processes too.
    /// </summary>
    public static string GetWindowProcessName(IntPtr hwnd)
    {
        uint pid = Win32WindowHook.GetWindowProcessId(hwnd);
        if (pid == 0) return string.Empty;
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (ArgumentException) { return string.Empty; }
        catch (InvalidOperationException) { return string.Empty; }
    }
}
