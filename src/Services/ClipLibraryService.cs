/*
 * Passes clip and app operations straight to the repository and raises LibraryChanged after each
 * call that changes stored data, so listeners can refresh without polling. Reads, backup export
 * and use-count increments raise no event, clearing raises it only when something was removed, and
 * content replacement only when the repository reports success. The event fires synchronously
 * after the repository call returns, so an exception from the repository means no event is raised.
 * The settings store supplies history limits at save time and receives normalized app group
 * mappings.
 */
using System.Collections.Generic;
using CynoTra.Models;

namespace CynoTra.Services
{
    public sealed class ClipLibraryService : IClipLibraryService
    {
        private readonly IClipRepository _repository;
        private readonly IAppSettingsStore _settingsStore;

        public string DatabasePath => _repository.DatabasePath;
        public event System.EventHandler? LibraryChanged;

        public ClipLibraryService(IClipRepository repository, IAppSettingsStore settingsStore){
            _repository = repository;
            _settingsStore = settingsStore;
        }

        public List<AppProfile> GetAllApps() => _repository.GetAllApps();

        public void UpsertApp(AppProfile app) => _repository.UpsertApp(app);

        public List<ClipItem> QueryItems(ViewScopeMode mode, string activeProfileKey, string? searchKeyword = null, ClipContentType? typeFilter = null, int limit = 250, bool favoritesOnly = false)
            => _repository.QueryItems(mode, activeProfileKey, searchKeyword, typeFilter, limit, favoritesOnly);

        public ClipItem? GetItemById(long id) => _repository.GetItemById(id);

        public List<ClipFormatData> GetFormatsForItem(long itemId) => _repository.GetFormatsForItem(itemId);

        /// <summary>
        /// The limits are read from the current settings on every save, so a changed limit applies
        /// to the next capture.
        /// </summary>
        public long SaveCapturedItem(ClipItem item, IReadOnlyList<ClipFormatData> formats){
            var settings = _settingsStore.Current;
            var id = _repository.SaveCapturedItem(item, formats, settings.MaxHistoryPerApp, settings.MaxGlobalHistory);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
            return id;
        }

        public long CreateManualSnippet(string text, string title, string note, string appKey, string profileKey, PinScope pinScope){
            var id = _repository.CreateManualSnippet(text, title, note, appKey, profileKey, pinScope);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
            return id;
        }

        public void UpdateItem(long id, string title, string note, string? newPlainText = null, PinScope? newPinScope = null, string? newProfileKey = null){
            _repository.UpdateItem(id, title, note, newPlainText, newPinScope, newProfileKey);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// A false result from the repository is passed back without notifying listeners.
        /// </summary>
        public bool ReplaceItemContent(long id, ClipItem newContent, IReadOnlyList<ClipFormatData> formats){
            if (!_repository.ReplaceItemContent(id, newContent, formats)) return false;
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
            return true;
        }

        public void SetPinScope(long id, PinScope scope){
            _repository.SetPinScope(id, scope);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public void SetFavorite(long id, bool isFavorite){
            _repository.SetFavorite(id, isFavorite);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public void ReorderItems(IReadOnlyList<long> orderedItemIds){
            _repository.ReorderItems(orderedItemIds);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public void MoveItemToTop(long id){
            _repository.MoveItemToTop(id);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public void MoveItemToBottom(long id){
            _repository.MoveItemToBottom(id);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public long DuplicateItemToProfile(long sourceItemId, string targetAppKey, string targetProfileKey, PinScope pinScope){
            var id = _repository.DuplicateItemToProfile(sourceItemId, targetAppKey, targetProfileKey, pinScope);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
            return id;
        }

        /// <summary>
        /// Use counts change without raising LibraryChanged, so listeners do not refresh when an
        /// item is used.
        /// </summary>
        public void IncrementUseCount(long id) => _repository.IncrementUseCount(id);

        public void DeleteItem(long id){
            _repository.DeleteItem(id);
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// The event is skipped when nothing was removed, so an empty clear causes no refresh.
        /// </summary>
        public int ClearUnpinnedHistory(string? profileKey = null){
            var removed = _repository.ClearUnpinnedHistory(profileKey);
            if (removed > 0) LibraryChanged?.Invoke(this, System.EventArgs.Empty);
            return removed;
        }

        /// <summary>
        /// Each mapping goes unchanged to the repository, then the settings map is rebuilt from
        /// scratch with trimmed lower-case keys and groups. A blank group, or one equal to its app,
        /// is left out, so { "Code.exe": " Editors " } stores "code.exe" mapped to "editors" while
        /// { "notepad": "" } stores nothing; two keys that normalize alike keep the last value.
        /// </summary>
        public void ApplyAppGroupMappings(IReadOnlyDictionary<string, string> mappings){
            foreach (var (appKey, groupKey) in mappings) _repository.SetAppProfileMapping(appKey, groupKey);
            _settingsStore.Update(s => {
                s.AppGroupMappings.Clear();
                foreach (var (appKey, groupKey) in mappings){
                    var normalizedApp = appKey.Trim().ToLowerInvariant();
                    var normalizedGroup = string.IsNullOrWhiteSpace(groupKey) ? normalizedApp : groupKey.Trim().ToLowerInvariant();
                    if (!string.Equals(normalizedGroup, normalizedApp, System.StringComparison.OrdinalIgnoreCase))
                        s.AppGroupMappings[normalizedApp] = normalizedGroup;
                }
            });
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public (long totalItems, long pinnedItems, long dbFileBytes) GetStats() => _repository.GetStats();

        public void ExportSingleFileBackup(string destinationPath) => _repository.ExportSingleFileBackup(destinationPath);

        /// <summary>
        /// Settings are reloaded only when merge is false, and the event is raised even when
        /// nothing was imported.
        /// </summary>
        public int ImportBackup(string sourcePath, bool merge){
            var imported = _repository.ImportBackup(sourcePath, merge);
            if (!merge) _settingsStore.Reload();
            LibraryChanged?.Invoke(this, System.EventArgs.Empty);
            return imported;
        }
    }
}
