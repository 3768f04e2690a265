using System;
using System.Globalization;
using System.Windows.Media.Imaging;
using CynoTra.Models;
using CynoTra.Services;

namespace CynoTra.ViewModels
{
    /// <summary>
    /// One card of the screenshot cache list. The texts are computed once from the entry, so a
    /// language change needs a new instance (MainViewModel.RefreshScreenshotCache rebuilds them).
    /// </summary>
    public sealed class ScreenshotCacheItemViewModel
    {
        /// <summary>Cache entry id, as GetEntry and Delete take it.</summary>
        public string Id { get; }
        public bool IsFavorite { get; }
        public string FavoriteIcon => IsFavorite ? "★" : "☆";
        public string FavoriteTooltip => IsFavorite ? AppLocalization.T("Str_FavoriteRemove") : AppLocalization.T("Str_FavoriteAdd");

        /// <summary>Decoded thumbnail; null when the cache has no thumbnail bytes or they do not decode.</summary>
        public BitmapImage? Thumbnail { get; }

        /// <summary>Pixel size and file size, for example "1920 × 1080 px · 1.2 MB".</summary>
        public string SizeText { get; }
        /// <summary>
        /// "App · local capture time", the same header line the screenshot editor shows; the
        /// desktop label stands for the app when the capture had no target app.
        /// </summary>
        public string RowText { get; }

        public ScreenshotCacheItemViewModel(ScreenshotCacheEntry entry, byte[]? thumbnailPngBytes)
        {
            Id = entry.Id;
            IsFavorite = entry.IsFavorite;
            Thumbnail = ImageHelper.FromPngBytes(thumbnailPngBytes);
            var appName = string.IsNullOrWhiteSpace(entry.TargetAppName) ? AppLocalization.T("Str_ShotCacheDesktopTarget") : entry.TargetAppName;
            SizeText = $"{entry.PixelWidth} × {entry.PixelHeight} px · {ClipContentHelper.FormatBytes(entry.TotalBytes)}";
            var capturedAt = DateTimeOffset.FromUnixTimeMilliseconds(entry.CapturedAtUtc).ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            RowText = $"{appName} · {capturedAt}";
        }
    }
}
