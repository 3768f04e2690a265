/*
 * Code-behind for the vertical strip layout that turns XAML handlers into public events for a host
 * window, with no logic of its own apart from reorder setup. Clicks on clip chips resolve their
 * item from the element's DataContext. The resize thumb reports vertical drag deltas and drag
 * completion as separate events. Drag reordering of chips is delegated to ClipItemReorderHelper in
 * vertical orientation, which reports the new id order through ItemsReordered.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CynoTra.Models;
using CynoTra.ViewModels;
using CynoTra.Views.Controllers;

namespace CynoTra.Views.Controls
{
    public partial class VerticalStripView : UserControl
    {
        private readonly ClipItemReorderHelper _reorderHelper;

        public event EventHandler<MouseButtonEventArgs>? DragSurfaceMouseDown;
        public event EventHandler<UIElement>? GripPetContextMenuRequested;
        public event EventHandler<UIElement>? AppSelectorClicked;
        public event EventHandler? CaptureClipboardClicked;
        public event EventHandler? ScreenshotClicked;
        public event EventHandler? PinnedWindowsBadgeClicked;
        public event EventHandler<WindowDisplayMode>? SwitchModeRequested;
        public event EventHandler? HideClicked;
        public event EventHandler<ClipItemViewModel>? ItemClicked;
        public event EventHandler<(FrameworkElement Target, ClipItemViewModel Item)>? ItemContextMenuRequested;
        public event EventHandler<IReadOnlyList<long>>? ItemsReordered;
        public event EventHandler<double>? ResizeHeightDelta;
        public event EventHandler? ResizeCompleted;

        public VerticalStripView()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because ClipItemsControl only exists once the
            // XAML has loaded.
            _reorderHelper = new ClipItemReorderHelper(
                ClipItemsControl,
                isHorizontal: false,
                onReordered: ids => ItemsReordered?.Invoke(this, ids));
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Passes the raw mouse arguments on so the host can begin moving the window while the
            // left button is still down.
            DragSurfaceMouseDown?.Invoke(this, e);
        }

        private void GripPet_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is UIElement gripPetElement)
            {
                GripPetContextMenuRequested?.Invoke(this, gripPetElement);
                // Marking the event handled stops ancestors from reacting to the same right-click.
                e.Handled = true;
            }
        }

        private void AppSelector_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element itself is passed on; the cast throws if the sender is not a
            // UIElement.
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

        private void SwitchToHorizontal_Click(object sender, RoutedEventArgs e)
        {
            // Each switch button raises the same event and differs only in the target mode.
            SwitchModeRequested?.Invoke(this, WindowDisplayMode.CompactHorizontal);
        }

        private void SwitchToStandard_Click(object sender, RoutedEventArgs e)
        {
            SwitchModeRequested?.Invoke(this, WindowDisplayMode.Standard);
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            HideClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Resize_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Only the vertical component is forwarded, because this strip resizes by height
            // alone.
            ResizeHeightDelta?.Invoke(this, e.VerticalChange);
        }

        private void Resize_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Raised once per drag, separately from the deltas, so the host can act when resizing
            // ends.
            ResizeCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void Chip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A chip whose DataContext is not a ClipItemViewModel is ignored silently.
            if (sender is FrameworkElement element && element.DataContext is ClipItemViewModel item)
            {
                ItemClicked?.Invoke(this, item);
            }
        }

        private void Chip_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ClipItemViewModel item)
            {
                ItemContextMenuRequested?.Invoke(this, (element, item));
                // Marked handled so that no context menu from an enclosing element also opens.
                e.Handled = true;
            }
        }
    }
}
