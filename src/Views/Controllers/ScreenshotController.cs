/*
 * Takes screenshots for a host window and manages the cache of earlier ones. StartCaptureAsync
 * keeps the host out of the shot, grabs the whole virtual desktop and shows a modal overlay. While
 * the overlay is open, callbacks into this class copy live previews to the clipboard and run OCR.
 * After it closes, the method encodes the final crop and passes it to ExecuteAction. The remaining
 * public methods reopen, re-render, copy, delete or clear cached entries through the cache
 * service. Each result refreshes the view model and shows a localized toast through the
 * host-supplied callbacks.
 */
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using CynoTra.Infrastructure;
using CynoTra.Models;
using CynoTra.Native;
using CynoTra.Services;
using CynoTra.ViewModels;
using Microsoft.Win32;

namespace CynoTra.Views.Controllers
{
    /// <summary>
    /// The only state the controller keeps is the IsCapturing flag; services, the view model and
    /// host callbacks are all supplied through the constructor.
    /// </summary>
    public sealed class ScreenshotController
    {
        private readonly Window _hostWindow;
        private readonly IClipLibraryService _library;
        private readonly IAppSettingsStore _settingsStore;
        private readonly ForegroundTrackerService _foregroundTracker;
        private readonly ClipboardCoordinatorService _clipboardCoordinator;
        private readonly IScreenshotCacheService _screenshotCache;
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// Receives an already-localized message; every user-visible outcome in this class goes
        /// through it.
        /// </summary>
        private readonly Action<string> _showToast;
        /// <summary>
        /// Invoked in the finally block of StartCaptureAsync, so it runs after every capture
        /// attempt, including early returns and failures.
        /// </summary>
        private readonly Action _restoreHostWindow;
        /// <summary>
        /// Set to true before an editor or confirmation dialog opens and back to false in a finally
        /// block, so the flag never stays set after an exception.
        /// </summary>
        private readonly Action<bool> _setDialogOpen;

        /// <summary>
        /// Set at the start of StartCaptureAsync and cleared in its finally block; a call made
        /// while it is true returns at once without doing anything.
        /// </summary>
        public bool IsCapturing { get; private set; }

        public ScreenshotController(
            Window hostWindow,
            IClipLibraryService library,
            IAppSettingsStore settingsStore,
            ForegroundTrackerService foregroundTracker,
            ClipboardCoordinatorService clipboardCoordinator,
            IScreenshotCacheService screenshotCache,
            MainViewModel viewModel,
            Action<string> showToast,
            Action restoreHostWindow,
            Action<bool> setDialogOpen)
        {
            _hostWindow = hostWindow;
            _library = library;
            _settingsStore = settingsStore;
            _foregroundTracker = foregroundTracker;
            _clipboardCoordinator = clipboardCoordinator;
            _screenshotCache = screenshotCache;
            _viewModel = viewModel;
            _showToast = showToast;
            _restoreHostWindow = restoreHostWindow;
            _setDialogOpen = setDialogOpen;
        }

        public async Task StartCaptureAsync()
        {
            // The method awaits several times, so without this check a second call during an await
            // would open a second overlay over the first.
            if (IsCapturing) return;
            IsCapturing = true;
            // Handle is IntPtr.Zero when the window has no native handle yet; the checks that
            // follow then skip hiding and exclusion.
            var hostHwnd = new WindowInteropHelper(_hostWindow).Handle;
            var wasVisible = _hostWindow.IsVisible;
            var excludedViaDwm = false;
            try
            {
                var initialDpi = VisualTreeHelper.GetDpi(_hostWindow);
                // Read before the overlay exists, so the overlay can never be the foreground
                // window being inspected.
                var targetInfo = CaptureTargetWindowInfo(hostHwnd);

                // Hide host window and let DWM flush the removal before grabbing the desktop
                if (wasVisible && hostHwnd != IntPtr.Zero)
                {
                    // Exclusion keeps the host on screen but out of the grab. When it fails, the
                    // window is hidden and given 35 ms instead. The flag records which path ran,
                    // so only an actual exclusion is undone later.
                    excludedViaDwm = Win32ScreenCapture.TrySetExcludeFromCapture(hostHwnd, true);
                    if (excludedViaDwm)
                    {
                        Win32ScreenCapture.FlushDwmFrame();
                    }
                    else
                    {
                        _hostWindow.Hide();
                        await Task.Delay(35);
                    }
                }

                // Disposed when the try block ends, which is after the overlay closes and the
                // final crop has been awaited.
                using var desktop = Win32ScreenCapture.CaptureVirtualDesktop();

                // The host handle is passed so the host window is left out of the snap targets.
                var snapTargets = Win32WindowElementDetector.CaptureVisibleTargets(desktop.VirtualBoundsPx, hostHwnd);

                // These locals remember the newest preview crop and the inputs it was built from.
                // After the overlay closes they decide whether that crop can be reused. The count
                // starts at -1 so it cannot match before the first preview.
                Task<Win32ScreenCapture.CroppedImageData>? latestCropTask = null;
                Rectangle latestRegionPx = Rectangle.Empty;
                int latestAnnotationCount = -1;
                ScreenshotFrameOptions latestFrame = ScreenshotFrameOptions.None;
                var latestGeneration = 0;

                // Async live preview callback: re-encodes PNG for the current selection + annotations.
                Func<Rectangle, IReadOnlyList<ScreenshotAnnotation>, double, double, ScreenshotFrameOptions, Task<bool>> onPreviewCopy =
                    async (regionPx, annotations, scaleX, scaleY, frame) =>
                {
                    // Each preview takes a new generation number. If another preview starts while
                    // this one is encoding, this result is stale, is not written to the clipboard,
                    // and false is returned. For example, calls 1 and 2 both start; when call 1
                    // finishes, latestGeneration is 2, so only call 2 writes.
                    var gen = ++latestGeneration;
                    // The desktop fields are read here and passed as plain values into the worker,
                    // so the pool thread never touches the desktop object itself.
                    var pixels = desktop.Pixels;
                    var pw = desktop.PixelWidth;
                    var ph = desktop.PixelHeight;
                    var stride = desktop.Stride;
                    var cropTask = Task.Run(() => Win32ScreenCapture.CropToPngAndDib(pixels, pw, ph, stride, regionPx, annotations, scaleX, scaleY, frame));
                    // Recorded before the await, so these always describe the most recently
                    // requested crop, even if it is still encoding.
                    latestCropTask = cropTask;
                    latestRegionPx = regionPx;
                    latestAnnotationCount = annotations.Count;
                    latestFrame = frame;
                    var cropped = await cropTask;
                    if (gen != latestGeneration) return false;
                    return _clipboardCoordinator.WriteImageToClipboard(cropped.PngBytes, cropped.DibBytes);
                };

                // Handed to the overlay. It hides the host if the host became visible during
                // capture and lifts the DWM exclusion. It clears the flag so the finally block
                // does not lift the exclusion a second time.
                Action restoreHostIfHiddenDuringCapture = () =>
                {
                    if (wasVisible && _hostWindow.IsVisible)
                    {
                        _hostWindow.Hide();
                    }

                    if (excludedViaDwm && hostHwnd != IntPtr.Zero)
                    {
                        Win32ScreenCapture.TrySetExcludeFromCapture(hostHwnd, false);
                        excludedViaDwm = false;
                    }
                };

                // Async OCR callback: slice BGRA from retained pixels on a threadpool thread
                // and run text recognition on the sliced buffer.
                Func<Rectangle, double, double, Task<OcrRecognitionResult>> onRunOcr = (regionPx, sx, sy) =>
                {
                    var pixels = desktop.Pixels;
                    var pw = desktop.PixelWidth;
                    var ph = desktop.PixelHeight;
                    var stride = desktop.Stride;
                    // Task.Run with an async delegate unwraps the inner task, so the caller gets
                    // the OCR result directly rather than a nested task.
                    return Task.Run(() =>
                    {
                        // The out values give the slice's own width, height and stride, which
                        // differ from the full desktop buffer.
                        var bgra = Win32ScreenCapture.SliceRegionBgra(pixels, pw, ph, stride, regionPx, out var rw, out var rh, out var rStride);
                        return WindowsOcrService.RecognizeBgraAsync(bgra, rw, rh, rStride, sx, sy);
                    });
                };

                var overlay = new ScreenshotOverlayWindow(desktop, initialDpi, onPreviewCopy, restoreHostIfHiddenDuringCapture, onRunOcr, CopyOcrText, SaveOcrTextToLibrary, snapTargets);
                // Modal: this line blocks until the overlay closes, while the preview and OCR
                // callbacks run from inside it.
                overlay.ShowDialog();

                // Cancelling or leaving an empty selection returns here; the finally block still
                // restores the host and lifts the exclusion.
                if (overlay.ChosenAction == ScreenshotAction.None) return;
                if (overlay.SelectedRegionPx.Width <= 0 || overlay.SelectedRegionPx.Height <= 0) return;

                // Reuse preview crop when selection unchanged; otherwise composite now (rare).
                var finalAnnotations = overlay.Annotations;
                var finalFrame = overlay.ActiveFrame;
                Win32ScreenCapture.CroppedImageData cropped;
                // Reuse needs the same region, the same number of annotations and the same frame
                // as the last preview. The scale factors are not compared.
                if (latestCropTask is not null &&
                    latestRegionPx == overlay.SelectedRegionPx &&
                    latestAnnotationCount == finalAnnotations.Count &&
                    latestFrame == finalFrame)
                {
                    // Usually already finished by the time the overlay closes, so this await
                    // rarely waits.
                    cropped = await latestCropTask;
                }
                else
                {
                    var pixels = desktop.Pixels;
                    var pw = desktop.PixelWidth;
                    var ph = desktop.PixelHeight;
                    var stride = desktop.Stride;
                    var region = overlay.SelectedRegionPx;
                    var sx = overlay.CaptureScaleX;
                    var sy = overlay.CaptureScaleY;
                    // The final composite runs on a pool thread, using the overlay's final
                    // annotations and scale.
                    cropped = await Task.Run(() => Win32ScreenCapture.CropToPngAndDib(pixels, pw, ph, stride, region, finalAnnotations, sx, sy, finalFrame));
                }

                // The desktop is passed along so the archive path can slice raw, unannotated
                // pixels from it.
                ExecuteAction(
                    overlay.ChosenAction,
                    cropped,
                    overlay.CopiedToClipboard,
                    desktop,
                    overlay.SelectedRegionPx,
                    overlay.CaptureScaleX,
                    overlay.CaptureScaleY,
                    targetInfo,
                    finalAnnotations,
                    finalFrame);
            }
            catch (Exception ex)
            {
                // Every failure in capture, encoding or the chosen action ends here with a log
                // entry and a generic failure toast.
                AppLogger.LogError("ScreenshotController.StartCaptureAsync", ex);
                _showToast(AppLocalization.T("Str_ToastShotFailed"));
            }
            finally
            {
                // Lifts the exclusion only if the restore callback has not already done so, since
                // that callback clears the flag.
                if (excludedViaDwm && hostHwnd != IntPtr.Zero)
                    Win32ScreenCapture.TrySetExcludeFromCapture(hostHwnd, false);
                IsCapturing = false;
                _restoreHostWindow();
                // Not awaited: the working-set trim runs on a pool thread 500 ms later, so this
                // method returns without waiting for it.
                _ = Task.Delay(500).ContinueWith(_ => Win32MemoryHelper.TrimWorkingSet(true), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Returns silently, with no toast, when the entry is missing or its stored raw PNG is null
        /// or empty.
        /// </summary>
        public void OpenCachedScreenshotForEdit(ScreenshotCacheItemViewModel item)
        {
            var entry = _screenshotCache.GetEntry(item.Id);
            if (entry is null) return;

            var pngBytes = _screenshotCache.ReadRawPngBytes(entry.Id);
            if (pngBytes is null || pngBytes.Length == 0) return;

            _setDialogOpen(true);
            try
            {
                var editor = new ScreenshotEditorWindow(
                    entry,
                    pngBytes,
                    (rendered, annotations, frame) =>
                    {
                        // The thumbnail is rebuilt from the rendered image so the cache list shows
                        // the edits; the stored raw PNG is not replaced here.
                        var thumb = Win32ScreenCapture.CreateThumbnailPng(rendered.PngBytes, 360);
                        // The size limit is read from the current settings on each save, so a
                        // changed limit takes effect without a restart.
                        _screenshotCache.UpdateEdits(entry.Id, thumb, annotations, frame, _settingsStore.Current.ScreenshotCacheMaxMb);
                        _clipboardCoordinator.WriteImageToClipboard(rendered.PngBytes, rendered.DibBytes);
                        _viewModel.RefreshScreenshotCache();
                        _showToast(AppLocalization.T("Str_ToastShotCacheUpdated"));
                    },
                    cropped =>
                    {
                        // The result goes back to the editor, and the toast with the crop's pixel
                        // size appears only on success.
                        var ok = _clipboardCoordinator.WriteImageToClipboard(cropped.PngBytes, cropped.DibBytes);
                        if (ok)
                        {
                            _showToast(AppLocalization.F("Str_ToastShotCopied", cropped.Width, cropped.Height));
                        }

                        return ok;
                    },
                    cropped => SaveCroppedToClipboardLibrary(cropped),
                    CopyOcrText,
                    SaveOcrTextToLibrary);
                editor.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLogger.LogError("ScreenshotController.OpenCachedScreenshotForEdit", ex);
                _showToast(AppLocalization.T("Str_ToastShotFailed"));
            }
            finally
            {
                _setDialogOpen(false);
            }
        }

        public void CopyCachedScreenshot(ScreenshotCacheItemViewModel item)
        {
            // The cache holds the raw image apart from its annotations, so a copy re-renders the
            // full image rectangle with the stored annotations, scale and frame.
            var entry = _screenshotCache.GetEntry(item.Id);
            var pngBytes = entry is null ? null : _screenshotCache.ReadRawPngBytes(entry.Id);
            // A missing entry or unreadable image returns with no toast.
            if (entry is null || pngBytes is null) return;
            var decoded = Win32ScreenCapture.DecodePngToBgra(pngBytes);
            var cropped = Win32ScreenCapture.CropToPngAndDib(
                decoded.bgraBuffer,
                decoded.pixelWidth,
                decoded.pixelHeight,
                decoded.stride,
                new Rectangle(0, 0, decoded.pixelWidth, decoded.pixelHeight),
                entry.Annotations,
                entry.ScaleX,
                entry.ScaleY,
                entry.Frame);
            var ok = _clipboardCoordinator.WriteImageToClipboard(cropped.PngBytes, cropped.DibBytes);
            // Unlike OpenCachedScreenshotForEdit, this path reports a failed clipboard write with
            // its own toast.
            _showToast(ok ? AppLocalization.F("Str_ToastShotCopied", cropped.Width, cropped.Height) : AppLocalization.T("Str_ToastShotCopyFailed"));
        }

        public void DeleteCachedScreenshot(ScreenshotCacheItemViewModel item)
        {
            // The list is refreshed only when the service reports that an entry was actually
            // removed.
            if (_screenshotCache.Delete(item.Id))
            {
                _viewModel.RefreshScreenshotCache();
            }
        }

        public void ClearScreenshotCache()
        {
            // With no entries, no confirmation is shown at all.
            if (_screenshotCache.GetStats().EntryCount == 0) return;

            _setDialogOpen(true);
            try
            {
                // Clearing happens only on an explicit Yes; No or closing the box leaves the cache
                // untouched.
                if (MessageBox.Show(AppLocalization.T("Str_ShotCacheClearConfirm"),
                        "502Clip",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _screenshotCache.ClearAll();
                    _viewModel.RefreshScreenshotCache();
                    _showToast(AppLocalization.T("Str_ToastShotCacheCleared"));
                }
            }
            finally
            {
                _setDialogOpen(false);
            }
        }

        private void ExecuteAction(
            ScreenshotAction action,
            Win32ScreenCapture.CroppedImageData cropped,
            bool alreadyCopiedToClipboard,
            Win32ScreenCapture.CapturedDesktop desktop,
            Rectangle regionPx,
            double scaleX,
            double scaleY,
            ScreenshotTargetInfo targetInfo,
            IReadOnlyList<ScreenshotAnnotation> annotations,
            ScreenshotFrameOptions frame)
        {
            // alreadyCopiedToClipboard is true when the overlay reports that a live preview
            // already put the image on the clipboard, so the write is not repeated.
            switch (action)
            {
                case ScreenshotAction.CopyToClipboard:
                    // Short-circuits: when the preview already copied the image, no second
                    // clipboard write happens and the copied toast is shown.
                    var copied = alreadyCopiedToClipboard || _clipboardCoordinator.WriteImageToClipboard(cropped.PngBytes, cropped.DibBytes);
                    _showToast(copied
                        ? AppLocalization.F("Str_ToastShotCopied", cropped.Width, cropped.Height)
                        : AppLocalization.T("Str_ToastShotCopyFailed"));
                    break;

                case ScreenshotAction.ArchiveToScreenshotCache:
                    // Archiving also copies to the clipboard, and it does so even when the cache
                    // is disabled and nothing is archived.
                    if (!alreadyCopiedToClipboard)
                    {
                        _clipboardCoordinator.WriteImageToClipboard(cropped.PngBytes, cropped.DibBytes);
                    }

                    if (!_settingsStore.Current.EnableScreenshotCache)
                    {
                        _showToast(AppLocalization.T("Str_ToastShotCacheDisabled"));
                        break;
                    }

                    // The cache stores the raw, unannotated region so annotations can be reapplied
                    // or edited later. The thumbnail, by contrast, is built from the annotated
                    // crop.
                    var rawBgra = Win32ScreenCapture.SliceRegionBgra(desktop.Pixels, desktop.PixelWidth, desktop.PixelHeight, desktop.Stride, regionPx, out var w, out var h, out var stride);
                    var rawPng = Win32ScreenCapture.EncodeBgraToPng(rawBgra, w, h, stride);
                    var thumb = Win32ScreenCapture.CreateThumbnailPng(cropped.PngBytes, 360);
                    _screenshotCache.SaveNew(rawPng, thumb, w, h, scaleX, scaleY, targetInfo, annotations, frame, _settingsStore.Current.ScreenshotCacheMaxMb);
                    _viewModel.RefreshScreenshotCache();
                    _showToast(AppLocalization.T("Str_ToastShotArchived"));
                    break;

                case ScreenshotAction.SaveToLibraryAndCopy:
                    SaveCroppedToClipboardLibrary(cropped);
                    break;

                // The annotated crop is written. A write error propagates to the catch in
                // StartCaptureAsync and shows the failure toast.
                case ScreenshotAction.SavePngFile:
                    var dialog = new SaveFileDialog
                    {
                        Title = AppLocalization.T("Str_ShotSaveDialogTitle"),
                        Filter = "PNG (*.png)|*.png",
                        FileName = ScreenshotCacheService.BuildSuggestedFileName(targetInfo.AppName)
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        File.WriteAllBytes(dialog.FileName, cropped.PngBytes);
                        _showToast(AppLocalization.T("Str_ToastShotSavedPng"));
                    }
                    else if (alreadyCopiedToClipboard)
                    {
                        _showToast(AppLocalization.F("Str_ToastShotCopied", cropped.Width, cropped.Height));
                    }
                    break;
            }
        }

        private void SaveCroppedToClipboardLibrary(Win32ScreenCapture.CroppedImageData cropped)
        {
            // Global snippet mode stores under the "__global__" app and profile keys with global
            // pinning. Any other mode uses the active app and profile with app pinning.
            var global = _viewModel.ScopeMode == ViewScopeMode.GlobalSnippets;
            var appKey = global ? "__global__" : _viewModel.ActiveAppKey;
            var profileKey = global ? "__global__" : _viewModel.ActiveProfileKey;
            var scope = global ? PinScope.GlobalPinned : PinScope.AppPinned;
            var saved = _clipboardCoordinator.SaveScreenshotToLibraryAndClipboard(cropped.PngBytes, cropped.DibBytes, appKey, profileKey, scope);

            if (saved is not null)
            {
                _viewModel.RefreshApps();
                _viewModel.RefreshItems();
                _showToast(global ? AppLocalization.T("Str_ToastShotSavedGlobal") : AppLocalization.F("Str_ToastShotSavedApp", _viewModel.ActiveAppDisplayName));
            }
            else
            {
                _showToast(AppLocalization.F("Str_ToastShotCopied", cropped.Width, cropped.Height));
            }
        }

        private void CopyOcrText(string text)
        {
            // A failed write is silent; the toast appears only on success.
            if (_clipboardCoordinator.WritePlainTextToClipboard(text))
            {
                _showToast(AppLocalization.T("Str_ToastOcrCopied"));
            }
        }

        private void SaveOcrTextToLibrary(string text)
        {
            // Uses the same scope choice as SaveCroppedToClipboardLibrary.
            var global = _viewModel.ScopeMode == ViewScopeMode.GlobalSnippets;
            var appKey = global ? "__global__" : _viewModel.ActiveAppKey;
            var profileKey = global ? "__global__" : _viewModel.ActiveProfileKey;
            var scope = global ? PinScope.GlobalPinned : PinScope.AppPinned;
            _library.CreateManualSnippet(text, null, "OCR", appKey, profileKey, scope);
            // The clipboard result is ignored here; the saved toast appears either way.
            _clipboardCoordinator.WritePlainTextToClipboard(text);
            _viewModel.RefreshApps();
            _viewModel.RefreshItems();
            _showToast(global ? AppLocalization.T("Str_ToastOcrSavedGlobal") : AppLocalization.F("Str_ToastOcrSavedApp", _viewModel.ActiveAppDisplayName));
        }

        private ScreenshotTargetInfo CaptureTargetWindowInfo(IntPtr hostHwnd)
        {
            // The target is resolved in order: the current foreground window, unless it is zero,
            // the host or an ignored shell window; then the tracker's last foreground window.
            var hwnd = Win32WindowHook.GetForegroundWindow();
            if (hwnd == IntPtr.Zero || hwnd == hostHwnd || Win32WindowHook.IsIgnoredSystemShellWindow(hwnd))
            {
                hwnd = _foregroundTracker.LastForegroundHwnd;
            }

            if (hwnd != IntPtr.Zero && hwnd != hostHwnd)
            {
                // The own process id is passed along with the window. If resolution returns null,
                // or the window is the host, the code falls through to the tracker's current app.
                var resolved = Win32WindowHook.ResolveAppFromWindow(hwnd, Environment.ProcessId);
                var title = Win32TopmostWindow.GetWindowTitle(hwnd);
                if (resolved is not null)
                {
                    return new ScreenshotTargetInfo
                    {
                        AppKey = resolved.AppKey,
                        AppName = resolved.DisplayName,
                        WindowTitle = title
                    };
                }
            }

            var tracked = _foregroundTracker.CurrentApp;
            if (tracked is not null)
            {
                return new ScreenshotTargetInfo
                {
                    AppKey = tracked.AppKey,
                    AppName = tracked.DisplayName,
                    WindowTitle = string.Empty
                };
            }

            // The last fallback uses the "desktop" key with a localized name, so the target info
            // returned is never null.
            return new ScreenshotTargetInfo
            {
                AppKey = "desktop",
                AppName = AppLocalization.T("Str_ShotCacheDesktopTarget"),
                WindowTitle = string.Empty
            };
        }
    }
}
