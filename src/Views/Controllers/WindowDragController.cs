using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CynoTra.Views.Controls;

namespace CynoTra.Views.Controllers;

/// <summary>
/// Moves the window with the mouse once a press on a drag surface has moved past a small
/// threshold, and tells a click on the pet (feed) from a drag (pet drag pose).
/// </summary>
public sealed class WindowDragController
{
    private readonly Window _window;
    private bool _isArmed;
    private bool _pressedOnPet;
    private Point _pressPoint;

    /// <summary>
    /// True while the window follows the mouse, including the button-up that ends the move, so a
    /// drop over a clip does not copy it.
    /// </summary>
    public bool IsDragging { get; private set; }

    /// <summary>Raised after a drag that really moved the window.</summary>
    public event EventHandler? DragCompleted;

    public WindowDragController(Window window)
    {
        _window = window;
        // Bubbling, not preview: moves that a reorder already handled never start a window drag.
        _window.MouseMove += OnMouseMove;
        _window.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
    }

    /// <summary>
    /// Arms a drag from a left press; the move starts only past the threshold, so a plain click
    /// still reaches the element under the mouse.
    /// </summary>
    public void TryBeginDrag(MouseButtonEventArgs e)
    {
        if (IsDragging || e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        _isArmed = true;
        _pressedOnPet = IsAncestorOfType<GripPetControl>(e.OriginalSource as DependencyObject);
        _pressPoint = e.GetPosition(_window);
    }

    /// <summary>
    /// True if start or one of its ancestors is a T; null gives false. Content elements such as a
    /// Run have no visual parent, so their logical or content parent is followed.
    /// </summary>
    public static bool IsAncestorOfType<T>(DependencyObject? start) where T : DependencyObject
    {
        for (var current = start; current != null; current = GetParent(current))
        {
            if (current is T)
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? GetParent(DependencyObject current)
    {
        // VisualTreeHelper.GetParent throws for anything that is not a Visual or Visual3D.
        if (current is Visual || current is Visual3D)
        {
            var visualParent = VisualTreeHelper.GetParent(current);
            if (visualParent != null)
            {
                return visualParent;
            }
        }
        else if (current is ContentElement content)
        {
            var contentParent = ContentOperations.GetParent(content);
            if (contentParent != null)
            {
                return contentParent;
            }
        }

        return LogicalTreeHelper.GetParent(current);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isArmed)
        {
            return;
        }

        // The button went up where this window did not see it: nothing to drag.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _isArmed = false;
            return;
        }

        var position = e.GetPosition(_window);
        // ClipItemReorderHelper's distance: on a clip chip the reorder, which runs in the preview
        // phase and marks the move handled, starts first and the window stays put.
        if (Math.Abs(position.X - _pressPoint.X) < ClipItemReorderHelper.DragStartThresholdDip
            && Math.Abs(position.Y - _pressPoint.Y) < ClipItemReorderHelper.DragStartThresholdDip)
        {
            return;
        }

        _isArmed = false;
        RunDrag();
    }

    private void RunDrag()
    {
        double startLeft = _window.Left;
        double startTop = _window.Top;
        IsDragging = true;
        GripPetActivityBus.SetDragging(true);
        try
        {
            // DragMove runs the system move loop until the button is released; the button-up it
            // then sends is still seen with IsDragging set.
            _window.DragMove();
        }
        catch (InvalidOperationException)
        {
            // The button was released before the move loop started.
        }
        finally
        {
            GripPetActivityBus.SetDragging(false);
        }

        try
        {
            if (Math.Abs(_window.Left - startLeft) > 0.5 || Math.Abs(_window.Top - startTop) > 0.5)
            {
                DragCompleted?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            IsDragging = false;
        }
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isArmed)
        {
            return;
        }

        // Released without passing the threshold: a click, which feeds the pet when it was pressed.
        _isArmed = false;
        if (_pressedOnPet)
        {
            GripPetActivityBus.PulseFeed();
        }
    }
}
