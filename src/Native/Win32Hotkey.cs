using System;
using System.Runtime.InteropServices;

namespace CynoTra.Native;

/// <summary>
/// System-wide hotkeys bound to a window: Windows posts WM_HOTKEY with the hotkey id in wParam to
/// that window's message queue.
/// </summary>
public static class Win32Hotkey
{
    public const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// Modifiers are the MOD_* mask (Alt 1, Control 2, Shift 4, Win 8). Fails when another program
    /// already holds the same combination.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
