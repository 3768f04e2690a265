/*
 * Derives the app's window icon and tray icon from the first rendered static frame of a pet, or
 * falls back to the bundled default icon. The constructor publishes the instance through the
 * static Current property, which lets ApplyCurrentToWindow reach the icon without a reference.
 * TrySetAppIconPet writes the chosen id to settings and then calls SyncFromSettings.
 * SyncFromSettings re-reads settings, checks that the pet exists, is supported and is unlocked,
 * and pushes the result to every open window and to the tray controller. The tray is only touched
 * after AttachTrayController has run, which also performs an initial sync, and growth profile
 * changes trigger a resync while a custom icon is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CynoTra.Infrastructure;
using CynoTra.Models;
using CynoTra.Native;
using CynoTra.Services;
using CynoTra.Views.Controls;

namespace CynoTra.Views.Controllers
{
    /// <summary>
    /// 管理「应用图标」：窗口图标与托盘图标都从精灵静态图派生，
    /// 不创建动画控件、不操作动画 Timer。
    ///
    /// 可用性由 <see cref="IGripPetGrowthService.IsAppIconUnlocked"/> 门控，
    /// 条件不满足时回退默认图标。
    /// </summary>
    public sealed class AppIconCoordinator
    {
        /// <summary>
        /// A WPF pack URI resolved against the application's resources; it is used whenever no
        /// custom pet icon applies.
        /// </summary>
        internal const string DefaultIconPackUri = "pack://application:,,,/Resources/502Clip.ico";
        private readonly IGripPetCatalogService _catalog;
        private readonly IGripPetGrowthService _growth;
        private readonly IAppSettingsStore _settingsStore;

        /// <summary>
        /// Holds the most recently constructed instance; before any instance exists,
        /// ApplyCurrentToWindow does nothing.
        /// </summary>
        public static AppIconCoordinator? Current { get; private set; }

        /// <summary>当前生效的 WPF 图标（新建窗口时直接取用）。</summary>
        public ImageSource? CurrentWpfIcon => _currentWpfIcon;

        private Infrastructure.TrayIconController? _trayController;
        /// <summary>
        /// Stays null until the first sync, and becomes null again if the default icon fails to
        /// load.
        /// </summary>
        private ImageSource? _currentWpfIcon;

        public AppIconCoordinator(
            IGripPetCatalogService catalog,
            IGripPetGrowthService growth,
            IAppSettingsStore settingsStore)
        {
            _catalog = catalog;
            _growth = growth;
            _settingsStore = settingsStore;
            Current = this;
            // A profile change can alter unlock state and the display name, so a resync refreshes
            // both the icon and the tray tooltip.
            _growth.ProfileChanged += (_, _) => DispatchSyncTooltipIfCustomIcon();
        }

        public void AttachTrayController(TrayIconController trayController)
        {
            _trayController = trayController;
            // Syncs immediately so the tray reflects the pet id already stored in settings.
            SyncFromSettings();
        }

        /// <summary>
        /// 给新建窗口套用当前应用图标。
        /// 完全静态，不创建动画控件；之后切换/还原图标时会更新所有已打开的窗口。
        /// </summary>
        public static void ApplyCurrentToWindow(Window? window)
        {
            if (window is null) return;

            // If no instance exists or no sync has run yet, this is null and the window keeps its
            // own icon.
            var current = Current?._currentWpfIcon;
            if (current is not null)
            {
                window.Icon = current;
            }
        }

        /// <summary>
        /// 把应用图标切换到某只精灵；petId 为空时还原默认图标。
        /// 精灵不可用或未解锁时返回 false 及提示文案。
        /// </summary>
        public bool TrySetAppIconPet(string? petId, out string feedbackMessage)
        {
            // An empty or whitespace id clears the setting, which SyncFromSettings then treats as
            // the default icon.
            if (string.IsNullOrWhiteSpace(petId))
            {
                _settingsStore.Update(s => s.AppIconPetId = null);
                SyncFromSettings();
                feedbackMessage = AppLocalization.T("Str_ToastAppIconRestored");
                return true;
            }

            // Ids match case-insensitively, so "Cat" and "cat" pick the same pet, and the first
            // match wins.
            var pet = _catalog.GetAllPets()
                .FirstOrDefault(p => string.Equals(p.Id, petId, StringComparison.OrdinalIgnoreCase));
            // Unknown or unsupported pets are rejected before settings are touched.
            if (pet is null || !GripPetGrowthService.IsGrowthSupported(pet))
            {
                feedbackMessage = AppLocalization.T("Str_ToastAppIconRestored");
                return false;
            }

            if (!_growth.IsAppIconUnlocked(pet.Id))
            {
                // The hint is formatted with the level needed to unlock the icon.
                feedbackMessage = AppLocalization.F("Str_AppIconLockedHintFmt", GripPetGrowthService.IconUnlockLevel);
                return false;
            }

            // Stores the catalog's spelling of the id, not the caller's.
            _settingsStore.Update(s => s.AppIconPetId = pet.Id);
            SyncFromSettings();
            feedbackMessage = AppLocalization.F("Str_ToastAppIconSwitched", _growth.GetDisplayName(pet));
            return true;
        }

        /// <summary>
        /// 读取当前 AppIconPetId 并把窗口图标与托盘图标对齐到它。
        /// 未解锁、不支持或 ID 已失效时静默回退默认图标。
        /// </summary>
        public void SyncFromSettings()
        {
            // Settings are read fresh on each call, and the stored id may name a pet that has
            // since been removed or locked again.
            var desiredId = _settingsStore.Current.AppIconPetId;
            if (!string.IsNullOrWhiteSpace(desiredId))
            {
                var pet = _catalog.GetAllPets()
                    .FirstOrDefault(p => string.Equals(p.Id, desiredId, StringComparison.OrdinalIgnoreCase));
                if (pet is not null && GripPetGrowthService.IsGrowthSupported(pet) && _growth.IsAppIconUnlocked(pet.Id))
                {
                    // Only frame 0 is used, which keeps the icon static; if the renderer yields no
                    // frames, control falls through to the default icon.
                    var frames = GripPetRenderer.RenderFrames(pet);
                    if (frames.Count > 0)
                    {
                        var bitmap = frames[0].Image;
                        // A mode of "pixel" (case-insensitive) selects nearest-neighbour scaling
                        // for the tray icon.
                        var isPixel = string.Equals(pet.Mode, "pixel", StringComparison.OrdinalIgnoreCase);
                        _currentWpfIcon = bitmap;
                        ApplyWpfIconToAllOpenWindows(bitmap);

                        // This returns null on any conversion failure, and that null is still
                        // handed to the tray together with the pet name.
                        var trayIcon = CreateTrayIconFromBitmapSource(bitmap, isPixel);
                        _trayController?.SetCustomIcon(trayIcon, _growth.GetDisplayName(pet));
                        return;
                    }
                }
            }

            // Reached when the id is empty, the pet is missing, unsupported or locked, or no
            // frames were rendered.
            var fallback = LoadDefaultWpfIcon();
            _currentWpfIcon = fallback;
            // If the default icon cannot be loaded, open windows keep whatever icon they already
            // have.
            if (fallback is not null)
            {
                ApplyWpfIconToAllOpenWindows(fallback);
            }
            _trayController?.SetCustomIcon(null, null);
        }

        private void DispatchSyncTooltipIfCustomIcon()
        {
            // With no custom pet the tooltip shows no pet name, so profile changes need no resync.
            if (string.IsNullOrWhiteSpace(_settingsStore.Current.AppIconPetId))
            {
                return;
            }

            var app = Application.Current;
            if (app is null)
            {
                return;
            }

            // ProfileChanged may be raised off the UI thread, and window icons must be set on the
            // dispatcher thread, so the sync is queued with BeginInvoke there.
            if (app.Dispatcher.CheckAccess())
            {
                SyncFromSettings();
            }
            else
            {
                app.Dispatcher.BeginInvoke(new Action(SyncFromSettings));
            }
        }

        private static void ApplyWpfIconToAllOpenWindows(ImageSource icon)
        {
            var app = Application.Current;
            if (app is null) return;
            // Each window is wrapped in its own try so that one failing assignment does not stop
            // the rest.
            foreach (Window window in app.Windows)
            {
                try
                {
                    window.Icon = icon;
                }
                catch
                {
                }
            }
        }

        private static BitmapFrame? LoadDefaultWpfIcon()
        {
            try
            {
                var frame = BitmapFrame.Create(new Uri(DefaultIconPackUri, UriKind.Absolute));
                // Freezing makes the frame immutable, so the one instance can be shared across all
                // windows and threads.
                if (frame.CanFreeze)
                {
                    frame.Freeze();
                }

                return frame;
            }
            catch
            {
                // A missing resource or a decode error yields null instead of throwing.
                return null;
            }
        }

        /// <summary>
        /// 把精灵静态图缩放绘制到 32px 透明画布上，再包装成真透明图标。
        /// 像素风走最近邻，其余走平滑。
        /// </summary>
        public static Icon? CreateTrayIconFromBitmapSource(BitmapSource source, bool isPixelArt)
        {
            const int size = 32;
            try
            {
                // Round-trips through PNG to turn the WPF BitmapSource into a GDI+ Bitmap while
                // keeping alpha.
                using var pngStream = new MemoryStream();
                new PngBitmapEncoder { Frames = { BitmapFrame.Create(source) } }.Save(pngStream);
                pngStream.Position = 0;

                using var sourceBitmap = new Bitmap(pngStream);
                // DrawImage stretches the source to the full 32×32 square, so a 64×48 frame is
                // scaled unevenly to fill it.
                using var canvas = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var graphics = System.Drawing.Graphics.FromImage(canvas))
                {
                    graphics.Clear(System.Drawing.Color.Transparent);
                    graphics.InterpolationMode = isPixelArt ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                    // A half-pixel offset keeps nearest-neighbour samples aligned; for example, a
                    // 64px sprite maps each 2×2 block to one pixel.
                    graphics.PixelOffsetMode = isPixelArt ? PixelOffsetMode.Half : PixelOffsetMode.HighQuality;
                    graphics.SmoothingMode = isPixelArt ? SmoothingMode.None : SmoothingMode.AntiAlias;
                    graphics.DrawImage(sourceBitmap, new System.Drawing.Rectangle(0, 0, size, size));
                }

                // The native helper wraps the canvas so that per-pixel transparency survives in
                // the resulting icon.
                return CynoTra.Native.Win32CursorHelper.CreateTrueAlphaIconFromBitmap(canvas);
            }
            catch
            {
                // Any encoding, drawing or native failure returns null.
                return null;
            }
        }
    }
}
