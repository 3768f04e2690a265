/*
 * Code-behind for the panel that turns raw WPF input into plain .NET events for a host to handle.
 * The header, toolbar buttons, resize thumbs, search box, type chips, clip cards and screenshot
 * cards all raise events here. The only state it changes itself is clearing
 * MainViewModel.SearchKeyword and keyboard focus. Drag-reordering of the clip list is handed to a
 * helper, which reports the new id order through ItemsReordered. Resizing is sent as a stream of
 * edge deltas and then one completion event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CynoTra.Models;
using CynoTra.ViewModels;
using CynoTra.Views.Controllers;

namespace CynoTra.Views.Controls
{
    public partial class StandardPanelView : UserControl
    {
        /// <summary>
        /// Owns drag-reordering for ClipListBox. It is built once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly ClipItemReorderHelper _reorderHelper;

        public StandardPanelView()
        {
            InitializeComponent();
            // This must run after InitializeComponent, because ClipListBox is only assigned there.
            // The lambda reads ItemsReordered each time it is called, so handlers attached after
            // construction still receive the reordered id list.
            _reorderHelper = new ClipItemReorderHelper(ClipListBox, false,
                ids => ItemsReordered?.Invoke(this, ids));
        }

        public event EventHandler<MouseButtonEventArgs>? DragSurfaceMouseDown;
        public event EventHandler<UIElement>? GripPetContextMenuRequested;

        public event EventHandler<UIElement>? AppSelectorClicked;
        public event EventHandler<WindowDisplayMode>? SwitchModeRequested;
        public event EventHandler? ToggleAutoFollowClicked;
        public event EventHandler? ToggleLockExpandClicked;
        public event EventHandler? SettingsClicked;
        public event EventHandler? HideClicked;
        public event EventHandler? CaptureClipboardClicked;
        public event EventHandler? ScreenshotClicked;
        public event EventHandler? PinnedWindowsBadgeClicked;
        public event EventHandler? NewSnippetClicked;

        public event EventHandler<bool>? SearchFocusChanged;
        public event EventHandler<ClipContentType?>? TypeFilterChanged;

        public event EventHandler<ClipItemViewModel>? ItemClicked;
        public event EventHandler<(FrameworkElement Target, ClipItemViewModel Item)>? ItemContextMenuRequested;
        public event EventHandler<ClipItemViewModel>? ItemFavoriteClicked;
        public event EventHandler<ClipItemViewModel>? ItemPinClicked;
        public event EventHandler<ClipItemViewModel>? ItemEditClicked;
        public event EventHandler<ClipItemViewModel>? ItemDeleteClicked;
        public event EventHandler<IReadOnlyList<long>>? ItemsReordered;

        public event EventHandler<ScreenshotCacheItemViewModel>? ScreenshotCacheItemClicked;
        public event EventHandler<ScreenshotCacheItemViewModel>? ScreenshotCacheFavoriteClicked;
        public event EventHandler<ScreenshotCacheItemViewModel>? ScreenshotCacheCopyClicked;
        public event EventHandler<ScreenshotCacheItemViewModel>? ScreenshotCacheDeleteClicked;
        public event EventHandler? ScreenshotCacheClearClicked;

        /// <summary>
        /// dx and dy move the left and top edges, and dw and dh change the width and height. The
        /// handlers keep the opposite edge fixed by pairing a position shift with an equal and
        /// opposite size change.
        /// </summary>
        public event EventHandler<(double dx, double dy, double dw, double dh)>? ResizeDelta;
        public event EventHandler? ResizeCompleted;

        /// <summary>
        /// This lets the host check whether the pointer is over the search box without reaching
        /// into the named element.
        /// </summary>
        public bool IsMouseOverSearchBox => SearchTextBox.IsMouseOver;

        public void FocusSearchInput()
        {
            SearchTextBox.Focus();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragSurfaceMouseDown?.Invoke(this, e);
        }

        private void GripPet_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The right-clicked element is passed as the anchor for the context menu. Marking the
            // event handled keeps ancestors from also reacting to the same right-click.
            if (sender is UIElement anchor)
            {
                GripPetContextMenuRequested?.Invoke(this, anchor);
                e.Handled = true;
            }
        }

        private void AppSelector_Click(object sender, RoutedEventArgs e)
        {
            // This passes the named button rather than sender, so the anchor is always the
            // selector button itself.
            AppSelectorClicked?.Invoke(this, AppSelectorButton);
        }

        private void SwitchToHorizontal_Click(object sender, RoutedEventArgs e)
        {
            SwitchModeRequested?.Invoke(this, WindowDisplayMode.CompactHorizontal);
        }

        private void SwitchToVertical_Click(object sender, RoutedEventArgs e)
        {
            SwitchModeRequested?.Invoke(this, WindowDisplayMode.CompactVertical);
        }

        private void ToggleAutoFollow_Click(object sender, RoutedEventArgs e)
        {
            ToggleAutoFollowClicked?.Invoke(this, EventArgs.Empty);
        }

        private void ToggleLockExpand_Click(object sender, RoutedEventArgs e)
        {
            ToggleLockExpandClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            SettingsClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            HideClicked?.Invoke(this, EventArgs.Empty);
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

        private void NewSnippet_Click(object sender, RoutedEventArgs e)
        {
            NewSnippetClicked?.Invoke(this, EventArgs.Empty);
        }

        private void ResizeTop_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Dragging the top edge down by 10 gives (0, 10, 0, -10). The top moves down and the
            // height shrinks by the same amount, so the bottom edge stays put.
            ResizeDelta?.Invoke(this, (0, e.VerticalChange, 0, -e.VerticalChange));
        }

        private void ResizeBottom_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ResizeDelta?.Invoke(this, (0, 0, 0, e.VerticalChange));
        }

        private void ResizeLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Dragging the left edge by -8 gives (-8, 0, 8, 0). The window shifts left and widens
            // by 8, so the right edge stays put.
            ResizeDelta?.Invoke(this, (e.HorizontalChange, 0, -e.HorizontalChange, 0));
        }

        private void ResizeRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ResizeDelta?.Invoke(this, (0, 0, e.HorizontalChange, 0));
        }

        private void ResizeBottomLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // This combines the left-edge horizontal rule with a plain height change from the
            // bottom edge. Dragging by (-5, 7) gives (-5, 0, 5, 7).
            ResizeDelta?.Invoke(this, (e.HorizontalChange, 0, -e.HorizontalChange, e.VerticalChange));
        }

        private void Resize_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // This grows only width and height, so the top-left corner stays fixed.
            ResizeDelta?.Invoke(this, (0, 0, e.HorizontalChange, e.VerticalChange));
        }

        private void Resize_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // This is raised once when a thumb drag ends, so the host can act once per drag
            // instead of once per delta.
            ResizeCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void SearchTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focus gain is reported on the preview mouse press, before the TextBox takes focus.
            // Focusing through FocusSearchInput does not raise this event.
            SearchFocusChanged?.Invoke(this, true);
        }

        private void SearchTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            SearchFocusChanged?.Invoke(this, false);
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape is handled. Every other key passes through unmarked.
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Escape works in two stages. If the box holds "abc", the first press clears it
            // through the view model. The next press, with the box now empty, drops focus.
            if (!string.IsNullOrEmpty(SearchTextBox.Text))
            {
                // The text is cleared through the bound keyword rather than SearchTextBox.Text. If
                // DataContext is not a MainViewModel, nothing is cleared, but the key is still
                // marked handled.
                if (DataContext is MainViewModel viewModel)
                {
                    viewModel.SearchKeyword = string.Empty;
                }
            }
            else
            {
                // Focus is cleared globally and the loss is reported directly, rather than relying
                // only on the LostKeyboardFocus handler.
                Keyboard.ClearFocus();
                SearchFocusChanged?.Invoke(this, false);
            }

            // Marking Escape handled stops it from reaching ancestors once this handler has
            // consumed it.
            e.Handled = true;
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.SearchKeyword = string.Empty;
            }
        }

        private void TypeChip_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton radio)
            {
                return;
            }

            // The chip's Tag string chooses the filter, and "Other" maps to Custom. Any other Tag,
            // including none, yields null, which is passed on unchanged. This runs only when a
            // chip becomes checked, so unchecking raises nothing.
            ClipContentType? type = radio.Tag switch
            {
                "Text" => ClipContentType.Text,
                "Image" => ClipContentType.Image,
                "Files" => ClipContentType.Files,
                "Other" => ClipContentType.Custom,
                _ => null,
            };
            TypeFilterChanged?.Invoke(this, type);
        }

        private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 点在卡片内的按钮上时，交给按钮自己的 Click 路由处理，避免同时触发卡片 Click。
            if (WindowDragController.IsAncestorOfType<Button>(e.OriginalSource as DependencyObject))
            {
                return;
            }

            // A card's DataContext is its ClipItemViewModel. A card bound to anything else is
            // ignored.
            if (sender is FrameworkElement fe && fe.DataContext is ClipItemViewModel vm)
            {
                ItemClicked?.Invoke(this, vm);
            }
        }

        private void Card_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ClipItemViewModel vm)
            {
                // The card element is passed with the item so the host can anchor a menu to it.
                // Marking the event handled stops the right-click from bubbling further.
                ItemContextMenuRequested?.Invoke(this, (fe, vm));
                e.Handled = true;
            }
        }

        private void CardFavorite_Click(object sender, RoutedEventArgs e)
        {
            // The Click is marked handled before the DataContext check, so it never bubbles past
            // the button even when no item is bound. The card's own MouseLeftButtonUp is a
            // separate event, which is why the card also checks for a Button ancestor.
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is ClipItemViewModel vm)
            {
                ItemFavoriteClicked?.Invoke(this, vm);
            }
        }

        private void CardPin_Click(object sender, RoutedEventArgs e)
        {
            // This follows the same pattern as the favorite button: the click is handled first,
            // then raised with the bound item.
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is ClipItemViewModel vm)
            {
                ItemPinClicked?.Invoke(this, vm);
            }
        }

        private void CardEdit_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is ClipItemViewModel vm)
            {
                ItemEditClicked?.Invoke(this, vm);
            }
        }

        private void CardDelete_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is ClipItemViewModel vm)
            {
                ItemDeleteClicked?.Invoke(this, vm);
            }
        }

        private void ShotCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // This uses the same guard as clip cards, so a press on a button inside a screenshot
            // card raises only that button's event.
            if (WindowDragController.IsAncestorOfType<Button>(e.OriginalSource as DependencyObject))
            {
                return;
            }

            // Screenshot cards bind a ScreenshotCacheItemViewModel instead. A clip item bound here
            // would be ignored.
            if (sender is FrameworkElement fe && fe.DataContext is ScreenshotCacheItemViewModel vm)
            {
                ScreenshotCacheItemClicked?.Invoke(this, vm);
            }
        }

        private void ShotCardFavorite_Click(object sender, RoutedEventArgs e)
        {
            // The click is handled before the type check, so it stays inside the button whether or
            // not an item is bound.
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is ScreenshotCacheItemViewModel vm)
            {
                ScreenshotCacheFavoriteClicked?.Invoke(this, vm);
            }
        }

        private void ShotCardCopy_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is ScreenshotCacheItemViewModel vm)
            {
                ScreenshotCacheCopyClicked?.Invoke(this, vm);
            }
        }

        private void ShotCardDelete_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is ScreenshotCacheItemViewModel vm)
            {
                ScreenshotCacheDeleteClicked?.Invoke(this, vm);
            }
        }

        private void ShotCacheClear_Click(object sender, RoutedEventArgs e)
        {
            // No item is passed, so the host decides what clearing covers.
            ScreenshotCacheClearClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
