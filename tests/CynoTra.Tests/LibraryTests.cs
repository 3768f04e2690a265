/*
 * Tests the clip library end to end through CoreServices, which opens a real SQLite database in a
 * temp folder and wires up the settings store and the library as the app does. Clips come in
 * through Capture, which resolves the app's profile key from settings before saving. QueryItems
 * reads them back by view scope, app or profile key, keyword, type and favourite flag. Further
 * tests cover ordering, pinning, manual snippets, backups and app group mappings, and several
 * reopen the database to check what was actually stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CynoTra.Models;
using CynoTra.Services;
using Xunit;

namespace CynoTra.Tests;

public class LibraryTests
{
    /// <summary>
    /// Compares results by plain text in query order, so order is part of every assertion that uses
    /// this helper.
    /// </summary>
    private static List<string?> Texts(IEnumerable<ClipItem> items) => items.Select(i => i.PlainText).ToList();

    [Fact]
    public void CapturedItemsAreFoundByScopeKeywordAndType()
    {
        using var app = new CoreServices();
        app.Capture("hello world", "Notepad.exe");
        app.Capture("public void Main() { return; }", "code.exe");
        app.Capture("{\\rtf1 rich}", "word.exe", ClipContentType.RichText);
        // Created under the __global__ keys with GlobalPinned, the snippet shows in the global
        // snippets view and in all history, but not in an app's own view.
        var snippet = app.Library.CreateManualSnippet("signature", "sig", "", "__global__", "__global__", PinScope.GlobalPinned);

        // The clip captured from Notepad.exe is found under notepad.exe, so app keys match without
        // regard to case.
        Assert.Equal(new[] { "hello world" }, Texts(app.Library.QueryItems(ViewScopeMode.CurrentApp, "notepad.exe")));
        Assert.Equal(new[] { "signature" }, Texts(app.Library.QueryItems(ViewScopeMode.GlobalSnippets, "notepad.exe")));
        // All history ignores the app key, so it counts the three captures plus the snippet.
        Assert.Equal(4, app.Library.QueryItems(ViewScopeMode.AllHistory, "notepad.exe").Count);
        // The keyword search ignores case.
        Assert.Equal(new[] { "hello world" }, Texts(app.Library.QueryItems(ViewScopeMode.AllHistory, "", "WORLD")));
        // Text covers code; Other covers rich text and custom.
        Assert.Equal(3, app.Library.QueryItems(ViewScopeMode.AllHistory, "", null, ClipContentType.Text).Count);
        Assert.Equal(new[] { "{\\rtf1 rich}" }, Texts(app.Library.QueryItems(ViewScopeMode.AllHistory, "", null, ClipContentType.Custom)));
        Assert.Equal(PinScope.GlobalPinned, app.Library.GetItemById(snippet)!.PinScope);
    }

    [Fact]
    public void RecaptureRefreshesTheExistingRow()
    {
        using var app = new CoreServices();
        var first = app.Capture("same", "a.exe");
        // The same text from the same app, with the key in a different case, returns the first
        // row's id and adds no new row.
        Assert.Equal(first, app.Capture("same", "A.EXE"));
        Assert.Single(app.Library.QueryItems(ViewScopeMode.AllHistory, ""));
        // An item with no content and no formats is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => app.Library.SaveCapturedItem(new ClipItem(), new List<ClipFormatData>()));
    }

    [Fact]
    public void PinAndFavouriteSurviveClearingHistory()
    {
        using var app = new CoreServices();
        var pinned = app.Capture("pinned", "a.exe");
        var favourite = app.Capture("favourite", "a.exe");
        app.Capture("plain", "a.exe");
        app.Library.SetPinScope(pinned, PinScope.AppPinned);
        app.Library.SetFavorite(favourite, true);

        // Only the plain clip is removed; the pinned clip and the favourite clip are both kept.
        Assert.Equal(1, app.Library.ClearUnpinnedHistory());
        Assert.Equal(new[] { "pinned", "favourite" }, Texts(app.Library.QueryItems(ViewScopeMode.CurrentApp, "a.exe")));
        Assert.Equal(new[] { "favourite" }, Texts(app.Library.QueryItems(ViewScopeMode.AllHistory, "", favoritesOnly: true)));
        var (total, pinnedCount, bytes) = app.Library.GetStats();
        // The favourite isn't counted as pinned, so two items are left and one of them is pinned.
        Assert.Equal((2L, 1L), (total, pinnedCount));
        Assert.True(bytes > 0);
    }

    [Fact]
    public void OrderFromReorderAndMovesSurvivesReopening()
    {
        using var app = new CoreServices();
        var a = app.Capture("a", "x.exe");
        var b = app.Capture("b", "x.exe");
        var c = app.Capture("c", "x.exe");
        var d = app.Capture("d", "x.exe");
        app.Library.ReorderItems(new[] { b, a, c, d });
        // After the reorder gives b, a, c, d, moving d to the top gives d, b, a, c, and moving b
        // to the bottom then gives d, a, c, b.
        app.Library.MoveItemToTop(d);
        app.Library.MoveItemToBottom(b);
        // Reopening closes the database and opens it again, so the order checked next comes from
        // what was stored.
        app.Reopen();
        Assert.Equal(new[] { "d", "a", "c", "b" }, Texts(app.Library.QueryItems(ViewScopeMode.CurrentApp, "x.exe")));
    }

    [Fact]
    public void ClipsCapturedWhenEveryClipWasMovedToTheTopKeepTheirOrderAfterReopening()
    {
        using var app = new CoreServices();
        app.Library.MoveItemToTop(app.Capture("a", "x.exe"));
        app.Capture("b", "x.exe");
        app.Capture("c", "x.exe");
        // Moving the only clip to the top before any others exist must not leave later captures in
        // an order that changes once the database is reloaded.
        var before = Texts(app.Library.QueryItems(ViewScopeMode.CurrentApp, "x.exe"));
        app.Reopen();
        Assert.Equal(before, Texts(app.Library.QueryItems(ViewScopeMode.CurrentApp, "x.exe")));
    }

    [Fact]
    public void ManualSnippetIsCreatedEditedAndDeleted()
    {
        using var app = new CoreServices();
        var id = app.Library.CreateManualSnippet("draft", "Title", "note", "a.exe", "a.exe", PinScope.AppPinned);
        app.Library.UpdateItem(id, "New title", "", "final text");
        var item = app.Library.GetItemById(id)!;
        // An empty note is stored as null, and the new plain text replaces the old text.
        Assert.Equal(("New title", null, "final text"), (item.Title, item.Note, item.PlainText));
        // The item's only format holds the edited text as Unicode clipboard bytes, so the stored
        // formats follow the edit too.
        Assert.Equal("final text", ClipContentHelper.DecodeUnicodeClipboardBytes(app.Library.GetFormatsForItem(id).Single().RawData));

        // A second edit still takes: the edited item stayed a text item.
        app.Library.UpdateItem(id, "New title", "", "final text 2");
        Assert.Equal("final text 2", app.Library.GetItemById(id)!.PlainText);

        app.Library.DeleteItem(id);
        Assert.Null(app.Library.GetItemById(id));
        // Deleting an item also deletes its stored formats.
        Assert.Empty(app.Library.GetFormatsForItem(id));
        app.Library.UpdateItem(id, "ghost", "ghost"); // an unknown id is a no-op
        // Once the item is gone, replacing its content reports false.
        Assert.False(app.Library.ReplaceItemContent(id, new ClipItem(), app.Library.GetFormatsForItem(id)));
    }

    [Fact]
    public void BackupMergesAndReplaces()
    {
        using var app = new CoreServices();
        app.Capture("kept", "a.exe");
        app.Settings.Update(s => s.MaxHistoryPerApp = 42);
        var backup = Path.Combine(app.Folder, "backup.db");
        app.Library.ExportSingleFileBackup(backup);
        // Exporting onto the live database file is refused.
        Assert.Throws<InvalidOperationException>(() => app.Library.ExportSingleFileBackup(app.DbPath));

        app.Capture("later", "a.exe");
        app.Settings.Update(s => s.MaxHistoryPerApp = 7);
        // A merging import skips clips that are already present, so nothing is added while kept is
        // still in the library.
        Assert.Equal(0, app.Library.ImportBackup(backup, merge: true));

        app.Library.ClearUnpinnedHistory();
        // Once kept has been cleared, the merge brings it back.
        Assert.Equal(1, app.Library.ImportBackup(backup, merge: true));

        app.Capture("after", "a.exe");
        // A replacing import drops later and after and leaves only the backup's clip.
        Assert.Equal(1, app.Library.ImportBackup(backup, merge: false));
        Assert.Equal(new[] { "kept" }, Texts(app.Library.QueryItems(ViewScopeMode.AllHistory, "")));
        // A replacing import brings the backup's own settings.
        Assert.Equal(42, app.Settings.Current.MaxHistoryPerApp);
    }

    [Fact]
    public void ImportRefusesMissingAndForeignFiles()
    {
        using var app = new CoreServices();
        var corrupt = Path.Combine(app.Folder, "corrupt.db");
        File.WriteAllText(corrupt, "not a database");
        // A file that isn't a SQLite database makes the import throw; the test doesn't fix the
        // exception type.
        Assert.ThrowsAny<Exception>(() => app.Library.ImportBackup(corrupt, merge: false));
        Assert.Throws<FileNotFoundException>(() => app.Library.ImportBackup(Path.Combine(app.Folder, "none.db"), true));
        // The failed imports left the library empty and still usable, so one capture gives one
        // row.
        app.Capture("still here", "a.exe");
        Assert.Single(app.Library.QueryItems(ViewScopeMode.AllHistory, ""));
    }

    [Fact]
    public void GroupMappingResolvesTheProfileOfAnApp()
    {
        using var app = new CoreServices();
        app.Library.UpsertApp(new AppProfile { AppKey = "Code.exe", DisplayName = "Code", ProfileKey = "code.exe" });
        app.Capture("from code", "code.exe");
        // The mapping's app key matches without regard to case, and the group name is trimmed and
        // lowercased to dev.
        app.Library.ApplyAppGroupMappings(new Dictionary<string, string> { ["Code.exe"] = " Dev " });

        Assert.Equal("dev", app.Settings.Current.ResolveProfileKey("CODE.EXE"));
        // A re-seen app keeps its mapped profile.
        app.Library.UpsertApp(new AppProfile { AppKey = "code.exe", DisplayName = "Code 2", ProfileKey = "code.exe" });
        var apps = app.Library.GetAllApps();
        // The global entry is listed first.
        Assert.Equal("__global__", apps[0].AppKey);
        Assert.Equal(("Code 2", "dev"), (apps[1].DisplayName, apps[1].ProfileKey));
        // The clip captured before the mapping was applied is found under the dev profile.
        Assert.Equal(new[] { "from code" }, Texts(app.Library.QueryItems(ViewScopeMode.CurrentApp, "dev")));
    }
}
