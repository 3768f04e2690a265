/*
 * Tests the screenshot cache, which keeps each capture's raw and thumbnail PNG bytes in a folder,
 * together with an index.json of entries. Each entry records the target app, pixel size, scale,
 * annotations, frame and favourite flag. Each test works in its own temp data folder. Many tests
 * build a second service on the same folder to show that edits, favourites and deletions were
 * written to disk and not only held in memory. Entries are listed newest first, can be searched by
 * keyword and are pruned against a size quota.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CynoTra.Models;
using CynoTra.Services;
using Xunit;

namespace CynoTra.Tests;

/// <summary>
/// The cache as App builds it: on a "screenshots" folder under the data folder (here a temp one).
/// </summary>
public sealed class ScreenshotCacheServiceTests : IDisposable
{
    /// <summary>
    /// A GUID per test instance keeps folders apart, and Dispose deletes the whole data folder, not
    /// only the cache folder inside it.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "cynotra-shot-" + Guid.NewGuid().ToString("N"));
    private string CacheDirectory => Path.Combine(_dataDirectory, "screenshots");

    public void Dispose()
    {
        if (Directory.Exists(_dataDirectory)) Directory.Delete(_dataDirectory, true);
    }

    private static ScreenshotTargetInfo Target(string appKey, string appName, string title) =>
        new ScreenshotTargetInfo { AppKey = appKey, AppName = appName, WindowTitle = title };

    private static ScreenshotCacheEntry Save(ScreenshotCacheService cache, ScreenshotTargetInfo target, int rawSize = 3)
    {
        // The raw bytes are zeros of the requested size, so the quota test controls each entry's
        // size; the thumbnail is two bytes, and the remaining arguments are fixed.
        var entry = cache.SaveNew(new byte[rawSize], new byte[] { 9, 9 }, 40, 30, 1.5, 1.5, target,
            Array.Empty<ScreenshotAnnotation>(), ScreenshotFrameOptions.None, 100);
        // Entries are ordered by capture time in milliseconds; keep each save in its own millisecond.
        Thread.Sleep(3);
        return entry;
    }

    [Fact]
    public void SaveNew_IsReadBackByIdWithItsFilesAndCounted()
    {
        var cache = new ScreenshotCacheService(CacheDirectory);
        var raw = new byte[] { 1, 2, 3, 4 };
        var saved = cache.SaveNew(raw, new byte[] { 7, 8 }, 40, 30, 1.25, 0,
            Target("code", "", "main.cs"), Array.Empty<ScreenshotAnnotation>(), ScreenshotFrameOptions.None, 100);

        var entry = cache.GetEntry(saved.Id);
        Assert.NotNull(entry);
        Assert.Equal("code", entry!.TargetAppName); // an empty app name falls back to the key
        // A ScaleY of 0 is stored as 1.0, while ScaleX keeps the 1.25 it was given.
        Assert.Equal((40, 30, 1.25, 1.0), (entry.PixelWidth, entry.PixelHeight, entry.ScaleX, entry.ScaleY));
        Assert.Equal(raw, cache.ReadRawPngBytes(saved.Id));
        Assert.Equal(new byte[] { 7, 8 }, cache.ReadThumbnailPngBytes(saved.Id));
        // The single entry counts its 4 raw bytes and 2 thumbnail bytes, 6 in all.
        Assert.Equal(new ScreenshotCacheStats(1, 6, CacheDirectory), cache.GetStats());
        // Unknown ids give null rather than throwing.
        Assert.Null(cache.GetEntry("missing"));
        Assert.Null(cache.ReadRawPngBytes("missing"));
    }

    [Fact]
    public void UpdateEdits_KeepsAnnotationsAndFrameForANewServiceOnTheSameFolder()
    {
        // Every step uses a new service on the folder, so the edit has to be written to disk and
        // read back from it.
        var id = Save(new ScreenshotCacheService(CacheDirectory), Target("app", "App", "")).Id;
        var annotations = new[]
        {
            new ScreenshotAnnotation(AnnotationTool.Freehand, 0xFF112233, 4, new AnnotationPoint(1, 2), new AnnotationPoint(5, 6),
                new[] { new AnnotationPoint(1, 2), new AnnotationPoint(3, 4), new AnnotationPoint(5, 6) }),
            new ScreenshotAnnotation(AnnotationTool.Text, 0xFFFF3B30, 2, new AnnotationPoint(10, 10), new AnnotationPoint(10, 10), Text: "note"),
            new ScreenshotAnnotation(AnnotationTool.StepNumber, 0xFF007AFF, 6, new AnnotationPoint(20, 20), new AnnotationPoint(20, 20), StepNumber: 3),
        };
        // The annotations cover a point list, a text and a step number, so each optional field is
        // checked after the round trip.
        var frame = new ScreenshotFrameOptions(ScreenshotFrameStyle.Card, 0xFF007AFF, 2);

        var updated = new ScreenshotCacheService(CacheDirectory).UpdateEdits(id, new byte[] { 5, 5, 5, 5 }, annotations, frame, 100);
        Assert.NotNull(updated);

        var reloaded = new ScreenshotCacheService(CacheDirectory).GetEntry(id)!;
        Assert.Equal(frame, reloaded.Frame);
        Assert.Equal(annotations.Length, reloaded.Annotations.Count);
        for (int i = 0; i < annotations.Length; i++)
        {
            // Records compare Points by reference, so the list is compared by content.
            Assert.Equal(annotations[i] with { Points = null }, reloaded.Annotations[i] with { Points = null });
            Assert.Equal(annotations[i].Points ?? Array.Empty<AnnotationPoint>(), reloaded.Annotations[i].Points ?? Array.Empty<AnnotationPoint>());
        }
        Assert.Equal(3 + 4, reloaded.TotalBytes);
        // Editing an unknown id returns null.
        Assert.Null(new ScreenshotCacheService(CacheDirectory).UpdateEdits("missing", new byte[1], annotations, frame, 100));
    }

    [Fact]
    public void SetFavorite_MarksOnlyExistingEntries()
    {
        var cache = new ScreenshotCacheService(CacheDirectory);
        var first = Save(cache, Target("a", "A", ""));
        Save(cache, Target("b", "B", ""));

        Assert.True(cache.SetFavorite(first.Id, true));
        // Only an existing entry can be marked.
        Assert.False(cache.SetFavorite("missing", true));

        // The favourite filter returns only the marked entry, and a fresh service sees the flag,
        // which shows it was saved.
        Assert.Equal(new[] { first.Id }, cache.GetEntries(favoritesOnly: true).Select(e => e.Id));
        Assert.True(new ScreenshotCacheService(CacheDirectory).GetEntry(first.Id)!.IsFavorite);
    }

    [Theory]
    [InlineData("google", "web")]   // app name, any case
    [InlineData("CODE.EXE", "ide")] // app key
    [InlineData("  Quarterly ", "web")] // window title, trimmed
    public void GetEntries_SearchesAppNameKeyAndTitle(string keyword, string expectedTitleTag)
    {
        var cache = new ScreenshotCacheService(CacheDirectory);
        Save(cache, Target("chrome.exe", "Google Chrome", "Quarterly report - web"));
        Save(cache, Target("code.exe", "Visual Studio Code", "Program.cs - ide"));

        // The keyword matches the app name without regard to case, the app key, or the window
        // title after trimming, and each one finds exactly one of the two entries.
        var found = cache.GetEntries(keyword);

        Assert.Single(found);
        Assert.EndsWith(expectedTitleTag, found[0].TargetWindowTitle);
        // With no keyword, every entry is returned.
        Assert.Equal(2, cache.GetEntries().Count);
    }

    [Fact]
    public void Delete_RemovesEntryAndFiles()
    {
        var cache = new ScreenshotCacheService(CacheDirectory);
        var keep = Save(cache, Target("a", "A", ""));
        var gone = Save(cache, Target("b", "B", ""));

        Assert.True(cache.Delete(gone.Id));

        // A second delete of the same id reports false, and both of its files are gone.
        Assert.False(cache.Delete(gone.Id));
        Assert.Null(cache.ReadRawPngBytes(gone.Id));
        Assert.Null(cache.ReadThumbnailPngBytes(gone.Id));
        Assert.Equal(new[] { keep.Id }, new ScreenshotCacheService(CacheDirectory).GetEntries().Select(e => e.Id));
    }

    [Fact]
    public void EnforceQuota_PrunesOldestNonFavouriteFirstAndKeepsTheNewest()
    {
        var cache = new ScreenshotCacheService(CacheDirectory);
        // Three entries of 400 KiB each come to 1.2 MB, which is over a 1 MB quota.
        const int size = 400 * 1024;
        var oldestFavourite = Save(cache, Target("a", "A", ""), size);
        var middle = Save(cache, Target("b", "B", ""), size);
        var newest = Save(cache, Target("c", "C", ""), size);
        cache.SetFavorite(oldestFavourite.Id, true);

        cache.EnforceQuota(1); // 1.2 MB over a 1 MB quota: one entry goes

        // The oldest entry is a favourite, so the middle one, the oldest non-favourite, is the one
        // removed; entries are listed newest first.
        Assert.Equal(new[] { newest.Id, oldestFavourite.Id }, cache.GetEntries().Select(e => e.Id));
        Assert.Null(cache.ReadRawPngBytes(middle.Id));

        // Non-favourites still go first; once only favourites are left beside the newest, the
        // oldest favourite goes too. The newest stays even when it alone is over the quota.
        var huge = Save(cache, Target("d", "D", ""), 2 * 1024 * 1024);
        cache.EnforceQuota(1);
        // Here c goes first as a non-favourite, then the favourite a; the 2 MiB entry is the
        // newest and stays even though it alone is over the quota.
        Assert.Equal(new[] { huge.Id }, cache.GetEntries().Select(e => e.Id));
    }

    [Fact]
    public void ClearAll_EmptiesIndexAndFolder()
    {
        var cache = new ScreenshotCacheService(CacheDirectory);
        Save(cache, Target("a", "A", ""));
        Save(cache, Target("b", "B", ""));

        cache.ClearAll();

        Assert.Equal(new ScreenshotCacheStats(0, 0, CacheDirectory), cache.GetStats());
        // Clearing removes every image file but leaves index.json in the folder.
        Assert.Equal(new[] { "index.json" }, Directory.GetFiles(CacheDirectory).Select(Path.GetFileName));
        Assert.Empty(new ScreenshotCacheService(CacheDirectory).GetEntries());
    }
}
