/*
 * Keeps a disk cache of captured screenshots: each capture becomes a full-size PNG and a thumbnail
 * PNG named after its id, and a JSON index in the same folder lists their metadata. The
 * constructor loads the index once; after that the in-memory list guarded by one lock is the
 * working copy. Each mutating call changes that list, prunes it to a size quota where asked,
 * rewrites the index, then raises CacheChanged outside the lock. Readers get copies of entries, so
 * callers cannot alter the cached list, while image bytes are read by id path without consulting
 * the index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CynoTra.Models;

namespace CynoTra.Services;

public sealed class ScreenshotCacheService : IScreenshotCacheService
{
    private const string IndexFileName = "index.json";
    /// <summary>
    /// Guards _entries and every index write; the image-byte reads do not take it.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _indexPath;
    /// <summary>
    /// Compact JSON on write, and property names matched without regard to case when the index is
    /// read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public string CacheDirectory { get; }
    public event EventHandler? CacheChanged;

    /// <summary>
    /// Builds a name of the form name_yyyyMMdd_HHmmss.png from the target app name and the capture
    /// time shown in local time, or the current local time when no capture time is given.
    /// </summary>
    public static string BuildSuggestedFileName(string? targetAppName, long? capturedAtUtcMs = null)
    {
        // capturedAtUtcMs is Unix milliseconds; converting to local time makes the stamp match the
        // user's clock.
        var when = capturedAtUtcMs.HasValue
            ? DateTimeOffset.FromUnixTimeMilliseconds(capturedAtUtcMs.Value).ToLocalTime()
            : DateTimeOffset.Now;
        var timestampPart = when.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        // A blank or missing app name falls back to the fixed default name.
        var source = string.IsNullOrWhiteSpace(targetAppName) ? "welvoVan" : targetAppName!.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(source.Length);
        foreach (var c in source)
        {
            // Characters the OS forbids in file names, and control characters, each become '_', so
            // the cleaned name keeps the source length.
            if (Array.IndexOf(invalid, c) >= 0 || char.IsControl(c))
            {
                sb.Append('_');
            }
            else
            {
                sb.Append(c);
            }
        }
        // Trimming spaces, dots and underscores strips junk at both ends, e.g. '  a/b. ' becomes
        // 'a_b'; a name made only of such characters ends up empty and takes the default.
        var safe = sb.ToString().Trim(' ', '.', '_');
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = "welvoVan";
        }
        // Caps the name part at 40 characters and trims again so the cut does not end on a dot,
        // space or underscore; the result can be shorter than 40.
        if (safe.Length > 40)
        {
            safe = safe.Substring(0, 40).TrimEnd(' ', '.', '_');
        }
        return $"{safe}_{timestampPart}.png";
    }

    /// <summary>
    /// Working list of entries, put newest first by CapturedAtUtc after loading and pruning;
    /// touched only under _sync, and replaced wholesale by LoadIndex and PruneLocked.
    /// </summary>
    private List<ScreenshotCacheEntry> _entries = new();

    /// <summary>
    /// The directory is not created here but on the first save; a missing or unreadable index
    /// leaves the cache empty.
    /// </summary>
    public ScreenshotCacheService(string cacheDirectory)
    {
        CacheDirectory = cacheDirectory;
        _indexPath = Path.Combine(cacheDirectory, IndexFileName);
        LoadIndex();
    }

    /// <summary>
    /// Filters by the favourite flag and by a trimmed keyword matched case-insensitively against
    /// app name, app key or window title, where a null field never matches. The lazy query is
    /// sorted newest first, cloned and materialised while the lock is held, so it never runs over a
    /// list that is changing.
    /// </summary>
    public IReadOnlyList<ScreenshotCacheEntry> GetEntries(string? searchKeyword = null, bool favoritesOnly = false)
    {
        lock (_sync)
        {
            IEnumerable<ScreenshotCacheEntry> q = _entries;
            if (favoritesOnly)
            {
                q = q.Where(e => e.IsFavorite);
            }
            if (!string.IsNullOrWhiteSpace(searchKeyword))
            {
                var kw = searchKeyword!.Trim();
                q = q.Where(e =>
                    e.TargetAppName?.Contains(kw, StringComparison.OrdinalIgnoreCase) == true ||
                    e.TargetAppKey?.Contains(kw, StringComparison.OrdinalIgnoreCase) == true ||
                    e.TargetWindowTitle?.Contains(kw, StringComparison.OrdinalIgnoreCase) == true);
            }
            return q
                .OrderByDescending(e => e.CapturedAtUtc)
                .Select(CloneEntry)
                .ToList();
        }
    }

    /// <summary>
    /// Ids are matched case-insensitively; a blank id returns null without taking the lock.
    /// </summary>
    public ScreenshotCacheEntry? GetEntry(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }
        lock (_sync)
        {
            var found = _entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            return found is null ? null : CloneEntry(found);
        }
    }

    /// <summary>
    /// Sums TotalBytes as recorded on the entries, not as measured on disk now.
    /// </summary>
    public ScreenshotCacheStats GetStats()
    {
        lock (_sync)
        {
            long bytes = 0;
            for (var i = 0; i < _entries.Count; i++)
            {
                bytes += _entries[i].TotalBytes;
            }
            return new ScreenshotCacheStats(_entries.Count, bytes, CacheDirectory);
        }
    }

    /// <summary>
    /// Reads straight from disk by id, without the lock or the entry list.
    /// </summary>
    public byte[]? ReadRawPngBytes(string id)
    {
        var path = GetRawPath(id);
        if (!File.Exists(path))
        {
            return null;
        }
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Falls back to the full image when the thumbnail file is missing; returns null only when
    /// neither file exists.
    /// </summary>
    public byte[]? ReadThumbnailPngBytes(string id)
    {
        var thumb = GetThumbPath(id);
        if (File.Exists(thumb))
        {
            return File.ReadAllBytes(thumb);
        }
        var raw = GetRawPath(id);
        if (!File.Exists(raw))
        {
            return null;
        }
        return File.ReadAllBytes(raw);
    }

    /// <summary>
    /// Writes both image files, then inserts the entry at the front, prunes to maxCacheMb and saves
    /// the index, all before the event fires. Pruning never removes index 0, which after its sort
    /// holds the newest capture.
    /// </summary>
    public ScreenshotCacheEntry SaveNew(
        byte[] rawPngBytes,
        byte[] thumbnailPngBytes,
        int pixelWidth,
        int pixelHeight,
        double scaleX,
        double scaleY,
        ScreenshotTargetInfo target,
        IReadOnlyList<ScreenshotAnnotation> annotations,
        ScreenshotFrameOptions frame,
        int maxCacheMb)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The id is the millisecond timestamp, '_', and the start of a GUID, cut to 26 characters:
        // with a 13-digit timestamp that keeps 12 hex digits of the GUID.
        var id = $"{now}_{Guid.NewGuid():N}".Substring(0, 26);
        // Creates the cache folder on demand, since the image writes need it to exist.
        Directory.CreateDirectory(CacheDirectory);
        var rawPath = GetRawPath(id);
        var thumbPath = GetThumbPath(id);
        File.WriteAllBytes(rawPath, rawPngBytes);
        File.WriteAllBytes(thumbPath, thumbnailPngBytes);

        var entry = new ScreenshotCacheEntry
        {
            Id = id,
            CapturedAtUtc = now,
            UpdatedAtUtc = now,
            TargetAppKey = target.AppKey ?? string.Empty,
            TargetAppName = string.IsNullOrWhiteSpace(target.AppName) ? target.AppKey ?? string.Empty : target.AppName,
            TargetWindowTitle = target.WindowTitle ?? string.Empty,
            PixelWidth = pixelWidth,
            PixelHeight = pixelHeight,
            ScaleX = scaleX > 0 ? scaleX : 1d,
            ScaleY = scaleY > 0 ? scaleY : 1d,
            TotalBytes = (long)rawPngBytes.Length + thumbnailPngBytes.Length,
            Annotations = annotations.ToList(),
            Frame = frame ?? ScreenshotFrameOptions.None
        };

        ScreenshotCacheEntry clone;
        lock (_sync)
        {
            _entries.Insert(0, entry);
            PruneLocked(maxCacheMb);
            SaveIndexLocked();
            clone = CloneEntry(entry);
        }
        // Raised after the lock is released, so handlers run without _sync held.
        CacheChanged?.Invoke(this, EventArgs.Empty);
        return clone;
    }

    /// <summary>
    /// Rewrites only the thumbnail and the metadata. The raw image is kept and measured again from
    /// disk, so TotalBytes matches what is there, counting 0 if the raw file has gone. A blank or
    /// unknown id returns null before anything is written.
    /// </summary>
    public ScreenshotCacheEntry? UpdateEdits(
        string id,
        byte[] thumbnailPngBytes,
        IReadOnlyList<ScreenshotAnnotation> annotations,
        ScreenshotFrameOptions frame,
        int maxCacheMb)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }
        ScreenshotCacheEntry? clone = null;
        lock (_sync)
        {
            var existing = _entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                return null;
            }
            Directory.CreateDirectory(CacheDirectory);
            // Writing inside the lock, after the lookup, means the thumbnail is only written for
            // an id that is listed.
            File.WriteAllBytes(GetThumbPath(id), thumbnailPngBytes);
            long rawBytes = 0;
            var rawPath = GetRawPath(id);
            if (File.Exists(rawPath))
            {
                rawBytes = new FileInfo(rawPath).Length;
            }
            existing.UpdatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            existing.Annotations = annotations.ToList();
            existing.Frame = frame ?? ScreenshotFrameOptions.None;
            existing.TotalBytes = rawBytes + thumbnailPngBytes.Length;
            PruneLocked(maxCacheMb);
            SaveIndexLocked();
            clone = CloneEntry(existing);
        }
        CacheChanged?.Invoke(this, EventArgs.Empty);
        return clone;
    }

    /// <summary>
    /// Returns true whenever the id exists, even if the flag already had that value; the index is
    /// saved and the event raised only on a real change.
    /// </summary>
    public bool SetFavorite(string id, bool isFavorite)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }
        var changed = false;
        lock (_sync)
        {
            var existing = _entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                return false;
            }
            if (existing.IsFavorite != isFavorite)
            {
                existing.IsFavorite = isFavorite;
                existing.UpdatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                SaveIndexLocked();
                changed = true;
            }
        }
        if (changed)
        {
            CacheChanged?.Invoke(this, EventArgs.Empty);
        }
        return true;
    }

    public bool Delete(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }
        bool removed;
        lock (_sync)
        {
            // The entry leaves the list before its files are deleted, and deletion errors are
            // swallowed, so the entry is gone even if a file stays on disk.
            var index = _entries.FindIndex(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }
            _entries.RemoveAt(index);
            DeleteFilesQuietly(id);
            SaveIndexLocked();
            removed = true;
        }
        if (removed)
        {
            CacheChanged?.Invoke(this, EventArgs.Empty);
        }
        return removed;
    }

    /// <summary>
    /// Deletes every entry's files and empties the list; the index is rewritten even when the list
    /// was already empty, but the event fires only if something was there.
    /// </summary>
    public void ClearAll()
    {
        bool any;
        lock (_sync)
        {
            any = _entries.Count > 0;
            foreach (var entry in _entries)
            {
                DeleteFilesQuietly(entry.Id);
            }
            _entries.Clear();
            SaveIndexLocked();
        }
        if (any)
        {
            CacheChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Applies a quota without saving an image; the index save and the event happen only if pruning
    /// removed entries.
    /// </summary>
    public void EnforceQuota(int maxCacheMb)
    {
        bool changed;
        lock (_sync)
        {
            var before = _entries.Count;
            PruneLocked(maxCacheMb);
            changed = _entries.Count != before;
            if (changed)
            {
                SaveIndexLocked();
            }
        }
        if (changed)
        {
            CacheChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Caller holds _sync. The list is sorted newest first, then entries are dropped from the
    /// oldest end until the total fits. The oldest non-favourite goes first; only when every entry
    /// past index 0 is a favourite does the oldest one go anyway. Index 0 is never removed, so a
    /// single entry larger than the quota stays. Example: quota 1 MB, entries 0.6, 0.3 (favourite)
    /// and 0.4 MB from newest to oldest, total 1.3 MB: the 0.4 MB entry goes, leaving 0.9 MB.
    /// </summary>
    private void PruneLocked(int maxCacheMb)
    {
        // A quota below 1 MB is treated as 1 MB; widening to long before multiplying keeps large
        // megabyte counts from overflowing int.
        var maxBytes = Math.Max(1, (long)maxCacheMb) * 1024L * 1024L;
        _entries = _entries.OrderByDescending(e => e.CapturedAtUtc).ToList();
        long total = 0;
        for (var i = 0; i < _entries.Count; i++)
        {
            total += _entries[i].TotalBytes;
        }

        while (total > maxBytes && _entries.Count > 1)
        {
            var removeIndex = -1;
            // Scans from the oldest end and stops before index 0, so the newest entry is never a
            // candidate.
            for (var i = _entries.Count - 1; i >= 1; i--)
            {
                if (!_entries[i].IsFavorite)
                {
                    removeIndex = i;
                    break;
                }
            }
            if (removeIndex < 0)
            {
                removeIndex = _entries.Count - 1;
            }
            var entry = _entries[removeIndex];
            _entries.RemoveAt(removeIndex);
            total -= entry.TotalBytes;
            DeleteFilesQuietly(entry.Id);
        }
    }

    /// <summary>
    /// Rebuilds the list from the index, keeping only entries that have an id and whose raw image
    /// still exists, and recomputes TotalBytes from the files rather than trusting the stored
    /// value. Any read or parse error leaves the cache empty without touching files. The cleaned
    /// list is not written back here.
    /// </summary>
    private void LoadIndex()
    {
        lock (_sync)
        {
            _entries = new List<ScreenshotCacheEntry>();
            if (!File.Exists(_indexPath))
            {
                return;
            }
            try
            {
                var text = File.ReadAllText(_indexPath);
                var loaded = JsonSerializer.Deserialize<List<ScreenshotCacheEntry>>(text, JsonOpts);
                if (loaded is null)
                {
                    return;
                }
                foreach (var entry in loaded)
                {
                    if (string.IsNullOrWhiteSpace(entry.Id))
                    {
                        continue;
                    }
                    var raw = GetRawPath(entry.Id);
                    if (!File.Exists(raw))
                    {
                        continue;
                    }
                    var rawInfo = new FileInfo(raw);
                    var thumb = GetThumbPath(entry.Id);
                    // A missing thumbnail counts as 0 bytes; the entry is still kept because
                    // thumbnail reads fall back to the raw image.
                    long thumbBytes = File.Exists(thumb) ? new FileInfo(thumb).Length : 0;
                    entry.TotalBytes = rawInfo.Length + thumbBytes;
                    // Fills values the JSON may leave null, so later code can use them without
                    // null checks.
                    entry.Annotations ??= new List<ScreenshotAnnotation>();
                    entry.Frame ??= ScreenshotFrameOptions.None;
                    // A stored border colour of 0 counts as unset, so every reader (editor, copy)
                    // gets the default silver instead of an invisible border.
                    if (entry.Frame.BorderArgb == 0)
                        entry.Frame = entry.Frame with { BorderArgb = ScreenshotFrameOptions.None.BorderArgb };
                    _entries.Add(entry);
                }
                _entries = _entries.OrderByDescending(e => e.CapturedAtUtc).ToList();
            }
            catch
            {
                _entries = new List<ScreenshotCacheEntry>();
            }
        }
    }

    /// <summary>
    /// Caller holds _sync. The JSON goes to a .tmp file first and only then replaces the index, so
    /// a failure while writing the temp file leaves the previous index in place; every error is
    /// swallowed.
    /// </summary>
    private void SaveIndexLocked()
    {
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            var tmp = _indexPath + ".tmp";
            var json = JsonSerializer.Serialize(_entries, JsonOpts);
            File.WriteAllText(tmp, json);
            if (File.Exists(_indexPath))
            {
                File.Delete(_indexPath);
            }
            File.Move(tmp, _indexPath);
        }
        catch
        {
            // index 存档失败不阻塞主流程
        }
    }

    private string GetRawPath(string id) => Path.Combine(CacheDirectory, $"{id}.raw.png");
    private string GetThumbPath(string id) => Path.Combine(CacheDirectory, $"{id}.thumb.png");

    /// <summary>
    /// Each file is deleted in its own try, so a failure on the raw image still lets the thumbnail
    /// go.
    /// </summary>
    private void DeleteFilesQuietly(string id)
    {
        try
        {
            var raw = GetRawPath(id);
            if (File.Exists(raw))
            {
                File.Delete(raw);
            }
        }
        catch
        {
        }
        try
        {
            var thumb = GetThumbPath(id);
            if (File.Exists(thumb))
            {
                File.Delete(thumb);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The annotations go into a new list, so callers cannot add or remove items on the cached
    /// entry.
    /// </summary>
    private static ScreenshotCacheEntry CloneEntry(ScreenshotCacheEntry e) => new()
    {
        Id = e.Id,
        CapturedAtUtc = e.CapturedAtUtc,
        UpdatedAtUtc = e.UpdatedAtUtc,
        TargetAppKey = e.TargetAppKey,
        TargetAppName = e.TargetAppName,
        TargetWindowTitle = e.TargetWindowTitle,
        PixelWidth = e.PixelWidth,
        PixelHeight = e.PixelHeight,
        ScaleX = e.ScaleX,
        ScaleY = e.ScaleY,
        TotalBytes = e.TotalBytes,
        IsFavorite = e.IsFavorite,
        Annotations = e.Annotations.ToList(),
        Frame = e.Frame ?? ScreenshotFrameOptions.None
    };
}
