/*
 * Keeps a WPF window docked to a screen edge and slides it between a fully visible spot and a thin
 * strip at that edge. SnapAfterDrag picks the edge from where a drag left the window. Entering the
 * window starts a delayed expand, and a 120 ms poll slides the window back into the strip once the
 * cursor has stayed away long enough. Every position comes from EdgeDockController, using the work
 * area of the monitor under the window's center. Each state change goes through
 * NotifyStateChanged, which fades the opacity and raises StateChanged.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CynoTra.Models;
using CynoTra.Native;
using CynoTra.Services;

namespace CynoTra.Views.Controllers;

public sealed class EdgeDockBehavior : IDisposable
{
    /// <summary>主窗口外无额外透明层，贴边后视线上沿即内容起始位置。</summary>
    public const double OuterShadowMargin = 0;

    private readonly Window _window;
    private readonly IAppSettingsStore _settingsStore;
    private readonly Func<bool> _canDockAndAutoHide;
    /// <summary>
    /// The first callback gates all docking; the second, while it returns true, holds off
    /// auto-collapse by resetting the leave timestamp on every poll.
    /// </summary>
    private readonly Func<bool> _isInteractionBusy;
    private readonly DispatcherTimer _expandTimer;
    private readonly DispatcherTimer _hoverPollTimer;
    /// <summary>
    /// Tick count at which the poll first saw the cursor outside the window; 0 means the cursor has
    /// not been seen outside since the last reset.
    /// </summary>
    private long _cursorLeftSinceTick;

    /// <summary>
    /// The flag passed here is IsCollapsed and IsActiveDocking together, so listeners never see
    /// "collapsed" while the edge is None or docking is disallowed.
    /// </summary>
    public event EventHandler<(bool IsCollapsed, DockEdge Edge)>? StateChanged;

    public DockEdge CurrentEdge { get; private set; }
    public bool IsCollapsed { get; private set; }

    public EdgeDockBehavior(
        Window window,
        IAppSettingsStore settingsStore,
        Func<bool> canDockAndAutoHide,
        Func<bool> isInteractionBusy)
    {
        _window = window;
        _settingsStore = settingsStore;
        _canDockAndAutoHide = canDockAndAutoHide;
        _isInteractionBusy = isInteractionBusy;
        CurrentEdge = settingsStore.Current.DefaultDockEdge;

        // The delay is floored at 30 ms, so an ExpandDelayMs of 0 or less still waits one short
        // tick.
        _expandTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(30, settingsStore.Current.ExpandDelayMs))
        };
        _expandTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer one-shot; OnMouseEnter restarts it for the next
            // entry.
            _expandTimer.Stop();
            // The cursor must still be within 12 pixels of the window when the delay ends, so a
            // pointer that only brushed the strip and moved on leaves it collapsed.
            if (IsCollapsed && IsActiveDocking && IsCursorInsideWindow(marginPx: 12))
                Expand(animate: true);
        };

        _hoverPollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        _hoverPollTimer.Tick += OnHoverPollTick;

        _window.MouseEnter += (_, _) => OnMouseEnter();
    }

    /// <summary>
    /// Docking is active only when the owner allows it and an edge is set; most methods fall back
    /// to plain "expanded" when this is false.
    /// </summary>
    private bool IsActiveDocking => _canDockAndAutoHide() && CurrentEdge != DockEdge.None;

    public void SetEdge(DockEdge edge)
    {
        // A window still in the strip slides out against its old edge first: with no edge,
        // Expand would only report it as expanded and leave it in the strip.
        if (edge == DockEdge.None && IsCollapsed && IsActiveDocking)
            Expand(animate: true);
        CurrentEdge = edge;
        NotifyStateChanged();
    }

    public void EnableAutoCollapseAndDock()
    {
        if (!_canDockAndAutoHide())
            return;

        // With no edge chosen yet, the right edge is used and saved as the default, so Collapse
        // below has an edge to slide toward.
        if (CurrentEdge == DockEdge.None)
        {
            CurrentEdge = DockEdge.Right;
            _settingsStore.Update(s => s.DefaultDockEdge = DockEdge.Right);
        }

        _cursorLeftSinceTick = 0;
        // Collapse does nothing unless AutoHideWhenDocked is set, so with that setting off this
        // only starts polling, and the poll tick then returns early.
        Collapse(animate: true);
        _hoverPollTimer.Start();
    }

    public void SyncPolling()
    {
        // Polling runs only while docking is active with auto-hide on; in every other case it is
        // stopped and the window is settled as expanded.
        if (IsActiveDocking && _settingsStore.Current.AutoHideWhenDocked)
        {
            _cursorLeftSinceTick = 0;
            _hoverPollTimer.Start();
        }
        else
        {
            _hoverPollTimer.Stop();
            // A window still in the strip slides back out, so the expanded state matches its
            // place; otherwise stopping polling only reports the window as expanded.
            if (IsCollapsed && IsActiveDocking)
            {
                // Auto-hide is off on this path, so Expand will not restart the poll timer it just
                // stopped.
                Expand(animate: true);
                return;
            }
            IsCollapsed = false;
            NotifyStateChanged();
        }
    }

    public void SnapAfterDrag()
    {
        // With docking disallowed, the drag only clears the collapsed state; the stored edge and
        // settings are left as they are.
        if (!_canDockAndAutoHide())
        {
            IsCollapsed = false;
            _hoverPollTimer.Stop();
            NotifyStateChanged();
            return;
        }

        // The work area is taken from the monitor containing the window's center, so a window
        // spanning two monitors docks against the one holding its center.
        DpiScale dpi = VisualTreeHelper.GetDpi(_window);
        Rect workArea = EdgeDockController.GetWorkAreaDipForPoint(
            new Point(
                _window.Left + (_window.Width / 2),
                _window.Top + (_window.Height / 2)),
            dpi.DpiScaleX,
            dpi.DpiScaleY);
        Rect windowRect = new Rect(_window.Left, _window.Top, _window.Width, _window.Height);
        // DetectSnapEdge returns None when no edge is within DefaultSnapThreshold; that ends
        // docking, and the settings update below also turns auto-hide off.
        CurrentEdge = EdgeDockController.DetectSnapEdge(windowRect, workArea, snapThreshold: EdgeDockController.DefaultSnapThreshold);
        _settingsStore.Update(s =>
        {
            s.DefaultDockEdge = CurrentEdge;
            // 拖离贴边后不再保留「曾停靠」的收纳预设（贴边中断靠 IsActiveDocking=None 条件，此处仅清理配置）
            if (CurrentEdge == DockEdge.None)
            {
                s.AutoHideWhenDocked = false;
            }
        });

        if (CurrentEdge != DockEdge.None)
        {
            // Strip thickness below 14 is raised to 14 here and in Expand and Collapse, so every
            // computation uses the same strip size.
            Point target = EdgeDockController.ComputeTargetPosition(
                CurrentEdge,
                workArea,
                new Size(_window.Width, _window.Height),
                _window.Left,
                _window.Top,
                Math.Max(14, _settingsStore.Current.EdgeStripThickness),
                collapsed: false,
                shadowMargin: OuterShadowMargin);
            // The window jumps straight to its visible position flush with the edge, without
            // animation, since the drag has just placed it near there.
            _window.Left = target.X;
            _window.Top = target.Y;
            IsCollapsed = false;
            SyncPolling();
        }
        else
        {
            IsCollapsed = false;
            _hoverPollTimer.Stop();
        }

        NotifyStateChanged();
    }

    public void Expand(bool animate)
    {
        // A hidden window is shown first, so Expand also serves to bring the window back.
        if (!_window.IsVisible)
            _window.Show();

        if (!IsActiveDocking)
        {
            IsCollapsed = false;
            NotifyStateChanged();
            return;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(_window);
        Rect workArea = EdgeDockController.GetWorkAreaDipForPoint(
            new Point(
                _window.Left + (_window.Width / 2),
                _window.Top + (_window.Height / 2)),
            dpi.DpiScaleX,
            dpi.DpiScaleY);
        Point target = EdgeDockController.ComputeTargetPosition(
            CurrentEdge,
            workArea,
            new Size(_window.Width, _window.Height),
            _window.Left,
            _window.Top,
            Math.Max(14, _settingsStore.Current.EdgeStripThickness),
            collapsed: false,
            shadowMargin: OuterShadowMargin);

        // State is set and announced before the slide starts, so listeners see "expanded" for the
        // whole animation.
        IsCollapsed = false;
        NotifyStateChanged();
        AnimatePosition(target, animate);
        // Resetting the timestamp gives the user a full collapse delay after expanding, even if
        // the cursor is already outside.
        _cursorLeftSinceTick = 0;
        if (_settingsStore.Current.AutoHideWhenDocked)
            _hoverPollTimer.Start();
    }

    public void Collapse(bool animate)
    {
        if (!IsActiveDocking || !_settingsStore.Current.AutoHideWhenDocked)
            return;

        DpiScale dpi = VisualTreeHelper.GetDpi(_window);
        Rect workArea = EdgeDockController.GetWorkAreaDipForPoint(
            new Point(
                _window.Left + (_window.Width / 2),
                _window.Top + (_window.Height / 2)),
            dpi.DpiScaleX,
            dpi.DpiScaleY);
        Point target = EdgeDockController.ComputeTargetPosition(
            CurrentEdge,
            workArea,
            new Size(_window.Width, _window.Height),
            _window.Left,
            _window.Top,
            Math.Max(14, _settingsStore.Current.EdgeStripThickness),
            collapsed: true,
            shadowMargin: OuterShadowMargin);

        // Polling keeps running while collapsed; the tick returns early and expansion is left to
        // OnMouseEnter's timer.
        IsCollapsed = true;
        NotifyStateChanged();
        AnimatePosition(target, animate);
    }

    public void ToggleVisibilityOrCollapse()
    {
        if (!_window.IsVisible)
        {
            _window.Show();
            Expand(animate: true);
            return;
        }

        // A docked window cycles through collapsed, expanded and, with auto-hide off, hidden; an
        // undocked window only hides.
        if (IsActiveDocking)
        {
            if (IsCollapsed)
                Expand(animate: true);
            else if (_settingsStore.Current.AutoHideWhenDocked)
                Collapse(animate: true);
            else
                _window.Hide();
            return;
        }

        _window.Hide();
    }

    private void OnMouseEnter()
    {
        // Any entry cancels a pending collapse by clearing the leave timestamp.
        _cursorLeftSinceTick = 0;
        if (IsCollapsed && IsActiveDocking)
        {
            // The interval is read again on each entry so a changed setting applies; Stop then
            // Start restarts the countdown, so repeated entries delay the expand instead of
            // stacking.
            _expandTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(30, _settingsStore.Current.ExpandDelayMs));
            _expandTimer.Stop();
            _expandTimer.Start();
        }
    }

    private void OnHoverPollTick(object? sender, EventArgs e)
    {
        if (!IsActiveDocking || !_settingsStore.Current.AutoHideWhenDocked || IsCollapsed)
        {
            _cursorLeftSinceTick = 0;
            return;
        }

        // While the owner reports a busy interaction, the leave delay keeps restarting, so the
        // window cannot collapse mid-interaction.
        if (_isInteractionBusy())
        {
            _cursorLeftSinceTick = 0;
            return;
        }

        // The 8-pixel margin is tighter than the 12 used for expanding, so the window collapses a
        // little sooner than it is reopened.
        if (IsCursorInsideWindow(marginPx: 8))
        {
            _cursorLeftSinceTick = 0;
            return;
        }

        long now = Environment.TickCount64;
        // The first tick outside only records the time; collapse needs a later tick to measure
        // elapsed time.
        if (_cursorLeftSinceTick == 0)
        {
            _cursorLeftSinceTick = now;
            return;
        }

        // The delay is floored at 100 ms. With CollapseDelayMs 300 and 120 ms ticks, ticks at +120
        // and +240 fall short and the tick at +360 collapses.
        if (now - _cursorLeftSinceTick >= Math.Max(100, _settingsStore.Current.CollapseDelayMs))
        {
            _cursorLeftSinceTick = 0;
            Collapse(animate: true);
        }
    }

    private bool IsCursorInsideWindow(int marginPx)
    {
        // The window bounds are in device-independent units and are scaled by the DPI factors
        // before being compared with the cursor point. For example, Left 100 at scale 1.5 becomes
        // 150, so with margin 8 the check accepts X from 142.
        if (!_window.IsVisible || !Win32WindowStyles.GetCursorPos(out var pt))
            return false;

        DpiScale dpi = VisualTreeHelper.GetDpi(_window);
        double left = _window.Left * dpi.DpiScaleX;
        double top = _window.Top * dpi.DpiScaleY;
        double right = (_window.Left + _window.Width) * dpi.DpiScaleX;
        double bottom = (_window.Top + _window.Height) * dpi.DpiScaleY;
        return pt.X >= left - marginPx &&
               pt.X <= right + marginPx &&
               pt.Y >= top - marginPx &&
               pt.Y <= bottom + marginPx;
    }

    private void AnimatePosition(Point target, bool animate)
    {
        // Removes any running slide so two animations never drive Left or Top at once. Removing
        // it drops Left and Top back to their base values, so the place the slide had reached is
        // written back and the next slide starts from there.
        double currentLeft = _window.Left;
        double currentTop = _window.Top;
        _window.BeginAnimation(Window.LeftProperty, null);
        _window.BeginAnimation(Window.TopProperty, null);
        _window.Left = currentLeft;
        _window.Top = currentTop;

        if (!animate)
        {
            _window.Left = target.X;
            _window.Top = target.Y;
            return;
        }

        TimeSpan duration = TimeSpan.FromMilliseconds(240);
        QuinticEase ease = new() { EasingMode = EasingMode.EaseOut };

        // Moves under half a unit are set directly rather than animated.
        if (Math.Abs(_window.Left - target.X) > 0.5)
        {
            DoubleAnimation anim = new(_window.Left, target.X, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            // FillBehavior.Stop makes Left fall back to its base value when the slide ends, so
            // Completed writes the target there to keep the window in place.
            anim.Completed += (_, _) => _window.Left = target.X;
            _window.BeginAnimation(Window.LeftProperty, anim);
        }
        else
        {
            _window.Left = target.X;
        }

        if (Math.Abs(_window.Top - target.Y) > 0.5)
        {
            DoubleAnimation anim = new(_window.Top, target.Y, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            anim.Completed += (_, _) => _window.Top = target.Y;
            _window.BeginAnimation(Window.TopProperty, anim);
        }
        else
        {
            _window.Top = target.Y;
        }
    }

    private void NotifyStateChanged()
    {
        // The same combined flag drives both the fade and the event, keeping the two in step.
        bool collapsedActive = IsCollapsed && IsActiveDocking;
        ApplyCollapsedOpacity(collapsedActive);
        StateChanged?.Invoke(this, (collapsedActive, CurrentEdge));
    }

    public void SyncOpacity()
    {
        ApplyCollapsedOpacity(IsCollapsed && IsActiveDocking);
    }

    private void ApplyCollapsedOpacity(bool collapsed)
    {
        // Only an active collapsed window takes the configured opacity, clamped to 0.25–1.0; for
        // example, a setting of 0.1 becomes 0.25.
        double targetOpacity = collapsed
            ? Math.Clamp(_settingsStore.Current.WindowOpacity, 0.25, 1.0)
            : 1.0;

        // A change under 0.01 is skipped, so repeated notifications do not restart the fade.
        if (Math.Abs(_window.Opacity - targetOpacity) < 0.01)
            return;

        // The animation has no From value, so it starts from the current opacity, even partway
        // through a previous fade, and holds the target when done.
        DoubleAnimation opacityAnim = new(targetOpacity, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        _window.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
    }

    public void Dispose()
    {
        // Only the timers are stopped; the window's MouseEnter handler stays attached.
        _expandTimer.Stop();
        _hoverPollTimer.Stop();
    }
}
