/*
 * Maps sync conflict codes to display kinds and checks where a local copy of a conflicting item
 * may be moved. Validation normalizes the sync root, the source and the destination parent, then
 * runs fixed checks in order; the first failed check is the result. The source must be strictly
 * inside the root, the parent must exist, the parent and the final path must lie outside the root,
 * the parent must share the root's volume, and nothing may exist at the final path. Separate types
 * carry conflict rows for display, with a default snapshot location under local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ObroLio.ViewModels;

public enum ConflictReasonKind
{
    Unknown,
    CloudDeletedLocalFilePresent,
    CloudDeletedLocalDirectoryPresent,
}

/// <summary>
/// Outcome of ValidateKeepLocalDestination. Only Valid means every check passed.
/// </summary>
public enum KeepLocalDestinationValidation
{
    Valid,
    InvalidPath,
    InsideSyncRoot,
    SourceOutsideSyncRoot,
    DestinationParentMissing,
    DifferentVolume,
    DestinationExists,
}

public static class SyncConflictDisplayRules
{
    public const string CloudDeletedLocalDataPresentCode = "cloud_deleted_local_data_present";
    public const string LocalDirectoryDataPresentCode = "local_directory_data_present";
    public const string LocalUserDataPresentCode = "local_user_data_present";

    /// <summary>
    /// Computed on every access from the current user's local application data folder.
    /// </summary>
    public static string DefaultStatusSnapshotPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FEB",
            "OperationJournal",
            "status-v1.json");

    /// <summary>
    /// Codes are compared ignoring case. Conflict "cloud_deleted_local_data_present" with last
    /// error "local_user_data_present" gives CloudDeletedLocalFilePresent. Any other conflict code
    /// gives Unknown, whatever the error code.
    /// </summary>
    public static ConflictReasonKind ResolveReasonKind(string conflictCode, string lastErrorCode)
    {
        if (!string.Equals(conflictCode, CloudDeletedLocalDataPresentCode, StringComparison.OrdinalIgnoreCase))
            return ConflictReasonKind.Unknown;

        if (string.Equals(lastErrorCode, LocalDirectoryDataPresentCode, StringComparison.OrdinalIgnoreCase))
            return ConflictReasonKind.CloudDeletedLocalDirectoryPresent;

        if (string.Equals(lastErrorCode, LocalUserDataPresentCode, StringComparison.OrdinalIgnoreCase))
            return ConflictReasonKind.CloudDeletedLocalFilePresent;

        return ConflictReasonKind.Unknown;
    }

    public static bool TryBuildKeepLocalDestinationPath(string sourcePath, string destinationParent, out string destinationPath)
    {
        destinationPath = string.Empty;

        if (!TryNormalizePath(sourcePath, out var normalizedSourcePath) ||
            !TryNormalizePath(destinationParent, out var normalizedDestinationParent))
            return false;

        // Source "C:\Sync\Docs" with parent "D:\Keep" gives "D:\Keep\Docs". A source that
        // normalizes to a bare root has no file name and fails.
        var sourceName = Path.GetFileName(normalizedSourcePath);
        if (string.IsNullOrWhiteSpace(sourceName))
            return false;

        destinationPath = Path.Combine(normalizedDestinationParent, sourceName);
        return true;
    }

    public static KeepLocalDestinationValidation ValidateKeepLocalDestination(
        string syncRoot,
        string sourcePath,
        string destinationParent)
    {
        if (!TryNormalizePath(syncRoot, out var normalizedSyncRoot) ||
            !TryNormalizePath(sourcePath, out var normalizedSourcePath) ||
            !TryNormalizePath(destinationParent, out var normalizedDestinationParent))
            return KeepLocalDestinationValidation.InvalidPath;

        // The root itself is rejected as a source; only items below it qualify.
        if (!IsStrictlyBelowSyncRoot(normalizedSourcePath, normalizedSyncRoot))
            return KeepLocalDestinationValidation.SourceOutsideSyncRoot;

        if (!Directory.Exists(normalizedDestinationParent))
            return KeepLocalDestinationValidation.DestinationParentMissing;

        // Rejects a parent inside the root before volumes are compared.
        if (IsInsideSyncRoot(normalizedDestinationParent, normalizedSyncRoot))
            return KeepLocalDestinationValidation.InsideSyncRoot;

        // The parent must share the sync root's path root, so "C:\" against "D:\" gives
        // DifferentVolume.
        if (!string.Equals(
                Path.GetPathRoot(normalizedSyncRoot),
                Path.GetPathRoot(normalizedDestinationParent),
                StringComparison.OrdinalIgnoreCase))
            return KeepLocalDestinationValidation.DifferentVolume;

        if (!TryBuildKeepLocalDestinationPath(normalizedSourcePath, normalizedDestinationParent, out var destinationPath))
            return KeepLocalDestinationValidation.InvalidPath;

        // Catches a parent just above the root. Root "C:\Sync" with parent "C:\" and source name
        // "Sync" gives "C:\Sync", the root itself.
        if (IsInsideSyncRoot(destinationPath, normalizedSyncRoot))
            return KeepLocalDestinationValidation.InsideSyncRoot;

        // An existing file or directory with that name at the destination blocks it.
        if (Directory.Exists(destinationPath) || File.Exists(destinationPath))
            return KeepLocalDestinationValidation.DestinationExists;

        return KeepLocalDestinationValidation.Valid;
    }

    private static bool TryNormalizePath(string path, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            // Trailing separators are trimmed, except on a bare root such as "C:\", so "C:\Sync\"
            // and "C:\Sync" compare equal. Paths that cannot be resolved fail instead of throwing.
            var fullPath = Path.GetFullPath(path);
            var pathRoot = Path.GetPathRoot(fullPath) ?? string.Empty;
            normalizedPath = fullPath.Length > pathRoot.Length
                ? fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : fullPath;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsStrictlyBelowSyncRoot(string candidatePath, string syncRoot)
    {
        // A path equal to the root counts as inside the root but not strictly below it.
        if (string.Equals(candidatePath, syncRoot, StringComparison.OrdinalIgnoreCase))
            return false;

        return IsInsideSyncRoot(candidatePath, syncRoot);
    }

    private static bool IsInsideSyncRoot(string candidatePath, string syncRoot)
    {
        if (string.Equals(candidatePath, syncRoot, StringComparison.OrdinalIgnoreCase))
            return true;

        // The added separator stops a sibling such as "C:\Sync2" from matching root "C:\Sync". A
        // root of "C:\" keeps its single separator.
        var root = syncRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return candidatePath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class SyncConflictReadResult
{
    public DateTimeOffset? ExportedAtUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array, so it is not null when left unset.
    /// </summary>
    public IReadOnlyList<SyncConflictStatusItem> Conflicts { get; init; } = Array.Empty<SyncConflictStatusItem>();

    public string ErrorCode { get; init; }
}

public sealed class SyncConflictStatusItem
{
    public int AccountUid { get; init; }
    public string OperationId { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public string ConflictCode { get; init; } = string.Empty;
    public string LastErrorCode { get; init; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// Keep-local is offered only for a cloud-deleted conflict whose last error reports a local
    /// directory, not for the local file case.
    /// </summary>
    public bool CanKeepLocal => string.Equals(ConflictCode, SyncConflictDisplayRules.CloudDeletedLocalDataPresentCode, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(LastErrorCode, SyncConflictDisplayRules.LocalDirectoryDataPresentCode, StringComparison.OrdinalIgnoreCase);
}
