using System;
using System.Collections.Generic;
using System.Linq;
using CynoTra.Models;
using CynoTra.Native;
using CynoTra.Views;

namespace CynoTra.Services;

/// <summary>
/// Other programs' windows pinned topmost, each with its border overlay (shown while
/// ShowTopmostBorder is on). Runs on the UI thread: the overlays are WPF windows.
/// </summary>
public sealed class WindowPinService : IDisposable
{
    private readonly IAppSettingsStore _settingsStore;
    private readonly Dictionary<IntPtr, (PinnedWindowInfo Info, PinnedWindowBorderOverlay Overlay)> _pinned = new();

    public WindowPinService(IAppSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
        _settingsStore.SettingsChanged += OnSettingsChanged;
    }

    public int Count => _pinned.Count;

    public bool IsPinned(IntPtr hwnd) => _pinned.ContainsKey(hwnd);

    /// <summary>
    /// Makes the window topmost and records it with its border. Null when the system refuses (an
    /// elevated window while this process is not); nothing is recorded then.
    /// </summary>
    public PinnedWindowInfo? Pin(IntPtr hwnd)
    {
        if (_pinned.TryGetValue(hwnd, out var existing)) return existing.Info;
        if (!Win32TopmostWindow.SetTopmost(hwnd, true)) return null;

        var info = new PinnedWindowInfo(hwnd, Win32TopmostWindow.GetWindowTitle(hwnd),
            Win32TopmostWindow.GetWindowProcessName(hwnd), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var overlay = new PinnedWindowBorderOverlay();
        _pinned[hwnd] = (info, overlay);
        overlay.SyncToTarget(hwnd, _settingsStore.Current.ShowTopmostBorder);
        return info;
    }

    /// <summary>
    /// Returns the window to the normal z-order band and drops its border. Null when it was not
    /// pinned. A window that is gone is dropped the same way; the z-order call then just fails.
    /// </summary>
    public PinnedWindowInfo? Unpin(IntPtr hwnd)
    {
        if (!_pinned.Remove(hwnd, out var entry)) return null;
        Win32TopmostWindow.SetTopmost(hwnd, false);
        CloseOverlay(entry.Overlay);
        return entry.Info;
    }

    /// <summary>Unpins every recorded window and returns how many there were.</summary>
    public int UnpinAll()
    {
        var handles = _pinned.Keys.ToList();
        foreach (var hwnd in handles) Unpin(hwnd);
        return handles.Count;
    }

    /// <summary>Drops the windows that no longer exist and returns how many were dropped.</summary>
    public int ForgetClosedWindows()
    {
        var closed = _pinned.Keys.Where(h => !Win32TopmostWindow.IsWindow(h)).ToList();
        foreach (var hwnd in closed) Unpin(hwnd);
        return closed.Count;
    }

    /// <summary>Follows a pinned window while it moves; only a border already shown is moved.</summary>
    public void MoveBorder(IntPtr hwnd)
    {
        if (_pinned.TryGetValue(hwnd, out var entry)) entry.Overlay.FastMoveIfVisible(hwnd);
    }

    /// <summary>Shows, places or hides a pinned window's border after a move or size ends.</summary>
    public void SyncBorder(IntPtr hwnd)
    {
        if (_pinned.TryGetValue(hwnd, out var entry))
            entry.Overlay.SyncToTarget(hwnd, _settingsStore.Current.ShowTopmostBorder);
    }

    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        // The border setting may have been switched: each border follows it at once.
        foreach (var (hwnd, entry) in _pinned) entry.Overlay.SyncToTarget(hwnd, settings.ShowTopmostBorder);
    }

    private static void CloseOverlay(PinnedWindowBorderOverlay overlay)
    {
        overlay.DetachAndHide();
        overlay.Close();
    }

    /// <summary>
    /// Closes every border and stops following the settings; the pins themselves stay (unpinning
    /// at exit is the caller's choice).
    /// </summary>
    public void Dispose()
    {
        _settingsStore.SettingsChanged -= OnSettingsChanged;
        foreach (var entry in _pinned.Values) CloseOverlay(entry.Overlay);
    }
}
