/*
 * Backs the recent-files page. It fetches the user's recent list from the server in pages of 10,
 * shows a cached copy from FileListDatabase first, and routes clicks, context-menu choices and
 * drags to dialogs, downloads, players and navigation. Files holds top-level entries, and each may
 * carry sub_files; the selection lives either on top-level entries or on the sub files of one
 * entry, and most commands rebuild it from those IsSelected flags. First navigation, revisits,
 * event-aggregator messages and Refresh all end in PageLoad, which replaces Files, normalizes the
 * entries and queues OnFileViewRefresh to show them. OnFileAction is the single dispatcher for
 * menu headers and scroll events.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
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

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.ViewModels
{
    class FileInfoRecentViewModel : BindableBase, INavigationAware
    {
        #region 变量
        /// <summary>
        /// Root entry for the page. It stays null until the first OnNavigatedTo, and that null is
        /// how the first visit is told apart from later ones; its file_name is also the
        /// FileListDatabase key under which the raw listing response is cached.
        /// </summary>
        private FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }

        /// <summary>
        /// The listing shown in the view. PageLoad replaces the instance, while paging appends to
        /// it; paging callbacks compare against a saved reference to this instance, so a page that
        /// arrives after a reload is dropped instead of being mixed into the new list.
        /// </summary>
        private ObservableCollection<FileInfoModel> _files;
        public ObservableCollection<FileInfoModel> Files
        {
            get { return _files ??= new ObservableCollection<FileInfoModel>(); }
            set { SetProperty(ref _files, value); }
        }

        /// <summary>
        /// Paging and spinner state. A fresh instance is assigned on every full reload so that
        /// IndexPage restarts, and each request takes its page number by pre-incrementing
        /// IndexPage.
        /// </summary>
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            get { return _loading ??= new LoadingMoreModel(); }
            set { SetProperty(ref _loading, value); }
        }

        /// <summary>
        /// Items for the shared ContextMenuFileInfo resource, whose DataContext is set to this view
        /// model; rebuilt on each right click so the headers, IsEnabled and Visibility reflect the
        /// item clicked at that moment.
        /// </summary>
        private List<MenuItemModel> _menuSelection;
        public List<MenuItemModel> MenuSelection
        {
            get { return _menuSelection ??= new List<MenuItemModel>(); }
            set { SetProperty(ref _menuSelection, value); }
        }

        /// <summary>
        /// Static, so it holds the dialog service passed to the most recently constructed instance
        /// and is shared by all instances.
        /// </summary>
        public static IDialogService _dialog2;

        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Journal of the file-view region, captured by OnFileViewRefresh; ViewSwitch reads its
        /// current entry to tell which view is showing and does nothing while it is null.
        /// </summary>
        private IRegionNavigationJournal _journal;

        /// <summary>
        /// Counts OnNavigatedTo calls so that a navigation resuming after its await can detect that
        /// a newer one has started and stop.
        /// </summary>
        private int _navEpoch;
        #endregion

        #region 构造函数
        public FileInfoRecentViewModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _dialog2 = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            //消息订阅模板
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.FileInfoRecentViewModel));

            // Prism filters each subscription: OnMessageReceived runs on the publisher's thread
            // only for messages keyed to this view model, whereas this one runs on the UI thread
            // for any message whose dictionary carries the play-progress key. Passing false keeps
            // only a weak reference to the subscriber.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnPlayProgressChanged, ThreadOption.UIThread, false, msg => msg.Value.ContainsKey(PrismManager.PlayProgressChanged));

            #region 文件双击 
            // Opens the double-clicked entry. The working list is the selected top-level entries,
            // or, when none are selected, every sub file of the first entry with a selected sub
            // file (the whole group, not just the selected ones). The clicked item must be in that
            // list, so a double click outside the current selection is ignored. The same list
            // feeds the image browser and the audio playlist, so those can step through the group.
            FileOpenCommand = new DelegateCommand<object>(p =>
            {
                List<FileInfoModel>? files = Files.Where(x => x.IsSelected).ToList();
                if (files.Count == 0)
                {
                    List<FileInfoModel>? subFiles = Files.FirstOrDefault(x => x.sub_files?.Any(b => b.IsSelected) == true)?.sub_files;
                    if (subFiles != null)
                    {
                        files.AddRange(subFiles);
                    }
                }
                if (p is FileInfoModel fileInfo)
                {
                    if (files.Count == 0 || !files.Contains(fileInfo))
                    {
                        return;
                    }

                    // Folders open in the content region, and after navigation the main window
                    // view model receives that region's journal. The entry with fid 0 is opened
                    // with no parameters; every other folder is passed as Known.
                    if (fileInfo.is_dir == 1)
                    {
                        if (fileInfo.fid == 0)
                        {
                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                            {
                                IRegionNavigationJournal? journal = args.Context.NavigationService.Journal;
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", journal } }));
                            });
                        }
                        else
                        {
                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal } }));
                            }, new NavigationParameters() { { "Known", fileInfo } });
                        }
                    }
                    else if (fileInfo.Extension == FileExtension.Video)
                    {
                        VideoQualityHelper.PlayVideo(fileInfo, _dialog, _container, _regionManager, _eventAggregator);
                    }
                    else if (fileInfo.Extension == FileExtension.Image)
                    {
                        // The browser receives the clicked image plus only the image entries from
                        // the working list, so paging inside it stays within that list.
                        _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters() { { "value", fileInfo }, { "Files", files.Where(x => x.Extension == FileExtension.Image).ToList() } });
                    }
                    else if (fileInfo.Extension == FileExtension.Torrent)
                    {
                        // Torrent and music-list files open modal dialogs that receive only the
                        // clicked file.
                        _dialog.ShowDialog(PrismManager.CloudDownloadView, new DialogParameters() { { "fileInfo", fileInfo } });
                    }
                    else if (fileInfo.Extension == FileExtension.Musiclist)
                    {
                        _dialog.ShowDialog(PrismManager.AudioPlayerMusiclistView, new DialogParameters() { { "value", PrismManager.MusiclistView }, { "fileInfo", fileInfo } });
                    }
                    else if (fileInfo.Extension == FileExtension.Audio)
                    {
                        App.GlobalVariable.AudioPlayer.FileInfoML = null;
                        // FileInfoML is cleared, then the playlist is rebuilt from the audio
                        // entries of the working list; only after that is the clicked file played
                        // and the player shown as the mini page.
                        App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(files.Where(x => x.Extension == FileExtension.Audio));
                        App.GlobalVariable.AudioPlayer.AudioSwitchCommand?.Execute(fileInfo);
                        App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand?.Execute(AudioDisplayEnum.MiniPage);
                    }
                    else if (fileInfo.Extension == FileExtension.Epub)
                    {
                        // Builds the reader request from fid_original, the user's uid_v2, a mobi
                        // flag and an expiry in Unix seconds 43200 s (12 hours) ahead of now. For
                        // example, a current value of 1000 s gives expired_date 44200. The JSON
                        // goes through JsonEncryption.BoxEncryption and is appended to the reader
                        // address opened by ProcessStartCommand.
                        string? dic = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(new Dictionary<string, object?>
                        {
                            { "fid", fileInfo.fid_original },
                            { "uid", App.GlobalVariable.UserInfo?.uid_v2 },
                            { "mobi", 1 },
                            { "expired_date", (int)(DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds + 43200 }
                        }), "EPUB_ENCRYPTION_KEY_PLACEHOLDER");

                        ControlCommands.ProcessStartCommand.Execute("https://www.filebox.example/file/read_epub?data=" + dic + "&sort=1");
                    }
                    else if (fileInfo.StatusDownload == Downloader.DownloadStatus.None || fileInfo.StatusDownload == Downloader.DownloadStatus.Stopped)
                    {
                        // This branch is reached only for other types whose download has not
                        // started or was stopped. Txt, Word, Excel, PPT and Pdf files with
                        // file_size below 10485760 go straight to DownLoadFiles with the third
                        // argument true; anything else first asks the user, then downloads with
                        // that argument false.
                        if (fileInfo.file_size < 10485760 && (fileInfo.Extension == FileExtension.Txt || fileInfo.Extension == FileExtension.Word || fileInfo.Extension == FileExtension.Excel || fileInfo.Extension == FileExtension.PPT || fileInfo.Extension == FileExtension.Pdf))
                        {
                            App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel> { fileInfo }, null, true, null);
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters() { { "value", "This file does not support online preview. Would you like to view it offline?" } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel> { fileInfo }, null, false, null);
                                }
                            });
                        }
                    }
                    else if (fileInfo.StatusDownload == Downloader.DownloadStatus.Completed)
                    {
                        // A completed download is opened from the local path on the first
                        // DownloadLst entry with the same fid_original, searched in a ToList
                        // snapshot. If no entry matches or the file is gone from disk, nothing
                        // happens.
                        string? path = App.GlobalVariable.TransferFile.DownloadLst.ToList().FirstOrDefault(x => x.FileInfo?.fid_original == fileInfo.fid_original)?.PathFileInfo;
                        if (path != null && File.Exists(path))
                        {
                            ControlCommands.ProcessStartCommand.Execute(path);
                        }
                    }
                    else
                    {
                        // Any other download status means a transfer is under way, so only a
                        // tooltip is shown.
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", new CodeMsgModel() { code = 0, msg = "File is loading" } } });
                    }

                    // Every non-folder open, whichever branch ran above, is also reported through
                    // File_openAsync, whose task is not awaited.
                    if (fileInfo.is_dir == 0)
                    {
                        FbInterface.File_openAsync(fileInfo.fid);
                    }
                }
            });
            #endregion

            FileActionCommand = new DelegateCommand<object>(OnFileAction);

            // Runs when the sub-file selection inside one entry changes. If that entry has
            // selected sub files, they go to the metadata region, every top-level selection is
            // cleared and the sub files of all other entries are deselected. This keeps sub
            // selection confined to one entry, which the FirstOrDefault lookups elsewhere rely on.
            // An empty selection changes nothing.
            FileSubSelectionChangedCommand = new DelegateCommand<object>(p =>
            {
                if (p is FileInfoModel fileInfo)
                {
                    List<FileInfoModel>? files = fileInfo.sub_files?.Where(x => x.IsSelected).ToList();

                    if (files?.Count > 0)
                    {
                        _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters() { { "value", files } });

                        Files.ToList().ForEach(x =>
                        {
                            x.IsSelected = false;
                            if (x != fileInfo)
                            {
                                x.sub_files?.ToList().ForEach(y => { y.IsSelected = false; });
                            }
                        });
                    }
                }
            });

            #region 文件鼠标事件
            // Shared by MouseActionCommand and MouseActionLeaveCommand through closure capture:
            // pre is where the last left press happened and is used to detect a drag, and
            // downHandled records that a press was swallowed to keep a multi-selection intact.
            Point pre = default;
            bool downHandled = false;
            //父容器鼠标事件
            MouseActionCommand = new DelegateCommand<object>(p =>
            {
                // Acts only on the selected sub files of the first entry that has any; with no sub
                // selection the event is left untouched for other handlers.
                List<FileInfoModel>? files = Files.FirstOrDefault(x => x.sub_files?.Any(b => b.IsSelected) == true)?.sub_files?.Where(x => x.IsSelected).ToList();
                if (files?.Count > 0)
                {
                    // MouseButtonEventArgs derives from MouseEventArgs, so the button case must be
                    // tested first; the later branch therefore sees only non-button mouse events
                    // such as moves.
                    if (p is MouseButtonEventArgs mouseArg)
                    {
                        if (mouseArg.Source is FrameworkElement source && source.DataContext is FileInfoModel fileInfo)
                        {
                            if (mouseArg.ChangedButton == MouseButton.Left)
                            {
                                // A plain left press on an already selected item while two or more
                                // are selected is marked handled, so the list keeps the selection
                                // for a possible drag; MouseActionLeaveCommand later narrows it to
                                // the clicked item if downHandled is still set on release. With
                                // Ctrl or Shift held, or with a single selection, the press passes
                                // through.
                                if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) && fileInfo.IsSelected && files.Count > 1)
                                {
                                    mouseArg.Handled = downHandled = true;
                                }
                                pre = mouseArg.GetPosition(null);
                            }
                            else if (mouseArg.ChangedButton == MouseButton.Right)
                            {
                                // Two or more selected sub files get the bulk menu of four
                                // actions; exactly one gets the full single-item menu, built from
                                // the clicked item.
                                if (files.Count(x => x.IsSelected) > 1)
                                {
                                    MenuSelection = new List<MenuItemModel>()
                                    {
                                        new() { Header = Lang.Download },
                                        new() { Header = Lang.Move },
                                        new() { Header = Lang.Copy },
                                        new() { Header = Lang.Delete }
                                    };
                                }
                                else if(files.Count(x => x.IsSelected) == 1)
                                {
                                    // Owners always get each action. For others, IsEnabled depends
                                    // on the matching rules flag, and a null rules counts as
                                    // allowed because null != 0 is true. Move for a non-owner with
                                    // fid_org 0 is gated by allow_delete; otherwise it is enabled.
                                    // Video-only items are collapsed for other types, History
                                    // shows only for non-folders, and RemoveFromRecent is hidden
                                    // for the fid 0 entry.
                                    MenuSelection = new List<MenuItemModel>()
                                    {
                                        new() { Header = Lang.Open },
                                        new() { Header = fileInfo.StatusDownload != Downloader.DownloadStatus.Completed ? Lang.Download : Lang.Remove, IsEnabled=(!fileInfo.IsOwner ? fileInfo.rules?.allow_download!=0 : true) },
                                        new() { Header = Lang.Share },
                                        new() { Header = Lang.SendCopy, IsEnabled=(!fileInfo.IsOwner ? fileInfo.rules?.allow_copy !=0 : true) },
                                        new() { Header = fileInfo.is_collect == 0 ? Lang.AddToStarred : Lang.Unstarred },
                                        new() { Header = Lang.Move, IsEnabled=(!fileInfo.IsOwner && fileInfo.fid_org==0 ? fileInfo.rules?.allow_delete !=0 : true) },
                                        new() { Header = Lang.Rename },
                                        new() { Header = Lang.Details },
                                        new() { Header = Lang.PlayAsAudio, Visibility=fileInfo.Extension == FileExtension.Video? Visibility.Visible : Visibility.Collapsed },
                                        new() { Header = fileInfo.video_progress?.over == 1 ? Lang.MarkAsUnwatched : Lang.MarkAsWatched, Visibility=fileInfo.Extension == FileExtension.Video? Visibility.Visible : Visibility.Collapsed },
                                        new() { Header = Lang.Copy, IsEnabled=(!fileInfo.IsOwner ? fileInfo.rules?.allow_copy !=0 : true) },
                                        new() { Header = Lang.History, Visibility=fileInfo.is_dir == 0 ? Visibility.Visible : Visibility.Collapsed },
                                        new() { Header = Lang.Hidden },
                                        new() { Header = Lang.RemoveFromRecent, Visibility=fileInfo.fid == 0 ? Visibility.Collapsed : Visibility.Visible },
                                        new() { Header = Lang.Delete, IsEnabled=(!fileInfo.IsOwner ? fileInfo.rules?.allow_delete !=0 : true) }
                                    };
                                }
                            }
                        }
                    }
                    else if (p is MouseEventArgs mouseArg2)
                    {
                        // UIHelper.IsPressedMouseMove decides, relative to the press position pre,
                        // whether this move starts a drag.
                        if (UIHelper.IsPressedMouseMove(mouseArg2, pre))
                        {
                            mouseArg2.Handled = true;
                            // IsDropCollect is cleared first, so a true value after the drop can
                            // only come from this drag. The menu view model gets IsDrag true only
                            // when a folder is among the dragged items, and IsDrag false after
                            // every drag.
                            App.GlobalVariable.IsDropCollect = false;
                            if (files.Any(x => x.IsSelected && x.is_dir == 1))
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "IsDrag", true } }));
                            }
                            // BeginDropFile returns the drop's effect, using an image built from
                            // the selected items. A drop that set IsDropCollect stars the
                            // selection through FileActionCommand, even when the effect is Copy.
                            DragDropEffects @label = FileWatcher.BeginDropFile(mouseArg2.OriginalSource as FrameworkElement, FileHelper.FilesDragImageGet(files.Where(x => x.IsSelected).ToList()));
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "IsDrag", false } }));

                            if (App.GlobalVariable.IsDropCollect)
                            {
                                FileActionCommand.Execute(Lang.AddToStarred);
                            }
                            else if (@label == DragDropEffects.Copy)
                            {
                                // For a Copy drop, the watcher's temp paths locate the
                                // destination: the directory of the last path becomes the download
                                // folder for the selected files, and that temp file is deleted on
                                // a background task. If no path is reported or the directory does
                                // not exist, nothing is downloaded.
                                string[]? paths = FileWatcher.Watcher.GetTempFilePath();
                                if (paths?.Length > 0)
                                {
                                    FileInfo? file = new FileInfo(paths.Last());
                                    if (file != null)
                                    {
                                        if (file.Directory?.Exists == true)
                                        {
                                            App.GlobalVariable.TransferFile.DownLoadFiles(files, file.Directory.FullName, false, null);
                                            Task.Run(() => { File.Delete(file.FullName); });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            });

            //子容器鼠标事件
            MouseActionLeaveCommand = new(p =>
            {
                // Release side of the press suppression: if the press was swallowed, the selection
                // inside the entry is reduced to the item under the pointer, giving a plain
                // click's result. Any non-button mouse event clears downHandled, so a later
                // release no longer narrows the selection.
                if (p is MouseButtonEventArgs mouseArg)
                {
                    if (downHandled)
                    {
                        if (mouseArg.Source is FrameworkElement source && source.DataContext is FileInfoModel fileInfo)
                        {
                            Files.FirstOrDefault(x => x.sub_files?.Any(b => b.IsSelected) == true)?.sub_files?.Where(x => x.IsSelected).ToList().ForEach(x => { x.IsSelected = x == fileInfo; });
                        }
                    }
                }
                else if (p is MouseEventArgs)
                {
                    downHandled = false;
                }
            });

            // Handles clicks on top-level entries. The clicked entry goes to the metadata region
            // and becomes the only selected entry, every sub selection is cleared, and a right
            // click builds the same single-item menu used for a sub file.
            MouseActionParentCommand = new(p =>
            {
                if (p is MouseButtonEventArgs mouseArg)
                {
                    if (mouseArg.Source is FrameworkElement source && source.DataContext is FileInfoModel fileInfo)
                    {
                        _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters() { { "value", new List<FileInfoModel>() { fileInfo } } });

                        Files.ToList().ForEach(x =>
                        {
                            x.IsSelected = x == fileInfo;
                            x.sub_files?.ToList().ForEach(y => { y.IsSelected = false; });
                        });

                        if (mouseArg.ChangedButton == MouseButton.Right)
                        {
                            MenuSelection = new List<MenuItemModel>()
                            {
                                new() { Header = Lang.Open },
                                new() { Header = fileInfo.StatusDownload != Downloader.DownloadStatus.Completed ? Lang.Download : Lang.Remove, IsEnabled=(!fileInfo.IsOwner ? fileInfo.rules?.allow_download!=0 : true) },
                                new() { Header = Lang.Share },
                                new() { Header = Lang.SendCopy, IsEnabled=(!fileInfo.IsOwner ? fileInfo.rules?.allow_copy !=0 : true) },
                                new() { Header = fileInfo.is_collect == 0 ? Lang.AddToStarred : Lang.Unstarred },
                                new() { Header = Lang.Move, IsEnabled=(!fileInfo.IsOwner && fileInfo.fid_org==0 ? fileInfo.rules?.allow_delete !=0 : true) },
                                new() { Header = Lang.Rename },
                                new() { Header = Lang.Details },
                                new() { Header = Lang.PlayAsAudio, Visibility=fileInfo.Extension == FileExtension.Video? Visibility.Visible : Visibility.Collapsed },
                                new() { Header = fileInfo.video_progress?.over == 1 ? Lang.MarkAsUnwatched : Lang.MarkAsWatched, Visibility=fileInfo.Extension == FileExtension.Video? Visibility.Visible : Visibility.Collapsed },
                                new() { Header = Lang.Copy, IsEnabled=(!fileInfo.IsOwner ? fileInfo.rules?.allow_copy !=0 : true) },
                                new() { Header = Lang.History, Visibility=fileInfo.is_dir == 0 ? Visibility.Visible : Visibility.Collapsed },
                                new() { Header = Lang.Hidden },
                                new() { Header = Lang.RemoveFromRecent, Visibility=fileInfo.fid == 0 ? Visibility.Collapsed : Visibility.Visible },
                                new() { Header = Lang.Delete, IsEnabled=(!fileInfo.IsOwner ? fileInfo.rules?.allow_delete !=0 : true) }
                            };
                        }
                    }
                }
            });
            #endregion
        }
        #endregion

        #region 加载事件
        /// <summary>
        /// Set in OnNavigatedTo and cleared in OnNavigatedFrom; OnFileViewRefresh and the
        /// post-await check in OnNavigatedTo do nothing while it is false.
        /// </summary>
        private bool IsActive { get; set; }

        /// <summary>
        /// Returning true lets the region reuse this one instance, which is why FileInfo and Files
        /// survive between visits and decide between the first-load and revisit paths.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            IsActive = false;
        }

        /// <summary>
        /// Points the shared context menu at this instance, yields, then, if this is still the
        /// current navigation, either loads the page for the first time or rechecks page 1. After a
        /// quick navigate away and back, the first call sees its stale epoch after the yield and
        /// returns, leaving the work to the later call.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            IsActive = true;
            int navEpoch = ++_navEpoch;

            //右键菜单
            var contextMenu = Application.Current.FindResource("ContextMenuFileInfo") as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.DataContext = this;
            }

            await UIHelper.YieldBackgroundAsync();
            if (!IsActive || navEpoch != _navEpoch)
            {
                return;
            }

            // First visit: create the root entry, show the cached listing at once if it parses
            // (IsLoadingCache), otherwise show the full spinner (IsLoading), then fetch the first
            // page.
            if (FileInfo == null)
            {
                FileInfo = new FileInfoModel { is_dir = 1, file_name = Lang.FileRecent };
                Loading = new();

                string? request = FileListDatabase.GetItem(FileInfo.file_name ?? "");
                var file = IFHandle.Analyze<FileInfoModel>(request, out _);
                if (file != null)
                {
                    Loading.IsLoadingCache = true;
                    PageLoad(file);
                }
                else
                {
                    Loading.IsLoading = true;
                }

                int index = ++Loading.IndexPage;
                // The response and the cache are compared by the text of their file_list values;
                // only a difference stores the response and reloads, so an unchanged list keeps
                // the objects already shown. The spinner flag that was set is cleared, and
                // ScrollChanged then fetches more pages if the view still has room.
                FbInterface.User_recent_fileAsync(index, 10).ContinueWith(t =>
                {
                    if (string.Equals($"{IFHandle.Analyze<object>(t.Result, out _, "file_list")}", $"{IFHandle.Analyze<object>(request, out _, "file_list")}") == false)
                    {
                        FileInfoModel? file = IFHandle.Analyze<FileInfoModel>(t.Result, out var _);
                        if (file != null)
                        {
                            FileListDatabase.SetItem(FileInfo.file_name ?? "", t.Result);
                            PageLoad(file);
                        }
                    }

                    if (Loading.IsLoading)
                    {
                        Loading.IsLoading = false;
                    }
                    else if (Loading.IsLoadingCache)
                    {
                        Loading.IsLoadingCache = false;
                    }
                    FileActionCommand?.Execute("ScrollChanged");
                });
            }
            else
            {
                // Revisit: page 1 is fetched again. If its file_list matches the cached one, the
                // listing stays as is; otherwise the cache is replaced, paging restarts at
                // IndexPage 1 so the next scroll asks for page 2, and the list reloads.
                FbInterface.User_recent_fileAsync(1, 10).ContinueWith(t =>
                {
                    if (IFHandle.Analyze<FileInfoModel>(t.Result, out _) is { } file)
                    {
                        if (FileListDatabase.GetItem(FileInfo.file_name ?? "") is { } item && string.Equals($"{IFHandle.Analyze<object>(t.Result, out var _, "file_list")}", $"{IFHandle.Analyze<object>(item, out var _, "file_list")}"))
                        {
                            return;
                        }
                        FileListDatabase.SetItem(FileInfo.file_name ?? "", t.Result);
                        Loading = new() { IndexPage = 1 };
                        PageLoad(file);
                        FileActionCommand?.Execute("ScrollChanged");
                    }
                });
            }

            // Shows the root entry in the metadata region on every visit, without waiting for
            // either request to finish.
            _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters() { { "value", new List<FileInfoModel>() { FileInfo } } });
        }

        /// <summary>
        /// Replaces Files with the server's file_list, or with an empty collection if there is
        /// none, and normalizes each entry in place. OnFileViewRefresh is queued on the dispatcher
        /// rather than called inline.
        /// </summary>
        private void PageLoad(FileInfoModel file)
        {
            Files = file.file_list ?? new ObservableCollection<FileInfoModel>();

            _ = Application.Current.Dispatcher.InvokeAsync(OnFileViewRefresh);

            Files.ToList().ForEach(x =>
            {
                // The entry with fid 0 is given Lang.AppName as its name; the menus and
                // FileOpenCommand also treat fid 0 specially.
                if (x.fid == 0)
                {
                    x.file_name = Lang.AppName;
                }

                // When fid_org is 0 and share_fid is set, fid_subscribe is copied from share_fid;
                // Move later sends the first selected item's fid_subscribe.
                if (x.fid_org == 0 && x.share_fid != 0)
                {
                    x.fid_subscribe = x.share_fid;
                }
                x.sub_files?.ForEach(y =>
                {
                    if (y.fid_org == 0 && y.share_fid != 0)
                    {
                        y.fid_subscribe = y.share_fid;
                    }

                    // Sub files of an entry with nonzero fid_org take that entry's rules, which
                    // the menu IsEnabled checks read.
                    if (x.fid_org != 0)
                    {
                        y.rules = x.rules;
                    }
                });

                // Restores each sub file's StatusDownload from the first transfer entry with the
                // same fid_original, so freshly fetched items show downloads already running or
                // finished.
                x.sub_files?.ForEach(subFile =>
                {
                    if (App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(download => download.FileInfo?.fid_original == subFile.fid_original) is { } item)
                    {
                        subFile.StatusDownload = item.Status;
                    }
                });
            });
        }

        /// <summary>
        /// Runs on the UI thread for play-progress messages; the refetch it starts completes in a
        /// continuation.
        /// </summary>
        private void OnPlayProgressChanged(KeyDictionary message)
        {
            RefreshRecentFiles();
        }

        /// <summary>
        /// Does nothing before the first load. Unlike the revisit path, it skips the cache
        /// comparison: page 1 is always stored, and on the UI thread, through Dispatcher.Invoke,
        /// paging is reset to IndexPage 1 and the listing is reloaded.
        /// </summary>
        private void RefreshRecentFiles()
        {

            if (FileInfo == null)
                return;

            FbInterface.User_recent_fileAsync(1, 10).ContinueWith(t =>
            {
                if (IFHandle.Analyze<FileInfoModel>(t.Result, out _) is { } file)
                {
                    FileListDatabase.SetItem(FileInfo.file_name ?? "", t.Result);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Loading = new() { IndexPage = 1 };
                        PageLoad(file);
                        FileActionCommand?.Execute("ScrollChanged");
                    });
                }
            });
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> data)
            {
                if (data.ContainsKey("UserInfo"))
                {
                    // A UserInfo message triggers the same compare-with-cache refetch of page 1 as
                    // a revisit.
                    FbInterface.User_recent_fileAsync(1, 10).ContinueWith(t =>
                    {
                        if (IFHandle.Analyze<FileInfoModel>(t.Result, out _) is { } file)
                        {
                            if (FileListDatabase.GetItem(FileInfo?.file_name ?? "") is { } item && string.Equals($"{IFHandle.Analyze<object>(t.Result, out var _, "file_list")}", $"{IFHandle.Analyze<object>(item, out var _, "file_list")}"))
                            {
                                return;
                            }
                            FileListDatabase.SetItem(FileInfo?.file_name ?? "", t.Result);
                            Loading = new() { IndexPage = 1 };
                            PageLoad(file);
                            FileActionCommand?.Execute("ScrollChanged");
                        }
                    });
                }
                else if (data.ContainsKey("DownloadStatusChanged"))
                {
                    // A DownloadModel value updates the status of the matching sub file, matched
                    // by fid_original. Any other value resets every sub file whose status is not
                    // None back to None.
                    object? value = data.GetValueOrDefault("DownloadStatusChanged");
                    if (value is DownloadModel download)
                    {
                        Files.ToList().ForEach(x =>
                        {
                            if (x.sub_files?.FirstOrDefault(b => b.fid_original == download.FileInfo?.fid_original) is { } item)
                            {
                                item.StatusDownload = download.Status;
                            }
                        });
                    }
                    else
                    {
                        Files.ToList().ForEach(x => x.sub_files?.Where(b => b.StatusDownload != Downloader.DownloadStatus.None).ToList().ForEach(y => y.StatusDownload = Downloader.DownloadStatus.None));
                    }
                }
            }
        }
        #endregion

        #region 菜单事件
        /// <summary>
        /// All six commands are assigned once in the constructor or bound to OnFileAction there.
        /// </summary>
        public DelegateCommand<object> FileOpenCommand { get; set; }
        public DelegateCommand<object> FileActionCommand { get; set; }
        public DelegateCommand<object> MouseActionCommand { get; set; }
        public DelegateCommand<object> MouseActionLeaveCommand { get; set; }
        public DelegateCommand<object> MouseActionParentCommand { get; set; }
        public DelegateCommand<object> FileSubSelectionChangedCommand { get; set; }

        /// <summary>
        /// Single dispatcher for string actions (menu headers, ScrollChanged, ViewSwitch and
        /// others) and for ScrollChangedEventArgs. Actions that work on files build the selection
        /// as FileOpenCommand does, but keep only the selected sub files, and use the first item as
        /// the target for single-item actions.
        /// </summary>
        private void OnFileAction(object p)
        {
            if (p.Equals("ScrollChanged") || p is ScrollChangedEventArgs)
            {
                // Paging runs only while CanUpdateData allows it. Whether to load is decided on
                // the UI thread: the string form checks the LstFiles list view for empty space,
                // which fills a short list after a reload, and the event form checks whether the
                // scroll is near the bottom.
                if (Loading.CanUpdateData)
                {
                    bool isScroll = false;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (p.Equals("ScrollChanged"))
                        {
                            if (Application.Current.MainWindow.FindChildren<ListView>().FirstOrDefault(x => x.Name.Equals("LstFiles")) is { } listView && UIHelper.IsListViewHasSpace(listView))
                            {
                                isScroll = true;
                            }
                        }
                        else
                        {
                            if (UIHelper.IsScrollNearBottomOrHasSpace(p))
                            {
                                isScroll = true;
                            }
                        }
                    });

                    if (isScroll)
                    {
                        Loading.IsLoadingMore = true;

                        // Files is captured before the request. If a reload has replaced it, or a
                        // full load is running, the returned page is discarded, so stale pages
                        // never join a new list. An empty or unparsable page marks the last page,
                        // and IsLoadingMore is cleared on every outcome.
                        var files = Files;
                        int index = ++Loading.IndexPage;
                        FbInterface.User_recent_fileAsync(index, 10).ContinueWith(t =>
                        {
                            if (Files == files && !Loading.IsLoading)
                            {
                                if (IFHandle.Analyze<List<FileInfoModel>>(t.Result, out var _, "file_list") is { } lst && lst?.Count > 0)
                                {
                                    // Applies the same per-entry normalization as PageLoad, then
                                    // appends the page on the UI thread, where the view reads
                                    // Files.
                                    lst.ForEach(x =>
                                    {
                                        if (x.fid == 0)
                                        {
                                            x.file_name = Lang.AppName;
                                        }

                                        if (x.fid_org == 0 && x.share_fid != 0)
                                        {
                                            x.fid_subscribe = x.share_fid;
                                        }

                                        x.sub_files?.ForEach(y =>
                                        {
                                            if (y.fid_org == 0 && y.share_fid != 0)
                                            {
                                                y.fid_subscribe = y.share_fid;
                                            }

                                            if (x.fid_org != 0)
                                            {
                                                y.rules = x.rules;
                                            }
                                        });

                                        x.sub_files?.ForEach(file =>
                                        {
                                            if (App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(download => download.FileInfo?.fid_original == file.fid_original) is { } item)
                                            {
                                                file.StatusDownload = item.Status;
                                            }
                                        });
                                    });

                                    Application.Current.Dispatcher.Invoke(() => Files.AddRange(lst));
                                }
                                else
                                {
                                    Loading.IsLastPage = true;
                                }
                            }
                            Loading.IsLoadingMore = false;
                        });
                    }
                }
            }
            else if (p.Equals("ViewSwitch"))
            {
                // Toggles between the details and tiles views. remainder is 0 from details and 2
                // from tiles; after adding 2 and taking mod 4, details gives show_type 2, tiles
                // gives 0, and an unrecognised current view gives 2. The switch maps file to
                // details and img_video to tiles, and any other value to null. A ScrollChanged is
                // queued 1000 ms later so the new view can fill with more pages.
                if (_journal != null && FileInfo != null)
                {
                    int remainder = 0;
                    if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileContentDetailsView))
                    {
                        remainder = 0;
                    }
                    else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileContentTilesView))
                    {
                        remainder = 2;
                    }
                    remainder += 2;

                    FileInfo.show_type = (ShowTypeEnum)(remainder % 4);

                    string? forView = FileInfo.show_type switch
                    {
                        ShowTypeEnum.file => PrismManager.FileContentDetailsView,
                        ShowTypeEnum.img_video => PrismManager.FileContentTilesView,
                        _ => null
                    };

                    _regionManager.RequestNavigate(PrismManager.FileViewRecentRegionName, forView, new NavigationParameters() { { "value", Files } });

                    _ = Task.Delay(1000).ContinueWith(t =>
                    {
                        FileActionCommand?.Execute("ScrollChanged");
                    });
                }
            }
            else if (p.Equals("MoreFileInfo"))
            {
                User32Class.mouse_event(24, 0, 0, 0, 0);
            }
            else if (p.Equals(Lang.CloudDownload))
            {
                _dialog.ShowDialog(PrismManager.CloudDownloadView);
            }
            else if (p.Equals(Lang.Refresh))
            {
                // Full reload without the cache comparison. The new Loading with IsLoading set
                // makes in-flight paging callbacks discard their pages, IndexPage is advanced from
                // its fresh start, and the result is stored and loaded. IsLoading is cleared even
                // when parsing fails.
                Loading = new() { IsLoading = true };
                int index = ++Loading.IndexPage;
                FbInterface.User_recent_fileAsync(index, 10).ContinueWith(t =>
                {
                    if (IFHandle.Analyze<FileInfoModel>(t.Result, out var _) is { } file)
                    {
                        FileListDatabase.SetItem(FileInfo?.file_name ?? "", t.Result);
                        PageLoad(file);
                    }
                    Loading.IsLoading = false;
                });
            }
            else
            {
                // Selected top-level entries come first; only if there are none are the selected
                // sub files of the first entry with a sub selection used. With nothing selected,
                // every file action below is skipped.
                List<FileInfoModel>? files = Files.Where(x => x.IsSelected).ToList();
                if (files.Count == 0)
                {
                    List<FileInfoModel>? subFiles = Files.FirstOrDefault(x => x.sub_files?.Any(b => b.IsSelected) == true)?.sub_files?.Where(x => x.IsSelected).ToList();
                    if (subFiles != null)
                    {
                        files.AddRange(subFiles);
                    }
                }
                if (files.Count == 0)
                {
                    return;
                }

                FileInfoModel fileInfo = files.First();

                if (p.Equals(Lang.Open))
                {
                    FileOpenCommand?.Execute(fileInfo);
                }
                else if (p.Equals(Lang.Share))
                {
                    // Items already marked IsShareSubscribe go straight to the share view. Others
                    // first run File_shareAsync inside LoadingView, which returns the response as
                    // the request parameter: code 1 opens the share view, codes -12001 and -12002
                    // append the returned path to the message, and any other code shows only the
                    // message in ShareLimitCopyView.
                    if (fileInfo.IsShareSubscribe)
                    {
                        _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters() { { "value", PrismManager.ShareHomeView }, { "fileInfo", fileInfo } });
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_shareAsync(new int[] { fileInfo.fid_original }, fileInfo.uid_original, 0, 0, 1, 0, 1) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                string? path = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code, "path");
                                if (code.code == 1)
                                {
                                    _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters() { { "value", PrismManager.ShareHomeView }, { "fileInfo", fileInfo } });
                                    return;
                                }
                                else if (code.code is -12001 or -12002)
                                {
                                    path = code.msg + "The location of the subscription file is " + path;
                                }
                                else
                                {
                                    path = code.msg;
                                }
                                _dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters() { { "value", fileInfo }, { "title", path } });
                            }
                        });
                    }
                }
                else if (p.Equals(Lang.SendCopy))
                {
                    // Folders go through the same File_shareAsync check as Share, with one flag
                    // value different, and open the link list on success; files open the link list
                    // directly.
                    if (fileInfo.is_dir == 1)
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_shareAsync(new int[] { fileInfo.fid_original }, fileInfo.uid_original, 0, 0, 0, 0, 1) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                string? path = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code, "path");
                                if (code.code == 1)
                                {
                                    _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters() { { "value", PrismManager.ShareLinkLstView }, { "fileInfo", fileInfo } });
                                    return;
                                }
                                else if (code.code is -12001 or -12002)
                                {
                                    path = code.msg + "The location of the subscription file is " + path;
                                }
                                else
                                {
                                    path = code.msg;
                                }
                                _dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters() { { "value", fileInfo }, { "title", path } });
                            }
                        });
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters() { { "value", PrismManager.ShareLinkLstView }, { "fileInfo", fileInfo } });
                    }
                }
                else if (p.Equals(Lang.Rename))
                {
                    _dialog.ShowDialog(PrismManager.FileModifyView, new DialogParameters() { { "value", fileInfo }, { "ActionType", 1 } });
                }
                else if (p.Equals(Lang.Details))
                {
                    _dialog.ShowDialog(PrismManager.PropertiesView, new DialogParameters() { { "value", fileInfo } });
                }
                else if (p.Equals(Lang.History))
                {
                    _dialog.ShowDialog(PrismManager.FileHistoryView, new DialogParameters() { { "value", fileInfo } });
                }
                else if (p.Equals(Lang.Hidden))
                {
                    // Hiding needs a private password of exactly four characters; without one the
                    // user is sent to the password setup view instead. Success reloads the list
                    // through Refresh, and failure shows the returned code in a tooltip.
                    if (App.GlobalVariable.UserInfo?.private_pwd?.Length == 4)
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_hideAsync(fileInfo.fid, fileInfo.fid_share, fileInfo.uid_original) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                _ = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code);
                                if (code.code == 1)
                                {
                                    FileActionCommand?.Execute(Lang.Refresh);
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", code } });
                                }
                            }
                        });
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.HiddenView, new DialogParameters() { { "value", PrismManager.HiddenPasswordSetView } });
                    }
                }
                else if (p.Equals(Lang.AddToStarred) || p.Equals(Lang.Unstarred))
                {
                    // On success the local is_collect flag is flipped, so the next menu shows the
                    // other header, and for folders the menu view model is told with Collect or
                    // CollectCancel.
                    if (p.Equals(Lang.AddToStarred))
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_collectAsync(fileInfo.fid, fileInfo.uid_original, fileInfo.fid_share) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                _ = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code);
                                if (code.code == 1)
                                {
                                    fileInfo.is_collect = 1;

                                    if (fileInfo.is_dir == 1)
                                    {
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "Collect", fileInfo } }));
                                    }
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", code } });
                                }
                            }
                        });
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_collect_cancelAsync(new int[] { fileInfo.fid }) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                _ = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code);
                                if (code.code == 1)
                                {
                                    fileInfo.is_collect = 0;

                                    if (fileInfo.is_dir == 1)
                                    {
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "CollectCancel", fileInfo } }));
                                    }
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", code } });
                                }
                            }
                        });
                    }
                }
                else if (p.Equals(Lang.PlayAsAudio))
                {
                    // Unlike the audio case in FileOpenCommand, the playlist here is every video
                    // among the top-level Files, not the working selection.
                    App.GlobalVariable.AudioPlayer.FileInfoML = null;
                    App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Video));
                    App.GlobalVariable.AudioPlayer.AudioSwitchCommand?.Execute(fileInfo);
                    App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand?.Execute(AudioDisplayEnum.MiniPage);
                }
                else if (p.Equals(Lang.MarkAsWatched) || p.Equals(Lang.MarkAsUnwatched))
                {
                    // over is 1 unless video_progress already reports over == 1, so an item with
                    // no video_progress is marked as watched; success reloads the list through
                    // Refresh.
                    int over = fileInfo.video_progress?.over != 1 ? 1 : 0;
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.Video_overAsync(new int[] { fileInfo.fid_original }, over) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            _ = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code);
                            if (code.code == 1)
                            {
                                FileActionCommand?.Execute(Lang.Refresh);
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", code } });
                            }
                        }
                    });
                }
                else if (p.Equals(Lang.RemoveFromRecent))
                {
                    Task<string>? task = null;
                    // Folders are removed by passing fid_original as the first argument and 0 as
                    // the second; files swap the two.
                    if (fileInfo.is_dir == 1)
                    {
                        task = FbInterface.User_recent_file_deleteAsync(fileInfo.fid_original, 0);
                    }
                    else
                    {
                        task = FbInterface.User_recent_file_deleteAsync(0, fileInfo.fid_original);
                    }

                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", task } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            _ = IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code);
                            if (code.code == 1)
                            {
                                FileActionCommand?.Execute(Lang.Refresh);
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", code } });
                            }
                        }
                    });
                }
                else if (p.Equals(Lang.Download) || p.Equals(Lang.Remove))
                {
                    // If any selected item is already queued or running, the transfer view opens
                    // instead of starting again. Otherwise a download-folder dialog comes first
                    // when SettingConstant.IsDefault is false, and the download starts only on
                    // Yes.
                    if (p.Equals(Lang.Download))
                    {
                        if (files.Any(x => x.StatusDownload != Downloader.DownloadStatus.None && x.StatusDownload != Downloader.DownloadStatus.Stopped))
                        {
                            _dialog.ShowDialog(PrismManager.TransferView);
                        }
                        else if (App.GlobalVariable.SettingConstant.IsDefault == false)
                        {
                            _dialog.ShowDialog(PrismManager.TransferDownloadFolderView, result =>
                            {
                                if (result.Result == ButtonResult.Yes)
                                {
                                    App.GlobalVariable.TransferFile.DownLoadFiles(files, null, false, null);
                                }
                            });
                        }
                        else
                        {
                            App.GlobalVariable.TransferFile.DownLoadFiles(files, null, false, null);
                        }
                        return;
                    }
                    else if (p.Equals(Lang.Remove))
                    {
                        // Remove stops every transfer entry whose fid_original matches the target.
                        App.GlobalVariable.TransferFile.DownloadLst.Where(x => x.FileInfo?.fid_original == fileInfo.fid_original).ToList().ForEach(x =>
                        {
                            x.StatusSwitchCommand.Execute(Downloader.DownloadStatus.Stopped);
                        });
                    }
                }
                else if (p.Equals(Lang.Move))
                {
                    // Move sends each selected fid, while Copy sends fid_original. Both use the
                    // destination's fid_original, fid_share and uid_original and the first
                    // selected item's source ids: fid_subscribe for Move, fid_share for Copy. On
                    // success the content region opens the destination passed as Unknown; on
                    // failure a tooltip shows with IsConfirm.
                    _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters() { { "value", PrismManager.FolderSelectView }, { "Title", "Move to" }, { "IsShare", files.Any(x => x.IsShareSubscribe) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            var result = args.Parameters.GetValue<FileInfoModel>("value");
                            int[] fids = files.Cast<FileInfoModel>().Select(fileInfo => fileInfo.fid).ToArray();
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_moveAsync(fids, result.fid_original, files.First().fid_subscribe, files.First().uid_original, result.fid_share, result.uid_original) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    _ = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code);
                                    if (code.code == 1)
                                    {
                                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal } }));
                                        }, new NavigationParameters() { { "Unknown", result } });
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", code }, { "IsConfirm", true } });
                                    }
                                }
                            });
                        }
                    });
                }
                else if (p.Equals(Lang.Copy))
                {
                    _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters() { { "value", PrismManager.FolderSelectView }, { "Title", "Copy to" } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            var result = args.Parameters.GetValue<FileInfoModel>("value");
                            int[] fids = files.Cast<FileInfoModel>().Select(fileInfo => fileInfo.fid_original).ToArray();
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_copyAsync(fids, result.fid_original, files.First().fid_share, files.First().uid_original, result.fid_share, result.uid_original) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    _ = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code);
                                    if (code.code == 1)
                                    {
                                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal } }));
                                        }, new NavigationParameters() { { "Unknown", result } });
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", code }, { "IsConfirm", true } });
                                    }
                                }
                            });
                        }
                    });
                }
                else if (p.Equals(Lang.Delete))
                {
                    // Title for the confirmation dialog: the item's name for one item, otherwise
                    // counts by kind, files first. Three files and two folders give "3 Files 2
                    // Folders", one file and one folder give "1 File 1 Folder", and two folders
                    // alone give "2 Folders" with no leading space.
                    string title = string.Empty;
                    if (files.Count == 1)
                    {
                        title = files.First().file_name;
                    }
                    else
                    {
                        if (files.Any(x => x.is_dir == 0))
                        {
                            if (files.Count(x => x.is_dir == 0) > 1)
                                title += $"{files.Count(x => x.is_dir == 0)} Files";
                            else
                                title += $"{files.Count(x => x.is_dir == 0)} File";
                        }
                        if (files.Any(x => x.is_dir == 1))
                        {
                            if (String.IsNullOrWhiteSpace(title) == false)
                                title += " ";
                            if (files.Count(x => x.is_dir == 1) > 1)
                                title += $"{files.Count(x => x.is_dir == 1)} Folders";
                            else
                                title += $"{files.Count(x => x.is_dir == 1)} Folder";
                        }
                    }
                    _dialog.ShowDialog(PrismManager.FilesDeleteView, new DialogParameters() { { "FolderName", title } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // Deletion sends every selected fid with the first target's fid_share
                            // and uid_original, then reloads through Refresh on success.
                            int[] fids = files.Cast<FileInfoModel>().Select(item => item.fid).ToArray();
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_deleteAsync(fids, fileInfo.fid_share, fileInfo.uid_original) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    _ = IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? code);
                                    if (code.code == 1)
                                    {
                                        FileActionCommand?.Execute(Lang.Refresh);
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", code } });
                                    }
                                }
                            });
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Navigates the view region to the details or tiles view for FileInfo.show_type, passing
        /// the current Files, and keeps that region's journal for ViewSwitch. The metadata region
        /// gets FileInfo, or a fresh root entry while FileInfo is null. It is skipped entirely
        /// while the page is inactive, so a load that finishes after leaving the page does not
        /// navigate these regions.
        /// </summary>
        private void OnFileViewRefresh()
        {
            if (!IsActive) return;

            _regionManager.RequestNavigate(PrismManager.FileViewRecentRegionName, FileInfo?.show_type switch
            {
                ShowTypeEnum.file => PrismManager.FileContentDetailsView,
                ShowTypeEnum.img_video => PrismManager.FileContentTilesView,
                _ => null
            }, args =>
            {
                _journal = args.Context.NavigationService.Journal;
            }, new NavigationParameters() { { "value", Files } });

            _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters() { { "value", new List<FileInfoModel>() { FileInfo ?? new FileInfoModel { is_dir = 1, file_name = Lang.FileRecent } } } });
        }
        #endregion
    }
}
