/*
 * Mutable metadata for one cached screenshot; every property is settable and starts from a
 * non-null default.
 */
using System.Collections.Generic;

namespace CynoTra.Models;

public sealed class ScreenshotCacheEntry
{
    public string Id { get; set; } = string.Empty;

    public long CapturedAtUtc { get; set; }

    public long UpdatedAtUtc { get; set; }

    public string TargetAppKey { get; set; } = string.Empty;

    public string TargetAppName { get; set; } = string.Empty;

    public string TargetWindowTitle { get; set; } = string.Empty;

    public int PixelWidth { get; set; }

    public int PixelHeight { get; set; }

    /// <summary>
    /// Both scales default to 1, so an entry that never sets them keeps a neutral factor.
    /// </summary>
    public double ScaleX { get; set; } = 1;

    public double ScaleY { get; set; } = 1;

    public long TotalBytes { get; set; }

    public bool IsFavorite { get; set; }

    /// <summary>
    /// The collection expression gives each instance its own empty list, so adding to one entry
    /// never affects another.
    /// </summary>
    public List<ScreenshotAnnotation> Annotations { get; set; } = [];

    public ScreenshotFrameOptions Frame { get; set; } = ScreenshotFrameOptions.None;
}
