using System;
using CynoTra.Models;
using CynoTra.Native;

namespace CynoTra.Views.Controllers;

/// <summary>
/// Registers the global screenshot hotkey on the main window and turns its WM_HOTKEY into
/// ScreenshotRequested. Only that one shortcut is registered (Str_HotkeySummary).
/// </summary>
public sealed class WindowHotkeyController : IDisposable
{
    /// <summary>Any id in 0x0000-0xBFFF is free for an application's own hotkeys.</summary>
    private const int ScreenshotHotkeyId = 0x5301;

    private IntPtr _hwnd;
    private bool _isRegistered;

    public event EventHandler? ScreenshotRequested;

    /// <summary>
    /// Called at start and again after every settings change, so the previous registration is
    /// removed first. A virtual key of 0 leaves the hotkey off; a combination that another
    /// program holds stays unregistered.
    /// </summary>
    public void Register(IntPtr hwnd, AppSettings settings)
    {
        Unregister();
        if (hwnd == IntPtr.Zero || settings.ScreenshotHotkeyVirtualKey == 0)
        {
            return;
        }

        _hwnd = hwnd;
        _isRegistered = Win32Hotkey.RegisterHotKey(
            hwnd,
            ScreenshotHotkeyId,
            settings.ScreenshotHotkeyModifiers,
            settings.ScreenshotHotkeyVirtualKey);
    }

    /// <summary>
    /// True for this controller's WM_HOTKEY, after raising ScreenshotRequested; any other
    /// message is left to the caller.
    /// </summary>
    public bool TryHandleMessage(int msg, IntPtr wParam)
    {
        if (msg != Win32Hotkey.WM_HOTKEY || wParam.ToInt64() != ScreenshotHotkeyId)
        {
            return false;
        }

        ScreenshotRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Dispose()
    {
        Unregister();
    }

    private void Unregister()
    {
        if (_isRegistered)
        {
            Win32Hotkey.UnregisterHotKey(_hwnd, ScreenshotHotkeyId);
            _isRegistered = false;
        }
    }
}
