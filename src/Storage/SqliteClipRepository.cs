/*
 * Keeps clipboard history in one SQLite file with four tables. apps holds source programs and
 * their profile keys. clip_items has one row per captured or hand-written entry. clip_formats
 * holds the raw bytes of each clipboard format and is removed with its item through ON DELETE
 * CASCADE. settings holds one JSON row. Public methods do their database work under _lock on one
 * long-lived connection from GetConnection, and multi-step writes run in a transaction on it. The
 * tables exist only after Initialize has run. Captures are deduplicated by profile key plus
 * content hash and trimmed to per-profile and global limits, and lists come back in manual
 * sort_order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using CynoTra.Models;
using CynoTra.Services;

namespace CynoTra.Storage;

/// <summary>
/// Disposing does more than close the connection: it checkpoints the database and releases the file
/// (see CheckpointToSingleFile).
/// </summary>
public sealed class SqliteClipRepository : IClipRepository, IDisposable
{
    /// <summary>
    /// Absolute path fixed at construction; used for the file-size stat, the export self-check and
    /// the file copy in a replacing import.
    /// </summary>
    private readonly string _dbPath;
    public string DatabasePath => _dbPath;
    /// <summary>
    /// Built once in the constructor; ReadWriteCreate creates the file if it is absent, and Shared
    /// cache lets connections to the same file within the process share one page cache.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Guards _persistentConn and serializes every statement run on it, because one
    /// SqliteConnection is shared by all callers.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Opened lazily by GetConnection and reopened there if found closed; set to null by
    /// ClosePersistentConnection.
    /// </summary>
    private SqliteConnection? _persistentConn;
    /// <summary>
    /// Lets Dispose run its checkpoint only once.
    /// </summary>
    private bool _disposed;

    public SqliteClipRepository(string dbPath)
    {
        // A full path here lets ExportSingleFileBackup compare a destination against the database
        // path as a plain string, even when dbPath was given relative.
        _dbPath = Path.GetFullPath(dbPath);
        var directory = Path.GetDirectoryName(_dbPath);
        // A bare file name gives an empty directory and nothing is created; CreateDirectory does
        // nothing when the folder already exists.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        _connectionString = builder.ToString();
    }

    public void Initialize()
    {
        // All statements here can be repeated without effect: IF NOT EXISTS, INSERT OR IGNORE and
        // the column checks. ImportBackup relies on this when it calls Initialize again after
        // replacing the file.
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // CREATE TABLE IF NOT EXISTS leaves an existing older table untouched. The is_favorite
            // and sort_order columns are therefore added afterwards by separate checks, and their
            // indexes are left out of this script, where an index on a missing column would fail.
            // journal_mode DELETE keeps committed data in the main file rather than in a -wal side
            // file.
            command.CommandText = 
            @"PRAGMA journal_mode = DELETE;
              PRAGMA synchronous = NORMAL;
              PRAGMA foreign_keys = ON;

              CREATE TABLE IF NOT EXISTS apps (
                  app_key      TEXT PRIMARY KEY,
                  display_name TEXT NOT NULL,
                  exe_path     TEXT,
                  icon_png     BLOB,
                  profile_key  TEXT NOT NULL,
                  last_seen_at INTEGER NOT NULL
              );

              CREATE TABLE IF NOT EXISTS clip_items (
                  id            INTEGER PRIMARY KEY AUTOINCREMENT,
                  app_key       TEXT NOT NULL,
                  profile_key   TEXT NOT NULL,
                  content_type  INTEGER NOT NULL,
                  title         TEXT,
                  note          TEXT,
                  preview_text  TEXT NOT NULL,
                  plain_text    TEXT,
                  thumbnail_png BLOB,
                  meta_json     TEXT,
                  content_hash  TEXT NOT NULL,
                  pin_scope     INTEGER NOT NULL DEFAULT 0,
                  pin_order     INTEGER NOT NULL DEFAULT 0,
                  total_bytes   INTEGER NOT NULL DEFAULT 0,
                  created_at    INTEGER NOT NULL,
                  updated_at    INTEGER NOT NULL,
                  use_count     INTEGER NOT NULL DEFAULT 0,
                  is_favorite   INTEGER NOT NULL DEFAULT 0,
                  sort_order    INTEGER NOT NULL DEFAULT 0
              );

              CREATE TABLE IF NOT EXISTS clip_formats (
                  id          INTEGER PRIMARY KEY AUTOINCREMENT,
                  item_id     INTEGER NOT NULL REFERENCES clip_items(id) ON DELETE CASCADE,
                  format_id   INTEGER NOT NULL,
                  format_name TEXT NOT NULL,
                  is_custom   INTEGER NOT NULL DEFAULT 0,
                  raw_data    BLOB NOT NULL
              );

              CREATE TABLE IF NOT EXISTS settings (
                  key   TEXT PRIMARY KEY,
                  value TEXT NOT NULL
              );

              CREATE INDEX IF NOT EXISTS idx_items_profile_updated
                  ON clip_items(profile_key, pin_scope DESC, updated_at DESC);
              CREATE INDEX IF NOT EXISTS idx_items_hash
                  ON clip_items(profile_key, content_hash);
              CREATE INDEX IF NOT EXISTS idx_items_pin
                  ON clip_items(pin_scope, updated_at DESC);
              CREATE INDEX IF NOT EXISTS idx_formats_item
                  ON clip_formats(item_id);";
            command.ExecuteNonQuery();

            // Columns are added before the global app row is inserted. EnsureGlobalAppExists
            // guarantees the '__global__' app that GetAllApps lists first and that QueryItems
            // falls back to when no profile is active.
            EnsureFavoriteColumnExists(conn);
            EnsureSortOrderColumnExists(conn);
            EnsureGlobalAppExists(conn);
        }
    }

    /// <summary>
    /// Adds sort_order to older tables, then places every row whose sort_order is still 0 after the
    /// current highest order, 1000 apart, in created_at order. Example: existing orders top out at
    /// 5000 and two rows hold 0, so they become 6000 and 7000. Right after the column is added
    /// every row is 0, so MAX over non-zero rows is NULL, COALESCE gives 0, and rows get 1000, 2000
    /// and so on.
    /// </summary>
    private static void EnsureSortOrderColumnExists(SqliteConnection conn)
    {
        if (!TableHasColumn(conn, "clip_items", "sort_order"))
        {
            using (var alter = conn.CreateCommand())
            {
                alter.CommandText = "ALTER TABLE clip_items ADD COLUMN sort_order INTEGER NOT NULL DEFAULT 0;";
                alter.ExecuteNonQuery();
            }
        }

        // Created here rather than in Initialize's script because the column may only exist after
        // the ALTER above.
        using (var idx = conn.CreateCommand())
        {
            idx.CommandText = "CREATE INDEX IF NOT EXISTS idx_items_sort_order ON clip_items(sort_order ASC, id ASC);";
            idx.ExecuteNonQuery();
        }

var legacyIds = new List<long>();
        long maxOrder = 0;
        using (var maxCmd = conn.CreateCommand())
        {
            // Rows holding 0 are left out so they do not count as placed. The result can be
            // negative after MoveItemToTop, and Math.Max below clamps it to 0 before numbering
            // starts.
            maxCmd.CommandText = "SELECT COALESCE(MAX(sort_order), 0) FROM clip_items WHERE sort_order != 0;";
            var scalar = maxCmd.ExecuteScalar();
            if (scalar is long m)
                maxOrder = m;
        }

        using (var select = conn.CreateCommand())
        {
            // Oldest first, with id breaking ties, so unplaced rows keep their capture order in
            // the new numbering.
            select.CommandText = "SELECT id FROM clip_items WHERE sort_order = 0 ORDER BY created_at ASC, id ASC;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                legacyIds.Add(reader.GetInt64(0));
            }
        }

        if (legacyIds.Count > 0)
        {
            // All updates share one transaction, so either every unplaced row gets its value or
            // none does.
            using var tx = conn.BeginTransaction();
            using var update = conn.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE clip_items SET sort_order = $order WHERE id = $id;";
            // The parameters are created once, and only their values change per row in the loop.
            var orderParam = update.Parameters.Add("$order", SqliteType.Integer);
            var idParam = update.Parameters.Add("$id", SqliteType.Integer);

            var current = Math.Max(0, maxOrder);
            foreach (var id in legacyIds)
            {
                current += 1000;
                orderParam.Value = current;
                idParam.Value = id;
                update.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Same pattern for is_favorite: add the column if an older table lacks it, then ensure its
    /// index. Existing rows get the DEFAULT 0, so no backfill is needed.
    /// </summary>
    private static void EnsureFavoriteColumnExists(SqliteConnection conn)
    {
        if (!TableHasColumn(conn, "clip_items", "is_favorite"))
        {
            using var alter = conn.CreateCommand();
            alter.CommandText = "ALTER TABLE clip_items ADD COLUMN is_favorite INTEGER NOT NULL DEFAULT 0;";
            alter.ExecuteNonQuery();
        }

        using var idx = conn.CreateCommand();
        idx.CommandText = "CREATE INDEX IF NOT EXISTS idx_items_favorite ON clip_items(is_favorite, updated_at DESC);";
        idx.ExecuteNonQuery();
    }

    private static bool TableHasColumn(SqliteConnection conn, string tableName, string columnName)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var name = reader.GetString(1);
            if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// INSERT OR IGNORE leaves an existing '__global__' row exactly as it is, including its display
    /// name and last_seen_at. The key is also used as its own profile key.
    /// </summary>
    private static void EnsureGlobalAppExists(SqliteConnection conn)
    {
        using var command = conn.CreateCommand();
        command.CommandText =
        @"INSERT OR IGNORE INTO apps (app_key, display_name, exe_path, icon_png, profile_key, last_seen_at)
          VALUES ($key, $name, NULL, NULL, $key, $now);";
        command.Parameters.AddWithValue("$key", "__global__");
        command.Parameters.AddWithValue("$name", "全局通用");
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the cached connection while it is open; otherwise disposes any stale one and opens a
    /// fresh one. Callers already hold _lock.
    /// </summary>
    private SqliteConnection GetConnection()
    {
        if (_persistentConn is not null && _persistentConn.State == System.Data.ConnectionState.Open)
            return _persistentConn;

        _persistentConn?.Dispose();
        var conn = new SqliteConnection(_connectionString);
        conn.Open();

        // These settings belong to the connection rather than the file, so they are applied on
        // each reopen. Without foreign_keys, the ON DELETE CASCADE from clip_items to clip_formats
        // would not fire. busy_timeout waits up to 3000 ms on a locked file. A negative cache_size
        // is in KiB, here about 2 MB.
        using var pragmaCommand = conn.CreateCommand();
        pragmaCommand.CommandText =
            "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 3000; PRAGMA temp_store = MEMORY; PRAGMA cache_size = -2000;";
        pragmaCommand.ExecuteNonQuery();

        _persistentConn = conn;
        return conn;
    }

    /// <summary>
    /// Errors on close are swallowed, so callers that go on to replace or release the file can
    /// continue. The field is cleared either way, so GetConnection opens a new connection next
    /// time.
    /// </summary>
    private void ClosePersistentConnection()
    {
        if (_persistentConn is not null)
        {
            try
            {
                _persistentConn.Close();
                _persistentConn.Dispose();
            }
            catch { }
            _persistentConn = null;
        }
    }

    // --- 应用分组 CRUD ---

    public void UpsertApp(AppProfile app)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // On conflict, profile_key is not overwritten, so a mapping set by
            // SetAppProfileMapping survives later upserts. A null exe path or icon keeps the
            // stored value, while the display name and last_seen_at always take the new ones.
            command.CommandText =
            @"INSERT INTO apps (app_key, display_name, exe_path, icon_png, profile_key, last_seen_at)
              VALUES ($appKey, $displayName, $exePath, $iconPng, $profileKey, $lastSeenAt)
              ON CONFLICT(app_key) DO UPDATE SET
                  display_name = excluded.display_name,
                  exe_path = COALESCE(excluded.exe_path, apps.exe_path),
                  icon_png = COALESCE(excluded.icon_png, apps.icon_png),
                  last_seen_at = excluded.last_seen_at;";

            // Keys are stored lowercase, which is why GetApp and SetAppProfileMapping lowercase
            // their input before matching.
            command.Parameters.AddWithValue("$appKey", app.AppKey.ToLowerInvariant());
            command.Parameters.AddWithValue("$displayName", app.DisplayName);
            command.Parameters.AddWithValue("$exePath", app.ExePath ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$iconPng", app.IconPng ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$profileKey", app.ProfileKey.ToLowerInvariant());
            // A LastSeenAtUtc of 0 or less is replaced by the current time in Unix milliseconds.
            command.Parameters.AddWithValue("$lastSeenAt", app.LastSeenAtUtc > 0 ? app.LastSeenAtUtc : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            command.ExecuteNonQuery();
        }
    }

    public List<AppProfile> GetAllApps()
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // The global app sorts first; the others follow by most recent last_seen_at.
            command.CommandText =
            @"SELECT app_key, display_name, exe_path, icon_png, profile_key, last_seen_at
              FROM apps
              ORDER BY CASE WHEN app_key = '__global__' THEN 0 ELSE 1 END, last_seen_at DESC;";

            using var reader = command.ExecuteReader();
            var list = new List<AppProfile>();
            while (reader.Read())
            {
                list.Add(new AppProfile
                {
                    AppKey = reader.GetString(0),
                    DisplayName = reader.GetString(1),
                    ExePath = reader.IsDBNull(2) ? null : reader.GetString(2),
                    IconPng = reader.IsDBNull(3) ? null : (byte[])reader[3],
                    ProfileKey = reader.GetString(4),
                    LastSeenAtUtc = reader.GetInt64(5)
                });
            }
            return list;
        }
    }

    public AppProfile? GetApp(string appKey)
    {
        // Returns null when no row matches; the key is lowercased to match how UpsertApp stores
        // it.
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            command.CommandText =
            @"SELECT app_key, display_name, exe_path, icon_png, profile_key, last_seen_at
              FROM apps WHERE app_key = $appKey;";
            command.Parameters.AddWithValue("$appKey", appKey.ToLowerInvariant());

            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            return new AppProfile
            {
                AppKey = reader.GetString(0),
                DisplayName = reader.GetString(1),
                ExePath = reader.IsDBNull(2) ? null : reader.GetString(2),
                IconPng = reader.IsDBNull(3) ? null : (byte[])reader[3],
                ProfileKey = reader.GetString(4),
                LastSeenAtUtc = reader.GetInt64(5)
            };
        }
    }

    /// <summary>
    /// Moves an app to another profile. Keys are trimmed and lowercased, and a blank new profile
    /// key maps the app back to a profile named after itself. The app row and its items change in
    /// one transaction, so the two tables agree. Items with pin_scope 2 keep their current profile
    /// key. Example: mapping ' Foo.exe' to ' Work ' sets profile 'work' on app 'foo.exe' and on its
    /// items whose pin_scope is not 2. An unknown app key changes no rows and still commits.
    /// </summary>
    public void SetAppProfileMapping(string appKey, string newProfileKey)
    {
        var normalizedAppKey = appKey.Trim().ToLowerInvariant();
        var normalizedProfileKey = string.IsNullOrWhiteSpace(newProfileKey)
            ? normalizedAppKey
            : newProfileKey.Trim().ToLowerInvariant();

        lock (_lock)
        {
            var conn = GetConnection();
            using var transaction = conn.BeginTransaction();

            using (var upd = conn.CreateCommand())
            {
                upd.Transaction = transaction;
                upd.CommandText = "UPDATE apps SET profile_key = $profileKey WHERE app_key = $appKey;";
                upd.Parameters.AddWithValue("$profileKey", normalizedProfileKey);
                upd.Parameters.AddWithValue("$appKey", normalizedAppKey);
                upd.ExecuteNonQuery();
            }

            using (var updItems = conn.CreateCommand())
            {
                updItems.Transaction = transaction;
                updItems.CommandText = "UPDATE clip_items SET profile_key = $profileKey WHERE app_key = $appKey AND pin_scope != 2;";
                updItems.Parameters.AddWithValue("$profileKey", normalizedProfileKey);
                updItems.Parameters.AddWithValue("$appKey", normalizedAppKey);
                updItems.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    // --- 历史记录保存与去重 ---

    public long SaveCapturedItem(ClipItem item, IReadOnlyList<ClipFormatData> formats, int maxHistoryPerApp = 150, int maxGlobalHistory = 1500)
    {
        // An empty format list throws before anything is written.
        if (formats.Count == 0)
        {
            throw new ArgumentException("At least one clipboard format must be provided.", nameof(formats));
        }

        // Mutates the caller's item. An UpdatedAtUtc of 0 or less becomes now, CreatedAtUtc
        // defaults to that same value, both keys are lowercased, and Id is set at the end.
        var now = item.UpdatedAtUtc > 0 ? item.UpdatedAtUtc : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        item.UpdatedAtUtc = now;
        if (item.CreatedAtUtc <= 0)
        {
            item.CreatedAtUtc = now;
        }

        item.AppKey = item.AppKey.ToLowerInvariant();
        item.ProfileKey = item.ProfileKey.ToLowerInvariant();

        lock (_lock)
        {
            var conn = GetConnection();
            using var transaction = conn.BeginTransaction();

            // Dedup lookup: the same content hash within the same profile counts as the same clip.
            // With several matches, the highest pin_scope wins, then the most recently updated
            // row.
            long? existingId = null;
            using (var findCmd = conn.CreateCommand())
            {
                findCmd.Transaction = transaction;
                findCmd.CommandText =
                @"SELECT id FROM clip_items
                  WHERE profile_key = $profileKey AND content_hash = $hash
                  ORDER BY pin_scope DESC, updated_at DESC
                  LIMIT 1;";
                findCmd.Parameters.AddWithValue("$profileKey", item.ProfileKey);
                findCmd.Parameters.AddWithValue("$hash", item.ContentHash);

                var scalar = findCmd.ExecuteScalar();
                // ExecuteScalar returns null when nothing matches, so existingId stays null and a
                // new row is inserted.
                if (scalar is long id)
                {
                    existingId = id;
                }
            }

            long resultId;
            if (existingId.HasValue)
            {
                resultId = existingId.Value;
                using var updCmd = conn.CreateCommand();
                updCmd.Transaction = transaction;
                // The existing row is refreshed rather than duplicated. updated_at, preview and
                // total_bytes take the new values; plain text, thumbnail and metadata change only
                // when the new ones are non-null. Title, note, pin scope, favorite flag, content
                // type, created_at and sort_order stay as stored.
                updCmd.CommandText =
                @"UPDATE clip_items
                  SET updated_at = $now,
                      preview_text = $preview,
                      plain_text = COALESCE($plainText, plain_text),
                      thumbnail_png = COALESCE($thumb, thumbnail_png),
                      meta_json = COALESCE($meta, meta_json),
                      total_bytes = $totalBytes
                  WHERE id = $id;";
                updCmd.Parameters.AddWithValue("$now", now);
                updCmd.Parameters.AddWithValue("$preview", item.PreviewText);
                updCmd.Parameters.AddWithValue("$plainText", item.PlainText ?? (object)DBNull.Value);
                updCmd.Parameters.AddWithValue("$thumb", item.ThumbnailPng ?? (object)DBNull.Value);
                updCmd.Parameters.AddWithValue("$meta", item.MetaJson ?? (object)DBNull.Value);
                updCmd.Parameters.AddWithValue("$totalBytes", item.TotalBytes);
                updCmd.Parameters.AddWithValue("$id", resultId);
                updCmd.ExecuteNonQuery();

                // Old formats are deleted before the new set is inserted, so the item does not end
                // up holding both.
                using var delCmd = conn.CreateCommand();
                delCmd.Transaction = transaction;
                delCmd.CommandText = "DELETE FROM clip_formats WHERE item_id = $id;";
                delCmd.Parameters.AddWithValue("$id", resultId);
                delCmd.ExecuteNonQuery();

                InsertFormats(conn, transaction, resultId, formats);
            }
            else
            {
                // A new row gets a sort_order after all others when item.SortOrder is 0 or less.
                resultId = InsertItemWithFormats(conn, transaction, item, formats);
            }

            // Trimming runs in the same transaction, after the save. When the item's timestamp is
            // the current time, it ranks newest and is not among the rows cut.
            EnforceHistoryLimits(conn, transaction, item.ProfileKey, maxHistoryPerApp, maxGlobalHistory);
            transaction.Commit();

            item.Id = resultId;
            return resultId;
        }
    }

    public long CreateManualSnippet(string text, string title, string note, string appKey, string profileKey, PinScope pinScope)
    {
        // ClipContentHelper builds the item and its formats from the text. Unlike
        // SaveCapturedItem, there is no hash lookup and no history trimming here, so the same text
        // added twice becomes two rows.
        var item = ClipContentHelper.BuildManualTextItem(text, title, note, appKey, profileKey, pinScope, out var formats);
        lock (_lock)
        {
            var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            var resultId = InsertItemWithFormats(conn, transaction, item, formats);
            transaction.Commit();
            return resultId;
        }
    }

    /// <summary>
    /// Shared by capture, manual snippets and merge import; runs inside the caller's transaction. A
    /// SortOrder of 0 or less is replaced, on the item itself, by 1000 past the current maximum: a
    /// max of 7000 gives 8000, and an empty table gives 1000. The INSERT and SELECT
    /// last_insert_rowid() run as one command, so ExecuteScalar returns the new id, which the
    /// format rows then reference.
    /// </summary>
    private static long InsertItemWithFormats(SqliteConnection conn, SqliteTransaction tx, ClipItem item, IReadOnlyList<ClipFormatData> formats)
    {
        if (item.SortOrder <= 0)
        {
            item.SortOrder = GetMaxSortOrder(conn, tx) + 1000;
        }

        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
        @"INSERT INTO clip_items (
              app_key, profile_key, content_type, title, note, preview_text, plain_text,
              thumbnail_png, meta_json, content_hash, pin_scope, pin_order, total_bytes,
              created_at, updated_at, use_count, is_favorite, sort_order
          )
          VALUES (
              $appKey, $profileKey, $contentType, $title, $note, $preview, $plainText,
              $thumb, $meta, $hash, $pinScope, $pinOrder, $totalBytes,
              $createdAt, $updatedAt, $useCount, $isFavorite, $sortOrder
          );
          SELECT last_insert_rowid();";

        // Keys are lowercased here as well, because merge import passes rows read from a backup
        // without lowercasing them first.
        command.Parameters.AddWithValue("$appKey", item.AppKey.ToLowerInvariant());
        command.Parameters.AddWithValue("$profileKey", item.ProfileKey.ToLowerInvariant());
        command.Parameters.AddWithValue("$contentType", (int)item.ContentType);
        command.Parameters.AddWithValue("$title", item.Title ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$note", item.Note ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$preview", item.PreviewText);
        command.Parameters.AddWithValue("$plainText", item.PlainText ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$thumb", item.ThumbnailPng ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$meta", item.MetaJson ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$hash", item.ContentHash);
        command.Parameters.AddWithValue("$pinScope", (int)item.PinScope);
        command.Parameters.AddWithValue("$pinOrder", item.PinOrder);
        command.Parameters.AddWithValue("$totalBytes", item.TotalBytes);
        command.Parameters.AddWithValue("$createdAt", item.CreatedAtUtc);
        command.Parameters.AddWithValue("$updatedAt", item.UpdatedAtUtc);
        command.Parameters.AddWithValue("$useCount", item.UseCount);
        command.Parameters.AddWithValue("$isFavorite", item.IsFavorite ? 1 : 0);
        command.Parameters.AddWithValue("$sortOrder", item.SortOrder);

        var insertedId = (long)command.ExecuteScalar()!;
        InsertFormats(conn, tx, insertedId, formats);
        return insertedId;
    }

    private static long GetMaxSortOrder(SqliteConnection conn, SqliteTransaction tx)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT COALESCE(MAX(sort_order), 0) FROM clip_items;";
        // Never below 0, so MAX + 1000 is never 0, which Initialize reads as "not yet placed".
        return command.ExecuteScalar() is long v ? Math.Max(v, 0L) : 0L;
    }

    private static long GetMinSortOrder(SqliteConnection conn, SqliteTransaction tx)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT COALESCE(MIN(sort_order), 0) FROM clip_items;";
        // Never above 0, so MIN - 1000 is never 0, which Initialize reads as "not yet placed".
        return command.ExecuteScalar() is long v ? Math.Min(v, 0L) : 0L;
    }

    /// <summary>
    /// One command is reused for every format, and only parameter values change per row. FormatId
    /// is widened to long, so uint values above int.MaxValue keep their value, and
    /// GetFormatsForItem casts them back to uint. A null format name is stored as an empty string
    /// to satisfy NOT NULL.
    /// </summary>
    private static void InsertFormats(SqliteConnection conn, SqliteTransaction tx, long itemId, IReadOnlyList<ClipFormatData> formats)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
        @"INSERT INTO clip_formats (item_id, format_id, format_name, is_custom, raw_data)
          VALUES ($itemId, $formatId, $formatName, $isCustom, $rawData);";

        var itemIdParam = command.Parameters.Add("$itemId", SqliteType.Integer);
        var formatIdParam = command.Parameters.Add("$formatId", SqliteType.Integer);
        var formatNameParam = command.Parameters.Add("$formatName", SqliteType.Text);
        var isCustomParam = command.Parameters.Add("$isCustom", SqliteType.Integer);
        var rawDataParam = command.Parameters.Add("$rawData", SqliteType.Blob);

        foreach (var f in formats)
        {
            itemIdParam.Value = itemId;
            formatIdParam.Value = (long)f.FormatId;
            formatNameParam.Value = f.FormatName ?? string.Empty;
            isCustomParam.Value = f.IsCustom ? 1 : 0;
            rawDataParam.Value = f.RawData;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Only rows with pin_scope 0 and is_favorite 0 are candidates, so pinned and favorite rows
    /// neither get deleted here nor count toward either limit. LIMIT -1 OFFSET n selects every
    /// candidate after the n newest by updated_at, and deleting them cascades to clip_formats.
    /// Example: maxPerApp 150 with 153 candidates in the profile removes the three least recently
    /// updated. The second pass applies maxGlobal across all profiles. A limit of 0 or less skips
    /// its pass, which DuplicateItemToProfile uses.
    /// </summary>
    private static void EnforceHistoryLimits(SqliteConnection conn, SqliteTransaction tx, string profileKey, int maxPerApp, int maxGlobal)
    {
        if (maxPerApp > 0)
        {
            using var command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandText =
            @"DELETE FROM clip_items
              WHERE id IN (
                  SELECT id FROM clip_items
                  WHERE profile_key = $profileKey AND pin_scope = 0 AND is_favorite = 0
                  ORDER BY updated_at DESC
                  LIMIT -1 OFFSET $limit
              );";
            command.Parameters.AddWithValue("$profileKey", profileKey);
            command.Parameters.AddWithValue("$limit", maxPerApp);
            command.ExecuteNonQuery();
        }

        if (maxGlobal > 0)
        {
            using var command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandText =
            @"DELETE FROM clip_items
              WHERE id IN (
                  SELECT id FROM clip_items
                  WHERE pin_scope = 0 AND is_favorite = 0
                  ORDER BY updated_at DESC
                  LIMIT -1 OFFSET $limit
              );";
            command.Parameters.AddWithValue("$limit", maxGlobal);
            command.ExecuteNonQuery();
        }
    }

    // --- 查询与详情 ---

    public List<ClipItem> QueryItems(
        ViewScopeMode mode,
        string? activeProfileKey,
        string? searchKeyword = null,
        ClipContentType? typeFilter = null,
        int limit = 250,
        bool favoritesOnly = false)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();

            var conditions = new List<string>();
            // favoritesOnly replaces the scope filter entirely and shows favorites from every
            // profile.
            if (favoritesOnly)
            {
                conditions.Add("is_favorite = 1");
            }
            else
            {
                switch (mode)
                {
                    case ViewScopeMode.CurrentApp:
                        // CurrentApp with no active key falls back to the '__global__' profile.
                        // GlobalSnippets shows pin_scope 2 rows from any profile. Any other mode
                        // adds no scope condition.
                        var key = string.IsNullOrWhiteSpace(activeProfileKey) ? "__global__" : activeProfileKey.ToLowerInvariant();
                        conditions.Add("profile_key = $profileKey");
                        command.Parameters.AddWithValue("$profileKey", key);
                        break;
                    case ViewScopeMode.GlobalSnippets:
                        conditions.Add("pin_scope = 2");
                        break;
                }
            }

            if (typeFilter.HasValue)
            {
                // The Text filter matches stored values 0 and 1, and the Custom filter matches 4
                // and 5. Any other type matches only its own enum value.
                if (typeFilter.Value == ClipContentType.Text)
                {
                    conditions.Add("content_type IN (0, 1)");
                }
                else if (typeFilter.Value == ClipContentType.Custom)
                {
                    conditions.Add("content_type IN (4, 5)");
                }
                else
                {
                    conditions.Add("content_type = $typeFilter");
                    command.Parameters.AddWithValue("$typeFilter", (int)typeFilter.Value);
                }
            }

            if (!string.IsNullOrWhiteSpace(searchKeyword))
            {
                // The trimmed keyword is wrapped in % for a substring match across title, text,
                // preview, note and app key; NULL columns become empty strings and so never match.
                // SQLite's LIKE ignores case only for ASCII letters, and a % or _ inside the
                // keyword keeps its wildcard meaning.
                conditions.Add("(IFNULL(title,'') LIKE $kw OR IFNULL(plain_text,'') LIKE $kw OR preview_text LIKE $kw OR IFNULL(note,'') LIKE $kw OR app_key LIKE $kw)");
                command.Parameters.AddWithValue("$kw", $"%{searchKeyword.Trim()}%");
            }

            // With no conditions the WHERE clause is omitted, and all rows up to the limit are
            // returned.
            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : string.Empty;

            // plain_text is cut to its first 700 characters for list rows; GetItemById returns the
            // full text. Rows come in manual order, sort_order ascending, with created_at and id
            // breaking ties.
            command.CommandText =
            @"SELECT id, app_key, profile_key, content_type, title, note, preview_text,
                   CASE WHEN plain_text IS NOT NULL AND LENGTH(plain_text) > 700 THEN SUBSTR(plain_text, 1, 700) ELSE plain_text END,
                   thumbnail_png, meta_json, content_hash, pin_scope, pin_order, total_bytes,
                   created_at, updated_at, use_count, is_favorite, sort_order
              FROM clip_items
              " + whereClause + @"
              ORDER BY sort_order ASC, created_at ASC, id ASC
              LIMIT $limit;";
            command.Parameters.AddWithValue("$limit", limit);

            using var reader = command.ExecuteReader();
            var list = new List<ClipItem>();
            while (reader.Read())
            {
                list.Add(ReadClipItem(reader));
            }
            return list;
        }
    }

    public ClipItem? GetItemById(long id)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // Returns null for an unknown id. The column order must match the positions
            // ReadClipItem reads.
            command.CommandText =
            @"SELECT id, app_key, profile_key, content_type, title, note, preview_text, plain_text,
                       thumbnail_png, meta_json, content_hash, pin_scope, pin_order, total_bytes,
                       created_at, updated_at, use_count, is_favorite, sort_order
              FROM clip_items
              WHERE id = $id;";
            command.Parameters.AddWithValue("$id", id);

            using var reader = command.ExecuteReader();
            return reader.Read() ? ReadClipItem(reader) : null;
        }
    }

    public List<ClipFormatData> GetFormatsForItem(long itemId)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // Formats come back in insertion order (id ascending), the same order in which they
            // were passed to InsertFormats.
            command.CommandText =
            @"SELECT id, item_id, format_id, format_name, is_custom, raw_data
              FROM clip_formats
              WHERE item_id = $itemId
              ORDER BY id ASC;";
            command.Parameters.AddWithValue("$itemId", itemId);

            using var reader = command.ExecuteReader();
            var list = new List<ClipFormatData>();
            while (reader.Read())
            {
                list.Add(new ClipFormatData
                {
                    Id = reader.GetInt64(0),
                    ItemId = reader.GetInt64(1),
                    FormatId = (uint)reader.GetInt64(2),
                    FormatName = reader.GetString(3),
                    IsCustom = reader.GetInt32(4) != 0,
                    RawData = (byte[])reader[5]
                });
            }
            return list;
        }
    }

    public void UpdateItem(long id, string? title, string? note, string? newPlainText = null, PinScope? newPinScope = null, string? newProfileKey = null)
    {
        // Edits an item in one transaction. An unknown id returns without writing, and the
        // uncommitted transaction rolls back when it is disposed. A null pin scope or blank
        // profile key keeps the stored value. A blank title or note is stored as NULL; otherwise
        // it is trimmed.
        lock (_lock)
        {
            var conn = GetConnection();
            using var transaction = conn.BeginTransaction();

            var existing = GetItemByIdInTx(conn, transaction, id);
            if (existing is null) return;

            var scope = newPinScope ?? existing.PinScope;
            var profileKey = string.IsNullOrWhiteSpace(newProfileKey) ? existing.ProfileKey : newProfileKey.Trim().ToLowerInvariant();
            var plainText = existing.PlainText;
            var previewText = existing.PreviewText;
            var contentHash = existing.ContentHash;
            var contentType = existing.ContentType;
            var totalBytes = existing.TotalBytes;
            var metaJson = existing.MetaJson;

            // New text is applied only to Text or Code items, and only when it differs ordinally
            // from the stored text. Preview, hash, type, size and metadata are then rebuilt from
            // it, and the stored formats are replaced by the payload's. For other types, or
            // unchanged text, newPlainText is ignored.
            if (newPlainText is not null && (existing.ContentType == ClipContentType.Text || existing.ContentType == ClipContentType.Code) && !string.Equals(newPlainText, existing.PlainText, StringComparison.Ordinal))
            {
                var payload = ClipContentHelper.BuildTextPayload(newPlainText);
                plainText = newPlainText;
                previewText = payload.PreviewText;
                contentHash = payload.ContentHash;
                contentType = payload.ContentType;
                totalBytes = payload.TotalBytes;
                metaJson = payload.MetaJson;

                using var deleteFmtCmd = conn.CreateCommand();
                deleteFmtCmd.Transaction = transaction;
                deleteFmtCmd.CommandText = "DELETE FROM clip_formats WHERE item_id = $id;";
                deleteFmtCmd.Parameters.AddWithValue("$id", id);
                deleteFmtCmd.ExecuteNonQuery();

                InsertFormats(conn, transaction, id, payload.Formats);
            }

            // updated_at is refreshed even when only the title or note changed, which makes the
            // item among the last to be trimmed.
            using var command = conn.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
            @"UPDATE clip_items
              SET title = $title,
                  note = $note,
                  plain_text = $plainText,
                  preview_text = $preview,
                  content_hash = $hash,
                  content_type = $contentType,
                  pin_scope = $pinScope,
                  profile_key = $profileKey,
                  total_bytes = $totalBytes,
                  meta_json = $metaJson,
                  updated_at = $now
              WHERE id = $id;";

            command.Parameters.AddWithValue("$title", string.IsNullOrWhiteSpace(title) ? DBNull.Value : title.Trim());
            command.Parameters.AddWithValue("$note", string.IsNullOrWhiteSpace(note) ? DBNull.Value : note.Trim());
            command.Parameters.AddWithValue("$plainText", plainText ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$preview", previewText);
            command.Parameters.AddWithValue("$hash", contentHash);
            command.Parameters.AddWithValue("$contentType", (int)contentType);
            command.Parameters.AddWithValue("$pinScope", (int)scope);
            command.Parameters.AddWithValue("$profileKey", profileKey);
            command.Parameters.AddWithValue("$totalBytes", totalBytes);
            command.Parameters.AddWithValue("$metaJson", metaJson ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$id", id);

            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// Swaps the stored content of an existing item while keeping its title, note, pin scope,
    /// profile, favorite flag and sort_order. Returns false without writing for an empty format
    /// list or an unknown id. Otherwise the formats are replaced and the content columns
    /// overwritten. Null values are written as NULL rather than keeping the old column, unlike
    /// SaveCapturedItem's refresh.
    /// </summary>
    public bool ReplaceItemContent(long id, ClipItem newContent, IReadOnlyList<ClipFormatData> formats)
    {
        if (formats.Count == 0)
        {
            return false;
        }

        lock (_lock)
        {
            var conn = GetConnection();
            using var transaction = conn.BeginTransaction();

            if (GetItemByIdInTx(conn, transaction, id) is null)
            {
                return false;
            }

            using (var delCmd = conn.CreateCommand())
            {
                delCmd.Transaction = transaction;
                delCmd.CommandText = "DELETE FROM clip_formats WHERE item_id = $id;";
                delCmd.Parameters.AddWithValue("$id", id);
                delCmd.ExecuteNonQuery();
            }

            InsertFormats(conn, transaction, id, formats);

            using (var updCmd = conn.CreateCommand())
            {
                updCmd.Transaction = transaction;
                updCmd.CommandText =
                @"UPDATE clip_items
                  SET content_type = $contentType,
                      preview_text = $preview,
                      plain_text = $plainText,
                      thumbnail_png = $thumb,
                      meta_json = $metaJson,
                      content_hash = $hash,
                      total_bytes = $totalBytes,
                      updated_at = $now
                  WHERE id = $id;";

                updCmd.Parameters.AddWithValue("$contentType", (int)newContent.ContentType);
                updCmd.Parameters.AddWithValue("$preview", newContent.PreviewText);
                updCmd.Parameters.AddWithValue("$plainText", newContent.PlainText ?? (object)DBNull.Value);
                updCmd.Parameters.AddWithValue("$thumb", newContent.ThumbnailPng ?? (object)DBNull.Value);
                updCmd.Parameters.AddWithValue("$metaJson", newContent.MetaJson ?? (object)DBNull.Value);
                updCmd.Parameters.AddWithValue("$hash", newContent.ContentHash);
                updCmd.Parameters.AddWithValue("$totalBytes", newContent.TotalBytes);
                updCmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                updCmd.Parameters.AddWithValue("$id", id);
                updCmd.ExecuteNonQuery();
            }

            transaction.Commit();
            return true;
        }
    }

    /// <summary>
    /// Copies an item and its formats into another app and profile with the given pin scope; the
    /// reads and the save each take the lock separately. Throws InvalidOperationException for an
    /// unknown source id. The copy goes through SaveCapturedItem with both limits at 0, so no
    /// history is trimmed. If the target profile already holds the same content hash, that row is
    /// refreshed instead, its id is returned, and its stored pin scope stays.
    /// </summary>
    public long DuplicateItemToProfile(long sourceItemId, string targetAppKey, string targetProfileKey, PinScope pinScope)
    {
        var source = GetItemById(sourceItemId) ?? throw new InvalidOperationException("Item not found.");
        var formats = GetFormatsForItem(sourceItemId);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var copy = new ClipItem
        {
            AppKey = targetAppKey.ToLowerInvariant(),
            ProfileKey = targetProfileKey.ToLowerInvariant(),
            ContentType = source.ContentType,
            Title = source.Title,
            Note = source.Note,
            PreviewText = source.PreviewText,
            PlainText = source.PlainText,
            ThumbnailPng = source.ThumbnailPng,
            MetaJson = source.MetaJson,
            ContentHash = source.ContentHash,
            PinScope = pinScope,
            PinOrder = source.PinOrder,
            TotalBytes = source.TotalBytes,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            UseCount = 0
        };

        return SaveCapturedItem(copy, formats, maxHistoryPerApp: 0, maxGlobalHistory: 0);
    }

    public void SetPinScope(long id, PinScope scope)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // Also bumps updated_at, unlike SetFavorite, so the item moves to the newest end of
            // the trimming order.
            command.CommandText = "UPDATE clip_items SET pin_scope = $scope, updated_at = $now WHERE id = $id;";
            command.Parameters.AddWithValue("$scope", (int)scope);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    public void SetFavorite(long id, bool isFavorite)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // updated_at is left unchanged. While set, the flag exempts the item from history
            // trimming and from ClearUnpinnedHistory.
            command.CommandText = "UPDATE clip_items SET is_favorite = $fav WHERE id = $id;";
            command.Parameters.AddWithValue("$fav", isFavorite ? 1 : 0);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reorders a subset of items without touching the others. It takes the sort_order values those
    /// items already hold, sorts them, and hands them out again in the caller's order. Example: ids
    /// [7, 3, 9] holding 3000, 1000 and 2000 give slots 1000, 2000, 3000, so 7 gets 1000, 3 gets
    /// 2000 and 9 gets 3000. Fewer than two ids do nothing.
    /// </summary>
    public void ReorderItems(IReadOnlyList<long> orderedItemIds)
    {
        if (orderedItemIds.Count < 2)
        {
            return;
        }

        lock (_lock)
        {
            var conn = GetConnection();
            using var tx = conn.BeginTransaction();

            var existingOrders = new List<long>(orderedItemIds.Count);
            using (var selectCmd = conn.CreateCommand())
            {
                selectCmd.Transaction = tx;
                selectCmd.CommandText = "SELECT sort_order FROM clip_items WHERE id = $id;";
                var idParam = selectCmd.Parameters.Add("$id", SqliteType.Integer);
                foreach (var id in orderedItemIds)
                {
                    idParam.Value = id;
                    if (selectCmd.ExecuteScalar() is long ord)
                    {
                        existingOrders.Add(ord);
                    }
                }
            }

            // If any id has no row, the transaction is rolled back and no order changes.
            if (existingOrders.Count != orderedItemIds.Count)
            {
                tx.Rollback();
                return;
            }

            existingOrders.Sort();

            // Equal or repeated values are pushed up so the slots strictly increase: [1000, 1000,
            // 5000] becomes [1000, 2000, 5000]. A pushed slot can pass values held by items
            // outside the list.
            for (int i = 1; i < existingOrders.Count; i++)
            {
                if (existingOrders[i] <= existingOrders[i - 1])
                {
                    existingOrders[i] = existingOrders[i - 1] + 1000;
                }
            }

            using (var updateCmd = conn.CreateCommand())
            {
                updateCmd.Transaction = tx;
                updateCmd.CommandText = "UPDATE clip_items SET sort_order = $order WHERE id = $id;";
                var orderParam = updateCmd.Parameters.Add("$order", SqliteType.Integer);
                var idParam = updateCmd.Parameters.Add("$id", SqliteType.Integer);

                for (int i = 0; i < orderedItemIds.Count; i++)
                {
                    orderParam.Value = existingOrders[i];
                    idParam.Value = orderedItemIds[i];
                    updateCmd.ExecuteNonQuery();
                }
            }

            tx.Commit();
        }
    }

    public void MoveItemToTop(long id)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var tx = conn.BeginTransaction();

            var existing = GetItemByIdInTx(conn, tx, id);
            if (existing is null)
            {
                return;
            }

            // Places the item before all others: the smallest sort_order, clamped to at most 0,
            // minus 1000. A min of 3000 gives -1000; a min of -2000 gives -3000. Unknown ids
            // return before this without writing.
            var newSortOrder = GetMinSortOrder(conn, tx) - 1000;
            using (var update = conn.CreateCommand())
            {
                update.Transaction = tx;
                update.CommandText = "UPDATE clip_items SET sort_order = $order WHERE id = $id;";
                update.Parameters.AddWithValue("$order", newSortOrder);
                update.Parameters.AddWithValue("$id", id);
                update.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    public void MoveItemToBottom(long id)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var tx = conn.BeginTransaction();

            var existing = GetItemByIdInTx(conn, tx, id);
            if (existing is null)
            {
                return;
            }

            // Mirror of MoveItemToTop: the max, clamped to at least 0, plus 1000. A max of 7000
            // gives 8000. An item already last still receives a new, larger value.
            var newSortOrder = GetMaxSortOrder(conn, tx) + 1000;
            using (var update = conn.CreateCommand())
            {
                update.Transaction = tx;
                update.CommandText = "UPDATE clip_items SET sort_order = $order WHERE id = $id;";
                update.Parameters.AddWithValue("$order", newSortOrder);
                update.Parameters.AddWithValue("$id", id);
                update.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    public void IncrementUseCount(long id)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // updated_at is untouched, so use affects neither trimming nor order.
            command.CommandText = "UPDATE clip_items SET use_count = use_count + 1 WHERE id = $id;";
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    public void DeleteItem(long id)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // The item's clip_formats rows go through ON DELETE CASCADE, which relies on
            // foreign_keys being on in GetConnection. An unknown id deletes nothing.
            command.CommandText = "DELETE FROM clip_items WHERE id = $id;";
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    public int ClearUnpinnedHistory(string? profileKey = null)
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // A blank profileKey clears unpinned, non-favorite items across all profiles;
            // otherwise only in that profile, lowercased. The returned count comes from
            // ExecuteNonQuery.
            if (string.IsNullOrWhiteSpace(profileKey))
            {
                command.CommandText = "DELETE FROM clip_items WHERE pin_scope = 0 AND is_favorite = 0;";
            }
            else
            {
                command.CommandText = "DELETE FROM clip_items WHERE pin_scope = 0 AND is_favorite = 0 AND profile_key = $profileKey;";
                command.Parameters.AddWithValue("$profileKey", profileKey.ToLowerInvariant());
            }
            return command.ExecuteNonQuery();
        }
    }

    // --- 设置 ---

    private static readonly JsonSerializerOptions SettingsJsonOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public AppSettings LoadSettings()
    {
        lock (_lock)
        {
            // Settings live as one JSON document in the row keyed 'app_settings'. A missing, blank
            // or unreadable value yields a default AppSettings instead of an error. The shared
            // options accept NaN and Infinity as named literals, which plain JSON numbers cannot
            // express.
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            command.CommandText = "SELECT value FROM settings WHERE key = 'app_settings';";
            var json = command.ExecuteScalar() as string;
            if (string.IsNullOrWhiteSpace(json))
            {
                return new AppSettings();
            }
            try
            {
                return JsonSerializer.Deserialize<AppSettings>(json, SettingsJsonOptions) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }
    }

    public void SaveSettings(AppSettings settings)
    {
        // Serialized before taking the lock. The upsert overwrites the single row, or creates it
        // the first time.
        var json = JsonSerializer.Serialize(settings, SettingsJsonOptions);
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            command.CommandText =
            @"INSERT INTO settings (key, value) VALUES ('app_settings', $val)
              ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
            command.Parameters.AddWithValue("$val", json);
            command.ExecuteNonQuery();
        }
    }

    // --- 统计与备份 ---

    public (long totalItems, long pinnedItems, long dbFileBytes) GetStats()
    {
        lock (_lock)
        {
            var conn = GetConnection();
            using var command = conn.CreateCommand();
            // Pinned counts any pin_scope above 0.
            command.CommandText = "SELECT COUNT(*), COALESCE(SUM(CASE WHEN pin_scope > 0 THEN 1 ELSE 0 END), 0) FROM clip_items;";
            using var reader = command.ExecuteReader();

            long total = 0;
            long pinned = 0;
            if (reader.Read())
            {
                total = reader.GetInt64(0);
                pinned = reader.GetInt64(1);
            }

            // Read from disk, and 0 when the file is missing; side files such as -journal or -wal
            // are not included.
            var fileSize = File.Exists(_dbPath) ? new FileInfo(_dbPath).Length : 0L;
            return (total, pinned, fileSize);
        }
    }

    public void ExportSingleFileBackup(string destinationPath)
    {
        var destFull = Path.GetFullPath(destinationPath);
        // Refuses the live database itself as the destination, comparing full paths
        // case-insensitively.
        if (string.Equals(destFull, _dbPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("导出路径不能与当前数据库文件相同。");
        }

        var parent = Path.GetDirectoryName(destFull);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        lock (_lock)
        {
            // VACUUM INTO needs a destination that does not exist yet, so any file already at that
            // path is deleted and lost. The command then writes a compacted copy of the live
            // database.
            if (File.Exists(destFull))
            {
                File.Delete(destFull);
            }

            var conn = GetConnection();
            using var command = conn.CreateCommand();
            command.CommandText = "VACUUM INTO $dest;";
            command.Parameters.AddWithValue("$dest", destFull);
            command.ExecuteNonQuery();
        }
    }

    public int ImportBackup(string sourcePath, bool merge)
    {
        // Returns the total item count after a replace (merge false), or the number of newly
        // inserted items after a merge.
        var srcFull = Path.GetFullPath(sourcePath);
        if (!File.Exists(srcFull))
        {
            throw new FileNotFoundException("备份文件不存在。", srcFull);
        }

        // Runs before anything is touched, so a file without the three core tables throws and
        // leaves the live database unchanged.
        ValidateBackupSchema(srcFull);

        if (!merge)
        {
            lock (_lock)
            {
                // The file is overwritten by copy, so every handle must let go first: the cached
                // connection is closed and pooled connections are cleared. Leftover -wal and -shm
                // files are deleted so they are not applied to the copied file.
                ClosePersistentConnection();
                SqliteConnection.ClearAllPools();

                var walPath = _dbPath + "-wal";
                var shmPath = _dbPath + "-shm";
                if (File.Exists(walPath)) File.Delete(walPath);
                if (File.Exists(shmPath)) File.Delete(shmPath);

                File.Copy(srcFull, _dbPath, true);
            }

            // Runs after the lock is released; Initialize takes it again. It adds any columns an
            // older backup lacks, numbers its unplaced rows and restores the global app row.
            Initialize();
            return (int)GetStats().totalItems;
        }

        int importedCount = 0;
        lock (_lock)
        {
            // The backup is opened read-only. All writes go to the live database in one
            // transaction committed at the end, so a failure part-way leaves the target unchanged.
            var importBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = srcFull,
                Mode = SqliteOpenMode.ReadOnly
            };

            using var srcConn = new SqliteConnection(importBuilder.ToString());
            srcConn.Open();

            var targetConn = GetConnection();
            using var tx = targetConn.BeginTransaction();

            using (var appsCmd = srcConn.CreateCommand())
            {
                appsCmd.CommandText = "SELECT app_key, display_name, exe_path, icon_png, profile_key, last_seen_at FROM apps;";
                using var r = appsCmd.ExecuteReader();
                while (r.Read())
                {
                    using var ins = targetConn.CreateCommand();
                    ins.Transaction = tx;
                    // INSERT OR IGNORE keeps apps already present, so their names, icons and
                    // profile mappings win over the backup's.
                    ins.CommandText =
                    @"INSERT OR IGNORE INTO apps (app_key, display_name, exe_path, icon_png, profile_key, last_seen_at)
                      VALUES ($k, $n, $e, $i, $p, $t);";
                    ins.Parameters.AddWithValue("$k", r.GetString(0));
                    ins.Parameters.AddWithValue("$n", r.GetString(1));
                    ins.Parameters.AddWithValue("$e", r.IsDBNull(2) ? DBNull.Value : r.GetString(2));
                    ins.Parameters.AddWithValue("$i", r.IsDBNull(3) ? DBNull.Value : (byte[])r[3]);
                    ins.Parameters.AddWithValue("$p", r.GetString(4));
                    ins.Parameters.AddWithValue("$t", r.GetInt64(5));
                    ins.ExecuteNonQuery();
                }
            }

            // Older backups may lack is_favorite or sort_order; a literal 0 is selected for a
            // missing favorite flag.
            var hasFavorite = TableHasColumn(srcConn, "clip_items", "is_favorite");
            var hasSortOrder = TableHasColumn(srcConn, "clip_items", "sort_order");
            using (var itemsCmd = srcConn.CreateCommand())
            {
                var favoriteSelect = hasFavorite ? "is_favorite" : "0";
                var orderByClause = hasSortOrder ? "ORDER BY sort_order ASC, created_at ASC, id ASC" : "ORDER BY created_at ASC, id ASC";
                // sort_order is always selected as 0, so InsertItemWithFormats appends each
                // imported item after the current maximum. Reading in the backup's own order keeps
                // its relative order: with a target max of 5000, three imports get 6000, 7000 and
                // 8000.
                itemsCmd.CommandText =
                @"SELECT id, app_key, profile_key, content_type, title, note, preview_text, plain_text,
                       thumbnail_png, meta_json, content_hash, pin_scope, pin_order, total_bytes,
                       created_at, updated_at, use_count, " + favoriteSelect + @", 0
                  FROM clip_items " + orderByClause + @";";
                using var ir = itemsCmd.ExecuteReader();

                while (ir.Read())
                {
                    var item = ReadClipItem(ir);

                    // Skips an item whose profile and hash already exist in the target, including
                    // rows inserted earlier in this loop, so duplicates inside the backup are
                    // added once.
                    using (var existsCmd = targetConn.CreateCommand())
                    {
                        existsCmd.Transaction = tx;
                        existsCmd.CommandText = "SELECT 1 FROM clip_items WHERE profile_key = $p AND content_hash = $h LIMIT 1;";
                        existsCmd.Parameters.AddWithValue("$p", item.ProfileKey);
                        existsCmd.Parameters.AddWithValue("$h", item.ContentHash);
                        if (existsCmd.ExecuteScalar() is not null)
                        {
                            continue;
                        }
                    }

                    var formats = new List<ClipFormatData>();
                    // Formats are fetched by the backup's own item id, while the new row gets a
                    // fresh id from the target.
                    using (var fmtCmd = srcConn.CreateCommand())
                    {
                        fmtCmd.CommandText = "SELECT format_id, format_name, is_custom, raw_data FROM clip_formats WHERE item_id = $id;";
                        fmtCmd.Parameters.AddWithValue("$id", item.Id);
                        using var fr = fmtCmd.ExecuteReader();
                        while (fr.Read())
                        {
                            formats.Add(new ClipFormatData
                            {
                                FormatId = (uint)fr.GetInt64(0),
                                FormatName = fr.GetString(1),
                                IsCustom = fr.GetInt32(2) != 0,
                                RawData = (byte[])fr[3]
                            });
                        }
                    }

                    // Items without formats are skipped and not counted. A merge does no history
                    // trimming.
                    if (formats.Count > 0)
                    {
                        InsertItemWithFormats(targetConn, tx, item, formats);
                        importedCount++;
                    }
                }
            }

            tx.Commit();
        }

        return importedCount;
    }

    private static void ValidateBackupSchema(string dbFilePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbFilePath,
            Mode = SqliteOpenMode.ReadOnly
        };

        using var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Only the presence of the apps, clip_items and clip_formats tables is checked, not their
        // columns. A file lacking any of them throws InvalidDataException.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name IN ('apps','clip_items','clip_formats');";
        using var reader = cmd.ExecuteReader();
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            found.Add(reader.GetString(0));
        }

        if (!found.Contains("apps") || !found.Contains("clip_items") || !found.Contains("clip_formats"))
        {
            throw new InvalidDataException("所选文件不是有效的 welvoVan 备份数据库。");
        }
    }

    /// <summary>
    /// Folds any WAL content back into the main file and switches to rollback-journal mode, leaving
    /// one self-contained database file.
    /// </summary>
    public void CheckpointToSingleFile()
    {
        lock (_lock)
        {
            // Errors are ignored. In every case the connection is closed and the pools are
            // cleared, which releases the file; a later call reopens it through GetConnection.
            try
            {
                var conn = GetConnection();
                using var command = conn.CreateCommand();
                command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode = DELETE;";
                command.ExecuteNonQuery();
            }
            catch
            {
            }
            finally
            {
                ClosePersistentConnection();
                SqliteConnection.ClearAllPools();
            }
        }
    }

    // --- 辅助函数 ---

    private static ClipItem? GetItemByIdInTx(SqliteConnection conn, SqliteTransaction tx, long id)
    {
        // Same query as GetItemById, but on the caller's transaction and without taking the lock,
        // for methods that already hold it.
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
        @"SELECT id, app_key, profile_key, content_type, title, note, preview_text, plain_text,
                 thumbnail_png, meta_json, content_hash, pin_scope, pin_order, total_bytes,
                 created_at, updated_at, use_count, is_favorite, sort_order
          FROM clip_items WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);

        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadClipItem(reader) : null;
    }

    /// <summary>
    /// Reads by column position, so every SELECT that feeds it must list its columns in this exact
    /// order. The FieldCount checks let a 17- or 18-column result still load, with false and 0 for
    /// the missing favorite flag and sort order.
    /// </summary>
    private static ClipItem ReadClipItem(SqliteDataReader reader)
    {
        return new ClipItem
        {
            Id = reader.GetInt64(0),
            AppKey = reader.GetString(1),
            ProfileKey = reader.GetString(2),
            ContentType = (ClipContentType)reader.GetInt32(3),
            Title = reader.IsDBNull(4) ? null : reader.GetString(4),
            Note = reader.IsDBNull(5) ? null : reader.GetString(5),
            PreviewText = reader.GetString(6),
            PlainText = reader.IsDBNull(7) ? null : reader.GetString(7),
            ThumbnailPng = reader.IsDBNull(8) ? null : (byte[])reader[8],
            MetaJson = reader.IsDBNull(9) ? null : reader.GetString(9),
            ContentHash = reader.GetString(10),
            PinScope = (PinScope)reader.GetInt32(11),
            PinOrder = reader.GetInt32(12),
            TotalBytes = reader.GetInt64(13),
            CreatedAtUtc = reader.GetInt64(14),
            UpdatedAtUtc = reader.GetInt64(15),
            UseCount = reader.GetInt32(16),
            IsFavorite = reader.FieldCount > 17 && !reader.IsDBNull(17) && reader.GetInt32(17) != 0,
            SortOrder = reader.FieldCount > 18 && !reader.IsDBNull(18) ? reader.GetInt64(18) : 0L
        };
    }

    public void Dispose()
    {
        // Second and later calls return at once.
        if (_disposed) return;
        _disposed = true;
        CheckpointToSingleFile();
    }
}
