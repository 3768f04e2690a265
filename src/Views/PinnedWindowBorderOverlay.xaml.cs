/*
 * Keeps a padded overlay window on top of a target window's visual bounds, hiding it when the
 * border is off or the target is hidden, minimized or unmeasurable. SyncToTarget decides
 * visibility, FastMoveIfVisible only repositions an overlay that is already shown, and both go
 * through ApplyBoundsPx, which caches the last bounds to skip repeat native moves.
 */
using System;
using System.Windows;
using CynoTra.Native;

namespace CynoTra.Views;

/// <summary>
/// The visible border around a pinned window: a red outer ring, while the frame itself lets every click through (no hit testing).
/// </summary>
public partial class PinnedWindowBorderOverlay : Window
{
    /// <summary>
    /// Example: a target at (100,50) sized 800x600 gives an overlay at (98,48) sized 804x604.
    /// </summary>
    private const int BorderPaddingPx = 2;
    private IntPtr _hwnd;

    /// <summary>
    /// These sentinels match no real bounds, so the first ApplyBoundsPx after a reset always moves
    /// the window.
    /// </summary>
    private int _lastX = int.MinValue;
    private int _lastY = int.MinValue;
    private int _lastW = -1;
    private int _lastH = -1;

    public PinnedWindowBorderOverlay()
    {
        InitializeComponent();
        SourceInitialized += OnSourceInitialized;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The native handle exists only from SourceInitialized on, so the click-through styles are
        // applied here.
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (_hwnd != IntPtr.Zero)
        {
            Win32TopmostWindow.ApplyClickThroughBorderStyles(_hwnd);
        }
    }

    public void DetachAndHide()
    {
        // Clearing the cache makes the next sync move the window even if the target has the same
        // bounds as before.
        _lastX = int.MinValue;
        _lastY = int.MinValue;
        _lastW = -1;
        _lastH = -1;
        if (IsVisible) Hide();
    }

    /// <summary>While shown, moves and sizes the overlay to match the target window.</summary>
    public void FastMoveIfVisible(IntPtr targetHwnd)
    {
        // Never shows the overlay; only SyncToTarget does that.
        if (_hwnd == IntPtr.Zero || !IsVisible) return;
        if (!Win32TopmostWindow.TryGetVisualBoundsPx(targetHwnd, out var rect)) return;
        ApplyBoundsPx(rect);
    }

    public void SyncToTarget(IntPtr targetHwnd, bool borderEnabled)
    {
        if (!borderEnabled || !Win32TopmostWindow.IsVisibleAndNotMinimized(targetHwnd))
        {
            if (IsVisible) Hide();
            return;
        }

        if (!Win32TopmostWindow.TryGetVisualBoundsPx(targetHwnd, out var rect))
        {
            if (IsVisible) Hide();
            return;
        }

        if (!IsVisible)
        {
            Show();
            if (_hwnd == IntPtr.Zero)
            {
                _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            }

            // Resetting X and W forces ApplyBoundsPx to move the window and report a size change.
            _lastX = int.MinValue;
            _lastW = -1;
        }

        // Covers a handle that was still zero before this call while the window was already
        // visible.
        if (_hwnd == IntPtr.Zero)
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        }

        ApplyBoundsPx(rect);
    }

    private void ApplyBoundsPx(Win32TopmostWindow.RECT rect)
    {
        var x = rect.Left - BorderPaddingPx;
        var y = rect.Top - BorderPaddingPx;
        var w = rect.Width + BorderPaddingPx * 2;
        var h = rect.Height + BorderPaddingPx * 2;

        if (x == _lastX && y == _lastY && w == _lastW && h == _lastH)
        {
            return; // Same size and position as last time, so there is nothing to move.
        }

        var sizeChanged = w != _lastW || h != _lastH;
        _lastX = x;
        _lastY = y;
        _lastW = w;
        _lastH = h;

        Win32TopmostWindow.MoveOverlayWindowPx(_hwnd, x, y, w, h, sizeChanged);
    }
}
