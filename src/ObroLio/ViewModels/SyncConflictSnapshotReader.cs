using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ObroLio.ViewModels;

/// <summary>
/// Reads the status snapshot that the sync engine exports (status-v1.json): its export time and
/// the conflicts of every account. Property names are matched without regard to case, so
/// PascalCase and camelCase both read.
/// </summary>
public static class SyncConflictSnapshotReader
{
    public const string SnapshotMissingCode = "snapshot_missing";
    public const string SnapshotInvalidCode = "snapshot_invalid";

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Only the rows of the given account come back. A missing file, one that does not parse (for
    /// example while the engine is still writing it) or one without an export time gives an
    /// error code and no rows.
    /// </summary>
    public static SyncConflictReadResult Read(string path, int accountUid)
    {
        if (!File.Exists(path))
            return new SyncConflictReadResult { ErrorCode = SnapshotMissingCode };

        var snapshot = TryLoad(path);
        if (snapshot?.ExportedAtUtc is null)
            return new SyncConflictReadResult { ErrorCode = SnapshotInvalidCode };

        return new SyncConflictReadResult
        {
            ExportedAtUtc = snapshot.ExportedAtUtc,
            Conflicts = (snapshot.Conflicts ?? new List<SyncConflictStatusItem>())
                .Where(x => x is not null && x.AccountUid == accountUid)
                .ToList()
        };
    }

    public static bool TryReadExportedAtUtc(string path, out DateTimeOffset exportedAtUtc)
    {
        exportedAtUtc = default;
        if (TryLoad(path)?.ExportedAtUtc is not { } value)
            return false;

        exportedAtUtc = value;
        return true;
    }

    /// <summary>
    /// Fresh means exported at or after the request started and, when a snapshot already existed
    /// before the request, later than that one, so a file left from an earlier run never counts.
    /// </summary>
    public static bool IsSnapshotFresh(string path, DateTimeOffset requestStartedUtc, DateTimeOffset? baselineExportedAtUtc)
    {
        return TryReadExportedAtUtc(path, out var exportedAtUtc)
               && exportedAtUtc >= requestStartedUtc
               && (baselineExportedAtUtc is null || exportedAtUtc > baselineExportedAtUtc.Value);
    }

    private static StatusSnapshot TryLoad(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<StatusSnapshot>(File.ReadAllText(path), Options);
        }
        catch
        {
            return null;
        }
    }

    private sealed class StatusSnapshot
    {
        public DateTimeOffset? ExportedAtUtc { get; set; }

        public List<SyncConflictStatusItem> Conflicts { get; set; }
    }
}
