/*
 * Adds press-and-drag reordering to an ItemsControl whose ItemsSource is an ObservableCollection
 * of clip view models. A left press on an item records it. Once the pointer moves past a
 * threshold, the control captures the mouse and dims the dragged container. The item then moves
 * live in the collection each time the pointer crosses a neighbour's midpoint, and the list
 * scrolls when the pointer nears an edge. Button release, a move with the button up, or capture
 * loss ends the drag; if the order changed, the full id list goes to the callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using CynoTra.ViewModels;

namespace CynoTra.Views.Controllers;

public sealed class ClipItemReorderHelper
{
    /// <summary>
    /// A press becomes a drag once movement on either axis reaches this many DIPs. The constant is
    /// internal, so other code in the assembly can read it.
    /// </summary>
    internal const double DragStartThresholdDip = 6.0;
    /// <summary>
    /// A pointer within this distance of the scroll viewer's edge scrolls it by AutoScrollStepDip
    /// on each mouse move.
    /// </summary>
    private const double AutoScrollEdgeMarginDip = 22.0;
    private const double AutoScrollStepDip = 10.0;

    private readonly ItemsControl _itemsControl;
    private readonly bool _isHorizontal;
    private readonly Action<System.Collections.Generic.IReadOnlyList<long>> _onReordered;

    /// <summary>
    /// Set on press and cleared when the gesture ends; null means no gesture is pending.
    /// </summary>
    private ClipItemViewModel? _pressedItem;
    private Point _pressPoint;
    private bool _isDragging;
    /// <summary>
    /// Records whether any Move happened, so a drag that ends where it began sends no notification.
    /// </summary>
    private bool _orderChanged;
    /// <summary>
    /// At most one container is dimmed at a time; it is kept here so its opacity can be restored.
    /// </summary>
    private FrameworkElement? _dimmedContainer;

    /// <summary>True while the user is dragging an item to reorder.</summary>
    public static bool IsReordering { get; private set; }

    public ClipItemReorderHelper(
        ItemsControl itemsControl,
        bool isHorizontal,
        Action<System.Collections.Generic.IReadOnlyList<long>> onReordered)
    {
        _itemsControl = itemsControl;
        _isHorizontal = isHorizontal;
        _onReordered = onReordered;

        // Preview events let the helper see presses and moves before the item's own elements
        // handle them.
        _itemsControl.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        _itemsControl.PreviewMouseMove += OnPreviewMouseMove;
        _itemsControl.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        // If capture is lost mid-drag, the drag is committed rather than discarded.
        _itemsControl.LostMouseCapture += (_, _) =>
        {
            if (_isDragging)
            {
                FinishDrag(commit: true);
            }
        };
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        var originalSource = e.OriginalSource as DependencyObject;
        // Presses on buttons, scroll bars or thumbs never start a reorder.
        if (WindowDragController.IsAncestorOfType<System.Windows.Controls.Primitives.ButtonBase>(originalSource)
            || WindowDragController.IsAncestorOfType<System.Windows.Controls.Primitives.ScrollBar>(originalSource)
            || WindowDragController.IsAncestorOfType<System.Windows.Controls.Primitives.Thumb>(originalSource))
        {
            return;
        }

        var item = FindClipItemViewModel(originalSource);
        if (item == null)
        {
            return;
        }

        // Reordering needs this exact collection type with at least two items; any other source
        // never starts a gesture.
        if (_itemsControl.ItemsSource is not ObservableCollection<ClipItemViewModel> collection || collection.Count < 2)
        {
            return;
        }

        _pressedItem = item;
        _pressPoint = e.GetPosition(_itemsControl);
        _isDragging = false;
        _orderChanged = false;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_pressedItem == null)
        {
            return;
        }

        // The button can come up without a button-up reaching this handler; the next move then
        // ends and commits the drag.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            FinishDrag(commit: true);
            return;
        }

        // If ItemsSource has changed away from the collection, the drag is abandoned without
        // notifying.
        if (_itemsControl.ItemsSource is not ObservableCollection<ClipItemViewModel> items)
        {
            FinishDrag(commit: false);
            return;
        }

        var position = e.GetPosition(_itemsControl);
        if (!_isDragging)
        {
            var dx = Math.Abs(position.X - _pressPoint.X);
            var dy = Math.Abs(position.Y - _pressPoint.Y);
            // Both deltas must stay below 6 for the press to stay pending. Moving 5 right and 5
            // down stays a press; moving 6 on either axis starts the drag.
            if (dx < DragStartThresholdDip && dy < DragStartThresholdDip)
            {
                return;
            }

            _isDragging = true;
            IsReordering = true;
            _itemsControl.CaptureMouse();
            _itemsControl.Cursor = Cursors.SizeAll;
            ApplyDragVisual(_pressedItem);
        }

        AutoScrollIfNearEdge();

        // The index is looked up on every move because earlier moves shift it. If the item has
        // left the collection, the drag is abandoned.
        var currentIndex = items.IndexOf(_pressedItem);
        if (currentIndex < 0)
        {
            FinishDrag(commit: false);
            return;
        }

        var coordinate = _isHorizontal ? position.X : position.Y;
        // Moves the item forward one slot at a time while the pointer is past the next container's
        // midpoint, so one event can move it several slots. For example, with 40-DIP-tall rows,
        // the item at index 0 and the pointer at y 70: the midpoint at 60 moves the item to index
        // 1, and the next midpoint at 100 stops the loop.
        while (currentIndex + 1 < items.Count && TryGetContainerMidpoint(currentIndex + 1, out var nextMidpoint) && coordinate > nextMidpoint)
        {
            // Moving can change which container holds the item, so the dim is cleared and
            // reapplied to the item's current container.
            ClearDragVisual();
            items.Move(currentIndex, currentIndex + 1);
            currentIndex++;
            _orderChanged = true;
            // Layout is updated after each move so the next midpoint is measured at the
            // container's new position.
            _itemsControl.UpdateLayout();
            ApplyDragVisual(_pressedItem);
        }

        // Mirrors the forward loop for the other direction.
        while (currentIndex - 1 >= 0 && TryGetContainerMidpoint(currentIndex - 1, out var prevMidpoint) && coordinate < prevMidpoint)
        {
            ClearDragVisual();
            items.Move(currentIndex, currentIndex - 1);
            currentIndex--;
            _orderChanged = true;
            _itemsControl.UpdateLayout();
            ApplyDragVisual(_pressedItem);
        }

        // Handled, so moves during a pending or active gesture do not reach the item's elements.
        e.Handled = true;
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging)
        {
            FinishDrag(commit: true);
            e.Handled = true;
        }
        else
        {
            // A click without a drag just forgets the press and leaves the event unhandled, so the
            // item's normal click handling still runs.
            _pressedItem = null;
        }
    }

    private void FinishDrag(bool commit)
    {
        ClearDragVisual();
        _itemsControl.Cursor = null;
        // Cleared before the release: releasing capture raises LostMouseCapture at once, which
        // would otherwise finish this drag a second time as a commit.
        _isDragging = false;
        if (_itemsControl.IsMouseCaptured)
        {
            _itemsControl.ReleaseMouseCapture();
        }

        // Notifies only when the drag is committed and the order actually changed.
        var shouldNotify = commit && _orderChanged;
        System.Collections.Generic.IReadOnlyList<long>? orderedIds = null;
        if (shouldNotify && _itemsControl.ItemsSource is ObservableCollection<ClipItemViewModel> items)
        {
            // The ids are read after the live moves, so they give the final order.
            orderedIds = items.Select(x => x.Id).ToList();
        }

        _pressedItem = null;
        _isDragging = false;
        _orderChanged = false;
        IsReordering = false;

        // The callback runs last, after all state is reset, so it sees IsReordering as false.
        // Lists with fewer than two ids are not reported.
        if (orderedIds != null && orderedIds.Count >= 2)
        {
            _onReordered(orderedIds);
        }
    }

    /// <summary>
    /// Returns false for containers that have not been generated or have no size yet; the callers'
    /// loops then stop at that item.
    /// </summary>
    private bool TryGetContainerMidpoint(int index, out double midpoint)
    {
        midpoint = 0;
        if (_itemsControl.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement container)
        {
            return false;
        }

        if (container.ActualWidth <= 0 || container.ActualHeight <= 0)
        {
            return false;
        }

        // TranslatePoint throws when the two elements share no visual ancestor; that case is
        // treated as having no midpoint.
        try
        {
            var topLeft = container.TranslatePoint(new Point(0, 0), _itemsControl);
            midpoint = _isHorizontal
                ? topLeft.X + container.ActualWidth * 0.5
                : topLeft.Y + container.ActualHeight * 0.5;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ApplyDragVisual(ClipItemViewModel item)
    {
        ClearDragVisual();
        if (_itemsControl.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
        {
            return;
        }

        container.Opacity = 0.55;
        _dimmedContainer = container;
    }

    private void ClearDragVisual()
    {
        if (_dimmedContainer != null)
        {
            _dimmedContainer.Opacity = 1.0;
            _dimmedContainer = null;
        }
    }

    private void AutoScrollIfNearEdge()
    {
        var scrollViewer = FindScrollViewer(_itemsControl);
        if (scrollViewer == null)
        {
            return;
        }

        // The pointer is measured against the scroll viewer, so the edges are those of the visible
        // viewport.
        var pointer = Mouse.GetPosition(scrollViewer);
        if (_isHorizontal)
        {
            if (pointer.X < AutoScrollEdgeMarginDip && scrollViewer.HorizontalOffset > 0)
            {
                // The offset is clamped at zero: at offset 4, one step goes to 0, not -6.
                scrollViewer.ScrollToHorizontalOffset(Math.Max(0, scrollViewer.HorizontalOffset - AutoScrollStepDip));
            }
            else if (pointer.X > scrollViewer.ActualWidth - AutoScrollEdgeMarginDip
                     && scrollViewer.HorizontalOffset < scrollViewer.ScrollableWidth)
            {
                // The offset is clamped to ScrollableWidth, so a step never scrolls past the end.
                scrollViewer.ScrollToHorizontalOffset(Math.Min(scrollViewer.ScrollableWidth, scrollViewer.HorizontalOffset + AutoScrollStepDip));
            }
        }
        else
        {
            if (pointer.Y < AutoScrollEdgeMarginDip && scrollViewer.VerticalOffset > 0)
            {
                scrollViewer.ScrollToVerticalOffset(Math.Max(0, scrollViewer.VerticalOffset - AutoScrollStepDip));
            }
            else if (pointer.Y > scrollViewer.ActualHeight - AutoScrollEdgeMarginDip
                     && scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight)
            {
                scrollViewer.ScrollToVerticalOffset(Math.Min(scrollViewer.ScrollableHeight, scrollViewer.VerticalOffset + AutoScrollStepDip));
            }
        }
    }

    /// <summary>
    /// Searches the ancestors first, then falls back to the first ScrollViewer found depth-first
    /// inside the control's own visual tree.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject control)
    {
        var parent = VisualTreeHelper.GetParent(control);
        while (parent != null)
        {
            if (parent is ScrollViewer sv)
            {
                return sv;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return FindDescendant<ScrollViewer>(control);
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found)
            {
                return found;
            }

            var nested = FindDescendant<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up from the hit element to the first element whose DataContext is a clip view model,
    /// which is the item the press landed on.
    /// </summary>
    private static ClipItemViewModel? FindClipItemViewModel(DependencyObject? current)
    {
        while (current != null)
        {
            if (current is FrameworkElement element && element.DataContext is ClipItemViewModel vm)
            {
                return vm;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
