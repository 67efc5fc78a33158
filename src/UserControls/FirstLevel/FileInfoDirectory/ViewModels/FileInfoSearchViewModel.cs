/*
 * Shows the results of a keyword search over cloud files and runs the actions a user can take on
 * them. On navigation, the first double-quoted substring of the incoming item's file_name becomes
 * the keyword. Page 1 is fetched with File_searchAsync, and PageLoad swaps in a new Files
 * collection and navigates the layout region to the view chosen by FileInfo.show_type. Scrolling
 * fetches the next page and appends it while the Files instance and the Loading state are
 * unchanged. FileActionCommand dispatches menu and event strings, mostly to dialogs that await
 * server tasks. The three mouse commands share captured flags so a multi-selection can be dragged,
 * and a message subscription keeps per-item download status in sync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.ViewModels
{
    /// <summary>
    /// Prism view model for the search result region; the string commands, mouse commands and
    /// navigation callbacks all work on the shared FileInfo, Files and Loading properties.
    /// </summary>
    internal class FileInfoSearchViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// The search pseudo-folder: its file_name carries the quoted keyword, fid and share fields
        /// scope the search, and show_type selects the layout view.
        /// </summary>
        private FileInfoModel _fileInfo;
        private ObservableCollection<FileInfoModel> _files;
        /// <summary>
        /// Paging state for the current search; replacing it (Refresh, OnNavigatedTo) restarts the
        /// page count and makes older scroll continuations discard their results.
        /// </summary>
        private LoadingMoreModel _loading;
        /// <summary>
        /// Context menu entries, rebuilt on each right-click according to how many items are
        /// selected.
        /// </summary>
        private List<MenuItemModel> _menuSelection;
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Journal of the layout region, captured in PageLoad's navigation callback and read by
        /// ViewSwitch to learn which layout is showing; null until the first page has loaded.
        /// </summary>
        private IRegionNavigationJournal _journal;

        public FileInfoSearchViewModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // Only messages whose Key equals PrismManager.FileInfoSearchViewModel reach
            // OnMessageReceived; they run on the publisher's thread, and passing false for
            // keepSubscriberReferenceAlive makes Prism hold this subscriber by a weak reference.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                msg => msg.Key.Equals(PrismManager.FileInfoSearchViewModel));

            // Captured by FileOpenCommand, MouseActionCommand and MouseActionLeaveCommand; set by
            // MouseActionLeaveCommand after it injects a mouse event, then consumed and reset by
            // whichever of the other two sees it first.
            bool upHandled = false;

            // Opens an item by trying folder, then each special extension, then download status in
            // a fixed order; the first branch that matches wins, so a folder never reaches the
            // extension checks.
            FileOpenCommand = new DelegateCommand<object>(p =>
            {
                // Swallows exactly one open request after a synthesized mouse event, so the click
                // used to end a multi-item drag does not also open the item.
                if (upHandled)
                {
                    upHandled = false;
                    return;
                }
                if (p is FileInfoModel fileInfo)
                {
                    if (fileInfo.is_dir == 1)
                    {
                        // Folders open in the content region with the item under "Known"; once
                        // navigation completes, the new region journal is published to the main
                        // window view model so its back and forward controls follow that region.
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                        }, new NavigationParameters { { "Known", fileInfo } });
                    }
                    else if (fileInfo.Extension == FileExtension.Video)
                    {
                        VideoQualityHelper.PlayVideo(fileInfo, _dialog, _container, _regionManager, _eventAggregator);
                    }
                    else if (fileInfo.Extension == FileExtension.Image)
                    {
                        // Shown non-modally; the browser gets only the image items of the
                        // currently loaded page, so images on pages not yet scrolled in are not
                        // included.
                        _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters
                        {
                            { "value", fileInfo },
                            { "Files", Files.Where(x => x.Extension == FileExtension.Image).ToList() }
                        }, null);
                    }
                    else if (fileInfo.Extension == FileExtension.Torrent)
                    {
                        _dialog.ShowDialog(PrismManager.CloudDownloadView, new DialogParameters { { "fileInfo", fileInfo } }, null);
                    }
                    else if (fileInfo.Extension == FileExtension.Musiclist)
                    {
                        _dialog.ShowDialog(PrismManager.AudioPlayerMusiclistView, new DialogParameters
                        {
                            { "value", PrismManager.MusiclistView },
                            { "fileInfo", fileInfo }
                        }, null);
                    }
                    else if (fileInfo.Extension == FileExtension.Audio)
                    {
                        // Clears the music-list context and replaces the player's queue with the
                        // audio items of the current page, in page order, before switching to the
                        // clicked track and showing the mini page.
                        App.GlobalVariable.AudioPlayer.FileInfoML = null;
                        App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Audio));
                        App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(fileInfo);
                        App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
                    }
                    else if (fileInfo.Extension == FileExtension.Epub)
                    {
                        // Seconds since the Unix epoch in UTC plus 43200 (12 hours); for example,
                        // a current time of 1,700,000,000 s gives 1,700,043,200.
                        int expiredDate = (int)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1)).TotalSeconds + 43200;
                        // The request payload (original fid, user uid_v2, a mobi flag of 1 and the
                        // expiry) is serialized to JSON and passed through
                        // JsonEncryption.BoxEncryption; the result goes into the query string
                        // below.
                        string data = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(new Dictionary<string, object>
                        {
                            { "fid", fileInfo.fid_original },
                            { "uid", App.GlobalVariable.UserInfo?.uid_v2 },
                            { "mobi", 1 },
                            { "expired_date", expiredDate }
                        }), "ENCRYPTION_KEY_PLACEHOLDER");
                        // The reader address is opened through the shared ProcessStartCommand
                        // rather than shown inside the app.
                        ObroLio.Resources.Commands.ControlCommands.ProcessStartCommand.Execute(string.Concat("https://www.cloud-drive.example/file/read_epub?data=", data, "&sort=1"));
                    }
                    else if (fileInfo.StatusDownload == DownloadStatus.None || fileInfo.StatusDownload == DownloadStatus.Stopped)
                    {
                        // Small documents get a direct download with the third argument true: a 5
                        // MB Pdf qualifies because it is under 10485760 bytes (10 MiB), while a 20
                        // MB Pdf or a small file of any other type goes to the confirmation
                        // dialog.
                        if (fileInfo.file_size < 10485760L
                            && (fileInfo.Extension == FileExtension.Txt || fileInfo.Extension == FileExtension.Word || fileInfo.Extension == FileExtension.Excel || fileInfo.Extension == FileExtension.PPT || fileInfo.Extension == FileExtension.Pdf))
                        {
                            App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel> { fileInfo }, null, true, null);
                        }
                        else
                        {
                            // The offline download starts only when the user answers Yes, and then
                            // with the third argument false.
                            _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters
                            {
                                { "value", "This file does not support online preview. Would you like to view it offline?" }
                            }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel> { fileInfo }, null, false, null);
                                }
                            });
                        }
                    }
                    else if (fileInfo.StatusDownload == DownloadStatus.Completed)
                    {
                        // Takes a snapshot of the transfer list and matches on fid_original; the
                        // local file opens only when an entry is found and the file still exists
                        // on disk, otherwise nothing happens.
                        string path = App.GlobalVariable.TransferFile.DownloadLst.ToList()
                            .FirstOrDefault(x => x.FileInfo?.fid_original == fileInfo.fid_original)?.PathFileInfo;
                        if (path != null && File.Exists(path))
                        {
                            ObroLio.Resources.Commands.ControlCommands.ProcessStartCommand.Execute(path);
                        }
                    }
                    else
                    {
                        // Any other download status, such as a transfer still running, only shows
                        // a tooltip.
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                        {
                            { "Msg", new CodeMsgModel { code = 0, msg = "File is loading" } }
                        }, null);
                    }

                    // Every non-folder item reports the open to the server whichever branch ran
                    // above; the returned task is not awaited.
                    if (fileInfo.is_dir == 0)
                    {
                        FbInterface.File_openAsync(fileInfo.fid);
                    }
                }
            });

            // Share-subscribed items go straight to the share home view; every other item first
            // has a share requested from the server, and the view opens only if that succeeds.
            FileShareCommand = new DelegateCommand<object>(p =>
            {
                if (p is FileInfoModel fileInfo)
                {
                    if (fileInfo.IsShareSubscribe)
                    {
                        _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters
                        {
                            { "value", PrismManager.ShareHomeView },
                            { "fileInfo", fileInfo }
                        }, null);
                        return;
                    }
                    // The share task is created while the parameters are built, so the request has
                    // started before LoadingView shows; the dialog returns its response text under
                    // "request".
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task", FbInterface.File_shareAsync(new int[] { fileInfo.fid_original }, fileInfo.uid_original, 0, 0, 1, 0, 1) }
                    }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // Analyze parses the response, sets msg from it and extracts the
                            // "path" field; code 1 counts as success.
                            string path = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "path");
                            if (msg.code == 1)
                            {
                                _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters
                                {
                                    { "value", PrismManager.ShareHomeView },
                                    { "fileInfo", fileInfo }
                                }, null);
                                return;
                            }
                            // For codes -12001 and -12002 the server message is followed by the
                            // subscription file location; other failures show the message alone in
                            // the limit dialog.
                            string title = msg.code == -12001 || msg.code == -12002
                                ? msg.msg + "The location of the subscription file is " + path
                                : msg.msg;
                            _dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters
                            {
                                { "value", fileInfo },
                                { "title", title }
                            }, null);
                        }
                    });
                }
            });

            // Accepts either a list or a single item; any other parameter leaves an empty list,
            // which passes the status check below and is still handed to DownLoadFiles.
            FileDownloadCommand = new DelegateCommand<object>(p =>
            {
                List<FileInfoModel> files = new List<FileInfoModel>();
                if (p is List<FileInfoModel> list)
                {
                    files = list;
                }
                else if (p is FileInfoModel single)
                {
                    files = new List<FileInfoModel> { single };
                }
                // If any item is already queued, running or completed, no new download starts and
                // the transfer view opens instead.
                if (files.Any(x => x.StatusDownload != DownloadStatus.None && x.StatusDownload != DownloadStatus.Stopped))
                {
                    _dialog.ShowDialog(PrismManager.TransferView);
                    return;
                }
                // When the download folder is not the default setting, the user confirms it in a
                // folder dialog first; the download runs only on Yes.
                if (!App.GlobalVariable.SettingConstant.IsDefault)
                {
                    _dialog.ShowDialog(PrismManager.TransferDownloadFolderView, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            App.GlobalVariable.TransferFile.DownLoadFiles(files, null, false, null);
                        }
                    });
                    return;
                }
                App.GlobalVariable.TransferFile.DownLoadFiles(files, null, false, null);
            });

            // Dispatches on its parameter: scroll, selection, view switch, more-info, global
            // search, cloud download and refresh are handled as their own cases, and every other
            // value is treated as a menu command on the current selection.
            FileActionCommand = new DelegateCommand<object>(async p =>
            {
                if (p.Equals("ScrollChanged") || p is ScrollChangedEventArgs)
                {
                    // Loading decides whether another page may be fetched, which stops new
                    // requests during a full load or after the last page.
                    if (!Loading.CanUpdateData)
                    {
                        return;
                    }
                    bool isScroll = false;
                    // The UI check is marshalled to the dispatcher because "ScrollChanged" is also
                    // executed from thread-pool continuations after the first load and after a
                    // view switch.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (p.Equals("ScrollChanged"))
                        {
                            // The string form is used when no real scroll happened: it finds the
                            // ListView named LstFiles in the main window and loads more only if
                            // the list still has empty space, so a short first page can fill the
                            // viewport.
                            ListView listView = UIHelper.FindChildren<ListView>(Application.Current.MainWindow).FirstOrDefault(x => x.Name.Equals("LstFiles"));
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
                    if (isScroll && FileInfo != null)
                    {
                        // The keyword is the first text between double quotes: a file_name of
                        // `Search "cat" in Docs` yields "cat"; a name without quotes produces no
                        // match and no request.
                        MatchCollection matches = Regex.Matches(FileInfo.file_name, "(?<=\").*?(?=\")");
                        if (matches != null)
                        {
                            string keyword = matches.Cast<Match>().Select(math => math.Value).ToList().FirstOrDefault();
                            if (keyword != null)
                            {
                                Loading.IsLoadingMore = true;
                                // Keeps the collection this page belongs to; if Refresh or a new
                                // search swaps Files or starts a full load before the response
                                // arrives, the page is dropped instead of being mixed into the new
                                // results.
                                ObservableCollection<FileInfoModel> files = Files;
                                // Pre-increment: after the first page IndexPage is 1, so the first
                                // scroll fetch asks for page 2, the next for page 3.
                                int page = ++Loading.IndexPage;
                                FbInterface.File_searchAsync(keyword, FileInfo.fid, page, Loading.Pagelimit, FileInfo.fid_share, FileInfo.uid_original, 0, 0, 0).ContinueWith(t =>
                                {
                                    if (Files == files && !Loading.IsLoading)
                                    {
                                        List<FileInfoModel> lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel msg, "list");
                                        if (lst?.Count > 0)
                                        {
                                            // Copies search_from_fid into fid_subscribe, as
                                            // PageLoad does, so later moves use the folder each
                                            // result was found in.
                                            lst.ForEach(x => x.fid_subscribe = x.search_from_fid);
                                            lst.ToList().ForEach(x =>
                                            {
                                                // Each new item takes the status of any matching
                                                // transfer entry so download state shows correctly
                                                // in the list.
                                                DownloadModel download = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
                                                if (download != null)
                                                {
                                                    x.StatusDownload = download.Status;
                                                }
                                            });
                                            // Appended on the UI thread because Files is bound to
                                            // the view and this continuation runs on a thread-pool
                                            // thread.
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                Files.AddRange(lst);
                                            });
                                        }
                                        else
                                        {
                                            // An empty or unparsable page marks the search as
                                            // exhausted, which stops further scroll fetches.
                                            Loading.IsLastPage = true;
                                        }
                                    }
                                    // Reset on every path, including a discarded page, so a stale
                                    // response cannot leave the loading indicator stuck.
                                    Loading.IsLoadingMore = false;
                                });
                            }
                        }
                    }
                }
                else if (p.Equals("SelectionChanged") || p is SelectionChangedEventArgs)
                {
                    // Mirrors the ListView's added and removed items into IsSelected; the work is
                    // awaited, so the selection query below sees the updated flags.
                    if (p is SelectionChangedEventArgs e)
                    {
                        await Task.Run(() =>
                        {
                            if (e.AddedItems.Count > 0)
                            {
                                foreach (FileInfoModel item in e.AddedItems)
                                {
                                    item.IsSelected = true;
                                }
                            }
                            if (e.RemovedItems.Count > 0)
                            {
                                foreach (FileInfoModel item in e.RemovedItems)
                                {
                                    item.IsSelected = false;
                                }
                            }
                        });
                    }
                    // Items with any upload status are excluded; with nothing selected, the
                    // metadata panel shows the search folder itself.
                    List<FileInfoModel> selection = Files.Where(x => x.IsSelected && x.StatusUpload == DownloadStatus.None).ToList();
                    if (selection.Count == 0)
                    {
                        selection.Add(FileInfo);
                    }
                    _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters { { "value", selection } });
                }
                else if (p.Equals("ViewSwitch"))
                {
                    // Cycles the four layouts: the current journal URI gives an index 0–3, and the
                    // next index is (index + 1) % 4. From FileWaterfallView (3) the result is 0
                    // and the switch maps it to FileDetailsView; an unrecognized URI counts as 0
                    // and moves to the next layout.
                    if (_journal != null && FileInfo != null)
                    {
                        int index = 0;
                        string current = _journal.CurrentEntry.Uri.OriginalString;
                        if (current.Equals(PrismManager.FileDetailsView))
                        {
                            index = 0;
                        }
                        else if (current.Equals(PrismManager.FileMediumView))
                        {
                            index = 1;
                        }
                        else if (current.Equals(PrismManager.FileTilesView))
                        {
                            index = 2;
                        }
                        else if (current.Equals(PrismManager.FileWaterfallView))
                        {
                            index = 3;
                        }
                        FileInfo.show_type = (ShowTypeEnum)((index + 1) % 4);
                        // A show_type value outside the four listed members yields a null view
                        // name.
                        string view = FileInfo.show_type switch
                        {
                            ShowTypeEnum.@file => PrismManager.FileDetailsView,
                            ShowTypeEnum.dir => PrismManager.FileMediumView,
                            ShowTypeEnum.img_video => PrismManager.FileTilesView,
                            ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                            _ => null
                        };
                        // The same Files collection is passed to the new layout, so switching
                        // views does not re-query the server.
                        _regionManager.RequestNavigate(PrismManager.FileViewSearchRegionName, view, new NavigationParameters { { "value", Files } });
                        // Roughly one second after the switch, the space check runs again so a
                        // layout that shows more items per screen can load further pages.
                        Task.Delay(1000).ContinueWith(t =>
                        {
                            FileActionCommand?.Execute("ScrollChanged");
                        });
                    }
                }
                else if (p.Equals("MoreFileInfo"))
                {
                    // MoreFileInfo does nothing in this view model except inject one mouse event
                    // through User32Class.mouse_event.
                    User32Class.mouse_event(24, 0, 0, 0, 0);
                }
                else if (p.Equals("GlobalSearch"))
                {
                    // Builds a fresh search folder that keeps only the name, which holds the
                    // quoted keyword, and the current layout; fid and the share fields stay at
                    // their defaults before Refresh reruns the search.
                    FileInfo = new FileInfoModel
                    {
                        is_dir = 1,
                        IsSearch = 1,
                        file_name = FileInfo?.file_name ?? string.Empty,
                        show_type = FileInfo?.show_type ?? ShowTypeEnum.@file
                    };
                    FileActionCommand?.Execute(Lang.Refresh);
                }
                else if (p.Equals(Lang.CloudDownload))
                {
                    _dialog.ShowDialog(PrismManager.CloudDownloadView);
                }
                else if (p.Equals(Lang.Refresh))
                {
                    // A full reload: the new LoadingMoreModel starts paging again (page becomes 1)
                    // and sets IsLoading, which makes any scroll continuation still in flight
                    // discard its page.
                    if (FileInfo != null)
                    {
                        MatchCollection matches = Regex.Matches(FileInfo.file_name, "(?<=\").*?(?=\")");
                        if (matches != null)
                        {
                            string keyword = matches.Cast<Match>().Select(math => math.Value).ToList().FirstOrDefault();
                            if (keyword != null)
                            {
                                Loading = new LoadingMoreModel { IsLoading = true };
                                int page = ++Loading.IndexPage;
                                FbInterface.File_searchAsync(keyword, FileInfo.fid, page, Loading.Pagelimit, FileInfo.fid_share, FileInfo.uid_original, 0, 0, 0).ContinueWith(t =>
                                {
                                    // The whole response is parsed as a FileInfoModel whose list
                                    // and total feed PageLoad; a parse failure leaves the previous
                                    // results in place.
                                    FileInfoModel result = IFHandle.Analyze<FileInfoModel>(t.Result, out CodeMsgModel msg, "");
                                    if (result != null)
                                    {
                                        PageLoad(result);
                                    }
                                    // Cleared whether or not the parse succeeded, so scrolling can
                                    // resume.
                                    Loading.IsLoading = false;
                                });
                            }
                        }
                    }
                }
                else
                {
                    // Menu commands act on the selected items, or on the search folder itself when
                    // nothing is selected; single-item commands use the first of these.
                    List<FileInfoModel> files = Files.Where(x => x.IsSelected).ToList();
                    if (files.Count == 0)
                    {
                        files.Add(FileInfo);
                    }
                    FileInfoModel fileInfo = files.First();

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
                        // Folders first request a share from the server (the fifth argument is 0
                        // here and 1 in FileShareCommand) and open the link list only on success;
                        // plain files open the link list directly.
                        if (fileInfo.is_dir == 1)
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", FbInterface.File_shareAsync(new int[] { fileInfo.fid_original }, fileInfo.uid_original, 0, 0, 0, 0, 1) }
                            }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    string path = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "path");
                                    if (msg.code == 1)
                                    {
                                        _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters
                                        {
                                            { "value", PrismManager.ShareLinkLstView },
                                            { "fileInfo", fileInfo }
                                        }, null);
                                        return;
                                    }
                                    string title = msg.code == -12001 || msg.code == -12002
                                        ? msg.msg + "The location of the subscription file is " + path
                                        : msg.msg;
                                    _dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters
                                    {
                                        { "value", fileInfo },
                                        { "title", title }
                                    }, null);
                                }
                            });
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters
                            {
                                { "value", PrismManager.ShareLinkLstView },
                                { "fileInfo", fileInfo }
                            }, null);
                        }
                    }
                    else if (p.Equals(Lang.Rename))
                    {
                        // Opens the modify dialog with ActionType 1 for the item.
                        _dialog.ShowDialog(PrismManager.FileModifyView, new DialogParameters
                        {
                            { "value", fileInfo },
                            { "ActionType", 1 }
                        }, null);
                    }
                    else if (p.Equals(Lang.Details))
                    {
                        _dialog.ShowDialog(PrismManager.PropertiesView, new DialogParameters { { "value", fileInfo } }, null);
                    }
                    else if (p.Equals(Lang.History))
                    {
                        _dialog.ShowDialog(PrismManager.FileHistoryView, new DialogParameters { { "value", fileInfo } }, null);
                    }
                    else if (p.Equals(Lang.Hidden))
                    {
                        // Hiding requires a four-character private password on the user; without
                        // one the user is sent to the password setup view instead.
                        if (App.GlobalVariable.UserInfo?.private_pwd?.Length == 4)
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", FbInterface.File_hideAsync(fileInfo.fid, fileInfo.fid_share, fileInfo.uid_original) }
                            }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                                    if (msg.code == 1)
                                    {
                                        // On success the search is rerun, so the list matches the
                                        // server after the hide.
                                        FileActionCommand?.Execute(Lang.Refresh);
                                        return;
                                    }
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } }, null);
                                }
                            });
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.HiddenView, new DialogParameters { { "value", PrismManager.HiddenPasswordSetView } }, null);
                        }
                    }
                    else if (p.Equals(Lang.AddToStarred) || p.Equals(Lang.Unstarred))
                    {
                        // Starring uses fid, uid_original and fid_share, while unstarring sends
                        // only the fid; on success is_collect is updated locally, and for folders
                        // the menu view model is told so its list can follow.
                        if (p.Equals(Lang.AddToStarred))
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", FbInterface.File_collectAsync(fileInfo.fid, fileInfo.uid_original, fileInfo.fid_share) }
                            }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                                    if (msg.code == 1)
                                    {
                                        fileInfo.is_collect = 1;
                                        if (fileInfo.is_dir == 1)
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object> { { "Collect", fileInfo } }));
                                        }
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } }, null);
                                    }
                                }
                            });
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", FbInterface.File_collect_cancelAsync(new int[] { fileInfo.fid }) }
                            }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                                    if (msg.code == 1)
                                    {
                                        fileInfo.is_collect = 0;
                                        if (fileInfo.is_dir == 1)
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object> { { "CollectCancel", fileInfo } }));
                                        }
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } }, null);
                                    }
                                }
                            });
                        }
                    }
                    else if (p.Equals(Lang.PlayAsAudio))
                    {
                        // Replaces the player's queue with the video items of the current page so
                        // the chosen video plays as audio in the mini page.
                        App.GlobalVariable.AudioPlayer.FileInfoML = null;
                        App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Video));
                        App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(fileInfo);
                        App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
                    }
                    else if (p.Equals(Lang.MarkAsWatched) || p.Equals(Lang.MarkAsUnwatched))
                    {
                        // Toggles watched state: progress with over == 1 sends 0, and anything
                        // else, including no progress at all, sends 1; on success the search is
                        // rerun to refresh the flags.
                        int over = fileInfo.video_progress?.over == 1 ? 0 : 1;
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                        {
                            { "task", FbInterface.Video_overAsync(new int[] { fileInfo.fid_original }, over) }
                        }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                                if (msg.code == 1)
                                {
                                    FileActionCommand?.Execute(Lang.Refresh);
                                    return;
                                }
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } }, null);
                            }
                        });
                    }
                    else if (p.Equals(Lang.Download) || p.Equals(Lang.Remove))
                    {
                        if (p.Equals(Lang.Download))
                        {
                            // Download passes the whole selection to FileDownloadCommand, so the
                            // in-progress and folder checks apply to every selected item.
                            FileDownloadCommand?.Execute(files);
                        }
                        else if (p.Equals(Lang.Remove))
                        {
                            // Remove acts on fileInfo only, stopping every transfer entry whose
                            // fid_original matches it.
                            App.GlobalVariable.TransferFile.DownloadLst
                                .Where(x => x.FileInfo?.fid_original == fileInfo.fid_original)
                                .ToList()
                                .ForEach(x => x.StatusSwitchCommand.Execute(DownloadStatus.Stopped));
                        }
                    }
                    else if (p.Equals(Lang.Move))
                    {
                        // The folder picker is told whether any selected item is share-subscribed;
                        // the move sends each item's fid plus the first item's fid_subscribe and
                        // uid_original as the source context.
                        _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters
                        {
                            { "value", PrismManager.FolderSelectView },
                            { "Title", "Move to" },
                            { "IsShare", files.Any(x => x.IsShareSubscribe) }
                        }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                FileInfoModel target = args.Parameters.GetValue<FileInfoModel>("value");
                                int[] fids = files.Select(x => x.fid).ToArray();
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                {
                                    { "task", FbInterface.File_moveAsync(fids, target.fid_original, files.First().fid_subscribe, files.First().uid_original, target.fid_share, target.uid_original) }
                                }, result =>
                                {
                                    if (result.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<CodeMsgModel>(result.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                                        if (msg.code == 1)
                                        {
                                            // After a successful move, the content region
                                            // navigates to the target folder under "Unknown" and
                                            // the main window receives the new journal; on failure
                                            // the tooltip asks for confirmation.
                                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, r =>
                                            {
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", r.Context.NavigationService.Journal } }));
                                            }, new NavigationParameters { { "Unknown", target } });
                                            return;
                                        }
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                        {
                                            { "Msg", msg },
                                            { "IsConfirm", true }
                                        }, null);
                                    }
                                });
                            }
                        });
                    }
                    else if (p.Equals(Lang.Copy))
                    {
                        _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters
                        {
                            { "value", PrismManager.FolderSelectView },
                            { "Title", "Copy to" }
                        }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                FileInfoModel target = args.Parameters.GetValue<FileInfoModel>("value");
                                // Copy sends fid_original values and the first item's fid_share;
                                // success and failure follow the same flow as Move.
                                int[] fids = files.Select(x => x.fid_original).ToArray();
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                {
                                    { "task", FbInterface.File_copyAsync(fids, target.fid_original, files.First().fid_share, files.First().uid_original, target.fid_share, target.uid_original) }
                                }, result =>
                                {
                                    if (result.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<CodeMsgModel>(result.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                                        if (msg.code == 1)
                                        {
                                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, r =>
                                            {
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", r.Context.NavigationService.Journal } }));
                                            }, new NavigationParameters { { "Unknown", target } });
                                            return;
                                        }
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                        {
                                            { "Msg", msg },
                                            { "IsConfirm", true }
                                        }, null);
                                    }
                                });
                            }
                        });
                    }
                    else if (p.Equals(Lang.Delete))
                    {
                        // Builds the confirmation label: one item shows its name; several show
                        // counts, files before folders, for example 3 files and 2 folders give "3
                        // Files 2 Folders" and a single folder gives "1 Folder".
                        string folderName = string.Empty;
                        if (files.Count == 1)
                        {
                            folderName = files.First().file_name;
                        }
                        else
                        {
                            if (files.Any(x => x.is_dir == 0))
                            {
                                int fileCount = files.Count(x => x.is_dir == 0);
                                folderName += fileCount > 1 ? $"{fileCount} Files" : $"{fileCount} File";
                            }
                            if (files.Any(x => x.is_dir == 1))
                            {
                                if (!string.IsNullOrWhiteSpace(folderName))
                                {
                                    folderName += " ";
                                }
                                int dirCount = files.Count(x => x.is_dir == 1);
                                folderName += dirCount > 1 ? $"{dirCount} Folders" : $"{dirCount} Folder";
                            }
                        }
                        _dialog.ShowDialog(PrismManager.FilesDeleteView, new DialogParameters { { "FolderName", folderName } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                Task<string> task = null;
                                // A single share-subscribed item leaves the received share when
                                // fid_org is set, otherwise deletes its share record when
                                // is_shared is 1, otherwise no task is created; all other cases
                                // delete every selected fid using the first item's share context.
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
                                    task = FbInterface.File_deleteAsync(files.Select(item => item.fid).ToArray(), fileInfo.fid_share, fileInfo.uid_original);
                                }
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", task } }, result =>
                                {
                                    if (result.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<object>(result.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                                        if (msg.code == 1)
                                        {
                                            // On success the deleted items are removed from Files
                                            // locally rather than reloading the search.
                                            files.ForEach(x => Files.Remove(x));
                                            return;
                                        }
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } }, null);
                                    }
                                });
                            }
                        });
                    }
                }
            });

            // Position of the last left-button press, compared against later mouse moves to decide
            // when a press has become a drag.
            Point pre = default(Point);
            // Set when a left press on an already selected item was marked handled to keep a
            // multi-selection; MouseActionLeaveCommand reads and clears it.
            bool downHandled = false;

            // Handles left press, right press and pressed mouse moves on list items: it keeps a
            // multi-selection for dragging, builds the context menu, and starts drag and drop.
            MouseActionCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs buttonArgs)
                {
                    if (buttonArgs.Source is FrameworkElement element && element.DataContext is FileInfoModel fileInfo)
                    {
                        if (buttonArgs.ChangedButton == MouseButton.Left)
                        {
                            // Ignores one left press after a synthesized mouse event so it cannot
                            // change the selection.
                            if (upHandled)
                            {
                                upHandled = false;
                                return;
                            }
                            // Without Ctrl or Shift, pressing an item that is already selected
                            // while more than one item is selected is marked handled, so the list
                            // keeps the whole selection available to drag.
                            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) && fileInfo.IsSelected)
                            {
                                if (Files.Count(x => x.IsSelected) > 1)
                                {
                                    buttonArgs.Handled = downHandled = true;
                                }
                            }
                            // Recorded for every left press that gets this far, including the
                            // handled case above, so drag detection has a start point.
                            pre = buttonArgs.GetPosition(null);
                            return;
                        }
                        if (buttonArgs.ChangedButton == MouseButton.Right)
                        {
                            // With several items selected the menu offers only the four bulk
                            // actions; with exactly one it gets the full menu; with none,
                            // MenuSelection keeps its previous entries.
                            int selectedCount = Files.Count(x => x.IsSelected);
                            if (selectedCount > 1)
                            {
                                MenuSelection = new List<MenuItemModel>
                                {
                                    new MenuItemModel { Header = Lang.Download },
                                    new MenuItemModel { Header = Lang.Move },
                                    new MenuItemModel { Header = Lang.Copy },
                                    new MenuItemModel { Header = Lang.Delete }
                                };
                                return;
                            }
                            if (selectedCount == 1)
                            {
                                Visibility videoVisibility = fileInfo.Extension == FileExtension.Video ? Visibility.Visible : Visibility.Collapsed;
                                // Restricted entries are enabled when the user owns the item, the
                                // item has no rules, or the matching allow flag is non-zero; Move
                                // is also enabled when fid_org is set. Video-only entries and
                                // History (non-folders only) are hidden rather than disabled.
                                MenuSelection = new List<MenuItemModel>
                                {
                                    new MenuItemModel { Header = Lang.Open },
                                    new MenuItemModel
                                    {
                                        Header = fileInfo.StatusDownload != DownloadStatus.Completed ? Lang.Download : Lang.Remove,
                                        IsEnabled = fileInfo.IsOwner || fileInfo.rules == null || fileInfo.rules.allow_download != 0
                                    },
                                    new MenuItemModel { Header = Lang.Share },
                                    new MenuItemModel
                                    {
                                        Header = Lang.SendCopy,
                                        IsEnabled = fileInfo.IsOwner || fileInfo.rules == null || fileInfo.rules.allow_copy != 0
                                    },
                                    new MenuItemModel { Header = fileInfo.is_collect == 0 ? Lang.AddToStarred : Lang.Unstarred },
                                    new MenuItemModel
                                    {
                                        Header = Lang.Move,
                                        IsEnabled = fileInfo.IsOwner || fileInfo.fid_org != 0 || fileInfo.rules == null || fileInfo.rules.allow_delete != 0
                                    },
                                    new MenuItemModel { Header = Lang.Rename },
                                    new MenuItemModel { Header = Lang.Details },
                                    new MenuItemModel { Header = Lang.PlayAsAudio, Visibility = videoVisibility },
                                    new MenuItemModel
                                    {
                                        Header = fileInfo.video_progress?.over == 1 ? Lang.MarkAsUnwatched : Lang.MarkAsWatched,
                                        Visibility = videoVisibility
                                    },
                                    new MenuItemModel
                                    {
                                        Header = Lang.Copy,
                                        IsEnabled = fileInfo.IsOwner || fileInfo.rules == null || fileInfo.rules.allow_copy != 0
                                    },
                                    new MenuItemModel
                                    {
                                        Header = Lang.History,
                                        Visibility = fileInfo.is_dir == 0 ? Visibility.Visible : Visibility.Collapsed
                                    },
                                    new MenuItemModel { Header = Lang.Hidden },
                                    new MenuItemModel
                                    {
                                        Header = Lang.Delete,
                                        IsEnabled = fileInfo.IsOwner || fileInfo.rules == null || fileInfo.rules.allow_delete != 0
                                    }
                                };
                            }
                        }
                    }
                }
                else if (p is MouseEventArgs moveArgs && UIHelper.IsPressedMouseMove(moveArgs, pre))
                {
                    // Starts dragging the selected items; IsDropCollect is cleared first so a true
                    // value after the drag can only come from this drop.
                    moveArgs.Handled = true;
                    App.GlobalVariable.IsDropCollect = false;
                    // The menu view model is told a drag has begun only when a folder is selected,
                    // but the end notification below is always published.
                    if (Files.Any(x => x.IsSelected && x.is_dir == 1))
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object> { { "IsDrag", true } }));
                    }
                    DragDropEffects effects = FileWatcher.BeginDropFile((FrameworkElement)moveArgs.OriginalSource, FileHelper.FilesDragImageGet(Files.Where(x => x.IsSelected).ToList()));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object> { { "IsDrag", false } }));
                    // A drop that set IsDropCollect stars the item instead of exporting files.
                    if (App.GlobalVariable.IsDropCollect)
                    {
                        FileActionCommand.Execute(Lang.AddToStarred);
                        return;
                    }
                    if (effects == DragDropEffects.Copy)
                    {
                        // On a Copy effect, the directory of the last temp path reported by the
                        // watcher becomes the download destination; the selected items download
                        // there and the temp file is deleted on a background task.
                        string[] paths = FileWatcher.Watcher.GetTempFilePath();
                        if (paths != null && paths.Length != 0)
                        {
                            System.IO.FileInfo tempFile = new System.IO.FileInfo(paths.Last());
                            if (tempFile.Directory?.Exists ?? false)
                            {
                                App.GlobalVariable.TransferFile.DownLoadFiles(Files.Where(x => x.IsSelected).ToList(), tempFile.Directory.FullName, false, null);
                                Task.Run(() =>
                                {
                                    File.Delete(tempFile.FullName);
                                });
                            }
                        }
                    }
                }
            });

            // Completes the held press from MouseActionCommand: on a button event over an item
            // while downHandled is set, it clears the flag, sets upHandled and injects one mouse
            // event through User32Class.mouse_event.
            MouseActionLeaveCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs buttonArgs)
                {
                    if (downHandled && buttonArgs.Source is FrameworkElement element && element.DataContext is FileInfoModel)
                    {
                        downHandled = false;
                        // Makes the next left press handled by MouseActionCommand, or the next
                        // FileOpenCommand call, return early once and reset the flag.
                        upHandled = true;
                        User32Class.mouse_event(6, 0, 0, 0, 0);
                    }
                }
                else if (p is MouseEventArgs)
                {
                    // Any non-button mouse event drops a pending held press.
                    downHandled = false;
                }
            });
        }

        /// <summary>
        /// Raises change notification through SetProperty; OnNavigatedTo and GlobalSearch replace
        /// the instance, and PageLoad writes total into it.
        /// </summary>
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }

        /// <summary>
        /// Created lazily when first read; PageLoad replaces the whole collection, which is the
        /// reference that scroll continuations compare against before appending.
        /// </summary>
        public ObservableCollection<FileInfoModel> Files
        {
            get { return _files ?? (_files = new ObservableCollection<FileInfoModel>()); }
            set { SetProperty(ref _files, value); }
        }

        /// <summary>
        /// Created lazily; replaced on every full load, so paging counters never carry over between
        /// searches.
        /// </summary>
        public LoadingMoreModel Loading
        {
            get { return _loading ?? (_loading = new LoadingMoreModel()); }
            set { SetProperty(ref _loading, value); }
        }

        /// <summary>
        /// Bound by the context menu; right-clicks replace the list so the view gets one change
        /// notification.
        /// </summary>
        public List<MenuItemModel> MenuSelection
        {
            get { return _menuSelection ?? (_menuSelection = new List<MenuItemModel>()); }
            set { SetProperty(ref _menuSelection, value); }
        }

        public DelegateCommand<object> FileOpenCommand { get; set; }

        public DelegateCommand<object> FileShareCommand { get; set; }

        public DelegateCommand<object> FileDownloadCommand { get; set; }

        public DelegateCommand<object> FileActionCommand { get; set; }

        public DelegateCommand<object> MouseActionCommand { get; set; }

        public DelegateCommand<object> MouseActionLeaveCommand { get; set; }

        /// <summary>
        /// Always true, so the region reuses this instance for each new search instead of creating
        /// another one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Points the shared ContextMenuFileInfo application resource at this instance so its
        /// commands bind here, then starts a search when a FileInfoModel is passed under "value".
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (Application.Current.FindResource("ContextMenuFileInfo") is ContextMenu contextMenu)
            {
                contextMenu.DataContext = this;
            }
            FileInfoModel value = navigationContext.Parameters.GetValue<FileInfoModel>("value");
            if (value != null)
            {
                // Carries the previous layout into the new search; a user viewing tiles stays in
                // tiles when a new query arrives.
                ShowTypeEnum showType = FileInfo?.show_type ?? ShowTypeEnum.@file;
                FileInfo = value;
                FileInfo.show_type = showType;
                // The metadata panel shows the search folder until the user selects results.
                _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters
                {
                    { "value", new List<FileInfoModel> { value } }
                });
                // Resetting Loading before the request restarts paging and blocks scroll fetches
                // until the first page is in.
                Loading = new LoadingMoreModel { IsLoading = true };
                MatchCollection matches = Regex.Matches(FileInfo.file_name, "(?<=\").*?(?=\")");
                if (matches != null)
                {
                    string keyword = matches.Cast<Match>().Select(math => math.Value).ToList().FirstOrDefault();
                    if (keyword != null)
                    {
                        // The header view receives the extracted keyword so the search box shows
                        // it.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel, new Dictionary<string, object> { { "SearchContent", keyword } }));
                        int page = ++Loading.IndexPage;
                        FbInterface.File_searchAsync(keyword, FileInfo.fid, page, Loading.Pagelimit, FileInfo.fid_share, FileInfo.uid_original, 0, 0, 0).ContinueWith(t =>
                        {
                            FileInfoModel result = IFHandle.Analyze<FileInfoModel>(t.Result, out CodeMsgModel msg, "");
                            if (result != null)
                            {
                                PageLoad(result);
                            }
                            Loading.IsLoading = false;
                            // Runs the space check after the first page, so a short result list
                            // keeps loading until the view can scroll.
                            FileActionCommand?.Execute("ScrollChanged");
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Replaces Files with the page's list (empty when the list is null), copies total into
        /// FileInfo, and navigates the layout region to the show_type view on the UI thread,
        /// capturing the journal for ViewSwitch. It then fills fid_subscribe and download status on
        /// the same item objects the view already holds.
        /// </summary>
        private void PageLoad(FileInfoModel result)
        {
            Files = new ObservableCollection<FileInfoModel>(result.list ?? new List<FileInfoModel>());
            if (FileInfo != null)
            {
                FileInfo.total = result.total;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A null FileInfo or an unlisted show_type gives a null view name.
                string view = FileInfo?.show_type switch
                {
                    ShowTypeEnum.@file => PrismManager.FileDetailsView,
                    ShowTypeEnum.dir => PrismManager.FileMediumView,
                    ShowTypeEnum.img_video => PrismManager.FileTilesView,
                    ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                    _ => null
                };
                _regionManager.RequestNavigate(PrismManager.FileViewSearchRegionName, view, args =>
                {
                    _journal = args.Context.NavigationService.Journal;
                }, new NavigationParameters { { "value", Files } });
            });
            // Done after navigation but on the same item instances, so the bound items pick up the
            // values.
            Files.ToList().ForEach(x => x.fid_subscribe = x.search_from_fid);
            Files.ToList().ForEach(x =>
            {
                DownloadModel download = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
                if (download != null)
                {
                    x.StatusDownload = download.Status;
                }
            });
        }

        /// <summary>
        /// Receives only messages addressed to this view model; a DownloadStatusChanged value that
        /// is a DownloadModel updates the matching item by fid_original, and any other value resets
        /// every item's non-None status to None.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> values = message.Value;
            if (values != null && values.ContainsKey("DownloadStatusChanged"))
            {
                if (values["DownloadStatusChanged"] is DownloadModel download)
                {
                    // Matching is by fid_original; if the download's FileInfo is null, only items
                    // whose fid_original equals null can match.
                    FileInfoModel file = Files.FirstOrDefault(x => x.fid_original == download.FileInfo?.fid_original);
                    if (file != null)
                    {
                        file.StatusDownload = download.Status;
                    }
                }
                else
                {
                    Files.Where(x => x.StatusDownload != DownloadStatus.None).ToList().ForEach(x => x.StatusDownload = DownloadStatus.None);
                }
            }
        }
    }
}
