/*
 * Backs the settings page where the user picks cloud folders to sync and the local root folder
 * they sync into. On navigation it loads the current account's folder list from the shared
 * SettingConstant. Added folders come back from a picker dialog and are deduplicated, de-nested
 * and given unique local names. Removal first asks the sync engine through AppPipe to release the
 * local copy, and only then drops the entry. Every change goes through SaveSettings, which
 * serializes the whole SettingConstant as JSON, and then the engine is told to reload its
 * configuration.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Dialog.Files.ViewModels;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    /// <summary>
    /// KeepAlive and IsNavigationTarget both return false, so Prism never reuses an instance. Each
    /// visit reloads state in OnNavigatedTo, and leaving the page saves in OnNavigatedFrom.
    /// </summary>
    internal class SettingSyncFoldersViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Caps the list when loading, adding and persisting, so stored lists longer than this are
        /// cut to their first 20 entries.
        /// </summary>
        private const int MaxSyncFolderCount = 20;

        private SettingModel _settingConstant;
        private ObservableCollection<SyncFolderModel> _syncFolders;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        public SettingSyncFoldersViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {

            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // The parameter is either a command key string or a SyncFolderModel, which means
            // remove that single folder. The async removals are started without being awaited, so
            // the command returns before any engine round trip finishes.
            ActionCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Add"))
                {
                    OpenFolderPicker();
                }
                else if (p.Equals("SyncLocalPath"))
                {
                    SelectLocalPath();
                }
                else if (p.Equals("RemoveSelected"))
                {
                    _ = RemoveSelectedSyncFoldersAsync();
                }
                else if (p is SyncFolderModel folder)
                {
                    _ = RemoveSyncFolderAsync(folder);
                }
            });

            // Toggles selection either for a bound item or for a row click. Clicks whose original
            // source sits inside a CheckBox are ignored so the checkbox's own binding does not get
            // toggled twice. CanRemove is raised by hand because item IsSelected changes are not
            // observed here.
            SelectionCommand = new DelegateCommand<object>(p =>
            {
                if (p is SyncFolderModel folder)
                {
                    folder.IsSelected = !folder.IsSelected;
                    RaisePropertyChanged(nameof(CanRemove));
                }
                else if (p is MouseButtonEventArgs args && !IsFromCheckBox(args.OriginalSource as DependencyObject) && args.Source is FrameworkElement element && element.DataContext is SyncFolderModel target)
                {
                    target.IsSelected = !target.IsSelected;
                    RaisePropertyChanged(nameof(CanRemove));
                    // Marks the click handled so the routed event does not reach parent handlers.
                    args.Handled = true;
                }
            });
        }

        public SettingModel SettingConstant
        {
            // Lazily adopts the app-wide settings instance, so every edit below mutates that
            // shared object rather than a copy made here.
            get { return _settingConstant ??= App.GlobalVariable.SettingConstant; }
            set { SetProperty(ref _settingConstant, value); }
        }

        public bool IsSaveSyncLog
        {
            get { return SettingConstant.IsSaveSyncLog; }
            set
            {
                // Returning early on an unchanged value avoids a redundant save and engine reload
                // when the binding writes back the same value.
                if (SettingConstant.IsSaveSyncLog == value) return;
                SettingConstant.IsSaveSyncLog = value;
                RaisePropertyChanged(nameof(IsSaveSyncLog));
                PersistSaveSyncLogAndReloadEngine();
            }
        }

        public ObservableCollection<SyncFolderModel> SyncFolders
        {
            get { return _syncFolders ??= []; }
            set { SetProperty(ref _syncFolders, value); }
        }

        public string SyncFolderCountText
        {
            // Not raised automatically when SyncFolders changes, so callers raise it after
            // reloading or persisting.
            get { return string.Format(Langs.Lang.SyncFoldersCountFormat, SyncFolders.Count, MaxSyncFolderCount); }
        }

        public double ViewHeight
        {
            // Grows 72 per folder from a base of 226, clamped to 620..848. For example, 0–5
            // folders give 620, 6 gives 658, 8 gives 802, and 9 or more give 848.
            get { return Math.Min(848, Math.Max(620, 226 + SyncFolders.Count * 72)); }
        }

        public bool CanRemove
        {
            get { return SyncFolders.Any(x => x.IsSelected); }
        }

        public DelegateCommand<object> ActionCommand { get; }
        public DelegateCommand<object> SelectionCommand { get; }

        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Saves on leave so thumbnail or size changes that were not yet saved are written.
            SaveSettings();
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Tells the hosting settings view model which title to show for this page.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>
            {
                { "Title", Langs.Lang.SyncFolders }
            }));
            ReloadSyncFolders();
            // Runs after the reload so the engine gets the flag computed from the freshly loaded
            // list.
            NotifyCloudConfigurationChanged();
        }

        /// <summary>
        /// Also false when UserInfo is null. Every add, remove and root change returns silently
        /// when this is false.
        /// </summary>
        private static bool CanManageSyncFolders => SyncDiskChannelRules.IsEnabled && App.GlobalVariable.UserInfo?.is_vip == 1;

        private void OpenFolderPicker()
        {
            if (!CanManageSyncFolders) return;

            if (SyncFolders.Count >= MaxSyncFolderCount)
            {
                ShowMessage(string.Format(Langs.Lang.SyncFoldersMaxFormat, MaxSyncFolderCount));
                return;
            }

            // Hands the picker a snapshot of the current list so it can account for folders
            // already chosen.
            var session = new SyncFolderSelectionSession
            {
                ExistingFolders = SyncFolders.ToList()
            };
            _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters
            {
                { "value", "SyncFolderSelectView" },
                { "Title", Langs.Lang.SyncFoldersChoose },
                { "IsShare", false },
                { "Session", session }
            }, (args) =>
            {
                if (args.Result != ButtonResult.Yes)
                {
                    return;
                }

                var results = args.Parameters.GetValue<List<SyncFolderSelectionResult>>("value");
                if (results is null || results.Count == 0)
                    return;
                var changed = false;
                // Compound |= does not short-circuit, so every result is attempted even after one
                // has already succeeded.
                foreach (var result in results)
                    changed |= AddSyncFolder(result.File, result.Catalog);
                // Persists once after the batch instead of once per added folder.
                if (changed)
                    PersistSyncFolders();
            });
        }

        private void SelectLocalPath()
        {
            if (!CanManageSyncFolders) return;

            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            var path = dialog.SelectedPath;
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Rejects an existing non-empty directory unless it is the root already configured.
            // Paths are compared after GetFullPath and trimming a trailing separator, ignoring
            // case, so "D:\Sync\" matches a stored "d:\sync". A missing or empty directory is
            // accepted.
            if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any() &&
                (string.IsNullOrWhiteSpace(SettingConstant.SyncLocalPath) ||
                !string.Equals(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(SettingConstant.SyncLocalPath).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
            {
                ShowMessage(Langs.Lang.SyncFoldersSelectEmptyLocal);
                return;
            }

            // Creates the chosen folder if it is missing, and does nothing when it already exists.
            Directory.CreateDirectory(path);
            SettingConstant.SyncLocalPath = path;
            SaveSettings();
            NotifyCloudConfigurationChanged();
        }

        private void ReloadSyncFolders()
        {
            var uid = App.GlobalVariable.UserInfo.uid_org;
            List<SyncFolderModel> stored;
            SettingConstant.SyncFoldersByUser ??= [];
            // Lookup order is the per-user entry keyed by uid string, then the single legacy list
            // if it was saved for this same uid, otherwise an empty list.
            if (uid > 0 && SettingConstant.SyncFoldersByUser.TryGetValue(uid.ToString(), out var perUser))
                stored = perUser;
            else if (SettingConstant.SyncFolderAccountUid == uid)
                stored = SettingConstant.SyncFolders ?? [];
            else
                stored = [];
            // Drops entries with no fid and keeps at most the cap. SetProperty raises SyncFolders,
            // but the derived properties are raised separately below.
            SyncFolders = new ObservableCollection<SyncFolderModel>(stored
                .Where(x => x.Fid > 0)
                .Take(MaxSyncFolderCount));
            RaisePropertyChanged(nameof(SyncFolderCountText));
            RaisePropertyChanged(nameof(ViewHeight));
            // Started without awaiting, so the list shows immediately and sizes and thumbnails
            // fill in later.
            _ = RefreshMissingFolderMetadataAsync();
        }

        private async Task RefreshMissingFolderMetadataAsync()
        {
            // && binds tighter than ||, so a folder qualifies when its size is non-positive or
            // when all three thumbnails are blank.
            var source = SyncFolders.Where(x => x.Size <= 0 || string.IsNullOrWhiteSpace(x.Thumb) && string.IsNullOrWhiteSpace(x.ThumbBig) && string.IsNullOrWhiteSpace(x.ThumbSmall)).ToList();
            if (source.Count == 0) return;
            // All info requests run concurrently. A folder whose request throws yields null and is
            // skipped, so one failure does not stop the rest.
            var updates = await Task.WhenAll(source.Select(async folder =>
            {
                // Subscribed roots store the original fid, which is the one queried when present.
                var fid = folder.FidOriginal > 0 ? folder.FidOriginal : folder.Fid;
                try
                {
                    var info = IFHandle.Analyze<FileInfoModel>(await FbInterface.File_infoAsync(fid).ConfigureAwait(false), out _, "file");
                    return (folder, info);
                }
                catch
                {
                    return (folder, null);
                }
            })).ConfigureAwait(false);
            var changed = false;
            // ConfigureAwait(false) may leave this on a pool thread, so the bound models are
            // updated on the UI dispatcher, synchronously so that changed is final before it is
            // checked.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var (folder, file) in updates.Where(x => x.Item2 is not null))
                {
                    // Only a positive reported size overwrites the stored one.
                    if (file.file_size > 0 && folder.Size != file.file_size)
                    {
                        folder.Size = file.file_size;
                        changed = true;
                    }
                    // Nulls become empty strings, matching how AddSyncFolder stores thumbnails, so
                    // an unchanged folder does not count as changed.
                    var thumb = file.thumb ?? string.Empty;
                    var thumbBig = file.thumb_big ?? string.Empty;
                    var thumbSmall = file.thumb_small ?? string.Empty;
                    if (folder.Thumb != thumb || folder.ThumbBig != thumbBig || folder.ThumbSmall != thumbSmall || folder.IsCustomThumb != file.is_custom_thumb)
                    {
                        folder.Thumb = thumb;
                        folder.ThumbBig = thumbBig;
                        folder.ThumbSmall = thumbSmall;
                        folder.IsCustomThumb = file.is_custom_thumb;
                        changed = true;
                    }
                }
            });
            // Saves but does not notify the engine, since only display metadata changed.
            if (changed)
                SaveSettings();
        }

        private bool AddSyncFolder(FileInfoModel file, List<FileInfoModel> catalog)
        {
            // Accepts only real directories with a positive fid while the list is below the cap.
            if (file is null || file.is_dir != 1 || file.fid <= 0 || SyncFolders.Count >= MaxSyncFolderCount) return false;
            var subscribedRoot = SyncFolderSelectionSession.IsSubscribedRoot(file);
            // Entries carrying an original fid are accepted only as subscribed roots, and shared
            // entries are always refused.
            if ((file.fid_org > 0 && !subscribedRoot) || file.is_shared == 1) return false;
            // Collects fid and fid_org of every catalog entry except the last. For example, a
            // catalog [A(1), B(2, org 7), C(3)] yields ancestors [1, 2, 7].
            var ancestors = catalog is null || catalog.Count <= 1 ? [] : catalog.Take(catalog.Count - 1).SelectMany(x => new[] { x.fid, x.fid_org }).Where(x => x > 0).Distinct().ToList();
            var folder = new SyncFolderModel
            {
                Kind = subscribedRoot ? "subscribedRoot" : "ordinary",
                Fid = file.fid,
                FidOriginal = subscribedRoot ? file.fid_org : 0,
                ParentFid = file.parent_id,
                ShareFid = subscribedRoot ? file.fid_org : 0,
                FromUid = file.uid_original,
                ReadOnly = file.read_only,
                Size = file.file_size,
                Name = file.file_name,
                Path = BuildSyncFolderPath(file, catalog),
                Thumb = file.thumb ?? string.Empty,
                ThumbBig = file.thumb_big ?? string.Empty,
                ThumbSmall = file.thumb_small ?? string.Empty,
                IsCustomThumb = file.is_custom_thumb,
                AncestorFids = subscribedRoot ? [] : ancestors
            };
            if (SyncFolders.Any(x => x.IdentityKey == folder.IdentityKey)) return false;
            // Nesting in either direction is resolved in favour of the new folder: adding a parent
            // drops its listed children, and adding a child drops its listed parent.
            var nested = SyncFolders.Where(existing => IsAncestor(existing, folder) || IsAncestor(folder, existing)).ToList();
            foreach (var item in nested) SyncFolders.Remove(item);
            // Falls back to "Folder {fid}" when sanitizing leaves nothing. A case-insensitive
            // clash appends the fid once, so a second "Docs" with fid 42 becomes "Docs (42)".
            var localName = FileHelper.SanitizeFileName(folder.Name);
            if (string.IsNullOrWhiteSpace(localName)) localName = $"Folder {folder.Fid}";
            if (SyncFolders.Any(x => string.Equals(x.LocalName, localName, StringComparison.OrdinalIgnoreCase))) localName = $"{localName} ({folder.Fid})";
            folder.LocalName = localName;
            SyncFolders.Add(folder);
            RaisePropertyChanged(nameof(ViewHeight));
            return true;
        }

        private async Task RemoveSyncFolderAsync(SyncFolderModel folder)
        {
            if (!CanManageSyncFolders) return;
            // The local copy must be released first. The list entry stays if the engine refuses or
            // the user declines.
            if (!await TrySafeRemoveLocalFolderAsync(folder)) return;
            if (!SyncFolders.Remove(folder)) return;
            RaisePropertyChanged(nameof(CanRemove));
            RaisePropertyChanged(nameof(ViewHeight));
            await PersistSyncFoldersAfterSafeRemoveAsync();
        }

        private async Task RemoveSelectedSyncFoldersAsync()
        {
            if (!CanManageSyncFolders) return;
            var selected = SyncFolders.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0) return;
            var removed = false;
            // Stops at the first folder that cannot be released. Folders already removed stay
            // removed and are still persisted.
            foreach (var folder in selected)
            {
                if (!await TrySafeRemoveLocalFolderAsync(folder))
                    break;
                SyncFolders.Remove(folder);
                removed = true;
            }
            if (!removed) return;
            RaisePropertyChanged(nameof(CanRemove));
            RaisePropertyChanged(nameof(ViewHeight));
            await PersistSyncFoldersAfterSafeRemoveAsync();
        }

        private async Task<bool> TrySafeRemoveLocalFolderAsync(SyncFolderModel folder)
        {
            string? localPath = ResolveLocalSyncFolderPath(folder);

            // With no root or local name nothing exists on disk to release, so removal proceeds.
            if (string.IsNullOrWhiteSpace(localPath))
                return true;

            var result = await AppPipe.TrySafeRemoveSyncFolderAsync(localPath, false, 90000);
            // A pending-work block prompts the user. Declining returns false without a message,
            // and confirming retries with the force flag set.
            if (result.Status == AppPipe.SafeRemoveSyncFolderStatus.BlockedPending)
            {
                var forceRemove = await ConfirmForceSafeRemoveAsync(folder.Name ?? folder.LocalName);
                if (!forceRemove)
                    return false;

                result = await AppPipe.TrySafeRemoveSyncFolderAsync(localPath, true, 90000);
            }

            switch (result.Status)
            {
                case AppPipe.SafeRemoveSyncFolderStatus.Ok:
                case AppPipe.SafeRemoveSyncFolderStatus.NotFound:
                    return true;
                case AppPipe.SafeRemoveSyncFolderStatus.BlockedPending:
                    ShowMessage(Langs.Lang.SyncFoldersRemoveBlockedPending);
                    return false;
                // An unreachable engine counts as success only when the local folder is already
                // gone.
                case AppPipe.SafeRemoveSyncFolderStatus.EngineUnavailable:
                    if (Directory.Exists(localPath))
                    {
                        ShowMessage(Langs.Lang.SyncFoldersRemoveEngineUnavailable);
                        return false;
                    }
                    return true;
                default:
                    ShowMessage(string.IsNullOrWhiteSpace(result.Message) ? Langs.Lang.SyncFoldersRemoveFailed : string.Format(Langs.Lang.SyncFoldersRemoveFailedFormat, result.Message));
                    return false;
            }
        }

        /// <summary>
        /// Turns the callback-based dialog into an awaitable result. TrySetResult makes a repeated
        /// callback harmless.
        /// </summary>
        private Task<bool> ConfirmForceSafeRemoveAsync(string? folderName)
        {
            string name = string.IsNullOrWhiteSpace(folderName) ? Langs.Lang.SyncFoldersForceRemoveThisFolder : folderName;
            string message = string.Format(Langs.Lang.SyncFoldersForceRemoveConfirmFormat, name);
            var tcs = new TaskCompletionSource<bool>();
            _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters
            {
                { "value", message }
            }, args => tcs.TrySetResult(args.Result == ButtonResult.Yes));
            return tcs.Task;
        }

        /// <summary>
        /// Returns null when either part is blank or when GetFullPath throws on an invalid combined
        /// path.
        /// </summary>
        private string? ResolveLocalSyncFolderPath(SyncFolderModel folder)
        {
            if (string.IsNullOrWhiteSpace(SettingConstant.SyncLocalPath) || string.IsNullOrWhiteSpace(folder.LocalName))
                return null;

            try
            {
                return Path.GetFullPath(Path.Combine(SettingConstant.SyncLocalPath, folder.LocalName));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the same state as PersistSyncFolders but awaits the engine. With no folders left
        /// the cloud process is stopped, otherwise a reload is sent on a pool thread and awaited.
        /// </summary>
        private async Task PersistSyncFoldersAfterSafeRemoveAsync()
        {
            var uid = App.GlobalVariable.UserInfo.uid_org;
            var items = SyncFolders.Take(MaxSyncFolderCount).ToList();
            SettingConstant.SyncFoldersByUser ??= [];
            // A non-positive uid skips the per-user entry, but the legacy list and its owner uid
            // are still written.
            if (uid > 0)
                SettingConstant.SyncFoldersByUser[uid.ToString()] = items;
            SettingConstant.SyncFolderAccountUid = uid;
            SettingConstant.SyncFolders = items;
            RaisePropertyChanged(nameof(SyncFolderCountText));
            SaveSettings();
            if (!items.Any(x => x.Fid > 0))
            {
                await AppPipe.TryStopCloudAsync(60000);
                return;
            }
            await Task.Run(() =>
            {
                var appPipe = new AppPipe();
                appPipe.EnsureCloudRunningAndSend(new List<string> { "FoxBoxConfig:Reload" }, true);
            });
        }

        private static bool IsAncestor(SyncFolderModel possibleAncestor, SyncFolderModel folder)
        {
            // Subscribed roots never count as ancestors or descendants. Otherwise the check
            // matches the candidate's fid, or its original fid, in the folder's ancestor list.
            if (possibleAncestor.IsSubscribedRoot || folder.IsSubscribedRoot) return false;
            return folder.AncestorFids.Contains(possibleAncestor.Fid)
                || (possibleAncestor.FidOriginal > 0 && folder.AncestorFids.Contains(possibleAncestor.FidOriginal));
        }

        /// <summary>
        /// Builds a display path from catalog names with positive fids and appends the file's own
        /// name unless it is already last. For example, [Root(fid 0), Work, Docs] with file Docs
        /// gives "Work / Docs".
        /// </summary>
        private static string BuildSyncFolderPath(FileInfoModel file, List<FileInfoModel>? catalog)
        {
            var parts = (catalog ?? [])
                .Where(x => x.fid > 0 && !string.IsNullOrWhiteSpace(x.file_name))
                .Select(x => x.file_name)
                .ToList();
            if (parts.Count == 0 || !string.Equals(parts[^1], file.file_name, StringComparison.Ordinal))
                parts.Add(file.file_name);
            return string.Join(" / ", parts);
        }

        private void PersistSyncFolders()
        {
            var uid = App.GlobalVariable.UserInfo.uid_org;
            var items = SyncFolders.Take(MaxSyncFolderCount).ToList();
            SettingConstant.SyncFoldersByUser ??= [];
            // Mirrors the list into both the per-user map and the legacy single-account fields
            // that ReloadSyncFolders falls back to.
            if (uid > 0) SettingConstant.SyncFoldersByUser[uid.ToString()] = items;
            SettingConstant.SyncFolderAccountUid = uid;
            SettingConstant.SyncFolders = items;
            RaisePropertyChanged(nameof(SyncFolderCountText));
            SaveSettings();
            NotifyCloudConfigurationChanged();
        }

        private void NotifyCloudConfigurationChanged()
        {
            // Computed on the calling thread before Task.Run, so the background work does not
            // enumerate the observable collection.
            var hasSyncFolders = SyncFolders.Any(x => x.Fid > 0);
            _ = Task.Run(() =>
            {
                var appPipe = new AppPipe();
                appPipe.EnsureCloudRunningAndSend(new List<string> { "FoxBoxConfig:Reload" }, hasSyncFolders);
            });
        }

        private void SaveSettings()
        {
            // Stamps the current account and device identifiers into the settings before every
            // write, then stores the whole object as JSON under one key.
            SettingConstant.Sync_uid = App.GlobalVariable.UserInfo.uid_v2;
            SettingConstant.Sync_uid_org = App.GlobalVariable.UserInfo.uid_org.ToString();
            SettingConstant.Sync_open_udid = App.GlobalVariable.Device.open_udid;
            UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(SettingConstant));
        }

        private void PersistSaveSyncLogAndReloadEngine()
        {
            SaveSettings();
            // Besides saving, this path writes the host snapshot, and the reload request's
            // exceptions are swallowed inside the background task.
            SyncHostSnapshotWriter.TryWrite();
            _ = Task.Run(() =>
            {
                try
                {
                    var appPipe = new AppPipe();
                    appPipe.EnsureCloudRunningAndSend(new List<string> { "FoxBoxConfig:Reload" }, false);
                }
                catch { }
            });
        }

        private void ShowMessage(string message)
        {
            // Shows the message in the tooltip dialog with code 0 and no result callback.
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 0, msg = message } } }, null);
        }

        private static bool IsFromCheckBox(DependencyObject? source)
        {
            // Walks up the visual tree from the click source, so clicks on a checkbox's inner
            // parts are still recognised.
            while (source is not null)
            {
                if (source is CheckBox) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }
    }
}
