using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CynoTra.Models;
using CynoTra.Services;

namespace CynoTra.ViewModels
{
    /// <summary>
    /// State of the floating panel shared by the window and its three views: the active app, the
    /// scope, search and type filter, the clip and screenshot lists, toast and drop-hint state and
    /// the active grip pet. Every list change goes through the services; the window decides when.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private const string GlobalKey = "__global__";

        private readonly IClipLibraryService _library;
        private readonly IAppSettingsStore _settingsStore;
        private readonly IScreenshotCacheService _screenshotCache;
        private readonly IGripPetCatalogService _gripPetCatalog;
        private readonly IGripPetGrowthService _gripPetGrowth;
        private readonly Dispatcher _dispatcher;

        // AppKey → display name, for the source badges of the rows.
        private readonly Dictionary<string, string> _appNames = new(StringComparer.OrdinalIgnoreCase);
        private List<AppProfile> _knownApps = new();

        private string _activeAppKey = GlobalKey;
        private string _activeProfileKey = GlobalKey;
        private string _activeAppName = string.Empty;

        private WindowDisplayMode _displayMode;
        private ViewScopeMode _scopeMode = ViewScopeMode.CurrentApp;
        private ClipContentType? _typeFilter;
        private string _searchKeyword = string.Empty;
        private bool _isLockedExpanded;
        private bool _isAutoFollowEnabled;
        private bool _isAutoCaptureEnabled;
        private bool _isAutoPasteEnabled;
        private int _pinnedWindowCount;
        private bool _isDropHintVisible;
        private string _dropHintProcess = string.Empty;
        private string _toastMessage = string.Empty;
        private bool _isToastVisible;
        private GripPetDefinition _activeGripPet;
        private GripPetGrowthSnapshot _activeGripPetGrowth;

        public MainViewModel(
            IClipLibraryService library,
            IAppSettingsStore settingsStore,
            IScreenshotCacheService screenshotCache,
            IGripPetCatalogService gripPetCatalog,
            IGripPetGrowthService gripPetGrowth)
        {
            _library = library;
            _settingsStore = settingsStore;
            _screenshotCache = screenshotCache;
            _gripPetCatalog = gripPetCatalog;
            _gripPetGrowth = gripPetGrowth;
            _dispatcher = Dispatcher.CurrentDispatcher;

            var s = settingsStore.Current;
            _displayMode = s.DisplayMode;
            _isAutoFollowEnabled = s.AutoFollowForegroundApp;
            _isAutoCaptureEnabled = s.AutoCaptureClipboard;
            _isAutoPasteEnabled = s.AutoPasteOnClick;
            // Same rule as the window after a drag: an undocked panel or one without auto-hide
            // stays expanded.
            _isLockedExpanded = !s.AutoHideWhenDocked || s.DefaultDockEdge == DockEdge.None;

            _activeGripPet = gripPetCatalog.GetActivePet(s.GripPetId);
            _activeGripPetGrowth = gripPetGrowth.GetSnapshot(_activeGripPet);

            // The chip brushes of the rows are picked from the theme's palette when a row is
            // built, so a theme change (also the live preview in the settings dialog) rebuilds them.
            AppThemeService.ThemeChanged += OnThemeChanged;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Clip rows of the current scope. One instance for the whole life, refilled in place (the reorder helper drops a drag if it is replaced).</summary>
        public ObservableCollection<ClipItemViewModel> Items { get; } = new();

        /// <summary>Screenshot cache rows, newest first; empty while the cache is off in settings.</summary>
        public ObservableCollection<ScreenshotCacheItemViewModel> ScreenshotItems { get; } = new();

        /// <summary>The list the panel shows: ScreenshotItems in ScreenshotHistory scope, Items otherwise.</summary>
        public IEnumerable CurrentItems => _scopeMode == ViewScopeMode.ScreenshotHistory ? ScreenshotItems : Items;

        public WindowDisplayMode DisplayMode
        {
            get => _displayMode;
            set => SetProperty(ref _displayMode, value);
        }

        /// <summary>Which items are listed. Setting a new scope reloads the list.</summary>
        public ViewScopeMode ScopeMode
        {
            get => _scopeMode;
            set
            {
                if (SetProperty(ref _scopeMode, value))
                {
                    OnPropertyChanged(nameof(CurrentItems));
                    RefreshItems();
                }
            }
        }

        /// <summary>Null lists every type. Setting it reloads the list.</summary>
        public ClipContentType? TypeFilter
        {
            get => _typeFilter;
            set
            {
                if (SetProperty(ref _typeFilter, value))
                {
                    RefreshItems();
                }
            }
        }

        /// <summary>Search text of the panel (TwoWay). Setting it reloads clips or, in screenshot scope, screenshots.</summary>
        public string SearchKeyword
        {
            get => _searchKeyword;
            set
            {
                if (SetProperty(ref _searchKeyword, value ?? string.Empty))
                {
                    RefreshItems();
                }
            }
        }

        /// <summary>Lock-button state; false means the docked panel auto-hides.</summary>
        public bool IsLockedExpanded
        {
            get => _isLockedExpanded;
            set => SetProperty(ref _isLockedExpanded, value);
        }

        /// <summary>Whether the active app follows the foreground window. Not persisted here.</summary>
        public bool IsAutoFollowEnabled
        {
            get => _isAutoFollowEnabled;
            set => SetProperty(ref _isAutoFollowEnabled, value);
        }

        /// <summary>Display copy of the clipboard coordinator's flag, which persists it.</summary>
        public bool IsAutoCaptureEnabled
        {
            get => _isAutoCaptureEnabled;
            set => SetProperty(ref _isAutoCaptureEnabled, value);
        }

        /// <summary>Display copy of AppSettings.AutoPasteOnClick.</summary>
        public bool IsAutoPasteEnabled
        {
            get => _isAutoPasteEnabled;
            private set => SetProperty(ref _isAutoPasteEnabled, value);
        }

        /// <summary>Number of external windows pinned topmost (the badge).</summary>
        public int PinnedWindowCount
        {
            get => _pinnedWindowCount;
            set => SetProperty(ref _pinnedWindowCount, value);
        }

        /// <summary>True while a dragged window hovers over the panel.</summary>
        public bool IsDropHintVisible
        {
            get => _isDropHintVisible;
            private set => SetProperty(ref _isDropHintVisible, value);
        }

        /// <summary>"Release to pin · process" for the window being dragged over the panel.</summary>
        public string DropHintText => AppLocalization.F("Str_DropHintPin", _dropHintProcess);

        public string ToastMessage
        {
            get => _toastMessage;
            private set => SetProperty(ref _toastMessage, value);
        }

        public bool IsToastVisible
        {
            get => _isToastVisible;
            private set => SetProperty(ref _isToastVisible, value);
        }

        /// <summary>AppKey of the active app; "__global__" until an app is known.</summary>
        public string ActiveAppKey => _activeAppKey;

        /// <summary>Group-mapped profile key of the active app; the CurrentApp scope lists this profile.</summary>
        public string ActiveProfileKey => _activeProfileKey;

        /// <summary>Name of the active app for the app button and the "Saved to {0}" texts; the global entry is shown localized.</summary>
        public string ActiveAppDisplayName =>
            string.Equals(_activeAppKey, GlobalKey, StringComparison.OrdinalIgnoreCase)
                ? AppLocalization.T("Str_GlobalScope")
                : string.IsNullOrWhiteSpace(_activeAppName) ? _activeAppKey : _activeAppName;

        /// <summary>Apps of the library, last seen first, without the global entry (the app menu has its own Global item).</summary>
        public IEnumerable<AppProfile> KnownApps => _knownApps;

        /// <summary>The pet shown on the grip.</summary>
        public GripPetDefinition ActiveGripPet
        {
            get => _activeGripPet;
            private set => SetProperty(ref _activeGripPet, value);
        }

        /// <summary>Growth snapshot of the active pet (level, XP, name, IsSupported).</summary>
        public GripPetGrowthSnapshot ActiveGripPetGrowth
        {
            get => _activeGripPetGrowth;
            private set => SetProperty(ref _activeGripPetGrowth, value);
        }

        /// <summary>Reloads the known apps and the app-name lookup used by the row badges.</summary>
        public void RefreshApps()
        {
            var apps = _library.GetAllApps();
            _appNames.Clear();
            foreach (var app in apps)
            {
                _appNames[app.AppKey] = app.DisplayName;
            }
            _knownApps = apps.Where(a => !string.Equals(a.AppKey, GlobalKey, StringComparison.OrdinalIgnoreCase)).ToList();
            OnPropertyChanged(nameof(KnownApps));
        }

        /// <summary>
        /// Makes <paramref name="app"/> the active app. With <paramref name="refresh"/> true (an
        /// explicit choice) the list is reloaded at once. A tracker update (false) is ignored while
        /// auto-follow is off, so a picked app sticks; with auto-follow on it reloads the
        /// CurrentApp list when the profile changed, so the list always belongs to the active app.
        /// </summary>
        public void SetActiveApp(AppProfile app, bool refresh)
        {
            if (!refresh && !_isAutoFollowEnabled)
            {
                return;
            }

            bool profileChanged = !string.Equals(_activeProfileKey, app.ProfileKey, StringComparison.OrdinalIgnoreCase);
            // The keys are copied: the tracker re-resolves its CurrentApp's profile key in place.
            _activeAppKey = app.AppKey;
            _activeProfileKey = app.ProfileKey;
            _activeAppName = app.DisplayName;
            OnPropertyChanged(nameof(ActiveAppKey));
            OnPropertyChanged(nameof(ActiveProfileKey));
            OnPropertyChanged(nameof(ActiveAppDisplayName));

            if (refresh || (profileChanged && _scopeMode == ViewScopeMode.CurrentApp))
            {
                RefreshItems();
            }
        }

        /// <summary>
        /// Reloads the list of the current scope: screenshots in ScreenshotHistory, else the clips
        /// of the scope, active profile, search text and type filter. Rows show a source badge in
        /// the scopes that mix apps.
        /// </summary>
        public void RefreshItems()
        {
            if (_scopeMode == ViewScopeMode.ScreenshotHistory)
            {
                RefreshScreenshotCache();
                return;
            }

            var clips = _library.QueryItems(_scopeMode, _activeProfileKey, _searchKeyword, _typeFilter);
            bool showAppBadge = _scopeMode != ViewScopeMode.CurrentApp;
            Items.Clear();
            foreach (var clip in clips)
            {
                _appNames.TryGetValue(clip.AppKey, out var appName);
                Items.Add(new ClipItemViewModel(clip, appName ?? string.Empty, showAppBadge));
            }
        }

        /// <summary>Reloads the screenshot rows matching the search text; empty while EnableScreenshotCache is off.</summary>
        public void RefreshScreenshotCache()
        {
            ScreenshotItems.Clear();
            if (!_settingsStore.Current.EnableScreenshotCache)
            {
                return;
            }
            foreach (var entry in _screenshotCache.GetEntries(_searchKeyword))
            {
                ScreenshotItems.Add(new ScreenshotCacheItemViewModel(entry, _screenshotCache.ReadThumbnailPngBytes(entry.Id)));
            }
        }

        /// <summary>Flips the favourite flag and reloads; returns the new state.</summary>
        public bool ToggleFavoriteItem(ClipItemViewModel vm)
        {
            bool favorite = !vm.IsFavorite;
            _library.SetFavorite(vm.Id, favorite);
            // Rows are immutable, so the changed row comes back rebuilt.
            RefreshItems();
            return favorite;
        }

        /// <summary>Pins an unpinned clip to its app, or unpins a pinned one (app or global), and reloads.</summary>
        public void TogglePinItem(ClipItemViewModel vm)
        {
            _library.SetPinScope(vm.Id, vm.PinScope == PinScope.None ? PinScope.AppPinned : PinScope.None);
            RefreshItems();
        }

        /// <summary>Deletes the clip and drops its row without reloading.</summary>
        public void DeleteItem(ClipItemViewModel vm)
        {
            _library.DeleteItem(vm.Id);
            Items.Remove(vm);
        }

        /// <summary>Stores the order the reorder helper produced; the rows are already moved, so nothing reloads.</summary>
        public void ReorderItems(IReadOnlyList<long> orderedIds)
        {
            _library.ReorderItems(orderedIds);
        }

        public void MoveItemToTop(ClipItemViewModel vm)
        {
            _library.MoveItemToTop(vm.Id);
            RefreshItems();
        }

        public void MoveItemToBottom(ClipItemViewModel vm)
        {
            _library.MoveItemToBottom(vm.Id);
            RefreshItems();
        }

        /// <summary>Flips a screenshot's favourite flag and reloads; returns the new state (unchanged when the entry is gone).</summary>
        public bool ToggleScreenshotFavorite(ScreenshotCacheItemViewModel vm)
        {
            bool favorite = !vm.IsFavorite;
            bool found = _screenshotCache.SetFavorite(vm.Id, favorite);
            RefreshScreenshotCache();
            return found ? favorite : vm.IsFavorite;
        }

        /// <summary>Flips auto-follow (not persisted) and returns the new value.</summary>
        public bool ToggleAutoFollow()
        {
            IsAutoFollowEnabled = !_isAutoFollowEnabled;
            return _isAutoFollowEnabled;
        }

        /// <summary>
        /// Flips the lock and persists AutoHideWhenDocked as its opposite: the dock behaviour reads
        /// that setting, so without it unlocking would not collapse. Returns the new lock state.
        /// </summary>
        public bool ToggleLockExpand()
        {
            IsLockedExpanded = !_isLockedExpanded;
            bool autoHide = !_isLockedExpanded;
            _settingsStore.Update(s => s.AutoHideWhenDocked = autoHide);
            return _isLockedExpanded;
        }

        public void SyncAutoPasteFromSettings(bool autoPaste)
        {
            IsAutoPasteEnabled = autoPaste;
        }

        /// <summary>Shows or hides the drop hint for the window <paramref name="process"/> dragged over the panel.</summary>
        public void SetWindowDropHover(bool hover, string process)
        {
            _dropHintProcess = process ?? string.Empty;
            OnPropertyChanged(nameof(DropHintText));
            IsDropHintVisible = hover;
        }

        /// <summary>Sets the toast text and shows it; the window's timer hides it.</summary>
        public void ShowToast(string message)
        {
            ToastMessage = message;
            IsToastVisible = true;
        }

        public void HideToast()
        {
            IsToastVisible = false;
        }

        /// <summary>Re-reads the pet chosen in settings, then its growth snapshot.</summary>
        public void RefreshActiveGripPet()
        {
            ActiveGripPet = _gripPetCatalog.GetActivePet(_settingsStore.Current.GripPetId);
            RefreshActiveGripPetLevel();
        }

        /// <summary>Re-reads the active pet's growth snapshot (level, XP, name). Single parameterless overload: it is passed as a method group to Dispatcher.BeginInvoke.</summary>
        public void RefreshActiveGripPetLevel()
        {
            ActiveGripPetGrowth = _gripPetGrowth.GetSnapshot(_activeGripPet);
        }

        /// <summary>
        /// Row texts (relative time, type badge, tooltips, desktop label) are computed when a row
        /// is built, so the list is rebuilt; the other localized labels are announced again.
        /// </summary>
        public void RefreshLocalization()
        {
            // The other scope's list is rebuilt when the scope changes back.
            RefreshItems();
            OnPropertyChanged(nameof(ActiveAppDisplayName));
            OnPropertyChanged(nameof(DropHintText));
            RefreshActiveGripPetLevel();
        }

        public void Dispose()
        {
            AppThemeService.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object? sender, string theme)
        {
            // The event may come from any thread; the rows belong to the UI thread.
            _dispatcher.BeginInvoke(new Action(RefreshItems));
        }

        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
