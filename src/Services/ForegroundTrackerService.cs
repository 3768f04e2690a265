/*
 * Tracks which application owns the foreground window through a Win32 event hook and publishes it
 * as CurrentApp, with a profile key taken from settings. Start installs the hook and handles the
 * current foreground window at once; each later foreground change goes through
 * HandleForegroundWindow, which raises ActiveAppChanged only when the app key or profile key
 * differs from the previous one. Settings changes update CurrentApp's profile key in place without
 * raising the event. Dispose removes the hook and the settings subscription.
 */
using System;
using System.Collections.Generic;
using CynoTra.Models;
using CynoTra.Native;

namespace CynoTra.Services
{
    public sealed class ForegroundTrackerService : IDisposable
    {
        private readonly IClipLibraryService _library;
        private readonly IAppSettingsStore _settingsStore;
        private IntPtr _hookHandle;
        /// <summary>
        /// Kept in a field so the delegate handed to the native hook stays reachable for as long as
        /// the hook is installed.
        /// </summary>
        private Win32WindowHook.WinEventDelegate? _hookDelegate;
        private readonly int _ownProcessId;

        public AppProfile? CurrentApp { get; private set; }
        public IntPtr LastForegroundHwnd { get; private set; }

        public event EventHandler<AppProfile>? ActiveAppChanged;

        /// <summary>
        /// App keys already upserted by this instance, compared case-insensitively.
        /// </summary>
        private readonly HashSet<string> _persistedApps = new(StringComparer.OrdinalIgnoreCase);

        public ForegroundTrackerService(IClipLibraryService library, IAppSettingsStore settingsStore){
            _library = library;
            _settingsStore = settingsStore;
            _ownProcessId = Environment.ProcessId;
            _settingsStore.SettingsChanged += OnSettingsChanged;
        }

        private void OnSettingsChanged(object? sender, AppSettings settings){
            if (CurrentApp != null)
                CurrentApp.ProfileKey = settings.ResolveProfileKey(CurrentApp.AppKey);
        }

        public void Start(){
            // A second Start while the hook is installed does nothing.
            if (_hookHandle != IntPtr.Zero) return;
            _hookDelegate = OnWinEvent;
            _hookHandle = Win32WindowHook.SetWinEventHook(
                Win32WindowHook.EVENT_SYSTEM_FOREGROUND,
                Win32WindowHook.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero,
                _hookDelegate,
                0, 0,
                2);

            // Capture initial foreground window on startup
            var initialHwnd = Win32WindowHook.GetForegroundWindow();
            if (initialHwnd != IntPtr.Zero)
                HandleForegroundWindow(initialHwnd);
        }

        private void OnWinEvent(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime){
            if (hwnd == IntPtr.Zero)
                return;
            HandleForegroundWindow(hwnd);
        }

        private void HandleForegroundWindow(IntPtr hwnd){
            if (Win32WindowHook.IsIgnoredSystemShellWindow(hwnd))
                return;
            var app = Win32WindowHook.ResolveAppFromWindow(hwnd, _ownProcessId);
            if (app == null) return;
            // Ignored shell windows and windows that resolve to no app leave LastForegroundHwnd
            // and CurrentApp unchanged.
            LastForegroundHwnd = hwnd;
            app.ProfileKey = _settingsStore.Current.ResolveProfileKey(app.AppKey);
            // Switching between two windows of the same app and profile updates CurrentApp and
            // LastForegroundHwnd but raises no event.
            var appChanged = CurrentApp == null ||
                !string.Equals(CurrentApp.AppKey, app.AppKey, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(CurrentApp.ProfileKey, app.ProfileKey, StringComparison.OrdinalIgnoreCase);
            CurrentApp = app;
            // The key is recorded before the upsert runs, so a failing upsert is logged and that
            // key is not upserted again by this instance.
            if (appChanged && _persistedApps.Add(app.AppKey)) {
                try { _library.UpsertApp(app); }
                catch (Exception ex){ Infrastructure.AppLogger.LogError("ForegroundTrackerService.UpsertApp", ex); }
            }
            if (appChanged) ActiveAppChanged?.Invoke(this, app);
        }

        public void Dispose(){
            _settingsStore.SettingsChanged -= OnSettingsChanged;
            if (_hookHandle != IntPtr.Zero){
                Win32WindowHook.UnhookWinEvent(_hookHandle);
                _hookHandle = IntPtr.Zero;
            }
            _hookDelegate = null;
        }
    }
}
