/*
 * Declares the operations for listing, reading, saving, re-editing, favouriting, deleting and
 * size-limiting cached screenshots, each addressed by its string Id.
 */
using System.Collections.Generic;
using CynoTra.Models;

namespace CynoTra.Services;

/// <summary>
/// The on-disk cache of raw screenshots with their annotations, frame and thumbnail.
/// </summary>
public interface IScreenshotCacheService
{
    string CacheDirectory { get; }
    /// <summary>
    /// The panel calls this with only its search text, then reads each entry's thumbnail by Id.
    /// </summary>
    IReadOnlyList<ScreenshotCacheEntry> GetEntries(string? searchKeyword = null, bool favoritesOnly = false);
    ScreenshotCacheEntry? GetEntry(string id);
    ScreenshotCacheStats GetStats();
    byte[]? ReadRawPngBytes(string id);
    byte[]? ReadThumbnailPngBytes(string id);
    /// <summary>
    /// Takes the same megabyte limit as EnforceQuota, alongside the image data.
    /// </summary>
    ScreenshotCacheEntry SaveNew(byte[] rawPngBytes, byte[] thumbnailPngBytes, int pixelWidth, int pixelHeight, double scaleX, double scaleY, ScreenshotTargetInfo target, IReadOnlyList<ScreenshotAnnotation> annotations, ScreenshotFrameOptions frame, int maxCacheMb);
    ScreenshotCacheEntry? UpdateEdits(string id, byte[] thumbnailPngBytes, IReadOnlyList<ScreenshotAnnotation> annotations, ScreenshotFrameOptions frame, int maxCacheMb);
    /// <summary>
    /// The panel reads false as an entry that is gone and keeps its old favourite state.
    /// </summary>
    bool SetFavorite(string id, bool isFavorite);
    bool Delete(string id);
    void ClearAll();
    void EnforceQuota(int maxCacheMb);
}
