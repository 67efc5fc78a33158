/*
 * Backs the settings home page: it shows cache size, the sync-folder count and the sync-conflict
 * count, and runs the page's buttons through one command keyed by a string. On each visit
 * OnNavigatedTo clears the shell title, refreshes the audio-priority text, recounts sync folders,
 * starts an async conflict reload when the sync-disk channel is enabled, and measures the cache
 * folder. The conflict reload and OnNavigatedFrom share a version counter, so a reload that ends
 * after the page is left, or after a newer reload began, drops its result. Conflict results are
 * applied on the WPF dispatcher thread.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using DialogResult = System.Windows.Forms.DialogResult;
using Path = System.IO.Path;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    class SettingHomeViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Used only as the upper limit shown in SyncFolderCountText; nothing in this class stops
        /// the count from exceeding it.
        /// </summary>
        const int MaxSyncFolderCount = 20;

        //设置页
        private UserInfoModel _userInfo;
        /// <summary>
        /// Filled on first read with the global SettingModel instance, so edits made through
        /// SettingConstant change the shared settings object itself.
        /// </summary>
        private SettingModel _settingConstant;
        private long _cacheLength;
        private int _syncFolderCount;
        private int _syncConflictCount;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Each conflict reload increments this and keeps its own value; OnNavigatedFrom also
        /// increments it. A reload applies its count only while the counter still equals the value
        /// it took.
        /// </summary>
        private int _reloadVersion;

        public SettingHomeViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // The parameter must be non-null, because Equals is called on it; a string that
            // matches no branch does nothing.
            ActionCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("SelectPath"))
                {
                    FolderBrowserDialog folder = new FolderBrowserDialog();
                    // A cancelled dialog, an empty path or the folder already in use leaves the
                    // path and the watcher untouched.
                    if (folder.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(folder.SelectedPath) && !SettingConstant.DownloadPath.Equals(folder.SelectedPath))
                    {
                        SettingConstant.DownloadPath = folder.SelectedPath;
                        // The restart comes after the assignment, so the watcher is started only
                        // once DownloadPath holds the new folder.
                        FileWatcher.WatcherOffline.StopWatcher();
                        FileWatcher.WatcherOffline.StartWatcher();
                    }
                }
                else if (p.Equals("ClearCache"))
                {
                    // The displayed size drops to zero at once, before the background deletion has
                    // run; it is measured again only on the next visit.
                    CacheLength = 0;

                    // Database errors are swallowed so that the roaming files are still deleted.
                    try
                    {
                        FileListDatabase.Clear();
                        FileViewDatabase.Clear();
                        FileSortDatabase.Clear();
                    }
                    catch { }

                    // The deletion runs on the thread pool and is not awaited, so the command
                    // returns at once and any exception is not observed here.
                    Task.Run(new Action(() =>
                    {
                        FileHelper.DirectoryFileDeleteTraversal(new DirectoryInfo(App.GlobalVariable.RoamingPath));
                    }));
                }
                else if (p.Equals("SpeedTest"))
                {
                    _dialog.ShowDialog(PrismManager.SpeedTestView);
                }
                else if (p.Equals("Regular"))
                {
                    // Sends IsIconStyle=false to the file-info header; the "Bold" branch sends
                    // true.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel,new Dictionary<string, object>() { { "IsIconStyle", false } }));
                }
                else if (p.Equals("Bold"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel, new Dictionary<string, object>() { { "IsIconStyle", true } }));
                }
            });
        }

        public UserInfoModel UserInfo
        {
            // Cached on first read; the setter replaces only this local reference, not
            // App.GlobalVariable.UserInfo.
            get { return _userInfo ?? (_userInfo = App.GlobalVariable.UserInfo); }
            set { SetProperty(ref _userInfo, value); }
        }

        public SettingModel SettingConstant
        {
            get { return _settingConstant ?? (_settingConstant = App.GlobalVariable.SettingConstant); }
            set { SetProperty(ref _settingConstant, value); }
        }

        public long CacheLength
        {
            get { return _cacheLength; }
            set { SetProperty(ref _cacheLength, value); }
        }

        public string VideoQualityDescription
        {
            get
            {
                const string SEPARATOR = " > ";
                // Joins the Number of each stored quality in list order, e.g. numbers "A", "B"
                // give "A > B"; a null list gives an empty string.
                return string.Join(SEPARATOR, SettingConstant.Quality?.Select(x => x.Number) ?? Enumerable.Empty<string>());
            }
        }

        //音频下载语言优先级
        public string AudioDownloadLanguagePriorityDescription
        {
            get { return AudioLanguagePriorityHelper.GetDescription(); }
        }

        //优先级简化映射
        public IEnumerable<string> AudioPrioritySummaryItems
        {
            get
            {
                // Only the keys of the current priority entries are exposed, in the helper's
                // order.
                return AudioLanguagePriorityHelper.GetCurrentPriority().Select(x => x.Key);
            }
        }

        public string SyncFolderCountText
        {
            get
            {
                // The format receives the current count and the limit 20.
                return string.Format(ObroLio.Resources.Langs.Lang.SyncFoldersCountFormat, _syncFolderCount, MaxSyncFolderCount);
            }
        }

        public int SyncConflictCount
        {
            get
            {
                return _syncConflictCount;
            }
            private set
            {
                // SetProperty returns true only when the value changes, so the three dependent
                // properties, which all read _syncConflictCount, are notified only then.
                if (SetProperty(ref _syncConflictCount, value))
                {
                    RaisePropertyChanged(nameof(HasSyncConflicts));
                    RaisePropertyChanged(nameof(ShowSyncConflicts));
                    RaisePropertyChanged(nameof(ConflictCountText));
                }
            }
        }

        public bool HasSyncConflicts
        {
            get
            {
                return _syncConflictCount > 0;
            }
        }

        public bool ShowSyncDisk
        {
            get { return SyncDiskChannelRules.IsEnabled; }
        }

        public bool ShowSyncConflicts
        {
            get
            {
                // False when UserInfo is null, when the user's is_vip is not 1, or when there are
                // no conflicts.
                return SyncDiskChannelRules.IsEnabled && UserInfo?.is_vip == 1 && _syncConflictCount > 0;
            }
        }

        public string ConflictCountText
        {
            get
            {
                return string.Format(ObroLio.Resources.Langs.Lang.SyncConflictsCountFormat, _syncConflictCount);
            }
        }

        public DelegateCommand<object> ActionCommand { get; set; }

        /// <summary>
        /// With KeepAlive and IsNavigationTarget both false, Prism builds a fresh instance for each
        /// visit and removes it on leaving, so every value here is rebuilt in OnNavigatedTo.
        /// </summary>
        public bool KeepAlive
        {
            get { return false; }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Invalidates any conflict reload still in flight, so it cannot write a count after
            // the page is left.
            Interlocked.Increment(ref _reloadVersion);
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>() { { "Title", string.Empty } }));
            // The stored priority is validated first, so the two properties raised next read the
            // checked value.
            AudioLanguagePriorityHelper.EnsureStoredPriorityValid();
            RaisePropertyChanged(nameof(AudioDownloadLanguagePriorityDescription));
            RaisePropertyChanged(nameof(AudioPrioritySummaryItems));
            ReloadSyncFolders();
            // Not awaited; the method handles its own failures. When the channel is disabled the
            // count stays at its current value, 0 on a fresh instance.
            if (SyncDiskChannelRules.IsEnabled)
                _ = ReloadSyncConflictCountAsync();

            // Measured synchronously on the calling thread; if the folder is missing CacheLength
            // stays at 0.
            if (Directory.Exists(App.GlobalVariable.RoamingPath))
            {
                DirectoryInfo info = new DirectoryInfo(Path.Combine(App.GlobalVariable.RoamingPath));
                CacheLength = FileHelper.DirectoryFileLengthTraversal(info);
            }
        }

        private void ReloadSyncFolders()
        {
            // Read straight from the global user, not through the cached UserInfo property.
            var uidOrg = App.GlobalVariable.UserInfo.uid_org;
            var settingModel = SettingConstant;
            // Writes an empty dictionary into the shared settings when none exists.
            settingModel.SyncFoldersByUser ??= new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<SyncFolderModel>>();

            List<SyncFolderModel> folders;
            // Lookup order: the per-user map keyed by the uid as a string when the uid is above 0,
            // then the single list when its account uid matches, otherwise no folders. A uid of 0
            // never reaches the map.
            if (uidOrg > 0 && SettingConstant.SyncFoldersByUser.TryGetValue(uidOrg.ToString(), out var userFolders))
                folders = userFolders;
            else if (SettingConstant.SyncFolderAccountUid == uidOrg)
                folders = SettingConstant.SyncFolders ?? new System.Collections.Generic.List<SyncFolderModel>();
            else
                folders = new System.Collections.Generic.List<SyncFolderModel>();
            // Only entries whose Fid is above 0 count; e.g. Fids 5, 0 and 8 give 2.
            _syncFolderCount = folders.Count(x => x.Fid > 0);
            RaisePropertyChanged(nameof(SyncFolderCountText));
        }

        private async Task ReloadSyncConflictCountAsync()
        {
            var reloadVersion = Interlocked.Increment(ref _reloadVersion);
            try
            {
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why the
                // result is applied through RunOnUiAsync.
                var available = await AppPipe.RequestSyncConflictStatusAsync(5000).ConfigureAwait(false);
                if (reloadVersion != Volatile.Read(ref _reloadVersion))
                    return;

                var count = 0;
                if (available)
                {
                    var uidOrg = App.GlobalVariable.UserInfo.uid_org;
                    var readResult = SyncConflictSnapshotReader.Read(SyncConflictDisplayRules.DefaultStatusSnapshotPath, uidOrg);
                    if (reloadVersion != Volatile.Read(ref _reloadVersion))
                        return;
                    // A non-blank ErrorCode leaves the count at 0.
                    if (string.IsNullOrWhiteSpace(readResult.ErrorCode))
                        count = readResult.Conflicts.Count;
                }

                await RunOnUiAsync(() =>
                {
                    // Checked once more on the UI thread, since the page may have been left while
                    // this call was queued.
                    if (reloadVersion == Volatile.Read(ref _reloadVersion))
                        SyncConflictCount = count;
                }).ConfigureAwait(false);
            }
            catch
            {
                // Any failure shows zero conflicts, under the same version check.
                await RunOnUiAsync(() =>
                {
                    if (reloadVersion == Volatile.Read(ref _reloadVersion))
                        SyncConflictCount = 0;
                }).ConfigureAwait(false);
            }
        }

        private static Task RunOnUiAsync(Action action)
        {
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            // Already on the UI thread: the action runs inline and a completed task is returned.
            // Otherwise it is queued at Normal priority and the returned task completes after it
            // runs.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal).Task;
        }
    }
}
