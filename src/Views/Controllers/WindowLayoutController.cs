using System;
using System.Windows;
using System.Windows.Media;
using CynoTra.Models;
using CynoTra.Services;

namespace CynoTra.Views.Controllers;

/// <summary>
/// Sizes, places, resizes and remembers the main window per display mode. Window coordinates and
/// work areas are in DIPs; the work area comes from EdgeDockController with this window's DPI, as
/// EdgeDockBehavior takes it.
/// </summary>
public sealed class WindowLayoutController
{
    private readonly Window _window;
    private readonly IAppSettingsStore _settingsStore;

    /// <summary>True from the first resize delta until CompleteResize; holds the dock open.</summary>
    public bool IsResizing { get; private set; }

    public WindowLayoutController(Window window, IAppSettingsStore settingsStore)
    {
        _window = window;
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// Sets explicit Width and Height (never NaN: EdgeDockBehavior computes with them).
    /// </summary>
    public void ApplyDimensions(WindowDisplayMode mode)
    {
        var (width, height) = WindowLayoutRules.SizeForMode(mode, _settingsStore.Current);
        _window.Width = width;
        _window.Height = height;
    }

    /// <summary>
    /// Restores the mode's saved position on the work area of the screen that holds it (the
    /// default placement on the primary screen when none was saved). Only Standard docks: with an
    /// edge it sits flush against that edge, expanded.
    /// </summary>
    public void PositionForMode(WindowDisplayMode mode, DockEdge edge)
    {
        var settings = _settingsStore.Current;
        double width = _window.Width;
        double height = _window.Height;
        var (savedLeft, savedTop) = WindowLayoutRules.SavedPosition(mode, settings);

        double left;
        double top;
        Rect area;
        if (savedLeft is double sl && savedTop is double st)
        {
            left = sl;
            top = st;
            area = WorkAreaAt(sl + width / 2, st + height / 2);
        }
        else
        {
            // The primary screen always holds the origin.
            area = WorkAreaAt(0, 0);
            (left, top) = WindowLayoutRules.DefaultPosition(width, height, area.Left, area.Top, area.Width, area.Height);
        }

        // Kept inside the area, and flush against the edge when Standard is docked.
        Point position = FlushToEdge(mode == WindowDisplayMode.Standard ? edge : DockEdge.None, area, width, height, left, top);
        _window.Left = position.X;
        _window.Top = position.Y;
    }

    /// <summary>
    /// Writes the mode's geometry to settings; a collapsed window's off-screen position is not
    /// stored.
    /// </summary>
    public void SaveGeometry(WindowDisplayMode mode, bool isCollapsed)
    {
        double left = _window.Left;
        double top = _window.Top;
        double width = _window.Width;
        double height = _window.Height;
        _settingsStore.Update(s => WindowLayoutRules.StoreGeometry(s, mode, left, top, width, height, isCollapsed));
    }

    /// <summary>
    /// dLeft/dTop move the window, dWidth/dHeight resize it, down to the minimum size. A docked
    /// panel stays flush with its edge.
    /// </summary>
    public void ResizeStandard(double dLeft, double dTop, double dWidth, double dHeight, DockEdge edge)
    {
        IsResizing = true;
        var (left, width) = WindowLayoutRules.ResizeAxis(_window.Left, _window.Width, dLeft, dWidth, WindowLayoutRules.MinStandardWidth);
        var (top, height) = WindowLayoutRules.ResizeAxis(_window.Top, _window.Height, dTop, dHeight, WindowLayoutRules.MinStandardHeight);

        if (edge != DockEdge.None)
        {
            Point flush = FlushToEdge(edge, WorkAreaAt(left + width / 2, top + height / 2), width, height, left, top);
            left = flush.X;
            top = flush.Y;
        }

        _window.Width = width;
        _window.Height = height;
        _window.Left = left;
        _window.Top = top;
    }

    public void ResizeHorizontalWidth(double dx)
    {
        IsResizing = true;
        _window.Width = Math.Max(WindowLayoutRules.MinCompactHorizontalWidth, _window.Width + dx);
    }

    public void ResizeVerticalHeight(double dy)
    {
        IsResizing = true;
        _window.Height = Math.Max(WindowLayoutRules.MinCompactVerticalHeight, _window.Height + dy);
    }

    public void CompleteResize(WindowDisplayMode mode, bool isCollapsed)
    {
        IsResizing = false;
        SaveGeometry(mode, isCollapsed);
    }

    /// <summary>
    /// EdgeDockController's expanded target: the window kept inside the area, and flush against
    /// the edge unless it is None. The strip thickness only matters for collapsed targets.
    /// </summary>
    private Point FlushToEdge(DockEdge edge, Rect area, double width, double height, double left, double top)
    {
        return EdgeDockController.ComputeTargetPosition(edge, area, new Size(width, height), left, top, 0, false);
    }

    private Rect WorkAreaAt(double dipX, double dipY)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(_window);
        return EdgeDockController.GetWorkAreaDipForPoint(new Point(dipX, dipY), dpi.DpiScaleX, dpi.DpiScaleY);
    }
}
