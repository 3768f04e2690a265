/*
 * Hosts the floating clipboard panel. It builds the main view model and creates controllers for
 * layout, dragging, edge docking, hotkeys, screenshots and window pinning, then routes the events
 * of the three child views (standard, horizontal strip, vertical strip) to those controllers and
 * to the library service. Window-level flags for open dialogs, open context menus and search focus
 * feed the edge dock's busy predicate. Native setup waits for OnSourceInitialized, when a window
 * handle exists and a message hook starts forwarding clipboard, hotkey and mouse-activation
 * messages; OnLoaded then positions the window and loads items. A normal close only hides the
 * window; ForceClose makes the next close dispose the controllers and remove the hook.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CynoTra.Models;
using CynoTra.Native;
using CynoTra.Services;
using CynoTra.ViewModels;
using CynoTra.Views.Controls;
using CynoTra.Views.Controllers;

namespace CynoTra.Views
{
    public partial class MainWindow : Window
    {
        private readonly IClipLibraryService _library;
        private readonly IAppSettingsStore _settingsStore;
        private readonly IScreenshotCacheService _screenshotCache;
        private readonly IGripPetCatalogService _gripPetCatalog;
        private readonly IGripPetGrowthService _gripPetGrowth;
        private readonly AppIconCoordinator _appIconCoordinator;
        private readonly ForegroundTrackerService _foregroundTracker;
        private readonly ClipboardCoordinatorService _clipboardCoordinator;
        /// <summary>
        /// Built by this window rather than injected, used as the DataContext, and disposed only on
        /// a real close.
        /// </summary>
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// Receives three toast callbacks: timed, persistent and clear. It is disposed on a real
        /// close.
        /// </summary>
        private readonly GripPetGrowthCoordinator _petGrowthCoordinator;

        private readonly WindowDragController _dragController;
        private readonly WindowLayoutController _layoutController;
        /// <summary>
        /// Its busy predicate, built in the constructor, reads the drag, resize, dialog, menu,
        /// search, capture, foreign-drag and reorder state listed there.
        /// </summary>
        private readonly EdgeDockBehavior _edgeDock;
        private readonly WindowHotkeyController _hotkeys;
        private readonly ScreenshotController _screenshotController;
        private readonly WindowPinDropController _windowPinController;

        /// <summary>
        /// Hides the toast 1.5 seconds after the last timed toast. ShowSoftToast restarts it, and
        /// persistent or cleared toasts stop it.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Null until OnSourceInitialized. The hook added there is removed in OnClosing on a real
        /// close.
        /// </summary>
        private HwndSource _hwndSource;
        /// <summary>
        /// Zero until OnSourceInitialized. SetSearchFocus does nothing while it is zero, and
        /// hotkeys, clipboard listening and window pinning are all started against it.
        /// </summary>
        private IntPtr _hwnd;

        /// <summary>
        /// True while a modal dialog from this window is open. The screenshot controller also sets
        /// it through the callback passed in the constructor.
        /// </summary>
        private bool _isDialogOpen = false;
        /// <summary>
        /// Kept in sync by the onOpenStateChanged callback of every context menu built here.
        /// </summary>
        private bool _isContextMenuOpen = false;
        /// <summary>
        /// Besides the edge-dock predicate, WndProc reads this to decide whether to block window
        /// activation on mouse clicks.
        /// </summary>
        private bool _isSearchFocused = false;
        /// <summary>
        /// Until ForceClose sets this, OnClosing cancels the close and hides the window.
        /// </summary>
        private bool _allowRealClose = false;

        /// <summary>
        /// Reads the store's Current on each access, so code after an Update call sees the new
        /// values.
        /// </summary>
        private AppSettings Settings => _settingsStore.Current;

        public MainWindow(
            IClipLibraryService library,
            IAppSettingsStore settingsStore,
            ForegroundTrackerService foregroundTracker,
            ClipboardCoordinatorService clipboardCoordinator,
            WindowPinService windowPinService,
            IScreenshotCacheService screenshotCache,
            IGripPetCatalogService gripPetCatalog,
            IGripPetGrowthService gripPetGrowth,
            AppIconCoordinator appIconCoordinator)
        {
            // Must run first, because ShowViewForMode and WireChildViews use the named child views
            // that XAML creates.
            InitializeComponent();

            _library = library;
            _settingsStore = settingsStore;
            _screenshotCache = screenshotCache;
            _gripPetCatalog = gripPetCatalog;
            _gripPetGrowth = gripPetGrowth;
            _appIconCoordinator = appIconCoordinator;
            _foregroundTracker = foregroundTracker;
            _clipboardCoordinator = clipboardCoordinator;

            // The view model has to exist before ShowViewForMode, which reads its DisplayMode to
            // pick the visible view.
            _viewModel = new MainViewModel(library, settingsStore, screenshotCache, gripPetCatalog, gripPetGrowth);
            DataContext = _viewModel;
            ShowViewForMode();
            
            // The entrance animation runs on RootShell and ShellScale, so the window's own opacity
            // stays at 1.
            Opacity = 1.0;

            // 1. Initialize Controllers
            _layoutController = new WindowLayoutController(this, _settingsStore);
            // Only the size for the saved mode is applied here; positioning waits for OnLoaded,
            // when the dock edge is used.
            _layoutController.ApplyDimensions(Settings.DisplayMode);

            _dragController = new WindowDragController(this);
            // The trailing arguments are callbacks: ShowToast for messages, RestoreAfterScreenshot
            // to bring the panel back after capture, and a setter so the controller's own dialogs
            // count as open dialogs.
            _screenshotController = new ScreenshotController(
                this,
                _library,
                _settingsStore,
                _foregroundTracker,
                _clipboardCoordinator,
                _screenshotCache,
                _viewModel,
                ShowToast,
                RestoreAfterScreenshot,
                open => _isDialogOpen = open);

            _windowPinController = new WindowPinDropController(this, windowPinService, _settingsStore);

            // Drop-hover state and the hovered process go to the view model for display; the
            // pinned count drives the badge.
            _windowPinController.DropHoverChanged += (_, e) => _viewModel.SetWindowDropHover(e.Hover, e.Process);
            _windowPinController.FeedbackToastRequested += (_, msg) => ShowToast(msg);
            _windowPinController.PinnedCountChanged += (_, count) => _viewModel.PinnedWindowCount = count;

            // The first predicate limits docking to Standard mode. The second reports whether any
            // drag, resize, dialog, menu, search focus, capture, foreign-window drag or item
            // reorder is in progress.
            _edgeDock = new EdgeDockBehavior(
                this,
                _settingsStore,
                () => _viewModel.DisplayMode == WindowDisplayMode.Standard,
                () => _dragController.IsDragging || 
                      _layoutController.IsResizing || 
                      _isDialogOpen || 
                      _isContextMenuOpen || 
                      _isSearchFocused || 
                      _screenshotController.IsCapturing ||
                      _windowPinController.IsDraggingForeignWindow ||
                      ClipItemReorderHelper.IsReordering);

            _edgeDock.StateChanged += (_, state) =>
            {
                // The collapsed handle mirrors the dock state and the edge it sits on.
                CollapsedHandleControl.SetState(state.IsCollapsed, state.Edge);
            };

            // After a drag the window first snaps, so the edge read below is the new one. Example:
            // with AutoHideWhenDocked on and a snap to the left edge, IsLockedExpanded becomes
            // false; if the window is dropped mid-screen (edge None), it becomes true. Geometry is
            // then saved together with the collapse state.
            _dragController.DragCompleted += (_, _) =>
            {
                _edgeDock.SnapAfterDrag();
                _viewModel.IsLockedExpanded = !Settings.AutoHideWhenDocked || _edgeDock.CurrentEdge == DockEdge.None;
                _layoutController.SaveGeometry(_viewModel.DisplayMode, _edgeDock.IsCollapsed);
            };

            _hotkeys = new WindowHotkeyController();
            // The request is queued on the dispatcher instead of running inside the message hook.
            // Wrapping it in Func<Task> lets the async method be passed as the delegate.
            _hotkeys.ScreenshotRequested += (_, _) => Dispatcher.BeginInvoke(new Func<Task>(StartScreenshotAsync));

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            _toastTimer.Tick += (_, _) =>
            {
                // Stopping in Tick makes the timer fire once per toast.
                _toastTimer.Stop();
                _viewModel.HideToast();
            };

            _petGrowthCoordinator = new GripPetGrowthCoordinator(
                _gripPetCatalog,
                _gripPetGrowth,
                _settingsStore,
                _viewModel,
                Dispatcher,
                ShowSoftToast,
                ShowPersistentSoftToast,
                ClearSoftToast);

            // 2. Wire Child Views
            WireChildViews();

            // Pulse pet animation on any interaction
            MouseLeftButtonDown += (_, _) =>
            {
                // Any left click pulses the pet. On a collapsed panel the click also expands it.
                GripPetActivityBus.Pulse();
                if (_edgeDock.IsCollapsed)
                {
                    _edgeDock.Expand(true);
                }
            };
            MouseEnter += (_, _) => GripPetActivityBus.Pulse();
            PreviewMouseDown += (_, _) => GripPetActivityBus.Pulse();
            PreviewMouseWheel += (_, _) => GripPetActivityBus.Pulse();

            // 3. Subscriptions
            SourceInitialized += OnSourceInitialized;
            // OnLoaded runs after OnSourceInitialized, so the handle and the started services
            // exist when items are first loaded.
            Loaded += OnLoaded;
            Closing += OnClosing;

            _foregroundTracker.ActiveAppChanged += (_, app) =>
            {
                // Marshalled to the UI thread with refresh: false. OnLoaded and the menu handlers
                // pass true when they select an app.
                Dispatcher.BeginInvoke(() => _viewModel.SetActiveApp(app, refresh: false));
            };

            _clipboardCoordinator.ItemCaptured += (_, _) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // The app list is refreshed before the items, because a captured item may
                    // belong to an app not yet in the list.
                    _viewModel.RefreshApps();
                    _viewModel.RefreshItems();
                });
            };

            _clipboardCoordinator.AutoCaptureChanged += (_, enabled) =>
            {
                // Invoke is synchronous, so the raising thread waits until the flag is set on the
                // UI thread.
                Dispatcher.Invoke(() => _viewModel.IsAutoCaptureEnabled = enabled);
            };

            _settingsStore.SettingsChanged += (_, s) =>
            {
                // Only auto-paste is re-synced on every settings change; the other settings are
                // applied by ApplyUpdatedSettings after the settings dialog closes.
                Dispatcher.BeginInvoke(() => _viewModel.SyncAutoPasteFromSettings(s.AutoPasteOnClick));
            };

            AppLocalization.LanguageChanged += (_, _) =>
            {
                // Localization is refreshed on the UI thread, because the event may be raised from
                // elsewhere.
                Dispatcher.BeginInvoke(new Action(_viewModel.RefreshLocalization));
            };
        }

        /// <summary>
        /// The three views share the handlers for drag, pet menu, app selector, pin badge, capture,
        /// screenshot, mode switch, hide, item click, item menu and reorder. Only StandardView
        /// raises settings, auto-follow, lock, snippet, search, filter, item-button and
        /// screenshot-cache events. Each view's resize events go to its own layout call, and all of
        /// them end in CompleteResize.
        /// </summary>
        private void WireChildViews()
        {
            // --- StandardPanelView ---
            StandardView.DragSurfaceMouseDown += OnDragSurfaceMouseDown;
            StandardView.GripPetContextMenuRequested += (_, target) => ShowGripPetMenu(target);
            StandardView.AppSelectorClicked += (_, target) => ShowAppSelectorMenu(target);
            // Clicking the badge unpins every pinned external window at once.
            StandardView.PinnedWindowsBadgeClicked += (_, _) => _windowPinController.UnpinAll();
            StandardView.SwitchModeRequested += (_, mode) => SetDisplayMode(mode);
            StandardView.ToggleAutoFollowClicked += (_, _) => ToggleAutoFollow();
            StandardView.ToggleLockExpandClicked += (_, _) => ToggleLockExpand();
            StandardView.SettingsClicked += (_, _) => OpenSettingsDialog();
            // Hide only hides the window; OnClosing is not involved.
            StandardView.HideClicked += (_, _) => Hide();
            StandardView.CaptureClipboardClicked += (_, _) => CaptureCurrentClipboardIntoActiveView();
            // These async lambdas are event handlers, so the awaited task is not returned to the
            // view.
            StandardView.ScreenshotClicked += async (_, _) => await StartScreenshotAsync();
            StandardView.NewSnippetClicked += (_, _) => OpenNewSnippetDialog();
            StandardView.SearchFocusChanged += (_, focused) => SetSearchFocus(focused);
            StandardView.TypeFilterChanged += (_, filter) => _viewModel.TypeFilter = filter;

            // Clicks copy with full formatting. In this window, plain-text copy is reached only
            // through the context menu's onCopy.
            StandardView.ItemClicked += async (_, vm) => await CopyItemToClipboardAsync(vm, plainTextOnly: false);
            StandardView.ItemContextMenuRequested += (_, req) => ShowClipContextMenu(req.Target, req.Item);
            // ToggleFavoriteItem returns the new state: true selects the favorited toast and false
            // the unfavorited one.
            StandardView.ItemFavoriteClicked += (_, vm) => ShowToast(AppLocalization.T(_viewModel.ToggleFavoriteItem(vm) ? "Str_ToastFavorited" : "Str_ToastUnfavorited"));
            StandardView.ItemPinClicked += (_, vm) => _viewModel.TogglePinItem(vm);
            StandardView.ItemEditClicked += (_, vm) => OpenEditDialog(vm);
            StandardView.ItemDeleteClicked += (_, vm) => _viewModel.DeleteItem(vm);
            // ids arrive in the new display order and are handed to the view model unchanged.
            StandardView.ItemsReordered += (_, ids) => _viewModel.ReorderItems(ids);

            // Screenshot cache actions go to the screenshot controller, which owns the cache
            // editing, copying and deleting.
            StandardView.ScreenshotCacheItemClicked += (_, vm) => _screenshotController.OpenCachedScreenshotForEdit(vm);
            StandardView.ScreenshotCacheFavoriteClicked += (_, vm) => ShowToast(AppLocalization.T(_viewModel.ToggleScreenshotFavorite(vm) ? "Str_ToastFavorited" : "Str_ToastUnfavorited"));
            StandardView.ScreenshotCacheCopyClicked += (_, vm) => _screenshotController.CopyCachedScreenshot(vm);
            StandardView.ScreenshotCacheDeleteClicked += (_, vm) => _screenshotController.DeleteCachedScreenshot(vm);
            StandardView.ScreenshotCacheClearClicked += (_, _) => _screenshotController.ClearScreenshotCache();

            // Standard resizing can move and size the window, so it carries position and size
            // deltas plus the current dock edge.
            StandardView.ResizeDelta += (_, d) => _layoutController.ResizeStandard(d.dx, d.dy, d.dw, d.dh, _edgeDock.CurrentEdge);
            StandardView.ResizeCompleted += (_, _) => _layoutController.CompleteResize(_viewModel.DisplayMode, _edgeDock.IsCollapsed);

            // --- HorizontalStripView ---
            HorizontalView.DragSurfaceMouseDown += OnDragSurfaceMouseDown;
            HorizontalView.GripPetContextMenuRequested += (_, target) => ShowGripPetMenu(target);
            HorizontalView.AppSelectorClicked += (_, target) => ShowAppSelectorMenu(target);
            HorizontalView.PinnedWindowsBadgeClicked += (_, _) => _windowPinController.UnpinAll();
            HorizontalView.CaptureClipboardClicked += (_, _) => CaptureCurrentClipboardIntoActiveView();
            HorizontalView.ScreenshotClicked += async (_, _) => await StartScreenshotAsync();
            HorizontalView.SwitchModeRequested += (_, mode) => SetDisplayMode(mode);
            HorizontalView.HideClicked += (_, _) => Hide();

            HorizontalView.ItemClicked += async (_, vm) => await CopyItemToClipboardAsync(vm, plainTextOnly: false);
            HorizontalView.ItemContextMenuRequested += (_, req) => ShowClipContextMenu(req.Target, req.Item);
            HorizontalView.ItemsReordered += (_, ids) => _viewModel.ReorderItems(ids);

            // The horizontal strip resizes only in width.
            HorizontalView.ResizeWidthDelta += (_, dx) => _layoutController.ResizeHorizontalWidth(dx);
            HorizontalView.ResizeCompleted += (_, _) => _layoutController.CompleteResize(_viewModel.DisplayMode, _edgeDock.IsCollapsed);

            // --- VerticalStripView ---
            VerticalView.DragSurfaceMouseDown += OnDragSurfaceMouseDown;
            VerticalView.GripPetContextMenuRequested += (_, target) => ShowGripPetMenu(target);
            VerticalView.AppSelectorClicked += (_, target) => ShowAppSelectorMenu(target);
            VerticalView.PinnedWindowsBadgeClicked += (_, _) => _windowPinController.UnpinAll();
            VerticalView.CaptureClipboardClicked += (_, _) => CaptureCurrentClipboardIntoActiveView();
            VerticalView.ScreenshotClicked += async (_, _) => await StartScreenshotAsync();
            VerticalView.SwitchModeRequested += (_, mode) => SetDisplayMode(mode);
            VerticalView.HideClicked += (_, _) => Hide();

            VerticalView.ItemClicked += async (_, vm) => await CopyItemToClipboardAsync(vm, plainTextOnly: false);
            VerticalView.ItemContextMenuRequested += (_, req) => ShowClipContextMenu(req.Target, req.Item);
            VerticalView.ItemsReordered += (_, ids) => _viewModel.ReorderItems(ids);

            // The vertical strip resizes only in height.
            VerticalView.ResizeHeightDelta += (_, dy) => _layoutController.ResizeVerticalHeight(dy);
            VerticalView.ResizeCompleted += (_, _) => _layoutController.CompleteResize(_viewModel.DisplayMode, _edgeDock.IsCollapsed);
        }

        /// <summary>
        /// Runs once a native handle exists and before Loaded, so every handle-based registration
        /// is done here.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            _hwndSource = HwndSource.FromHwnd(_hwnd);
            // The hook sends this window's messages through WndProc; the null check covers a
            // failed lookup.
            _hwndSource?.AddHook(WndProc);

            // Activation starts allowed; SetSearchFocus switches this setting while the search box
            // has focus.
            Win32WindowStyles.ApplyFloatingToolWindowStyles(_hwnd, allowActivate: true);
            // Hotkeys use the current settings and are registered again in ApplyUpdatedSettings
            // after a settings change.
            _hotkeys.Register(_hwnd, Settings);
            // WndProc forwards message 0x31D to this coordinator once it is started with the
            // handle.
            _clipboardCoordinator.Start(_hwnd);
            _foregroundTracker.Start();
            _windowPinController.Start(_hwnd);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Positions the window for the current mode and dock edge; the size was already set in
            // the constructor.
            _layoutController.PositionForMode(_viewModel.DisplayMode, _edgeDock.CurrentEdge);

            _edgeDock.SyncPolling();
            _viewModel.RefreshApps();

            // A known foreground app is selected with refresh: true. Otherwise the items for the
            // current scope are loaded directly.
            if (_foregroundTracker.CurrentApp != null)
            {
                _viewModel.SetActiveApp(_foregroundTracker.CurrentApp, refresh: true);
            }
            else
            {
                _viewModel.RefreshItems();
            }

            AnimateShellEntrance();
        }

        /// <summary>
        /// Messages are checked in a fixed order: the clipboard message first, then hotkeys, then
        /// mouse activation. Only the first branch that matches runs.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x31D)
            {
                // handled stays false here, so WPF's default processing of the message still runs.
                _clipboardCoordinator.OnClipboardUpdateMessage();
            }
            else if (_hotkeys.TryHandleMessage(msg, wParam))
            {
                // Marking a hotkey handled stops any further processing of that message.
                handled = true;
            }
            else if (msg == 0x0021 && !_isSearchFocused && !StandardView.IsMouseOverSearchBox)
            {
                // Suppress Windows' default behavior: clicking a non-active topmost window 
                // (like our floating Clip panel) steals keyboard focus from the text editor.
                handled = true;
                return (IntPtr)3; // MA_NOACTIVATE
            }
            // Zero is returned for every message this hook does not answer itself.
            return IntPtr.Zero;
        }

        /// <summary>
        /// On a collapsed panel the press only expands it; a drag needs a second press.
        /// </summary>
        private void OnDragSurfaceMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_edgeDock.IsCollapsed)
            {
                _edgeDock.Expand(true);
                return;
            }

            _dragController.TryBeginDrag(e);
        }

        /// <summary>
        /// Public entry point that returns the controller's capture task unchanged.
        /// </summary>
        public Task StartScreenshotAsync()
        {
            return _screenshotController.StartCaptureAsync();
        }

        /// <summary>
        /// Public entry point to the same unpinning the view badges trigger.
        /// </summary>
        public void UnpinAllExternalWindows()
        {
            _windowPinController.UnpinAll();
        }

        /// <summary>
        /// Passed to the screenshot controller. It re-shows a hidden window, restores Topmost,
        /// expands with false rather than the true used elsewhere, resumes polling and replays the
        /// entrance animation.
        /// </summary>
        private void RestoreAfterScreenshot()
        {
            if (!IsVisible)
            {
                Show();
            }

            Topmost = true;
            _edgeDock.Expand(false);
            _edgeDock.SyncPolling();
            AnimateShellEntrance();
        }

        /// <summary>
        /// Picking the current mode while collapsed is not skipped, so it re-runs the layout and
        /// animation.
        /// </summary>
        public void SetDisplayMode(WindowDisplayMode newMode)
        {
            if (_viewModel.DisplayMode == newMode && !_edgeDock.IsCollapsed)
            {
                return;
            }

            // Geometry is saved under the old mode before DisplayMode changes, so each mode keeps
            // its own saved geometry.
            _layoutController.SaveGeometry(_viewModel.DisplayMode, _edgeDock.IsCollapsed);
            // Clearing Left and Top animations removes any animated value that would otherwise
            // override the position set below.
            BeginAnimation(LeftProperty, null);
            BeginAnimation(TopProperty, null);

            _viewModel.DisplayMode = newMode;
            ShowViewForMode();
            // The compact modes do not keep the ScreenshotHistory scope; it falls back to
            // CurrentApp.
            if (newMode != WindowDisplayMode.Standard
                && _viewModel.ScopeMode == ViewScopeMode.ScreenshotHistory)
            {
                _viewModel.ScopeMode = ViewScopeMode.CurrentApp;
            }
            // The new mode is persisted so the next start and ApplyUpdatedSettings both see it.
            _settingsStore.Update(s => s.DisplayMode = newMode);

            // Dimensions are applied before positioning, because the position depends on the new
            // size.
            _layoutController.ApplyDimensions(newMode);
            _layoutController.PositionForMode(newMode, _edgeDock.CurrentEdge);

            _edgeDock.SyncPolling();
            AnimateShellEntrance();
        }

        /// <summary>
        /// The three views share one cell; only the view of the current display mode is shown.
        /// </summary>
        private void ShowViewForMode()
        {
            var mode = _viewModel.DisplayMode;
            StandardView.Visibility = mode == WindowDisplayMode.Standard ? Visibility.Visible : Visibility.Collapsed;
            HorizontalView.Visibility = mode == WindowDisplayMode.CompactHorizontal ? Visibility.Visible : Visibility.Collapsed;
            VerticalView.Visibility = mode == WindowDisplayMode.CompactVertical ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Public entry point that defers entirely to the edge dock's own show-or-collapse logic.
        /// </summary>
        public void ToggleShowOrExpand() => _edgeDock.ToggleVisibilityOrCollapse();

        /// <summary>
        /// The entrance animation is replayed only if the window was hidden, so calling this on a
        /// visible window just expands it.
        /// </summary>
        public void ShowAndExpand()
        {
            bool wasHidden = !IsVisible;
            if (wasHidden)
            {
                Show();
            }

            Topmost = true;
            _edgeDock.Expand(true);
            if (wasHidden)
            {
                AnimateShellEntrance();
            }
        }

        /// <summary>
        /// Fades from 0.25 to 1 opacity over 170 ms and scales from 0.965 to 1 over 210 ms, both
        /// with quintic ease-out. Each call replaces any running animation and starts again from
        /// these values.
        /// </summary>
        private void AnimateShellEntrance()
        {
            var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };
            var opacity = new DoubleAnimation(0.25, 1.0, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
            var sx = new DoubleAnimation(0.965, 1.0, TimeSpan.FromMilliseconds(210)) { EasingFunction = ease };
            var sy = new DoubleAnimation(0.965, 1.0, TimeSpan.FromMilliseconds(210)) { EasingFunction = ease };

            RootShell.BeginAnimation(OpacityProperty, opacity);
            ShellScale.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
            ShellScale.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
        }

        public void CaptureCurrentClipboardIntoActiveView()
        {
            // Global scope stores the item under "__global__" app and profile keys with
            // GlobalPinned. Any other scope uses the active app and profile keys with
            // PinScope.None.
            bool isGlobal = _viewModel.ScopeMode == ViewScopeMode.GlobalSnippets;
            var item = _clipboardCoordinator.CaptureCurrentClipboardManually(
                isGlobal ? "__global__" : _viewModel.ActiveAppKey,
                isGlobal ? "__global__" : _viewModel.ActiveProfileKey,
                isGlobal ? PinScope.GlobalPinned : PinScope.None
            );

            // A null result means there was nothing to capture, which is reported as an empty
            // clipboard.
            if (item != null)
            {
                _viewModel.RefreshApps();
                _viewModel.RefreshItems();
                ShowToast(isGlobal ? AppLocalization.T("Str_ToastSavedGlobal") : AppLocalization.F("Str_ToastSavedApp", _viewModel.ActiveAppDisplayName));
            }
            else
            {
                ShowToast(AppLocalization.T("Str_ToastClipboardEmpty"));
            }
        }

        public void OpenSettingsDialog()
        {
            _isDialogOpen = true;
            try
            {
                var dlg = new SettingsWindow(_library, _settingsStore, _screenshotCache, _gripPetCatalog, _gripPetGrowth, _appIconCoordinator);
                // Settings are re-applied when the dialog is confirmed, and also after a cancel if
                // the dialog reports modified data.
                if (dlg.ShowDialog() == true || dlg.DataWasModified)
                {
                    ApplyUpdatedSettings();
                }
            }
            finally
            {
                // The finally block clears the flag even if the dialog throws, so docking is not
                // left suspended.
                _isDialogOpen = false;
            }
        }

        /// <summary>
        /// Public shutdown path: the flag lets OnClosing go through with the real close.
        /// </summary>
        public void ForceClose()
        {
            _allowRealClose = true;
            Close();
        }

        private void ShowAppSelectorMenu(UIElement placementTarget)
        {
            var menu = ClipContextMenuBuilder.BuildAppSelectorMenu(
                _viewModel,
                onEnableAutoFollow: () =>
                {
                    // Enabling auto-follow is persisted and, when a foreground app is known,
                    // switches to it at once.
                    _viewModel.IsAutoFollowEnabled = true;
                    _settingsStore.Update(s => s.AutoFollowForegroundApp = true);
                    if (_foregroundTracker.CurrentApp != null)
                        _viewModel.SetActiveApp(_foregroundTracker.CurrentApp, refresh: true);
                },
                onSelectScope: scope => _viewModel.ScopeMode = scope,
                onSelectSpecificApp: app =>
                {
                    // Picking a specific app turns auto-follow off in the view model only, without
                    // updating the stored setting, and forces CurrentApp scope.
                    _viewModel.IsAutoFollowEnabled = false;
                    _viewModel.ScopeMode = ViewScopeMode.CurrentApp;
                    _viewModel.SetActiveApp(app, refresh: true);
                },
                onOpenStateChanged: open => _isContextMenuOpen = open);
            // The menu opens at the element that raised the request.
            menu.PlacementTarget = placementTarget;
            menu.IsOpen = true;
        }

        public void OpenGripPetManagerDialog()
        {
            _isDialogOpen = true;
            try
            {
                // The callback refreshes the active pet while the dialog is still open. After it
                // closes, a second refresh runs only if Changed is set.
                var dlg = new GripPetManagerWindow(
                    _gripPetCatalog,
                    _settingsStore,
                    _gripPetGrowth,
                    _appIconCoordinator,
                    _ => _viewModel.RefreshActiveGripPet());
                dlg.ShowDialog();
                if (dlg.Changed)
                {
                    _viewModel.RefreshActiveGripPet();
                }
            }
            finally
            {
                _isDialogOpen = false;
            }
        }

        private void ShowGripPetMenu(UIElement placementTarget)
        {
            // Both the current pet id and the app-icon pet id come from settings, so the menu can
            // mark them.
            var menu = ClipContextMenuBuilder.BuildGripPetMenu(
                _gripPetCatalog,
                _gripPetGrowth,
                Settings.GripPetId,
                Settings.AppIconPetId,
                onToggleAppIcon: petId =>
                {
                    // A toast appears only when the change succeeds and the message is non-empty.
                    // It is a soft toast, so the pet does not react.
                    if (_appIconCoordinator.TrySetAppIconPet(petId, out var toast) && !string.IsNullOrEmpty(toast))
                    {
                        ShowSoftToast(toast);
                    }
                },
                onManagePets: OpenGripPetManagerDialog,
                onOpenStateChanged: open => _isContextMenuOpen = open);
            menu.PlacementTarget = placementTarget;
            menu.IsOpen = true;
        }

        private void ShowClipContextMenu(FrameworkElement placementTarget, ClipItemViewModel vm)
        {
            var menu = ClipContextMenuBuilder.BuildClipItemMenu(
                vm,
                onCopy: async (item, plain) => await CopyItemToClipboardAsync(item, plain),
                onReplaceWithClipboard: item =>
                {
                    // A false return is reported as an empty clipboard and leaves the list as it
                    // was.
                    if (_clipboardCoordinator.ReplaceItemWithCurrentClipboard(item.Id))
                    {
                        _viewModel.RefreshItems();
                        ShowToast(AppLocalization.T("Str_ToastUpdatedFromClipboard"));
                    }
                    else
                    {
                        ShowToast(AppLocalization.T("Str_ToastClipboardEmpty"));
                    }
                },
                onMoveToTop: item =>
                {
                    _viewModel.MoveItemToTop(item);
                    ShowSoftToast(AppLocalization.T("Str_ToastMovedToTop"));
                },
                onMoveToBottom: item =>
                {
                    _viewModel.MoveItemToBottom(item);
                    ShowSoftToast(AppLocalization.T("Str_ToastMovedToBottom"));
                },
                onEdit: OpenEditDialog,
                onToggleGlobal: (item, scope) =>
                {
                    // The scope change goes straight to the library, then the list reloads to show
                    // it.
                    _library.SetPinScope(item.Id, scope);
                    _viewModel.RefreshItems();
                },
                onDelete: _viewModel.DeleteItem,
                onOpenStateChanged: open => _isContextMenuOpen = open);

            menu.PlacementTarget = placementTarget;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shared by item clicks and the context menu's copy entries.
        /// </summary>
        private async Task CopyItemToClipboardAsync(ClipItemViewModel vm, bool plainTextOnly)
        {
            // A click received during a window drag does nothing.
            if (_dragController.IsDragging)
            {
                return;
            }

            // success reports the clipboard write and pasted reports whether an auto-paste
            // followed; the window handle is passed along with the item id.
            var (success, pasted) = await _clipboardCoordinator.WriteAndOptionallyPasteAsync(vm.Id, plainTextOnly, _hwnd);
            if (success)
            {
                GripPetActivityBus.PulseCopyFlash();
                // Four messages are possible. Example: success with pasted false and plainTextOnly
                // true selects "Str_ToastCopiedPlain". A failed write selects the busy message
                // instead.
                ShowToast(pasted ? AppLocalization.T(plainTextOnly ? "Str_ToastPastedPlain" : "Str_ToastPasted") : AppLocalization.T(plainTextOnly ? "Str_ToastCopiedPlain" : "Str_ToastCopied"));
            }
            else
            {
                ShowToast(AppLocalization.T("Str_ToastClipboardBusy"));
            }
        }

        private void OpenNewSnippetDialog()
        {
            _isDialogOpen = true;
            try
            {
                // The editor starts as global in the global-snippets scope and app-pinned
                // otherwise; the user may change this in the dialog.
                var initialScope = _viewModel.ScopeMode == ViewScopeMode.GlobalSnippets ? PinScope.GlobalPinned : PinScope.AppPinned;
                var dlg = new SnippetEditorWindow(_viewModel.ActiveAppDisplayName, null, initialScope);
                // Empty content saves nothing, even when the dialog is confirmed.
                if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.ResultContent))
                {
                    // The scope chosen in the dialog, not the initial scope, decides between the
                    // "__global__" keys and the active app and profile keys.
                    string appKey = dlg.ResultPinScope == PinScope.GlobalPinned ? "__global__" : _viewModel.ActiveAppKey;
                    string profileKey = dlg.ResultPinScope == PinScope.GlobalPinned ? "__global__" : _viewModel.ActiveProfileKey;

                    _library.CreateManualSnippet(dlg.ResultContent, dlg.ResultTitle, dlg.ResultNote, appKey, profileKey, dlg.ResultPinScope);
                    _viewModel.RefreshItems();
                    ShowToast(AppLocalization.T("Str_ToastSnippetSaved"));
                }
            }
            finally
            {
                _isDialogOpen = false;
            }
        }

        private void OpenEditDialog(ClipItemViewModel vm)
        {
            var item = _library.GetItemById(vm.Id);
            // An id no longer in the library returns before the dialog flag is set.
            if (item == null) return;

            _isDialogOpen = true;
            try
            {
                var dlg = new SnippetEditorWindow(_viewModel.ActiveAppDisplayName, item, PinScope.AppPinned);
                if (dlg.ShowDialog() == true)
                {
                    // Making an item global sets its profile key to "__global__"; any other scope
                    // keeps the item's existing profile key.
                    string profileKey = dlg.ResultPinScope == PinScope.GlobalPinned ? "__global__" : item.ProfileKey;
                    _library.UpdateItem(item.Id, dlg.ResultTitle, dlg.ResultNote, dlg.ResultContent, dlg.ResultPinScope, profileKey);
                    _viewModel.RefreshItems();
                    ShowToast(AppLocalization.T("Str_ToastItemUpdated"));
                }
            }
            finally
            {
                _isDialogOpen = false;
            }
        }

        private void ToggleAutoFollow()
        {
            // Turning auto-follow on shows the enabled toast; the refresh happens only when a
            // foreground app is known.
            if (_viewModel.ToggleAutoFollow())
            {
                if (_foregroundTracker.CurrentApp != null)
                    _viewModel.SetActiveApp(_foregroundTracker.CurrentApp, refresh: true);
                ShowToast(AppLocalization.T("Str_ToastAutoFollowEnabled"));
            }
            else
            {
                ShowToast(AppLocalization.T("Str_ToastAutoFollowLocked"));
            }
        }

        private void ToggleLockExpand()
        {
            // Locking resumes polling; unlocking re-enables auto-collapse and docking.
            bool nowLocked = _viewModel.ToggleLockExpand();
            if (nowLocked)
            {
                _edgeDock.SyncPolling();
            }
            else
            {
                _edgeDock.EnableAutoCollapseAndDock();
            }
            ShowToast(AppLocalization.T(nowLocked ? "Str_ToastLockExpanded" : "Str_ToastAutoCollapse"));
        }

        private void ApplyUpdatedSettings()
        {
            // The dock edge and opacity are applied first, because the lines below read the new
            // edge.
            _edgeDock.SetEdge(Settings.DefaultDockEdge);
            _edgeDock.SyncOpacity();
            // Uses the same rule as after a drag, but with the configured default edge.
            _viewModel.IsLockedExpanded = !Settings.AutoHideWhenDocked || Settings.DefaultDockEdge == DockEdge.None;
            _viewModel.IsAutoFollowEnabled = Settings.AutoFollowForegroundApp;
            _viewModel.IsAutoCaptureEnabled = Settings.AutoCaptureClipboard;

            // A mode change goes through SetDisplayMode, which also positions the window. A docked
            // Standard window is repositioned for the new edge, and compact modes keep their
            // position.
            if (_viewModel.DisplayMode != Settings.DisplayMode)
            {
                SetDisplayMode(Settings.DisplayMode);
            }
            else if (_viewModel.DisplayMode == WindowDisplayMode.Standard
                     && Settings.DefaultDockEdge != DockEdge.None)
            {
                _layoutController.PositionForMode(_viewModel.DisplayMode, _edgeDock.CurrentEdge);
            }

            // Hotkeys are registered again in case their bindings changed.
            _hotkeys.Register(_hwnd, Settings);
            _edgeDock.Expand(true);
            _edgeDock.SyncPolling();

            // With auto-follow on and a known foreground app, that app is selected; otherwise the
            // current items reload. Screenshots and the active pet refresh in every case.
            if (_foregroundTracker.CurrentApp != null && _viewModel.IsAutoFollowEnabled)
            {
                _viewModel.SetActiveApp(_foregroundTracker.CurrentApp, refresh: true);
            }
            else
            {
                _viewModel.RefreshItems();
            }
            _viewModel.RefreshScreenshotCache();
            _viewModel.RefreshActiveGripPet();
        }

        private void SetSearchFocus(bool focused)
        {
            // Before OnSourceInitialized there is no handle to restyle, so the call is ignored.
            if (_hwnd == IntPtr.Zero) return;

            // Focus is taken only on the change from unfocused. Repeated focused=true calls do
            // nothing, while an unfocus always re-applies the styles.
            if (focused && !_isSearchFocused)
            {
                _isSearchFocused = true;
                // The style change comes before Activate and the input focus call, and the flag
                // set just before it stops WndProc from blocking activation.
                Win32WindowStyles.ApplyFloatingToolWindowStyles(_hwnd, allowActivate: false);
                Activate();
                StandardView.FocusSearchInput();
            }
            else if (!focused)
            {
                _isSearchFocused = false;
                Win32WindowStyles.ApplyFloatingToolWindowStyles(_hwnd, allowActivate: true);
            }
        }

        /// <summary>
        /// Same as ShowSoftToast, but the pet reacts as well.
        /// </summary>
        private void ShowToast(string message)
        {
            GripPetActivityBus.PulseReact();
            ShowSoftToast(message);
        }

        private void ShowSoftToast(string message)
        {
            _viewModel.ShowToast(message);
            // Restarting the timer gives every new message the full 1.5 seconds.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void ShowPersistentSoftToast(string message)
        {
            // Stopping the timer keeps this message until ClearSoftToast or the next timed toast.
            _toastTimer.Stop();
            _viewModel.ShowToast(message);
        }

        private void ClearSoftToast()
        {
            _toastTimer.Stop();
            _viewModel.HideToast();
        }

        /// <summary>
        /// Any close before ForceClose is turned into a hide, so the window and its services keep
        /// running.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowRealClose)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                // On a real close the timer and disposable parts are released, geometry is saved,
                // clipboard listening stops and the hook is removed.
                _toastTimer.Stop();
                _petGrowthCoordinator.Dispose();
                _viewModel.Dispose();
                _edgeDock.Dispose();
                _hotkeys.Dispose();
                _windowPinController.Dispose();
                _layoutController.SaveGeometry(_viewModel.DisplayMode, _edgeDock.IsCollapsed);
                _clipboardCoordinator.Stop();
                _hwndSource?.RemoveHook(WndProc);
            }
        }
    }
}
