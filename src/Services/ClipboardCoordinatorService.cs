/*
 * Links the Win32 clipboard to the clip library. It registers a window for clipboard update
 * notifications, captures and stores what is copied, and writes stored items, plain text or images
 * back to the clipboard. A capture passes through Win32Clipboard.CaptureCurrentClipboard,
 * ClipboardCaptureProcessor.BuildClipItem and the library, and then raises ItemCaptured. Each
 * write raises _isWritingSelf and afterwards records the clipboard sequence number and tick.
 * Together these keep the update message caused by its own write from being captured again. Start
 * supplies the window handle that every clipboard read and write uses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using CynoTra.Models;
using CynoTra.Native;
using Microsoft.Data.Sqlite;

namespace CynoTra.Services
{
    public sealed class ClipboardCoordinatorService
    {
        private readonly IClipLibraryService _library;
        private readonly ForegroundTrackerService _foregroundTracker;
        private readonly IAppSettingsStore _settingsStore;
        /// <summary>
        /// Set by Start and passed to every clipboard read and write; it stays IntPtr.Zero until
        /// Start is called.
        /// </summary>
        private IntPtr _listenerHwnd;
        private bool _isListening;

        /// <summary>
        /// Volatile, so a notification handled on another thread sees the flag while a write is in
        /// progress.
        /// </summary>
        private volatile bool _isWritingSelf;
        /// <summary>
        /// The sequence number and tick of the last successful write by this service, used together
        /// to skip the notification that write causes.
        /// </summary>
        private uint _lastSelfWriteSeq;
        private long _lastSelfWriteTick;

        public event EventHandler<ClipItem>? ItemCaptured;
        public event EventHandler<bool>? AutoCaptureChanged;

        /// <summary>
        /// Backed by the persisted settings; the setter saves the value and raises
        /// AutoCaptureChanged only when the value actually changes.
        /// </summary>
        public bool IsAutoCaptureEnabled
        {
            get => _settingsStore.Current.AutoCaptureClipboard;
            set
            {
                if (_settingsStore.Current.AutoCaptureClipboard != value)
                {
                    _settingsStore.Update(s => s.AutoCaptureClipboard = value);
                    AutoCaptureChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Also forwards every SettingsChanged from the store as AutoCaptureChanged, so changes
        /// made outside this service reach subscribers too.
        /// </summary>
        public ClipboardCoordinatorService(IClipLibraryService library, ForegroundTrackerService foregroundTracker, IAppSettingsStore settingsStore)
        {
            _library = library;
            _foregroundTracker = foregroundTracker;
            _settingsStore = settingsStore;

            // Synchronize changes with external persistent store events
            _settingsStore.SettingsChanged += (_, s) => AutoCaptureChanged?.Invoke(this, s.AutoCaptureClipboard);
        }

        /// <summary>
        /// Does nothing if already listening. The handle is stored even when registration fails,
        /// but _isListening stays false, so a later Start can retry.
        /// </summary>
        public void Start(IntPtr hwnd)
        {
            if (_isListening) return;
            _listenerHwnd = hwnd;
            if (Win32Clipboard.AddClipboardFormatListener(hwnd))
            {
                _isListening = true;
            }
        }

        /// <summary>
        /// Unregisters only when Start succeeded and a handle exists; otherwise it returns without
        /// doing anything.
        /// </summary>
        public void Stop()
        {
            if (!_isListening || _listenerHwnd == IntPtr.Zero) return;
            Win32Clipboard.RemoveClipboardFormatListener(_listenerHwnd);
            _isListening = false;
        }

        /// <summary>
        /// The checks run in order: auto-capture must be enabled, no self-write may be in progress,
        /// no recent self-write may match, and the origin app must not be ignored. Only after all
        /// of them does the capture run.
        /// </summary>
        public void OnClipboardUpdateMessage()
        {
            var settings = _settingsStore.Current;
            if (!settings.AutoCaptureClipboard) return;

            if (_isWritingSelf) return;

            uint currentSeq = Win32Clipboard.GetClipboardSequenceNumber();
            // Example: a write at tick 10,000 leaves sequence 57. A message at 10,800 that still
            // reads 57 is skipped. The same message at 11,300 is captured. A different sequence
            // number is captured at once.
            long now = Environment.TickCount64;
            
            // Ignore the notification caused by our own write for 1200 ms
            if (currentSeq == _lastSelfWriteSeq && (now - _lastSelfWriteTick) < 1200)
                return;

            // The origin app decides both the ignore check and the profile key the item is filed
            // under.
            var originApp = ResolveOriginApp();
            if (settings.IsProcessIgnored(originApp.AppKey))
                return;

            // Only automatic capture honours the privacy marker; the manual and replace paths
            // ignore it.
            CaptureAndPersist(originApp.AppKey, settings.ResolveProfileKey(originApp.AppKey), originApp, PinScope.None, respectPrivacyMarker: true);
        }

        /// <summary>
        /// An empty app key becomes "__global__" and an empty profile key falls back to the app
        /// key. For example, ("Code", "") files the item under app "code" and profile "code".
        /// </summary>
        public ClipItem? CaptureCurrentClipboardManually(
            string targetAppKey, 
            string targetProfileKey, 
            PinScope pinScope = PinScope.None)
        {
            string normalizedApp = string.IsNullOrWhiteSpace(targetAppKey) ? "__global__" : targetAppKey.ToLowerInvariant();
            string normalizedProfile = string.IsNullOrWhiteSpace(targetProfileKey) ? normalizedApp : targetProfileKey.ToLowerInvariant();

            // The current foreground profile is reused only when it is the target app; otherwise
            // no app record is updated.
            AppProfile? knownApp = _foregroundTracker.CurrentApp != null && string.Equals(_foregroundTracker.CurrentApp.AppKey, normalizedApp, StringComparison.OrdinalIgnoreCase)
                ? _foregroundTracker.CurrentApp : null;

            return CaptureAndPersist(normalizedApp, normalizedProfile, knownApp, pinScope, respectPrivacyMarker: false);
        }

        /// <summary>
        /// Re-reads the clipboard and replaces the item's content while keeping its original app
        /// and profile keys. It returns false if the item is missing, the clipboard is empty, or no
        /// item can be built.
        /// </summary>
        public bool ReplaceItemWithCurrentClipboard(long itemId)
        {
            var target = _library.GetItemById(itemId);
            if (target == null) return false;

            var settings = _settingsStore.Current;
            // A MaxItemSizeMb of 0 or less passes 0 to the capture. A value of 5 passes 5 × 1024 ×
            // 1024 = 5,242,880 bytes.
            long maxSizeBytes = settings.MaxItemSizeMb > 0 ? settings.MaxItemSizeMb * 1024L * 1024L : 0L;

            var captureResult = Win32Clipboard.CaptureCurrentClipboard(_listenerHwnd, maxSizeBytes);
            if (captureResult == null || captureResult.Formats.Count == 0)
                return false;

            var newClip = ClipboardCaptureProcessor.BuildClipItem(
                captureResult.Formats, target.AppKey, target.ProfileKey, captureResult.TruncatedOversized);
            
            if (newClip == null) return false;

            return _library.ReplaceItemContent(itemId, newClip, captureResult.Formats);
        }

        /// <summary>
        /// Reads the clipboard, applies the privacy filter, records the app, builds and pins the
        /// item, saves it and raises ItemCaptured. It returns null at the first step that yields
        /// nothing.
        /// </summary>
        private ClipItem? CaptureAndPersist(
            string appKey, 
            string profileKey, 
            AppProfile? knownAppProfile, 
            PinScope pinScope,
            bool respectPrivacyMarker)
        {
            var settings = _settingsStore.Current;
            long maxSizeBytes = settings.MaxItemSizeMb > 0 ? settings.MaxItemSizeMb * 1024L * 1024L : 0L;

            var captureResult = Win32Clipboard.CaptureCurrentClipboard(_listenerHwnd, maxSizeBytes);
            if (captureResult == null || captureResult.Formats.Count == 0)
                return null;

            if (respectPrivacyMarker && captureResult.ExcludedByPrivacyMarker)
                return null;

            // The shared "__global__" profile is never stored as an app record.
            if (knownAppProfile != null && !string.Equals(knownAppProfile.AppKey, "__global__", StringComparison.OrdinalIgnoreCase))
            {
                // This sets the profile key on the passed AppProfile object itself, which may be
                // the tracker's CurrentApp instance.
                knownAppProfile.ProfileKey = profileKey;
                _library.UpsertApp(knownAppProfile);
            }

            var clipItem = ClipboardCaptureProcessor.BuildClipItem(captureResult.Formats, appKey, profileKey, captureResult.TruncatedOversized);
            if (clipItem == null) return null;

            // BuildClipItem always creates items with PinScope.None, so the requested scope is
            // applied here, before saving.
            clipItem.PinScope = pinScope;

            // The item is saved before ItemCaptured fires, so handlers see an item that is already
            // persisted.
            _library.SaveCapturedItem(clipItem, captureResult.Formats);

            ItemCaptured?.Invoke(this, clipItem);
            return clipItem;
        }

        /// <summary>
        /// Returns false without touching the clipboard when neither PNG nor DIB bytes are present.
        /// </summary>
        public bool WriteImageToClipboard(byte[] pngBytes, byte[]? dibBytes)
        {
            var formats = BuildImageFormats(pngBytes, dibBytes);
            if (formats.Count == 0) return false;

            // The flag is raised before writing and lowered in finally, so an exception cannot
            // leave capture blocked.
            _isWritingSelf = true;
            try
            {
                bool success = Win32Clipboard.WriteFormatsToClipboard(_listenerHwnd, formats);
                if (success)
                {
                    // The sequence number is read after the write, so it matches the number the
                    // resulting notification will see.
                    _lastSelfWriteSeq = Win32Clipboard.GetClipboardSequenceNumber();
                    _lastSelfWriteTick = Environment.TickCount64;
                }
                return success;
            }
            finally
            {
                _isWritingSelf = false;
            }
        }

        /// <summary>
        /// Writes only the Unicode text format; an empty string is refused and returns false.
        /// </summary>
        public bool WritePlainTextToClipboard(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            var textFormat = new ClipFormatData
            {
                FormatId = ClipboardFormatIds.UnicodeText, // CF_UNICODETEXT
                FormatName = ClipboardFormatIds.ResolveStandardName(ClipboardFormatIds.UnicodeText),
                IsCustom = false,
                RawData = ClipContentHelper.EncodeUnicodeClipboardBytes(text)
            };

            var formats = new List<ClipFormatData> { textFormat };

            _isWritingSelf = true;
            try
            {
                bool success = Win32Clipboard.WriteFormatsToClipboard(_listenerHwnd, formats);
                if (success)
                {
                    _lastSelfWriteSeq = Win32Clipboard.GetClipboardSequenceNumber();
                    _lastSelfWriteTick = Environment.TickCount64;
                }
                return success;
            }
            finally
            {
                _isWritingSelf = false;
            }
        }

        /// <summary>
        /// The item is built from the given bytes, not re-read from the clipboard, so it is saved
        /// whatever WriteImageToClipboard returns. An empty target key is normalized the same way
        /// as in CaptureCurrentClipboardManually.
        /// </summary>
        public ClipItem? SaveScreenshotToLibraryAndClipboard(
            byte[] pngBytes, 
            byte[]? dibBytes, 
            string targetAppKey, 
            string targetProfileKey, 
            PinScope pinScope = PinScope.None)
        {
            var formats = BuildImageFormats(pngBytes, dibBytes);
            if (formats.Count == 0) return null;

            WriteImageToClipboard(pngBytes, dibBytes);

            string normalizedApp = string.IsNullOrWhiteSpace(targetAppKey) ? "__global__" : targetAppKey.ToLowerInvariant();
            string normalizedProfile = string.IsNullOrWhiteSpace(targetProfileKey) ? normalizedApp : targetProfileKey.ToLowerInvariant();

            var clipItem = ClipboardCaptureProcessor.BuildClipItem(formats, normalizedApp, normalizedProfile, truncatedOversized: false);
            if (clipItem == null) return null;

            clipItem.PinScope = pinScope;
            _library.SaveCapturedItem(clipItem, formats);

            ItemCaptured?.Invoke(this, clipItem);
            return clipItem;
        }

        /// <summary>
        /// PNG comes first as a registered "PNG" format, followed by the standard DIB.
        /// BuildClipItem finds PNG by its name, so the IsCustom flag does not hide it.
        /// </summary>
        private static List<ClipFormatData> BuildImageFormats(byte[] pngBytes, byte[]? dibBytes)
        {
            var formats = new List<ClipFormatData>();

            if (pngBytes.Length > 0)
            {
                // RegisterClipboardFormat returns the id registered under this name for the
                // session, so the same name yields the same id each time.
                uint pngFmtId = Win32Clipboard.RegisterClipboardFormat("PNG");
                formats.Add(new ClipFormatData
                {
                    FormatId = pngFmtId,
                    FormatName = "PNG",
                    IsCustom = true,
                    RawData = pngBytes
                });
            }

            if (dibBytes != null && dibBytes.Length > 0)
            {
                formats.Add(new ClipFormatData
                {
                    FormatId = ClipboardFormatIds.Dib, // CF_DIB
                    FormatName = ClipboardFormatIds.ResolveStandardName(ClipboardFormatIds.Dib),
                    IsCustom = false,
                    RawData = dibBytes
                });
            }

            return formats;
        }

        /// <summary>
        /// Success reports the clipboard write, and Pasted reports whether Ctrl+V was sent. The
        /// paste goes to the last foreground window the tracker recorded. Because of
        /// ConfigureAwait(false), code after the await may run off the UI thread.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool Success, bool Pasted)> WriteAndOptionallyPasteAsync(
            long itemId, 
            bool plainTextOnly, 
            IntPtr ownHwnd)
        {
            bool writeOk = WriteItemToClipboard(itemId, plainTextOnly);
            if (!writeOk) return (false, false);

            if (_settingsStore.Current.AutoPasteOnClick)
            {
                await Win32InputSimulator.SendCtrlVAsync(ownHwnd, _foregroundTracker.LastForegroundHwnd)
                    .ConfigureAwait(false);
                return (true, true);
            }

            return (true, false);
        }

        /// <summary>
        /// Plain-text mode writes only Unicode text, and only when the item has text; otherwise all
        /// stored formats are written. The use count rises only after a successful write.
        /// </summary>
        public bool WriteItemToClipboard(long itemId, bool plainTextOnly = false)
        {
            var item = _library.GetItemById(itemId);
            if (item == null) return false;

            List<ClipFormatData> writeFormats;
            // An item without plain text ignores plainTextOnly and is written with its full
            // formats.
            if (plainTextOnly && !string.IsNullOrEmpty(item.PlainText))
            {
                writeFormats = new List<ClipFormatData>
                {
                    new ClipFormatData
                    {
                        FormatId = ClipboardFormatIds.UnicodeText,
                        FormatName = ClipboardFormatIds.ResolveStandardName(ClipboardFormatIds.UnicodeText),
                        IsCustom = false,
                        RawData = ClipContentHelper.EncodeUnicodeClipboardBytes(item.PlainText)
                    }
                };
            }
            else
            {
                writeFormats = _library.GetFormatsForItem(itemId);
            }

            // An item with no stored formats writes nothing and returns false.
            if (writeFormats.Count == 0) return false;

            _isWritingSelf = true;
            try
            {
                bool success = Win32Clipboard.WriteFormatsToClipboard(_listenerHwnd, writeFormats);
                if (success)
                {
                    _lastSelfWriteSeq = Win32Clipboard.GetClipboardSequenceNumber();
                    _lastSelfWriteTick = Environment.TickCount64;
                    _library.IncrementUseCount(itemId);
                }
                return success;
            }
            finally
            {
                _isWritingSelf = false;
            }
        }

        /// <summary>
        /// Tries the foreground window, then the clipboard owner window, then the tracker's current
        /// app, and finally a "__global__" profile. The foreground window is skipped when it is a
        /// zero handle or an ignored system shell window.
        /// </summary>
        private AppProfile ResolveOriginApp()
        {
            int ownPid = Environment.ProcessId;

            IntPtr fg = Win32WindowHook.GetForegroundWindow();
            if (fg != IntPtr.Zero && !Win32WindowHook.IsIgnoredSystemShellWindow(fg))
            {
                var fgApp = Win32WindowHook.ResolveAppFromWindow(fg, ownPid);
                if (fgApp != null) return fgApp;
            }

            // The clipboard owner is consulted when the foreground window is an ignored shell
            // window or cannot be resolved.
            IntPtr owner = Win32Clipboard.GetClipboardOwner();
            if (owner != IntPtr.Zero)
            {
                var ownerApp = Win32WindowHook.ResolveAppFromWindow(owner, ownPid);
                if (ownerApp != null) return ownerApp;
            }

            if (_foregroundTracker.CurrentApp != null)
                return _foregroundTracker.CurrentApp;

            // The last fallback gives the same "__global__" key for both the app and the profile,
            // matching the empty-key default used elsewhere.
            return new AppProfile
            {
                AppKey = "__global__",
                DisplayName = "全局通用",
                ProfileKey = "__global__"
            };
        }
    }
}
