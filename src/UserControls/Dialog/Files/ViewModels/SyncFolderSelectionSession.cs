/*
 * Holds the selection state of the sync folder picker: the folders already synced, the newly
 * chosen folders with their breadcrumbs, and the row model the list binds to. Folders are compared
 * by an identity key. A subscribed share root is told apart by fid, fid_org and uid_original, and
 * any other folder by fid alone. Adding a folder removes pending choices that lie beneath it, and
 * HasSelectedAncestor lets callers refuse a folder that lies beneath an existing or pending
 * choice.
 */
using ObroLio.Resources.Models;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.UserControls.Dialog.Files.ViewModels;

internal sealed class SyncFolderSelectionResult
{
    public FileInfoModel File { get; init; } = new();
    public List<FileInfoModel> Catalog { get; init; } = [];
    public string IdentityKey => SyncFolderSelectionSession.GetIdentityKey(File);
}

internal sealed class SyncFolderSelectionSession
{
    public const int MaxSelectionCount = 20;
    public List<SyncFolderModel> ExistingFolders { get; init; } = [];
    public List<SyncFolderSelectionResult> PendingFolders { get; } = [];

    public bool IsExisting(FileInfoModel file)
    {
        var identityKey = GetIdentityKey(file);
        return ExistingFolders.Any(x => string.Equals(x.IdentityKey, identityKey, StringComparison.Ordinal));
    }

    public bool IsPending(FileInfoModel file)
    {
        var identityKey = GetIdentityKey(file);
        return PendingFolders.Any(x => string.Equals(x.IdentityKey, identityKey, StringComparison.Ordinal));
    }

    public bool HasSelectedAncestor(IReadOnlyCollection<FileInfoModel> catalog)
    {
        // Collects the positive fid and fid_org of every breadcrumb entry. Subscribed roots among
        // the selections are not treated as ancestors.
        var ancestorFids = catalog
            .SelectMany(x => new[] { x.fid, x.fid_org })
            .Where(x => x > 0)
            .ToHashSet();

        return ExistingFolders.Any(x => !x.IsSubscribedRoot && ancestorFids.Contains(x.Fid)) ||
            PendingFolders.Any(x => !IsSubscribedRoot(x.File) && ancestorFids.Contains(x.File.fid));
    }

    public void Add(FileInfoModel file, List<FileInfoModel> catalog)
    {
        if (IsExisting(file) || IsPending(file))
        {
            return;
        }

        // Drops pending folders that lie below the new one, found by its fid among their
        // breadcrumb ancestors, e.g. pending B with breadcrumb [Root, A, B] is removed when A is
        // added.
        PendingFolders.RemoveAll(x =>
        {
            if (IsSubscribedRoot(x.File))
            {
                return false;
            }

            return x.Catalog.Take(Math.Max(0, x.Catalog.Count - 1))
                .Any(parent => parent.fid > 0 && parent.fid == file.fid);
        });
        PendingFolders.Add(new SyncFolderSelectionResult { File = file, Catalog = catalog });
    }

    public void Remove(FileInfoModel file)
    {
        string identityKey = GetIdentityKey(file);
        PendingFolders.RemoveAll(x => string.Equals(x.IdentityKey, identityKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// A subscribed root has a positive fid_org that differs from its own fid, no parent, and
    /// is_shared 0.
    /// </summary>
    public static bool IsSubscribedRoot(FileInfoModel file) =>
        file.fid_org > 0 && file.parent_id == 0 && file.fid != file.fid_org && file.is_shared == 0;

    /// <summary>
    /// For example, an ordinary folder with fid 5 gives "ordinary:5", so two entries with the same
    /// fid count as one folder.
    /// </summary>
    public static string GetIdentityKey(FileInfoModel file) =>
        IsSubscribedRoot(file) ? $"subscribedRoot:{file.fid}:{file.fid_org}:{file.uid_original}" : $"ordinary:{file.fid}";
}

internal sealed class SyncFolderSelectableItem : BindableBase
{
    private bool _isSelected;

    public FileInfoModel File { get; init; } = new();
    public List<FileInfoModel> Catalog { get; init; } = [];
    public bool IsExisting { get; init; }
    public bool IsSelectable { get; init; }
    /// <summary>
    /// Existing folders cannot be selected again, and rows that cannot be selected are drawn at
    /// half opacity.
    /// </summary>
    public bool CanSelect => IsSelectable && !IsExisting;
    public double RowOpacity => CanSelect ? 1.0 : 0.5;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
                RaisePropertyChanged(nameof(IsChecked));
        }
    }
    /// <summary>
    /// Existing folders always show as checked, whatever IsSelected holds.
    /// </summary>
    public bool IsChecked => IsExisting || IsSelected;
    public void RefreshChecked() => RaisePropertyChanged(nameof(IsChecked));
}
