using System;
using System.Collections.Generic;
using CynoTra.Models;

namespace CynoTra.Services;

/// <summary>
/// The clip library as the app uses it; LibraryChanged follows every change.
/// </summary>
public interface IClipLibraryService
{
    string DatabasePath { get; }
    event EventHandler? LibraryChanged;
    List<AppProfile> GetAllApps();
    void UpsertApp(AppProfile app);
    List<ClipItem> QueryItems(ViewScopeMode mode, string activeProfileKey, string? searchKeyword = null, ClipContentType? typeFilter = null, int limit = 250, bool favoritesOnly = false);
    ClipItem? GetItemById(long id);
    List<ClipFormatData> GetFormatsForItem(long itemId);
    long SaveCapturedItem(ClipItem item, IReadOnlyList<ClipFormatData> formats);
    long CreateManualSnippet(string text, string title, string note, string appKey, string profileKey, PinScope pinScope);
    void UpdateItem(long id, string title, string note, string? newPlainText = null, PinScope? newPinScope = null, string? newProfileKey = null);
    bool ReplaceItemContent(long id, ClipItem newContent, IReadOnlyList<ClipFormatData> formats);
    void SetPinScope(long id, PinScope scope);
    void SetFavorite(long id, bool isFavorite);
    void ReorderItems(IReadOnlyList<long> orderedItemIds);
    void MoveItemToTop(long id);
    void MoveItemToBottom(long id);
    long DuplicateItemToProfile(long sourceItemId, string targetAppKey, string targetProfileKey, PinScope pinScope);
    void IncrementUseCount(long id);
    void DeleteItem(long id);
    int ClearUnpinnedHistory(string? profileKey = null);
    void ApplyAppGroupMappings(IReadOnlyDictionary<string, string> mappings);
    (long totalItems, long pinnedItems, long dbFileBytes) GetStats();
    void ExportSingleFileBackup(string destinationPath);
    int ImportBackup(string sourcePath, bool merge);
}
