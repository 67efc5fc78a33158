/*
 * Provides a process-wide SQLite key-value cache whose stored values pass through
 * LocalDataProtector, plus thin per-table facades over it. DataBaseHelper owns one shared
 * connection and one lock; every SQL call is serialized on that lock, and the per-table classes
 * build REPLACE, SELECT and DELETE text, escape single quotes, and protect values before writing
 * or decode them after reading. ContextCreate runs the expected startup order: create the tables,
 * load AccountStore, then perform a one-time upgrade that re-seals every cached row and compacts
 * the file. The current user row and the user list are routed to AccountStore instead of SQLite.
 * Most failures are swallowed and show up as null, empty or no-op results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Local key-value cache storage. Auth credentials live in AccountStore (not here).
/// Values at rest go through LocalDataProtector.
/// </summary>
public static class DataBaseHelper
{
    /// <summary>
    /// Serializes all use of the single shared connection; C# lock is reentrant, so code already
    /// holding it may still call the locking helpers.
    /// </summary>
    private static readonly object monitor = new();

    /// <summary>
    /// Built by the static initializer on first use of the class, so App.GlobalVariable.RoamingPath
    /// must already be set by then. After StopDatabase or DeleteDatabase this is null and nothing
    /// here rebuilds it, so later calls quietly return false, empty strings or empty tables.
    /// </summary>
    private static SqliteConnection connection = CreateDatabaseConnection();

    /// <summary>
    /// Text written into the marker file once the upgrade has finished.
    /// </summary>
    private const string LocalCacheSecurityVersion = "1";

    /// <summary>
    /// Set once the CREATE statements have been attempted, whether or not each one succeeded, so
    /// schema creation runs at most once per process.
    /// </summary>
    private static bool _schemaReady;

    /// <summary>
    /// Puts the database file in a Data folder under RoamingPath and creates that folder if needed;
    /// the connection is only constructed here and is opened lazily by Open.
    /// </summary>
    private static SqliteConnection CreateDatabaseConnection(string? dbName = null)
    {
        var folder = Path.Combine(App.GlobalVariable.RoamingPath, "Data");
        if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        dbName ??= "ObroLio.db";
        var connectionString = $"DataSource = {Path.Combine(folder, dbName)}";
        return new SqliteConnection(connectionString);
    }

    /// <summary>
    /// Accepts null and opens only when the state is not already Open, so calling it before every
    /// command costs nothing on an open connection.
    /// </summary>
    private static void Open(SqliteConnection? connection)
    {
        if (connection?.State != ConnectionState.Open)
            connection?.Open();
    }

    /// <summary>
    /// Drops the shared reference, clears the SQLite pools, and forces a collection and the pending
    /// finalizers so unreferenced handles let go of the file before File.Delete runs.
    /// </summary>
    public static void DeleteDatabase(string dbName)
    {
        var path = Path.Combine(Path.Combine(App.GlobalVariable.RoamingPath, "Data"), dbName);
        connection?.Close();
        connection = null;
        // Closed connections stay open in the pool, holding the file, until the pool is cleared.
        SqliteConnection.ClearAllPools();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        File.Delete(path);
    }

    /// <summary>
    /// Same release steps as DeleteDatabase without deleting the file; it is likewise null
    /// afterwards.
    /// </summary>
    public static void StopDatabase()
    {
        connection?.Close();
        connection = null;
        // Closed connections stay open in the pool, holding the file, until the pool is cleared.
        SqliteConnection.ClearAllPools();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    public static void ExecuteNonQuery(string sql)
    {
        lock (monitor)
        {
            TryExecuteUnlocked(sql);
        }
    }

    /// <summary>
    /// Must be called while holding monitor. Returns true only when a command was created and
    /// executed; a null connection, open failure or SQL error all give false.
    /// </summary>
    private static bool TryExecuteUnlocked(string sql)
    {
        try
        {
            Open(connection);
            using var command = connection?.CreateCommand();
            if (command != null)
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
                return true;
            }
        }
        catch
        {
            // Ignored – best-effort cache writes
        }
        return false;
    }

    /// <summary>
    /// Returns the first column of the last row read, so with several matches the last one wins. No
    /// rows or any error give an empty string; an SQL NULL comes back as DBNull, which callers that
    /// cast with "as string" turn into null.
    /// </summary>
    public static object ExecuteQuery(string sql)
    {
        lock (monitor)
        {
            try
            {
                Open(connection);
                object? obj = null;
                using var command = connection?.CreateCommand();
                if (command != null)
                {
                    command.CommandText = sql;
                    var reader = command.ExecuteReader();
                    while (reader.Read())
                        obj = reader.GetValue(0);
                }
                return obj ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Loads the whole result into memory, so callers can write to the same table while looping
    /// over the rows. Errors are not caught here; every caller in this file wraps the call in
    /// try/catch.
    /// </summary>
    public static DataTable ExecuteTableQuery(string sql)
    {
        lock (monitor)
        {
            Open(connection);
            var dt = new DataTable();
            using var command = connection?.CreateCommand();
            if (command != null)
            {
                command.CommandText = sql;
                var reader = command.ExecuteReader();
                dt.Load(reader);
            }
            return dt ?? new DataTable();
        }
    }

    /// <summary>
    /// True until ApplyLocalCacheSecurityUpgrade has written its marker file.
    /// </summary>
    public static bool NeedsLocalCacheSecurityUpgrade()
    {
        return !File.Exists(CacheSecurityMarkerPath);
    }

    /// <summary>
    /// AccountStore.Load runs before the upgrade, which deletes the UserInfo auth row and every
    /// UserList row near its end.
    /// </summary>
    public static void ContextCreate()
    {
        EnsureSchema();
        AccountStore.Load();
        ApplyLocalCacheSecurityUpgrade();
    }

    internal static void EnsureSchema()
    {
        lock (monitor)
        {
            if (_schemaReady)
                return;

            // The key-value tables use info_name as primary key, so REPLACE INTO overwrites an
            // existing name instead of adding a second row.
            TryExecuteUnlocked(@"CREATE TABLE IF NOT EXISTS FileList (info_name TEXT PRIMARY KEY NOT NULL UNIQUE,info_value TEXT)");
            TryExecuteUnlocked(@"CREATE TABLE IF NOT EXISTS FileSort (info_name TEXT PRIMARY KEY NOT NULL UNIQUE,info_value TEXT)");
            TryExecuteUnlocked(@"CREATE TABLE IF NOT EXISTS FileView (info_name TEXT PRIMARY KEY NOT NULL UNIQUE,info_value TEXT)");
            // The transfer tables key on an integer id supplied by the caller's model instead of a
            // name.
            TryExecuteUnlocked(@"CREATE TABLE IF NOT EXISTS TransferDownload (id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,info_value TEXT)");
            TryExecuteUnlocked(@"CREATE TABLE IF NOT EXISTS TransferUpload (id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,info_value TEXT)");
            TryExecuteUnlocked(@"CREATE TABLE IF NOT EXISTS UserInfo (info_name TEXT PRIMARY KEY NOT NULL UNIQUE,info_value TEXT)");
            TryExecuteUnlocked(@"CREATE TABLE IF NOT EXISTS UserList (info_name TEXT PRIMARY KEY NOT NULL UNIQUE,info_value TEXT)");
            TryExecuteUnlocked(@"CREATE TABLE IF NOT EXISTS OfflineMedia (uid INTEGER, imdb_id TEXT, title TEXT, poster TEXT, rating TEXT, type INTEGER)");
            // A per-connection setting under which SQLite overwrites deleted content, so replaced
            // or deleted values do not stay readable in free pages.
            TryExecuteUnlocked("PRAGMA secure_delete = ON;");

            _schemaReady = true;
        }
    }

    /// <summary>
    /// Single quotes are doubled for the SQL literal, e.g. O'Neil becomes 'O''Neil'. A missing row
    /// returns an empty string, which DecodeStoredValue maps to null.
    /// </summary>
    internal static string? ReadLegacyEncryptedValue(string tableName, string infoName)
    {
        try
        {
            string escapedName = infoName.Replace("'", "''");
            return DecodeStoredValue(ExecuteQuery(
                $"SELECT info_value FROM {tableName} WHERE info_name=='{escapedName}'") as string);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rows that decode to blank or that give a model with uid_org of zero or less are skipped; if
    /// anything throws, the records gathered so far are returned.
    /// </summary>
    internal static List<ObroLio.Resources.Models.UserInfoModel> ReadLegacyEncryptedTable(string tableName)
    {
        var records = new List<ObroLio.Resources.Models.UserInfoModel>();
        try
        {
            foreach (var dataRow in ExecuteTableQuery($"SELECT * FROM {tableName}").AsEnumerable())
            {
                var s = DecodeStoredValue($"{dataRow["info_value"]}");
                if (string.IsNullOrWhiteSpace(s))
                    continue;

                var model = ObroLio.Resources.Interface.IFHandle.Analyze<ObroLio.Resources.Models.UserInfoModel>(
                    s, out _, "");
                if (model != null && model.uid_org > 0)
                    records.Add(model);
            }
        }
        catch
        {
        }
        return records;
    }

    /// <summary>
    /// Clears only the UserInfo row named UserInfo and every UserList row; the other UserInfo rows
    /// stay.
    /// </summary>
    internal static void DeleteLegacyAuthRows()
    {
        ExecuteNonQuery("DELETE FROM UserInfo WHERE info_name = 'UserInfo'");
        ExecuteNonQuery("DELETE FROM UserList");
    }

    /// <summary>
    /// Keep the purpose argument identical to the one DecodeStoredValue passes when unprotecting.
    /// </summary>
    internal static string ProtectStoredValue(string value) =>
        LocalDataProtector.ProtectString(value, "LocalKv");

    /// <summary>
    /// Tries LocalDataProtector first; when that reports failure, falls back to
    /// JsonEncryption.BoxDecrypt, and an exception there gives null. Blank input returns null
    /// before either is tried.
    /// </summary>
    internal static string? DecodeStoredValue(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return null;

        if (LocalDataProtector.TryUnprotectString(stored, "LocalKv", out var plain))
            return plain;

        try
        {
            return JsonEncryption.BoxDecrypt(stored, "");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The presence of this file alone, not its content, marks the upgrade as done.
    /// </summary>
    private static string CacheSecurityMarkerPath =>
        Path.Combine(App.GlobalVariable.RoamingPath, "Data", ".cache-security-v1");

    /// <summary>
    /// If any step throws, or VACUUM fails, no marker is written and the whole sequence reruns on
    /// the next start. A rerun rewrites only rows whose protected form differs from the stored text
    /// and skips rows that no longer decode.
    /// </summary>
    internal static void ApplyLocalCacheSecurityUpgrade()
    {
        if (File.Exists(CacheSecurityMarkerPath))
            return;

        try
        {
            // One-time re-seal of stored rows.
            ReprotectTable("UserInfo", "UserInfo");
            ReprotectTable("FileList");
            ReprotectTable("FileSort");
            ReprotectTable("FileView");
            ReprotectIndexedTable("TransferDownload");
            ReprotectIndexedTable("TransferUpload");
            DeleteLegacyAuthRows();

            // Calls TryExecuteUnlocked directly under the lock because ExecuteNonQuery discards
            // the success flag that decides whether the marker is written.
            bool compacted;
            lock (monitor)
            {
                // The checkpoint moves write-ahead log content into the main file and truncates
                // the log; VACUUM then rebuilds the file so pages holding earlier row contents are
                // dropped, and the second checkpoint truncates the log VACUUM itself produced.
                TryExecuteUnlocked("PRAGMA wal_checkpoint(TRUNCATE);");
                compacted = TryExecuteUnlocked("VACUUM;");
                TryExecuteUnlocked("PRAGMA wal_checkpoint(TRUNCATE);");
            }

            if (!compacted)
                return;

            // Creates the Data folder if needed before writing the marker.
            Directory.CreateDirectory(Path.GetDirectoryName(CacheSecurityMarkerPath)!);
            File.WriteAllText(CacheSecurityMarkerPath, LocalCacheSecurityVersion);
        }
        catch
        {
            // Retry on next startup if migration could not complete.
        }
    }

    /// <summary>
    /// For each row: skip skipName, decode, re-protect, and write back only when the result differs
    /// from the stored text, so a row whose stored text already matches its protected form causes
    /// no write. Rows that cannot be decoded are left unchanged.
    /// </summary>
    private static void ReprotectTable(string tableName, string? skipName = null)
    {
        foreach (var dataRow in ExecuteTableQuery($"SELECT info_name, info_value FROM {tableName}").AsEnumerable())
        {
            var name = $"{dataRow["info_name"]}";
            if (!string.IsNullOrEmpty(skipName)
                && string.Equals(name, skipName, StringComparison.Ordinal))
            {
                continue;
            }

            var plain = DecodeStoredValue($"{dataRow["info_value"]}");
            if (plain == null)
                continue;

            var protectedValue = ProtectStoredValue(plain);
            if (!string.Equals($"{dataRow["info_value"]}", protectedValue, StringComparison.Ordinal))
            {
                string escapedName = name.Replace("'", "''");
                string escapedValue = protectedValue.Replace("'", "''");
                ExecuteNonQuery(
                    $"REPLACE INTO {tableName} (info_name,info_value) VALUES ('{escapedName}','{escapedValue}')");
            }
        }
    }

    /// <summary>
    /// Same as ReprotectTable but keyed by id. The id is written as a quoted literal; the INTEGER
    /// PRIMARY KEY column converts text such as '5' to the integer 5, so REPLACE overwrites the
    /// existing row instead of adding one.
    /// </summary>
    private static void ReprotectIndexedTable(string tableName)
    {
        foreach (var dataRow in ExecuteTableQuery($"SELECT id, info_value FROM {tableName}").AsEnumerable())
        {
            var plain = DecodeStoredValue($"{dataRow["info_value"]}");
            if (plain == null)
                continue;

            var protectedValue = ProtectStoredValue(plain);
            if (!string.Equals($"{dataRow["info_value"]}", protectedValue, StringComparison.Ordinal))
            {
                string escapedValue = protectedValue.Replace("'", "''");
                ExecuteNonQuery(
                    $"REPLACE INTO {tableName} (id,info_value) VALUES ('{dataRow["id"]}','{escapedValue}')");
            }
        }
    }
}

/// <summary>
/// Key-value facade over the FileList table; FileSortDatabase and FileViewDatabase repeat it for
/// their own tables.
/// </summary>
public static class FileListDatabase
{
    /// <summary>
    /// Confirms the table exists through sqlite_master first. ExecuteQuery returns the table name
    /// when it is found and an empty string otherwise, and the C# Equals then requires the exact
    /// case FileList. A missing row gives an empty string, which decodes to null.
    /// </summary>
    public static string? GetItem(string name)
    {
        try
        {
            DataBaseHelper.EnsureSchema();
            var tableCount = DataBaseHelper.ExecuteQuery(
                $"SELECT name FROM sqlite_master WHERE type='table' AND name='{TableName}' COLLATE NOCASE");
            if (TableName.Equals(tableCount))
            {
                string escapedName = name.Replace("'", "''");
                var result = DataBaseHelper.ExecuteQuery(
                    $"SELECT info_value FROM {TableName} WHERE info_name=='{escapedName}'") as string;
                if (result != null)
                    return DataBaseHelper.DecodeStoredValue(result);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// The value is protected before its quotes are escaped, so escaping applies to the protected
    /// text that is stored. Failures are swallowed, so a caller cannot tell whether the write
    /// happened.
    /// </summary>
    public static void SetItem(string name, string value)
    {
        try
        {
            DataBaseHelper.EnsureSchema();
            value = DataBaseHelper.ProtectStoredValue(value);
            string escapedName = name.Replace("'", "''");
            string escapedValue = value.Replace("'", "''");
            DataBaseHelper.ExecuteNonQuery(
                $"REPLACE INTO {TableName} (info_name,info_value) VALUES ('{escapedName}','{escapedValue}')");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes every row without calling EnsureSchema; against a missing table the error is
    /// swallowed by TryExecuteUnlocked.
    /// </summary>
    public static void Clear()
    {
        try
        {
            DataBaseHelper.ExecuteNonQuery($"delete from {TableName};");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Interpolated into SQL unescaped, so it must stay a fixed table name.
    /// </summary>
    private static string TableName { get; set; } = "FileList";
}

public static class FileSortDatabase
{
    /// <summary>
    /// Same lookup as FileListDatabase.GetItem against FileSort.
    /// </summary>
    public static string? GetItem(string name)
    {
        try
        {
            DataBaseHelper.EnsureSchema();
            var tableCount = DataBaseHelper.ExecuteQuery(
                $"SELECT name FROM sqlite_master WHERE type='table' AND name='{TableName}' COLLATE NOCASE");
            if (TableName.Equals(tableCount))
            {
                string escapedName = name.Replace("'", "''");
                var result = DataBaseHelper.ExecuteQuery(
                    $"SELECT info_value FROM {TableName} WHERE info_name=='{escapedName}'") as string;
                if (result != null)
                    return DataBaseHelper.DecodeStoredValue(result);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Same protect, escape and REPLACE sequence as FileListDatabase.SetItem.
    /// </summary>
    public static void SetItem(string name, string value)
    {
        try
        {
            DataBaseHelper.EnsureSchema();
            value = DataBaseHelper.ProtectStoredValue(value);
            string escapedName = name.Replace("'", "''");
            string escapedValue = value.Replace("'", "''");
            DataBaseHelper.ExecuteNonQuery(
                $"REPLACE INTO {TableName} (info_name,info_value) VALUES ('{escapedName}','{escapedValue}')");
        }
        catch
        {
        }
    }

    public static void Clear()
    {
        try
        {
            DataBaseHelper.ExecuteNonQuery($"delete from {TableName};");
        }
        catch
        {
        }
    }

    private static string TableName { get; set; } = "FileSort";
}

/// <summary>
/// Identical facade bound to the FileView table.
/// </summary>
public static class FileViewDatabase
{
    public static string? GetItem(string name)
    {
        try
        {
            DataBaseHelper.EnsureSchema();
            var tableCount = DataBaseHelper.ExecuteQuery(
                $"SELECT name FROM sqlite_master WHERE type='table' AND name='{TableName}' COLLATE NOCASE");
            if (TableName.Equals(tableCount))
            {
                string escapedName = name.Replace("'", "''");
                var result = DataBaseHelper.ExecuteQuery(
                    $"SELECT info_value FROM {TableName} WHERE info_name=='{escapedName}'") as string;
                if (result != null)
                    return DataBaseHelper.DecodeStoredValue(result);
            }
        }
        catch
        {
        }

        return null;
    }

    public static void SetItem(string name, string value)
    {
        try
        {
            DataBaseHelper.EnsureSchema();
            value = DataBaseHelper.ProtectStoredValue(value);
            string escapedName = name.Replace("'", "''");
            string escapedValue = value.Replace("'", "''");
            DataBaseHelper.ExecuteNonQuery(
                $"REPLACE INTO {TableName} (info_name,info_value) VALUES ('{escapedName}','{escapedValue}')");
        }
        catch
        {
        }
    }

    public static void Clear()
    {
        try
        {
            DataBaseHelper.ExecuteNonQuery($"delete from {TableName};");
        }
        catch
        {
        }
    }

    private static string TableName { get; set; } = "FileView";
}

/// <summary>
/// UserInfo row is backed by AccountStore, not SQLite.
/// </summary>
public static class UserInfoDatabase
{
    /// <summary>
    /// Only this exact name, compared ordinally and case-sensitively, is routed to AccountStore;
    /// every other name uses the SQLite UserInfo table.
    /// </summary>
    private const string CurrentUserKey = "UserInfo";

    /// <summary>
    /// For the current user key the AccountStore envelope is returned as is, without
    /// DecodeStoredValue.
    /// </summary>
    public static string? GetItem(string name)
    {
        try
        {
            DataBaseHelper.EnsureSchema();
            if (string.Equals(name, CurrentUserKey, StringComparison.Ordinal))
                return AccountStore.GetCurrentEnvelope();

            var tableCount = DataBaseHelper.ExecuteQuery(
                $"SELECT name FROM sqlite_master WHERE type='table' AND name='{TableName}' COLLATE NOCASE");
            if (TableName.Equals(tableCount))
            {
                string escapedName = name.Replace("'", "''");
                var result = DataBaseHelper.ExecuteQuery(
                    $"SELECT info_value FROM {TableName} WHERE info_name=='{escapedName}'") as string;
                if (result != null)
                    return DataBaseHelper.DecodeStoredValue(result);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// For the current user key the value goes unprotected to AccountStore, which does its own
    /// storage.
    /// </summary>
    public static void SetItem(string name, string value)
    {
        try
        {
            DataBaseHelper.EnsureSchema();
            if (string.Equals(name, CurrentUserKey, StringComparison.Ordinal))
            {
                AccountStore.SaveCurrentFromEnvelope(value);
                return;
            }

            value = DataBaseHelper.ProtectStoredValue(value);
            string escapedName = name.Replace("'", "''");
            string escapedValue = value.Replace("'", "''");
            DataBaseHelper.ExecuteNonQuery(
                $"REPLACE INTO {TableName} (info_name,info_value) VALUES ('{escapedName}','{escapedValue}')");
        }
        catch
        {
        }
    }

    private static string TableName { get; set; } = "UserInfo";
}

/// <summary>
/// Has no SQLite path at all; every call goes to AccountStore and any exception is swallowed.
/// </summary>
public static class UserListDatabase
{
    public static void SetItem(string name, string value)
    {
        try
        {
            AccountStore.UpsertAccountFromEnvelope(name, value);
        }
        catch
        {
        }
    }

    public static void DeleteItem(string name)
    {
        try
        {
            AccountStore.DeleteAccount(name);
        }
        catch
        {
        }
    }

    /// <summary>
    /// An exception yields an empty list rather than null.
    /// </summary>
    public static List<string> GetTable()
    {
        try
        {
            return AccountStore.GetAccountEnvelopes();
        }
        catch
        {
            return [];
        }
    }
}

public static class DownloadDatabase
{
    /// <summary>
    /// A null model is ignored. The whole model is serialized with Newtonsoft.Json and protected;
    /// REPLACE on its Id means saving the same Id again overwrites the earlier entry.
    /// </summary>
    public static void SetItem(ObroLio.Resources.Models.DownloadModel download)
    {
        if (download == null)
            return;

        try
        {
            DataBaseHelper.EnsureSchema();
            var json = DataBaseHelper.ProtectStoredValue(JsonConvert.SerializeObject(download));
            string escapedJson = json.Replace("'", "''");
            DataBaseHelper.ExecuteNonQuery(
                $"REPLACE INTO {TableName} (id,info_value) VALUES ('{download.Id}','{escapedJson}')");
        }
        catch
        {
        }
    }

    public static void Clear()
    {
        try
        {
            DataBaseHelper.ExecuteNonQuery($"delete from {TableName};");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns decoded JSON strings, not models; rows that fail to decode or decode to empty are
    /// skipped one by one, and a query failure gives an empty list.
    /// </summary>
    public static List<string> GetTable()
    {
        try
        {
            var dataRows = DataBaseHelper.ExecuteTableQuery($"SELECT * FROM {TableName}").AsEnumerable().ToList();
            var lst = new List<string>();
            dataRows.ForEach(dataRow =>
            {
                try
                {
                    var json = DataBaseHelper.DecodeStoredValue($"{dataRow["info_value"]}");
                    if (!string.IsNullOrEmpty(json))
                        lst.Add(json);
                }
                catch
                {
                }
            });
            return lst;
        }
        catch
        {
            return [];
        }
    }

    private static string TableName { get; set; } = "TransferDownload";
}

public static class UploadDatabase
{
    /// <summary>
    /// Mirrors DownloadDatabase.SetItem for upload models in TransferUpload.
    /// </summary>
    public static void SetItem(ObroLio.Resources.Models.UploadModel upload)
    {
        if (upload == null)
            return;

        try
        {
            DataBaseHelper.EnsureSchema();
            var json = DataBaseHelper.ProtectStoredValue(JsonConvert.SerializeObject(upload));
            string escapedJson = json.Replace("'", "''");
            DataBaseHelper.ExecuteNonQuery(
                $"REPLACE INTO {TableName} (id,info_value) VALUES ('{upload.Id}','{escapedJson}')");
        }
        catch
        {
        }
    }

    public static void Clear()
    {
        try
        {
            DataBaseHelper.ExecuteNonQuery($"delete from {TableName};");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same per-row decode and skip rules as DownloadDatabase.GetTable.
    /// </summary>
    public static List<string> GetTable()
    {
        try
        {
            var dataRows = DataBaseHelper.ExecuteTableQuery($"SELECT * FROM {TableName}").AsEnumerable().ToList();
            var lst = new List<string>();
            dataRows.ForEach(dataRow =>
            {
                try
                {
                    var json = DataBaseHelper.DecodeStoredValue($"{dataRow["info_value"]}");
                    if (!string.IsNullOrEmpty(json))
                        lst.Add(json);
                }
                catch
                {
                }
            });
            return lst;
        }
        catch
        {
            return [];
        }
    }

    private static string TableName { get; set; } = "TransferUpload";
}

/// <summary>
/// Groups callback signatures only; no behaviour lives here.
/// </summary>
public class Delegates
{
    /// <summary>
    /// Receives an integer fid with the directory path as text.
    /// </summary>
    public delegate void DownloadDirectoryHandler(int fid, string directory);

    public delegate void FileEnterHandler(ObroLio.Resources.Models.FileInfoModel item);

    public delegate void MessageFeedbackHandler(ObroLio.Resources.Interface.CodeMsgModel code);

    public delegate void OfflineFileDeleteHandler();

    public delegate void PageCloseHandler();

    public delegate void QuestionWindowOpenHandlser(string question);
}
