/*
 * Turns input on a horizontal strip into events for the host and acts on none of it itself, apart
 * from scrolling. Each chrome button, resize thumb and chip handler re-raises a public event
 * carrying the sender, a display mode or the chip's view model. The only shared state is a reorder
 * helper bound to the item list in horizontal mode, which reports the new id order through
 * ItemsReordered. Mouse wheel input over the scroll viewer is turned into horizontal scrolling.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CynoTra.ViewModels;
using CynoTra.Views.Controllers;

namespace CynoTra.Views.Controls
{
    public partial class HorizontalStripView : UserControl
    {
        /// <summary>
        /// Created once in the constructor and kept for the control's lifetime, and nothing else
        /// here calls it.
        /// </summary>
        private readonly ClipItemReorderHelper _reorderHelper;

        public HorizontalStripView()
        {
            InitializeComponent();
            // Must come after InitializeComponent, because ClipItemsControl is only assigned
            // there. The lambda reads ItemsReordered when a reorder happens, so handlers added
            // after construction still receive the ids.
            _reorderHelper = new ClipItemReorderHelper(
                ClipItemsControl,
                isHorizontal: true,
                onReordered: ids => ItemsReordered?.Invoke(this, ids));
        }

        // chrome events
        public event EventHandler<MouseButtonEventArgs> DragSurfaceMouseDown;
        public event EventHandler<UIElement> GripPetContextMenuRequested;
        public event EventHandler<UIElement> AppSelectorClicked;
        public event EventHandler CaptureClipboardClicked;
        public event EventHandler ScreenshotClicked;
        public event EventHandler PinnedWindowsBadgeClicked;
        public event EventHandler<Models.WindowDisplayMode> SwitchModeRequested;
        public event EventHandler HideClicked;

        // item events
        public event EventHandler<ClipItemViewModel> ItemClicked;
        /// <summary>
        /// Carries the chip element as well as its view model, so the host can place a menu against
        /// that element.
        /// </summary>
        public event EventHandler<(FrameworkElement Target, ClipItemViewModel Item)> ItemContextMenuRequested;
        public event EventHandler<IReadOnlyList<long>> ItemsReordered;

        // resize events
        public event EventHandler<double> ResizeWidthDelta;
        public event EventHandler ResizeCompleted;

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragSurfaceMouseDown?.Invoke(this, e);
        }

        private void GripPet_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is UIElement element)
            {
                GripPetContextMenuRequested?.Invoke(this, element);
                // Marking the right click handled keeps it from bubbling on to parent elements.
                e.Handled = true;
            }
        }

        private void AppSelector_Click(object sender, RoutedEventArgs e)
        {
            // This is a cast rather than a pattern match, so the sender has to be a UIElement.
            AppSelectorClicked?.Invoke(this, (UIElement)sender);
        }

        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            CaptureClipboardClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Screenshot_Click(object sender, RoutedEventArgs e)
        {
            ScreenshotClicked?.Invoke(this, EventArgs.Empty);
        }

        private void PinnedWindowsBadge_Click(object sender, RoutedEventArgs e)
        {
            PinnedWindowsBadgeClicked?.Invoke(this, EventArgs.Empty);
        }

        private void SwitchToVertical_Click(object sender, RoutedEventArgs e)
        {
            SwitchModeRequested?.Invoke(this, Models.WindowDisplayMode.CompactVertical);
        }

        private void SwitchToStandard_Click(object sender, RoutedEventArgs e)
        {
            SwitchModeRequested?.Invoke(this, Models.WindowDisplayMode.Standard);
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            HideClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Resize_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Only the horizontal change is forwarded, because the strip is resized by width
            // alone.
            ResizeWidthDelta?.Invoke(this, e.HorizontalChange);
        }

        private void Resize_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            ResizeCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                // With one wheel notch of delta -120 (scrolling down), the offset grows by 72, so
                // the strip moves right.
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta * 0.6);
                // Marking the wheel event handled stops the viewer's default vertical scrolling.
                e.Handled = true;
            }
        }

        private void Chip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on elements whose DataContext is not a ClipItemViewModel are ignored. The
            // left click is not marked handled.
            if (sender is FrameworkElement element && element.DataContext is ClipItemViewModel chip)
            {
                ItemClicked?.Invoke(this, chip);
            }
        }

        private void Chip_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ClipItemViewModel chip)
            {
                ItemContextMenuRequested?.Invoke(this, (element, chip));
                // Marking it handled keeps ancestors, such as the grip's menu, from also reacting
                // to this right click.
                e.Handled = true;
            }
        }
    }
}
