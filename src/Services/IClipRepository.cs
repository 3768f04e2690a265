using System.Collections.Generic;
using CynoTra.Models;

namespace CynoTra.Services;

/// <summary>
/// The clip store: apps, clip items with their clipboard formats, and the settings row.
/// </summary>
public interface IClipRepository
{
    string DatabasePath { get; }
    List<AppProfile> GetAllApps();
    void UpsertApp(AppProfile app);
    List<ClipItem> QueryItems(ViewScopeMode mode, string? activeProfileKey, string? searchKeyword = null, ClipContentType? typeFilter = null, int limit = 250, bool favoritesOnly = false);
    ClipItem? GetItemById(long id);
    List<ClipFormatData> GetFormatsForItem(long itemId);
    long SaveCapturedItem(ClipItem item, IReadOnlyList<ClipFormatData> formats, int maxHistoryPerApp = 150, int maxGlobalHistory = 1500);
    long CreateManualSnippet(string text, string title, string note, string appKey, string profileKey, PinScope pinScope);
    void UpdateItem(long id, string? title, string? note, string? newPlainText = null, PinScope? newPinScope = null, string? newProfileKey = null);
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
    void SetAppProfileMapping(string appKey, string newProfileKey);
    (long totalItems, long pinnedItems, long dbFileBytes) GetStats();
    void ExportSingleFileBackup(string destinationPath);
    int ImportBackup(string sourcePath, bool merge);
    AppSettings LoadSettings();
    void SaveSettings(AppSettings settings);
}
