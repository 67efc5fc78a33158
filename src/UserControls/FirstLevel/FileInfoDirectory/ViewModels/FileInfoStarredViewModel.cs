/*
 * Drives the list of starred items: it loads pages of starred entries through FbInterface, caches
 * the response in FileListDatabase under the root's file name, and hands the Files collection to
 * whichever list view the starred region shows. OnNavigatedTo fills the list. FileActionCommand
 * handles paging on scroll, selection, view switching and every context-menu action, and
 * MouseActionCommand builds that menu and starts drags. PageLoad replaces Files as a whole on each
 * full load, so background page appends check that they still target the collection they started
 * from. The upHandled and downHandled fields are shared by the mouse commands and FileOpenCommand
 * so that a multi-selection survives a press and the click is replayed afterwards.
 */
using Downloader;
using static ObroLio.Resources.Commands.ControlCommands;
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
    class FileInfoStarredViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Win32 mouse_event flags. A down flag and an up flag are OR-ed together and passed to
        /// User32Class.mouse_event to send a whole click at the current cursor position; the zero
        /// coordinates mean the cursor is not moved.
        /// </summary>
        private const int MouseLeftDown = 0x0002;
        private const int MouseLeftUp = 0x0004;
        private const int MouseRightDown = 0x0008;
        private const int MouseRightUp = 0x0010;

        private FileInfoModel _fileInfo;
        private ObservableCollection<FileInfoModel> _files;
        private LoadingMoreModel _loading;
        private List<MenuItemModel> _menuSelection;

        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Set by PageLoad's navigation callback to the journal of the starred list region.
        /// ViewSwitch reads its current entry to find which of the four views is showing, and does
        /// nothing while it is still null.
        /// </summary>
        private IRegionNavigationJournal _journal;

        public FileInfoStarredViewModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // Only messages whose Key equals this view model's key reach OnMessageReceived. The
            // handler runs on the publisher's thread, and the false argument makes the
            // subscription hold only a weak reference to this instance.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                message =>
                {
                    return message.Key.Equals(PrismManager.FileInfoStarredViewModel);
                });

            #region 命令
            // Opens one item according to its state and extension. Error items show their reason,
            // folders navigate the content region, and media, torrent, music-list and e-book files
            // go to their own viewers. Any other file is previewed, downloaded or opened from disk
            // depending on its download status.
            FileOpenCommand = new DelegateCommand<object>(p =>
            {
                // A click replayed by MouseActionLeaveCommand sets upHandled. The first open
                // request after it is swallowed once and clears the flag, so replaying the click
                // does not also open the item.
                if (upHandled)
                {
                    upHandled = false;
                    return;
                }
                if (p is FileInfoModel fileInfo)
                {
                    if (fileInfo.error == 1)
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel() { code = 1, msg = fileInfo.reason } } });
                    }
                    else if (fileInfo.is_dir == 1)
                    {
                        // The "Known" parameter carries the folder model to the content view. The
                        // callback then passes the new navigation journal to the main window's
                        // view model so its back and forward controls follow the folder.
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (args) =>
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal } }));
                        }, new NavigationParameters { { "Known", fileInfo } });
                    }
                    else if (fileInfo.Extension == FileExtension.Video)
                    {
                        VideoQualityHelper.PlayVideo(fileInfo, _dialog, _container, _regionManager, _eventAggregator);
                    }
                    else if (fileInfo.Extension == FileExtension.Image)
                    {
                        // The image browser gets the clicked image plus every image in the current
                        // page list, so it can page through the starred images and not only the
                        // one clicked.
                        _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters { { "value", fileInfo }, { "Files", Files.Where(x => x.Extension == FileExtension.Image).ToList() } });
                    }
                    else if (fileInfo.Extension == FileExtension.Torrent)
                    {
                        _dialog.ShowDialog(PrismManager.CloudDownloadView, new DialogParameters { { "fileInfo", fileInfo } });
                    }
                    else if (fileInfo.Extension == FileExtension.Musiclist)
                    {
                        _dialog.ShowDialog(PrismManager.AudioPlayerMusiclistView, new DialogParameters { { "value", PrismManager.MusiclistView }, { "fileInfo", fileInfo } });
                    }
                    else if (fileInfo.Extension == FileExtension.Audio)
                    {
                        // Clearing FileInfoML before replacing Files makes the player use the
                        // plain list of audio items from this page, not a music list, as its
                        // queue. It then switches to the clicked track and shows the mini player.
                        App.GlobalVariable.AudioPlayer.FileInfoML = null;
                        App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Audio));
                        App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(fileInfo);
                        App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
                    }
                    else if (fileInfo.Extension == FileExtension.Epub)
                    {
                        // The payload holds the file id, the user id and an expiry set 43200
                        // seconds (12 hours) past the current Unix time. For example, a current
                        // time of 1,700,000,000 seconds gives 1,700,043,200. The JSON is encrypted
                        // with JsonEncryption.BoxEncryption and sent as the data query value of
                        // the reader page that ProcessStartCommand opens.
                        var rquest = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(new Dictionary<string, object>() { { "fid", fileInfo.fid_original }, { "uid", App.GlobalVariable.UserInfo?.uid_v2 }, { "mobi", 1 }, { "expired_date", (int)(DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds + 43200 } }), "PLACEHOLDER_ENCRYPTION_KEY");
                        ProcessStartCommand.Execute("https://www.filecloud.example/file/read_epub?data=" + rquest + "&sort=1");
                    }
                    else
                    {
                        // Only items that are not downloading, or whose download is stopped, may
                        // start a new transfer. Completed items open the local copy, and any other
                        // status only shows a notice.
                        if (fileInfo.StatusDownload == DownloadStatus.None || fileInfo.StatusDownload == DownloadStatus.Stopped)
                        {
                            // 10485760 bytes is 10 MiB. Text, Word, Excel, PowerPoint and PDF
                            // files below that size download in preview mode; a 5 MiB PDF is
                            // previewed at once, while a 12 MiB one or any other type first asks
                            // whether to download it for offline viewing.
                            if (fileInfo.file_size < 10485760 && (fileInfo.Extension == FileExtension.Txt || fileInfo.Extension == FileExtension.Word || fileInfo.Extension == FileExtension.Excel || fileInfo.Extension == FileExtension.PPT || fileInfo.Extension == FileExtension.Pdf))
                            {
                                App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel>() { fileInfo }, isPreview: true);
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters { { "value", "This file does not support online preview. Would you like to view it offline?" } }, result =>
                                {
                                    if (result.Result == ButtonResult.Yes)
                                    {
                                        App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel>() { fileInfo });
                                    }
                                });
                            }
                        }
                        else if (fileInfo.StatusDownload == DownloadStatus.Completed)
                        {
                            // The local path is found by matching fid_original against the
                            // transfer list. The file is only launched if that entry still exists
                            // and the file is still on disk; otherwise the request ends silently.
                            var model = App.GlobalVariable.TransferFile.DownloadLst.ToList().FirstOrDefault(x => x.FileInfo?.fid_original == fileInfo.fid_original);
                            var savePath = model?.PathFileInfo;
                            if (savePath != null && File.Exists(savePath))
                            {
                                ProcessStartCommand.Execute(savePath);
                            }
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel() { code = 0, msg = "File is loading" } } });
                        }
                    }

                    // Every non-folder item reaches this call whichever branch ran above,
                    // including error items and files that only started downloading, so the open
                    // is reported to the server for each of them.
                    if (fileInfo.is_dir == 0)
                    {
                        FbInterface.File_openAsync(fileInfo.fid);
                    }
                }
            });
            // Items already marked IsShareSubscribe open the share dialog directly. Other items
            // are first submitted through File_shareAsync inside the loading dialog, which returns
            // the server's raw response as "request".
            FileShareCommand = new DelegateCommand<object>(p =>
            {
                if (p is FileInfoModel fileInfo)
                {
                    if (fileInfo.error == 1)
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel() { code = 1, msg = fileInfo.reason } } });
                    }
                    else if (fileInfo.IsShareSubscribe)
                    {
                        _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters { { "value", PrismManager.ShareHomeView }, { "fileInfo", fileInfo } });
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_shareAsync([fileInfo.fid_original], fileInfo.uid_original, 0, 0, 1, 0, 1) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                // Analyze pulls the "path" field into result and fills msg with
                                // the response code and message. Code 1 means the item can be
                                // shared, so the share dialog opens.
                                var result = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "path");
                                if (msg.code == 1)
                                {
                                    _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters { { "value", PrismManager.ShareHomeView }, { "fileInfo", fileInfo } });
                                }
                                else
                                {
                                    string text;
                                    // For these two codes the message is extended with the path
                                    // returned by the server, so the user can see where the
                                    // subscription file lives. All other failures show the server
                                    // message unchanged.
                                    if (msg.code == -12001 || msg.code == -12002)
                                    {
                                        text = msg.msg + "The location of the subscription file is " + result;
                                    }
                                    else
                                    {
                                        text = msg.msg;
                                    }
                                    _dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters { { "value", fileInfo }, { "title", text } });
                                }
                            }
                        });
                    }
                }
            });
            // Accepts either a prepared list (from the context menu) or one model (from an item
            // button). A single error item only shows its reason and starts nothing.
            FileDownloadCommand = new DelegateCommand<object>(p =>
            {
                List<FileInfoModel> files = new List<FileInfoModel>();
                if (p is List<FileInfoModel> fileInfoLst)
                {
                    files = fileInfoLst;
                }
                else if (p is FileInfoModel fileInfo)
                {
                    files = new() { fileInfo };
                    if (fileInfo.error == 1)
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel() { code = 1, msg = fileInfo.reason } } });
                        return;
                    }
                }

                // If any chosen item already has a download status other than None or Stopped,
                // nothing new is queued and the transfer list opens so the existing transfer can
                // be seen.
                if (files.Any(x => x.StatusDownload != DownloadStatus.None && x.StatusDownload != DownloadStatus.Stopped))
                {
                    _dialog.ShowDialog(PrismManager.TransferView);
                }
                else
                {
                    // When the user has not kept the default download location, the folder dialog
                    // must return Yes before the download is queued; cancelling queues nothing.
                    if (!App.GlobalVariable.SettingConstant.IsDefault)
                    {
                        _dialog.ShowDialog(PrismManager.TransferDownloadFolderView, result =>
                        {
                            if (result.Result == ButtonResult.Yes)
                            {
                                App.GlobalVariable.TransferFile.DownLoadFiles(files);
                            }
                        });
                    }
                    else
                    {
                        App.GlobalVariable.TransferFile.DownLoadFiles(files);
                    }
                }
            });
            // A single dispatcher keyed by string or by event-args type. The first branches handle
            // scroll paging, selection, view switching, opening the context menu, cloud download
            // and refresh. The final branch runs menu actions against the selected items.
            FileActionCommand = new DelegateCommand<object>(async p =>
            {
                if (p.Equals("ScrollChanged") || p is ScrollChangedEventArgs)
                {
                    // CanUpdateData is a LoadingMoreModel property; while it is false, scroll
                    // events do not fetch further pages.
                    if (Loading.CanUpdateData)
                    {
                        bool isScroll = false;
                        // Finding and measuring the list needs the UI thread, so the check runs
                        // through the dispatcher and reports back through isScroll. The string
                        // form comes from code (after loading or switching views) and asks whether
                        // the LstFiles list still has free space. Real scroll events ask whether
                        // the user is near the bottom.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (p.Equals("ScrollChanged"))
                            {
                                var listView = UIHelper.FindChildren<ListView>(Application.Current.MainWindow).FirstOrDefault(x => x.Name.Equals("LstFiles"));
                                if (listView != null && UIHelper.IsListViewHasSpace(listView))
                                {
                                    isScroll = true;
                                }
                            }
                            else if (UIHelper.IsScrollNearBottomOrHasSpace(p))
                            {
                                isScroll = true;
                            }
                        });
                        if (isScroll)
                        {
                            Loading.IsLoadingMore = true;
                            // The current collection is captured before the request. If a refresh
                            // or PageLoad replaces Files, or starts a full load, before this page
                            // returns, the page is dropped so it is never appended to a newer
                            // list.
                            var oldFiles = Files;
                            // The page index is advanced before the call, so it always names the
                            // last page requested; a failed page is not retried under the same
                            // index.
                            FbInterface.File_collect_listAsync(++Loading.IndexPage, Loading.Pagelimit, order: "custom").ContinueWith(t =>
                            {
                                if (Files == oldFiles && !Loading.IsLoading)
                                {
                                    var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel msg, "file_list");
                                    if (lst?.Count > 0)
                                    {
                                        // Starred entries carry their share id in
                                        // collect_share_fid; copying it into fid_subscribe lets
                                        // move and other actions treat them like subscribed items.
                                        // The same happens in PageLoad.
                                        lst.ForEach(x => x.fid_subscribe = x.collect_share_fid);
                                        lst.ToList().ForEach(x =>
                                        {
                                            // Each new item takes the status of any matching entry
                                            // (by fid_original) in the transfer list, so files
                                            // already downloading or completed show the right
                                            // state and menu entries.
                                            var model = App.GlobalVariable.TransferFile.DownloadLst.ToList().FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
                                            if (model != null)
                                            {
                                                x.StatusDownload = model.Status;
                                            }
                                        });
                                        // The continuation runs on a thread-pool thread, so adding
                                        // to the bound ObservableCollection is sent to the
                                        // dispatcher.
                                        Application.Current.Dispatcher.Invoke(() => Files.AddRange(lst));
                                    }
                                    else
                                    {
                                        // An empty or unparseable page marks the end of the list.
                                        Loading.IsLastPage = true;
                                    }
                                }
                                // Cleared on every path, including when the page was dropped as
                                // stale, so later scroll events can page again.
                                Loading.IsLoadingMore = false;
                            });
                        }
                    }
                }
                else if (p.Equals("SelectionChanged") || p is SelectionChangedEventArgs)
                {
                    if (p is SelectionChangedEventArgs selectionChangedEventArgs)
                    {
                        // The selection flags are set in a background task and awaited before the
                        // selected items are read below. When the string "SelectionChanged" is
                        // passed, this step is skipped and the existing flags are used.
                        await Task.Run(() =>
                        {
                            if (selectionChangedEventArgs.AddedItems.Count > 0)
                            {
                                foreach (var item in selectionChangedEventArgs.AddedItems)
                                {
                                    (item as FileInfoModel).IsSelected = true;
                                }
                            }
                            if (selectionChangedEventArgs.RemovedItems.Count > 0)
                            {
                                foreach (var item in selectionChangedEventArgs.RemovedItems)
                                {
                                    (item as FileInfoModel).IsSelected = false;
                                }
                            }
                        });
                    }

                    // Items that are uploading are left out. With nothing selected the metadata
                    // panel shows the root placeholder (FileInfo) instead, so the panel always
                    // gets at least one item.
                    var fileInfos = Files.Where(x => x.IsSelected && x.StatusUpload == DownloadStatus.None).ToList();
                    if (fileInfos.Count == 0)
                    {
                        fileInfos.Add(FileInfo);
                    }
                    _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters { { "value", fileInfos } });
                }
                else if (p.Equals("ViewSwitch"))
                {
                    if (_journal != null && FileInfo != null)
                    {
                        var index = 0;
                        // Maps the view now in the journal to a position 0 to 3. An unrecognised
                        // view keeps index 0, so the next view is FileMediumView.
                        if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileDetailsView))
                        {
                            index = 0;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileMediumView))
                        {
                            index = 1;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileTilesView))
                        {
                            index = 2;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileWaterfallView))
                        {
                            index = 3;
                        }
                        // The index is advanced and wrapped to cycle the four views. For example,
                        // from FileWaterfallView index 3 becomes 4 % 4 = 0, and the switch below
                        // turns that into FileDetailsView. The choice is stored on the root so
                        // PageLoad uses it again on the next reload.
                        FileInfo.show_type = (ShowTypeEnum)(++index % 4);
                        var value = FileInfo.show_type switch
                        {
                            ShowTypeEnum.file => PrismManager.FileDetailsView,
                            ShowTypeEnum.dir => PrismManager.FileMediumView,
                            ShowTypeEnum.img_video => PrismManager.FileTilesView,
                            ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                            _ => null
                        };
                        // The same Files instance is passed to the new view, so nothing is fetched
                        // again on a switch.
                        _regionManager.RequestNavigate(PrismManager.FileViewStarredRegionName, value, new NavigationParameters { { "value", Files } });

                        // After a one-second pause a synthetic scroll check runs, so a view that
                        // shows more items per screen loads extra pages when the current list does
                        // not fill it.
                        Task.Delay(1000).ContinueWith(t =>
                        {
                            FileActionCommand?.Execute("ScrollChanged");
                        });
                    }
                }
                else if (p.Equals("MoreFileInfo"))
                {
                    // Sends a right click at the cursor. This opens the context menu and goes
                    // through MouseActionCommand's right-button path, which rebuilds MenuSelection
                    // for the current selection.
                    User32Class.mouse_event(MouseRightDown | MouseRightUp, 0, 0, 0, 0);
                }
                else if (p.Equals(Lang.CloudDownload))
                {
                    _dialog.ShowDialog(PrismManager.CloudDownloadView);
                }
                else if (p.Equals(Lang.Refresh))
                {
                    // A fresh LoadingMoreModel restarts paging and sets IsLoading. Page
                    // continuations check IsLoading on the current model before appending, so
                    // pages still in flight are discarded.
                    Loading = new LoadingMoreModel() { IsLoading = true };
                    FbInterface.File_collect_listAsync(++Loading.IndexPage, Loading.Pagelimit, order: "custom").ContinueWith(t =>
                    {
                        // The whole response is parsed as one FileInfoModel whose file_list holds
                        // the page. On success the raw response replaces the cached copy under the
                        // root's name before the list is rebuilt.
                        var fileInfoML = IFHandle.Analyze<FileInfoModel>(t.Result, out var cmm);
                        if (fileInfoML != null)
                        {
                            FileListDatabase.SetItem(FileInfo?.file_name ?? "", t.Result);

                            PageLoad(fileInfoML);
                        }
                        // IsLoading is cleared even when parsing fails, so the list does not stay
                        // in its loading state.
                        Loading.IsLoading = false;
                    });
                }
                else
                {
                    // Menu actions work on the selected items, or on the root placeholder when
                    // nothing is selected. Actions on a single item use the first entry of that
                    // list.
                    var files = Files.Where(x => x.IsSelected).ToList();
                    if (files.Count == 0)
                    {
                        files.Add(FileInfo);
                    }
                    var fileInfo = files.First();
                    if (p.Equals(Lang.Open))
                    {
                        FileOpenCommand?.Execute(fileInfo);
                    }
                    else if (p.Equals(Lang.Share))
                    {
                        FileShareCommand?.Execute(fileInfo);
                    }
                    else if (p.Equals(Lang.SendCopy))
                    {
                        // Folders are first checked with File_shareAsync, as in FileShareCommand
                        // but with a different fifth argument. Success or a share-limit message
                        // decides the dialog. Plain files go straight to the share-link list.
                        if (fileInfo.is_dir == 1)
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_shareAsync([fileInfo.fid_original], fileInfo.uid_original, 0, 0, 0, 0, 1) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    var result = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "path");
                                    if (msg.code == 1)
                                    {
                                        _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters { { "value", PrismManager.ShareLinkLstView }, { "fileInfo", fileInfo } });
                                    }
                                    else
                                    {
                                        string text;
                                        if (msg.code == -12001 || msg.code == -12002)
                                        {
                                            text = msg.msg + "The location of the subscription file is " + result;
                                        }
                                        else
                                        {
                                            text = msg.msg;
                                        }
                                        _dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters { { "value", fileInfo }, { "title", text } });
                                    }
                                }
                            });
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters { { "value", PrismManager.ShareLinkLstView }, { "fileInfo", fileInfo } });
                        }
                    }
                    else if (p.Equals(Lang.Rename))
                    {
                        _dialog.ShowDialog(PrismManager.FileModifyView, new DialogParameters { { "value", fileInfo }, { "ActionType", 1 } });
                    }
                    else if (p.Equals(Lang.Details))
                    {
                        _dialog.ShowDialog(PrismManager.PropertiesView, new DialogParameters { { "value", fileInfo } });
                    }
                    else if (p.Equals(Lang.History))
                    {
                        _dialog.ShowDialog(PrismManager.FileHistoryView, new DialogParameters { { "value", fileInfo } });
                    }
                    else if (p.Equals(Lang.Hidden))
                    {
                        // Hiding needs a four-character private password. Users without one are
                        // sent to the password setup view, and nothing is hidden.
                        if (App.GlobalVariable.UserInfo?.private_pwd?.Length == 4)
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_hideAsync(fileInfo.fid, fileInfo.fid_share, fileInfo.uid_original) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    var result = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg);
                                    if (msg.code == 1)
                                    {
                                        // On success the list is reloaded through Refresh.
                                        FileActionCommand?.Execute(Lang.Refresh);
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                                    }
                                }
                            });
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.HiddenView, new DialogParameters { { "value", PrismManager.HiddenPasswordSetView } });
                        }
                    }
                    else if (p.Equals(Lang.AddToStarred) || p.Equals(Lang.Unstarred))
                    {
                        if (p.Equals(Lang.AddToStarred))
                        {
                            // After a successful star, is_collect changes locally so the menu
                            // offers Unstarred next time. Folders are also sent to
                            // FileInfoMenuViewModel so it can add them to its own list.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_collectAsync(fileInfo.fid, fileInfo.uid_original, fileInfo.fid_share) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    var result = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg);
                                    if (msg.code == 1)
                                    {
                                        fileInfo.is_collect = 1;
                                        if (fileInfo.is_dir == 1)
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "Collect", fileInfo } }));
                                        }
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                                    }
                                }
                            });
                        }
                        else
                        {
                            // This view shows only starred items, so a successful unstar removes
                            // the item from Files. For folders, FileInfoMenuViewModel is told so
                            // it can drop them too.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_collect_cancelAsync(new[] { fileInfo.fid }) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    var result = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg);
                                    if (msg.code == 1)
                                    {
                                        Files.Remove(fileInfo);
                                        if (fileInfo.is_dir == 1)
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "CollectCancel", fileInfo } }));
                                        }
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                                    }
                                }
                            });
                        }
                    }
                    else if (p.Equals(Lang.PlayAsAudio))
                    {
                        App.GlobalVariable.AudioPlayer.FileInfoML = null;
                        // Plays videos as audio, so the queue is every video in the current page
                        // rather than audio files.
                        App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Video));
                        App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(fileInfo);
                        App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
                    }
                    else if (p.Equals(Lang.MarkAsWatched) || p.Equals(Lang.MarkAsUnwatched))
                    {
                        // The request sets the opposite of the current watched state. A missing
                        // video_progress or any value other than 1 sends 1 (mark watched), and
                        // over == 1 sends 0. The list is then reloaded to show the new state.
                        var num = fileInfo.video_progress?.over != 1 ? 1 : 0;
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Video_overAsync(new[] { fileInfo.fid_original }, num) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var result = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg);
                                if (msg.code == 1)
                                {
                                    FileActionCommand?.Execute(Lang.Refresh);
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                                }
                            }
                        });
                    }
                    else if (p.Equals(Lang.Download) || p.Equals(Lang.Remove))
                    {
                        if (p.Equals(Lang.Download))
                        {
                            // The whole selection is passed, so FileDownloadCommand takes its list
                            // branch and skips the per-item error check.
                            FileDownloadCommand?.Execute(files);
                        }
                        else if (p.Equals(Lang.Remove))
                        {
                            // Remove does not delete local files. It switches every transfer entry
                            // that matches the first item's fid_original to Stopped, and ToList
                            // takes a copy first so the transfer list is not iterated while the
                            // command changes it.
                            App.GlobalVariable.TransferFile.DownloadLst.ToList().Where(x => x.FileInfo?.fid_original == fileInfo.fid_original).ToList().ForEach(x =>
                            {
                                x.StatusSwitchCommand.Execute(DownloadStatus.Stopped);
                            });
                        }
                    }
                    else if (p.Equals(Lang.Move))
                    {
                        // IsShare tells the folder picker that at least one chosen item is a
                        // subscribed share, which can limit where it may move.
                        _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters { { "value", PrismManager.FolderSelectView }, { "Title", "Move to" }, { "IsShare", files.Any(x => x.IsShareSubscribe) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var file = args.Parameters.GetValue<FileInfoModel>("value");
                                // Move sends each item's fid, while copy sends fid_original. The
                                // first item's fid_subscribe and uid_original describe the source
                                // for the whole batch, and the chosen folder's fid_original,
                                // fid_share and uid_original describe the target.
                                var ids = files.Cast<FileInfoModel>().Select(hdr => hdr.fid).ToArray();
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_moveAsync(ids, file.fid_original, files.First().fid_subscribe, files.First().uid_original, file.fid_share, file.uid_original) } }, args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        var result = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg);
                                        if (msg.code == 1)
                                        {
                                            // After a successful move, the content region
                                            // navigates into the destination folder. The "Unknown"
                                            // parameter carries the picked folder model, and the
                                            // journal goes to the main window as when opening a
                                            // folder.
                                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (args) =>
                                            {
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal } }));
                                            }, new NavigationParameters { { "Unknown", file } });
                                        }
                                        else
                                        {
                                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg }, { "IsConfirm", true } });
                                        }
                                    }
                                });
                            }
                        });
                    }
                    else if (p.Equals(Lang.Copy))
                    {
                        _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters { { "value", PrismManager.FolderSelectView }, { "Title", "Copy to" } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var file = args.Parameters.GetValue<FileInfoModel>("value");
                                // The copy request is built like the move request above but uses
                                // fid_original and the first item's fid_share. On success it also
                                // opens the destination folder.
                                var ids = files.Cast<FileInfoModel>().Select(hdr => hdr.fid_original).ToArray();
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_copyAsync(ids, file.fid_original, files.First().fid_share, files.First().uid_original, file.fid_share, file.uid_original) } }, args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        var result = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg);
                                        if (msg.code == 1)
                                        {
                                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (args) =>
                                            {
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal } }));
                                            }, new NavigationParameters { { "Unknown", file } });
                                        }
                                        else
                                        {
                                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg }, { "IsConfirm", true } });
                                        }
                                    }
                                });
                            }
                        });
                    }
                    else if (p.Equals(Lang.Delete))
                    {
                        // Builds the name shown in the delete dialog. One item shows its file
                        // name. Several show counts, with plural forms: three files and one folder
                        // give "3 Files 1 Folder", and two folders give "2 Folders".
                        var content = string.Empty;
                        if (files.Count == 1)
                        {
                            content = files.First().file_name;
                        }
                        else
                        {
                            if (files.Any(x => x.is_dir == 0))
                            {
                                if (files.Count(x => x.is_dir == 0) > 1)
                                {
                                    content += $"{files.Count(x => x.is_dir == 0)} Files";
                                }
                                else
                                {
                                    content += $"{files.Count(x => x.is_dir == 0)} File";
                                }
                            }
                            if (files.Any(x => x.is_dir == 1))
                            {
                                if (!string.IsNullOrWhiteSpace(content))
                                {
                                    content += " ";
                                }
                                if (files.Count(x => x.is_dir == 1) > 1)
                                {
                                    content += $"{files.Count(x => x.is_dir == 1)} Folders";
                                }
                                else
                                {
                                    content += $"{files.Count(x => x.is_dir == 1)} Folder";
                                }
                            }
                        }
                        _dialog.ShowDialog(PrismManager.FilesDeleteView, new DialogParameters { { "FolderName", content } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                Task<string?>? task = null;
                                // A single subscribed item is not deleted from storage. One
                                // received through fid_org leaves that subscription, and one the
                                // user shared is removed from the shares. Every other case deletes
                                // all chosen fids using the first item's fid_share and
                                // uid_original.
                                if (files.Count == 1 && fileInfo.IsShareSubscribe)
                                {
                                    if (fileInfo.fid_org != 0)
                                    {
                                        task = FbInterface.User_receive_exitAsync(fileInfo.fid_org);
                                    }
                                    else if (fileInfo.is_shared == 1)
                                    {
                                        task = FbInterface.User_share_file_deleteAsync(1, fileInfo.fid);
                                    }
                                }
                                else
                                {
                                    var ids = files.Cast<FileInfoModel>().Select(item => item.fid).ToArray();
                                    task = FbInterface.File_deleteAsync(ids, fileInfo.fid_share, fileInfo.uid_original);
                                }
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", task } }, args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        var result = IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg);
                                        if (msg.code == 1)
                                        {
                                            // On success every chosen item is removed from the
                                            // bound list, since the deleted entries no longer
                                            // appear in the starred list.
                                            files.ForEach(x => Files.Remove(x));
                                        }
                                        else
                                        {
                                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                                        }
                                    }
                                });
                            }
                        });
                    }
                }
            });

            // Button presses and mouse moves from the list reach this command.
            // MouseButtonEventArgs is tested first because it derives from MouseEventArgs; with
            // the checks in the other order, presses would be treated as moves.
            MouseActionCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs e)
                {
                    if (e.Source is FrameworkElement t && t.DataContext is FileInfoModel fileInfo)
                    {
                        if (e.ChangedButton == MouseButton.Left)
                        {
                            // The left press created by a replayed click arrives here with
                            // upHandled still set. It is ignored once and the flag is cleared, so
                            // the press does not start a new drag or selection step.
                            if (upHandled)
                            {
                                upHandled = false;
                                return;
                            }
                            // A plain left press on an item that is already part of a
                            // multi-selection is marked handled, so the list does not collapse the
                            // selection to that item and the whole selection can be dragged.
                            // downHandled records this so MouseActionLeaveCommand can replay the
                            // click if no drag follows.
                            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                            {
                                if (fileInfo.IsSelected)
                                {
                                    if (Files.Count(x => x.IsSelected) > 1)
                                    {
                                        e.Handled = downHandled = true;
                                    }
                                }
                            }
                            // The press position is the reference point IsPressedMouseMove uses to
                            // decide when movement counts as a drag.
                            pre = e.GetPosition(null);
                        }
                        else if (e.ChangedButton == MouseButton.Right)
                        {
                            // The menu depends on how many items are selected. Several selected
                            // items only get batch actions, and one error item only offers
                            // Unstarred. With none selected, MenuSelection keeps its previous
                            // contents.
                            if (Files.Count(x => x.IsSelected) > 1)
                            {
                                MenuSelection = new()
                                {
                                    new MenuItemModel(){ Header=Lang.Download },
                                    new MenuItemModel(){ Header=Lang.Move },
                                    new MenuItemModel(){ Header=Lang.Copy },
                                    new MenuItemModel(){ Header=Lang.Delete },
                                };
                            }
                            else if (Files.Count(x => x.IsSelected) == 1)
                            {
                                if (fileInfo.error == 1)
                                {
                                    MenuSelection = new()
                                    {
                                        new MenuItemModel(){ Header=Lang.Unstarred }
                                    };
                                }
                                else
                                {
                                    // Download, copy, send-copy, move and delete are enabled for
                                    // the owner, for items without rules, or where the matching
                                    // rule flag is non-zero. Move also allows items received
                                    // through fid_org. The Download entry becomes Remove once the
                                    // download is complete, and video-only or file-only entries
                                    // are collapsed for other items.
                                    MenuSelection = new()
                                    {
                                        new MenuItemModel(){ Header=Lang.Open },
                                        new MenuItemModel(){ Header=fileInfo.StatusDownload != DownloadStatus.Completed?Lang.Download:Lang.Remove,IsEnabled=(fileInfo.IsOwner||fileInfo.rules==null||fileInfo.rules.allow_download!=0) },
                                        new MenuItemModel(){ Header=Lang.Share },
                                        new MenuItemModel(){ Header=Lang.SendCopy,IsEnabled=(fileInfo.IsOwner||fileInfo.rules==null||fileInfo.rules.allow_copy!=0) },
                                        new MenuItemModel(){ Header=fileInfo.is_collect==0?Lang.AddToStarred:Lang.Unstarred },
                                        new MenuItemModel(){ Header=Lang.Move,IsEnabled=(fileInfo.IsOwner||(fileInfo.fid_org!=0 || fileInfo.rules==null || fileInfo.rules.allow_delete!=0)) },
                                        new MenuItemModel(){ Header=Lang.Rename },
                                        new MenuItemModel(){ Header=Lang.Details },
                                        new MenuItemModel(){ Header=Lang.PlayAsAudio ,Visibility=fileInfo.Extension == FileExtension.Video ?Visibility.Visible:Visibility.Collapsed},
                                        new MenuItemModel(){ Header=fileInfo.video_progress?.over==1?Lang.MarkAsUnwatched:Lang.MarkAsWatched,Visibility=fileInfo.Extension == FileExtension.Video ?Visibility.Visible:Visibility.Collapsed },
                                        new MenuItemModel(){ Header=Lang.Copy,IsEnabled=(fileInfo.IsOwner||fileInfo.rules==null||fileInfo.rules.allow_copy!=0) },
                                        new MenuItemModel(){ Header=Lang.History ,Visibility=fileInfo.is_dir ==0 ? Visibility.Visible :Visibility.Collapsed},
                                        new MenuItemModel(){ Header=Lang.Hidden },
                                        new MenuItemModel(){ Header=Lang.Delete,IsEnabled=(fileInfo.IsOwner||fileInfo.rules==null||fileInfo.rules.allow_delete!=0) },
                                    };
                                }
                            }
                        }
                    }
                }
                else if (p is MouseEventArgs e1)
                {
                    // A mouse move turns into a drag only once IsPressedMouseMove reports enough
                    // movement from pre. Marking the event handled stops the list from extending
                    // the selection during the drag.
                    if (UIHelper.IsPressedMouseMove(e1, pre))
                    {
                        e1.Handled = true;
                        // IsDropCollect is cleared before the drag so that a drop on a starred
                        // target can set it. It is read after BeginDropFile returns to decide
                        // whether the drop means "add to starred".
                        App.GlobalVariable.IsDropCollect = false;
                        // FileInfoMenuViewModel is told that folders are being dragged, and told
                        // again once the drag ends, so it only shows folder drop targets while the
                        // drag is active.
                        if (Files.Any(x => x.IsSelected && x.is_dir == 1))
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "IsDrag", true } }));
                        }
                        var effect = FileWatcher.BeginDropFile(e1.OriginalSource as FrameworkElement, Files.Where(x => x.IsSelected).ToList().FilesDragImageGet());
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "IsDrag", false } }));
                        // A drop on a starred target stars the selection. A Copy result means a
                        // drop outside the app, handled below.
                        if (App.GlobalVariable.IsDropCollect)
                        {
                            FileActionCommand.Execute(Lang.AddToStarred);
                        }
                        else if (effect == DragDropEffects.Copy)
                        {
                            // For a drop outside the app, the last temporary path recorded by
                            // FileWatcher.Watcher gives the folder where the drop landed. The
                            // selected files are downloaded into that folder and the temporary
                            // file is deleted in the background.
                            var path = FileWatcher.Watcher.GetTempFilePath();
                            if (path != null && path.Length > 0)
                            {
                                var file = new FileInfo(path.Last());
                                if (file != null)
                                {
                                    if (file.Directory?.Exists == true)
                                    {
                                        App.GlobalVariable.TransferFile.DownLoadFiles(Files.Where(x => x.IsSelected).ToList(), file.Directory.FullName);
                                        Task.Run(() =>
                                        {
                                            File.Delete(file.FullName);
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            });
            // Handles the button release after a press that MouseActionCommand marked handled.
            // With no drag between them, a left click is replayed so the list applies the normal
            // single-click selection, and upHandled makes the press it creates be ignored once.
            // Any other mouse event only clears downHandled.
            MouseActionLeaveCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs e)
                {
                    if (downHandled)
                    {
                        downHandled = false;
                        if (e.Source is FrameworkElement t && t.DataContext is FileInfoModel fileInfo)
                        {
                            upHandled = true;
                            User32Class.mouse_event(MouseLeftDown | MouseLeftUp, 0, 0, 0, 0);
                        }
                    }
                }
                else if (p is MouseEventArgs e1)
                {
                    downHandled = false;
                }
            });
            #endregion
        }

        /// <summary>
        /// The root placeholder built on first navigation; it is kept across visits because this
        /// instance is reused. Its file_name is the cache key and its show_type picks the list
        /// view.
        /// </summary>
        public FileInfoModel FileInfo { get => _fileInfo; set => SetProperty(ref _fileInfo, value); }
        /// <summary>
        /// Created lazily and replaced as a whole by PageLoad. Code that captured the old reference
        /// can therefore tell that a reload happened.
        /// </summary>
        public ObservableCollection<FileInfoModel> Files { get => _files ??= new ObservableCollection<FileInfoModel>(); set => SetProperty(ref _files, value); }
        public LoadingMoreModel Loading { get => _loading ??= new LoadingMoreModel(); set => SetProperty(ref _loading, value); }
        public List<MenuItemModel> MenuSelection { get => _menuSelection ??= []; set => SetProperty(ref _menuSelection, value); }

        public DelegateCommand<object> FileOpenCommand { get; set; }
        public DelegateCommand<object> FileShareCommand { get; set; }
        public DelegateCommand<object> FileDownloadCommand { get; set; }
        public DelegateCommand<object> FileActionCommand { get; set; }
        public DelegateCommand<object> MouseActionCommand { get; set; }
        public DelegateCommand<object> MouseActionLeaveCommand { get; set; }

        /// <summary>
        /// Always true, so Prism reuses this instance. FileInfo, Files and Loading survive leaving
        /// and returning, which lets OnNavigatedTo take its refresh branch on later visits.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // ContextMenuFileInfo is an application-wide resource, so it is rebound to this view
            // model each time the view is entered and its menu bindings reach these commands.
            if (Application.Current.FindResource("ContextMenuFileInfo") is ContextMenu contextMenu)
            {
                contextMenu.DataContext = this;
            }

            // First visit only: any cached response is shown at once with IsLoadingCache set, and
            // otherwise IsLoading is set. The first page is then fetched either way.
            if (FileInfo == null)
            {
                FileInfo = new FileInfoModel() { is_dir = 1, file_name = Lang.FileStarred };
                Loading = new LoadingMoreModel();

                var request = FileListDatabase.GetItem(FileInfo.file_name ?? "");
                var fileInfoML = IFHandle.Analyze<FileInfoModel>(request, out var cmm);
                if (fileInfoML != null)
                {
                    Loading.IsLoadingCache = true;
                    PageLoad(fileInfoML);
                }
                else
                {
                    Loading.IsLoading = true;
                }
                FbInterface.File_collect_listAsync(++Loading.IndexPage, Loading.Pagelimit, order: "custom").ContinueWith(t =>
                {
                    // The file_list parts of the fresh and the cached responses are compared as
                    // strings. Only when they differ is the cache rewritten and the list rebuilt,
                    // which avoids a second rebuild when the cache was current.
                    var lstStr = $"{IFHandle.Analyze<object>(t.Result, out var cmm, "file_list")}";
                    var cachStr = $"{IFHandle.Analyze<object>(request, out cmm, "file_list")}";
                    if (!string.Equals(lstStr, cachStr))
                    {
                        var fileInfoML = IFHandle.Analyze<FileInfoModel>(t.Result, out cmm);
                        if (fileInfoML != null)
                        {
                            FileListDatabase.SetItem(FileInfo.file_name ?? "", t.Result);

                            PageLoad(fileInfoML);
                        }
                    }
                    // Clears whichever of the two flags was set above, then runs a synthetic
                    // scroll check so a list too short to fill the view loads more pages.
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
                // On a return visit page 1 is fetched again. If its file_list matches the cache,
                // the current list, paging and scroll position stay as they are.
                FbInterface.File_collect_listAsync(1, Loading.Pagelimit, order: "custom").ContinueWith(t =>
                {
                    var fileInfoML = IFHandle.Analyze<FileInfoModel>(t.Result, out var cmm);
                    if (fileInfoML != null)
                    {
                        var oldRequest = FileListDatabase.GetItem(FileInfo.file_name ?? "");
                        if (oldRequest != null)
                        {
                            var lstStr = $"{IFHandle.Analyze<object>(t.Result, out cmm, "file_list")}";
                            if (lstStr != null)
                            {
                                var cachStr = $"{IFHandle.Analyze<object>(oldRequest, out cmm, "file_list")}";
                                if (cachStr != null)
                                {
                                    if (string.Equals(lstStr, cachStr))
                                    {
                                        return;
                                    }
                                }
                            }
                        }

                        // When page 1 differs, the cache is replaced and paging restarts at
                        // IndexPage 1, since page 1 is already loaded, before the list is rebuilt
                        // and topped up.
                        FileListDatabase.SetItem(FileInfo.file_name ?? "", t.Result);
                        Loading = new LoadingMoreModel() { IndexPage = 1 };
                        PageLoad(fileInfoML);
                        FileActionCommand?.Execute("ScrollChanged");
                    }
                });
            }

            // Runs at once, before any load finishes, so the metadata panel shows the current
            // selection, or the root placeholder when nothing is selected.
            FileActionCommand.Execute("SelectionChanged");
        }

        /// <summary>
        /// Rebuilds the list from one parsed response: Files becomes the response's file_list (or
        /// an empty list), the starred region navigates to the view for the root's show_type, and
        /// each item's share id and download status are then filled in.
        /// </summary>
        private void PageLoad(FileInfoModel file)
        {
            Files = file.file_list ?? new ObservableCollection<FileInfoModel>();
            // PageLoad is called from task continuations, so navigation goes through the
            // dispatcher. The callback stores the region's journal for ViewSwitch, and a show_type
            // with no mapping gives a null view name.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _regionManager.RequestNavigate(PrismManager.FileViewStarredRegionName, FileInfo?.show_type switch
                {
                    ShowTypeEnum.file => PrismManager.FileDetailsView,
                    ShowTypeEnum.dir => PrismManager.FileMediumView,
                    ShowTypeEnum.img_video => PrismManager.FileTilesView,
                    ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                    _ => null
                }, (args) =>
                {
                    _journal = args.Context.NavigationService.Journal;
                }, new NavigationParameters { { "value", Files } });
            });
            // These updates run on the same objects the view has just received, after the
            // navigation request, so they change items already in the bound collection rather than
            // copies.
            Files.ToList().ForEach(x =>
            {
                x.fid_subscribe = x.collect_share_fid;
            });
            Files.ToList().ForEach(x =>
            {
                var model = App.GlobalVariable.TransferFile.DownloadLst.ToList().FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
                if (model != null)
                {
                    x.StatusDownload = model.Status;
                }
            });
        }

        #region 操作
        /// <summary>
        /// Shared by both mouse commands and FileOpenCommand. downHandled means a press was
        /// suppressed to keep a multi-selection. upHandled means a click has been replayed and its
        /// press must be ignored once. pre is where the last left press happened.
        /// </summary>
        bool upHandled = false;
        bool downHandled = false;
        Point pre = new Point();
        #endregion

        /// <summary>
        /// A DownloadModel payload updates the first item with the same fid_original. Any other
        /// payload under the DownloadStatusChanged key, including null, resets every item with a
        /// status back to None.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var para = message.Value;
            if (para != null)
            {
                if (para.ContainsKey("DownloadStatusChanged"))
                {
                    var data = para.GetValueOrDefault("DownloadStatusChanged");
                    if (data is DownloadModel download)
                    {
                        var model = Files.FirstOrDefault(x => x.fid_original == download.FileInfo?.fid_original);
                        if (model != null)
                        {
                            model.StatusDownload = download.Status;
                        }
                    }
                    else
                    {
                        Files.Where(x => x.StatusDownload != DownloadStatus.None).ToList().ForEach(x =>
                        {
                            x.StatusDownload = DownloadStatus.None;
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Passes the journal from a completed navigation to the main window's view model, the same
        /// step the inline navigation callbacks in this class take.
        /// </summary>
        private void OnNavigatedTo(NavigationResult args)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal } }));
        }
    }
}
