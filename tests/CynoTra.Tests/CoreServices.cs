using System;
using System.IO;
using CynoTra.Models;
using CynoTra.Services;
using CynoTra.Storage;
using Xunit;

// AppLocalization is process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CynoTra.Tests;

/// <summary>
/// The data services joined as App joins them, on a database in a fresh temp folder.
/// </summary>
internal sealed class CoreServices : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "cynotra-" + Guid.NewGuid().ToString("N"));
    public string DbPath => Path.Combine(Folder, "CynoTra.db");
    public SqliteClipRepository Repository { get; private set; } = null!;
    public AppSettingsStore Settings { get; private set; } = null!;
    public ClipLibraryService Library { get; private set; } = null!;

    public CoreServices() => Open();

    /// <summary>Closes the database and opens it again as a new start would.</summary>
    public void Reopen()
    {
        Repository.Dispose();
        Open();
    }

    private void Open()
    {
        Repository = new SqliteClipRepository(DbPath);
        Repository.Initialize();
        Settings = new AppSettingsStore(Repository);
        Library = new ClipLibraryService(Repository, Settings);
    }

    /// <summary>Saves a text clip as a capture from <paramref name="appKey"/> would.</summary>
    public long Capture(string text, string appKey, ClipContentType? type = null)
    {
        var payload = ClipContentHelper.BuildTextPayload(text);
        var item = new ClipItem
        {
            AppKey = appKey,
            ProfileKey = Settings.Current.ResolveProfileKey(appKey),
            ContentType = type ?? payload.ContentType,
            PreviewText = payload.PreviewText,
            PlainText = text,
            ContentHash = payload.ContentHash,
            TotalBytes = payload.TotalBytes,
            MetaJson = payload.MetaJson
        };
        return Library.SaveCapturedItem(item, payload.Formats);
    }

    public void Dispose()
    {
        Repository.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
