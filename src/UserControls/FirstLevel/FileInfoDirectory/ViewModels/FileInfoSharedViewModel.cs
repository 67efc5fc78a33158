/*
 * Runs the shared-files page. It loads the user's share list and then the received-file list page
 * by page from FbInterface into Files, and turns clicks, context-menu choices, drags and scrolls
 * into dialogs, downloads and server requests. OnNavigatedTo seeds a root FileInfo, shows a cached
 * response from FileListDatabase when one parses, and reloads only if the fresh response differs.
 * PageLoad swaps Files and navigates the view region chosen by FileInfo.show_type.
 * FileActionCommand dispatches every menu string and scroll or selection event, and the mouse
 * commands share upHandled, downHandled and pre to keep a multi-selection intact for dragging.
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
    /// <summary>
    /// Reused for every navigation because IsNavigationTarget returns true. FileInfo, Files and
    /// paging state therefore survive between visits, and OnNavigatedTo uses FileInfo being null to
    /// tell a first load from a returning visit.
    /// </summary>
    class FileInfoSharedViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// All command bodies are lambdas built here that close over the injected services. The
        /// constructor also subscribes to messages addressed to this view model, so download status
        /// changes published elsewhere reach OnMessageReceived.
        /// </summary>
        public FileInfoSharedViewModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // The filter admits only messages whose Key equals this view model's key, and the
            // handler runs on the publisher's thread. The false argument makes the aggregator hold
            // the subscriber weakly, so the subscription alone does not keep this instance alive.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.FileInfoSharedViewModel));

            // Opens one FileInfoModel according to its kind. Folders navigate, known media types
            // go to viewers or players, and other files are downloaded or opened locally depending
            // on StatusDownload. A parameter of any other type does nothing.
            FileOpenCommand = new DelegateCommand<object>(p =>
            {
                // MouseActionLeaveCommand sets upHandled when it synthesizes a left click.
                // Whichever handler sees the flag first, this one or MouseActionCommand, clears it
                // and ignores the event, so the synthesized click does not also open the file.
                if (upHandled)
                {
                    upHandled = false;
                    return;
                }

                if (p is FileInfoModel fileInfo)
                {
                    // Folders open in the content region with the item passed as the "Known"
                    // parameter. After navigation the callback publishes that region's journal
                    // under "Journal" to the main window view model.
                    if (fileInfo.is_dir == 1)
                    {
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>
                            {
                                { "Journal" , args.Context.NavigationService.Journal }
                            }));
                        }, new NavigationParameters()
                        {
                            {"Known", fileInfo}
                        });
                    }
                    else if (fileInfo.Extension == FileExtension.Video)
                    {
                        // The injected container and region manager are handed on, so the helper
                        // can resolve and navigate its own views.
                        VideoQualityHelper.PlayVideo(fileInfo, _dialog, _container, _regionManager, _eventAggregator);
                    }
                    else if (fileInfo.Extension == FileExtension.Image)
                    {
                        // The viewer receives the clicked image plus every image in the current
                        // Files list, in list order, so it can page through siblings. Show is
                        // non-modal, unlike the other dialogs here.
                        _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters
                        {
                            {"value", fileInfo},
                            {"Files", Files.Where(x=>x.Extension == FileExtension.Image).ToList()}
                        });
                    }
                    else if (fileInfo.Extension == FileExtension.Torrent)
                    {
                        // Torrent files open the cloud download dialog modally, with the file as
                        // its only parameter.
                        _dialog.ShowDialog(PrismManager.CloudDownloadView, new DialogParameters
                        {
                            { "fileInfo", fileInfo}
                        });
                    }
                    else if (fileInfo.Extension == FileExtension.Musiclist)
                    {
                        // Music lists open the audio player dialog on its music-list page for this
                        // file.
                        _dialog.ShowDialog(PrismManager.AudioPlayerMusiclistView, new DialogParameters
                        {
                            {"value",PrismManager.MusiclistView },
                            {"fileInfo", fileInfo}
                        });
                    }
                    else if (fileInfo.Extension == FileExtension.Audio)
                    {
                        //音频文件,播放音频
                        App.GlobalVariable.AudioPlayer.FileInfoML = null;
                        // The player's playlist becomes the audio files of the current list, and
                        // FileInfoML was cleared just before, so playback follows this folder
                        // rather than a music list. The clicked file is then selected and the
                        // player switches to its mini page.
                        App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Audio));
                        App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(fileInfo);
                        App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
                    }
                    else if (fileInfo.Extension == FileExtension.Epub)
                    {
                        //阅读电子书
                        string data = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(new Dictionary<string, dynamic>
                                    {
                                        {"fid", fileInfo.fid_original},
                                        {"uid", App.GlobalVariable.UserInfo?.uid_v2},
                                        {"mobi", 1},
                                        {"expired_date", ((int)(DateTime.Now.ToUniversalTime() - new DateTime(1970,1,1,0,0,0)).TotalSeconds) + 43200},
                                }), "SIGN_KEY_PLACEHOLDER");
                        // The payload above is a JSON dictionary with the original fid, the user's
                        // uid_v2 (null when no user is signed in), mobi set to 1, and an expiry of
                        // the current Unix seconds plus 43200, twelve hours ahead. It is encrypted
                        // by JsonEncryption.BoxEncryption and passed as the data query value to
                        // ProcessStartCommand.
                        ProcessStartCommand.Execute($"https://www.filebox.example/file/read_epub?data={data}&sort=1");
                    }
                    else if (fileInfo.StatusDownload == DownloadStatus.None || fileInfo.StatusDownload == DownloadStatus.Stopped)
                    {
                        // Reached only for files that were never downloaded or whose download was
                        // stopped. Text, Word, Excel, PowerPoint and PDF files with file_size
                        // below 10485760 (10 × 1024 × 1024) start downloading at once, with the
                        // extra arguments null and true. Larger files and other types first ask
                        // whether to view them offline.
                        if (fileInfo.file_size < 10485760 && (fileInfo.Extension == FileExtension.Txt || fileInfo.Extension == FileExtension.Word || fileInfo.Extension == FileExtension.Excel || fileInfo.Extension == FileExtension.PPT || fileInfo.Extension == FileExtension.Pdf))
                        {
                            App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel>() { fileInfo }, null, true);
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters
                            {
                                { "value", "This file does not support online preview. Would you like to view it offline?"}
                            }, args =>
                            {
                                // Only an explicit Yes starts the download. Any other result
                                // leaves the file untouched.
                                if (args.Result == ButtonResult.Yes)
                                {
                                    App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel>() { fileInfo });
                                }
                            });
                        }
                    }
                    else if (fileInfo.StatusDownload == DownloadStatus.Completed)
                    {
                        // The local path comes from the first transfer entry whose file has the
                        // same fid_original. ToList snapshots DownloadLst before the search. If no
                        // entry matches, or the file is gone from disk, the click does nothing.
                        string pathFileInfo = App.GlobalVariable.TransferFile.DownloadLst.ToList().FirstOrDefault(x => x.FileInfo?.fid_original == fileInfo.fid_original)?.PathFileInfo;

                        if (pathFileInfo != null && File.Exists(pathFileInfo))
                        {
                            ProcessStartCommand.Execute(pathFileInfo);
                        }
                    }
                    else
                    {
                        // Any remaining status means a transfer is under way, so only a tooltip
                        // with code 0 is shown.
                        _dialog.ShowDialog(PrismManager.TooltipView,
                            new DialogParameters {
                                {"Msg",new CodeMsgModel{code = 0,msg = "File is loading"} }
                            });
                    }

                    // Every non-folder click reports the open to the server, whichever branch ran
                    // above. The returned task is not awaited.
                    if (fileInfo.is_dir == 0)
                    {
                        FbInterface.File_openAsync(fileInfo.fid);
                    }
                }
            });

            // Opens the share dialog for one file. Items already marked IsShareSubscribe open it
            // directly. Other items first create a share through File_shareAsync, whose task runs
            // inside LoadingView, and the dialog opens only when the response code is 1.
            FileShareCommand = new DelegateCommand<object>(p =>
            {
                if (p is FileInfoModel fileInfo)
                {
                    if (fileInfo.IsShareSubscribe)
                    {
                        _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters
                        {
                            { "value" , PrismManager.ShareHomeView},
                            {"fileInfo", fileInfo}
                        });
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView,
                            new DialogParameters
                            {
                                {"task",FbInterface.File_shareAsync(new [] {fileInfo.fid_original}, fileInfo.uid_original, 0, 0, 1, 0, 1)}
                            },
                            args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    // LoadingView hands back the raw response under "request".
                                    // Analyze reads its "path" field and fills msg with the
                                    // response code and message.
                                    string path = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "path");

                                    if (msg.code == 1)
                                    {
                                        _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters
                                        {
                                            { "value" , PrismManager.ShareHomeView},
                                            {"fileInfo", fileInfo}
                                        });
                                    }
                                    else
                                    {
                                        // For the two codes -12001 and -12002, the server message
                                        // is extended with the returned path. Any other failure
                                        // shows the message alone. In both cases
                                        // ShareLimitCopyView receives the file and that text as
                                        // its title.
                                        if (msg.code == -12001 || msg.code == -12002)
                                        {
                                            path = $"{msg.msg}The location of the subscription file is {path}";
                                        }
                                        else
                                        {
                                            path = msg.msg;
                                        }

                                        _dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters
                                        {
                                            {"value",fileInfo },
                                            {"title",path }
                                        });
                                    }
                                }
                            });
                    }
                }
            });

            // Accepts either a whole List<FileInfoModel> or a single item. Any other parameter
            // leaves files empty, so the check below finds nothing and an empty list goes on to
            // the download path.
            FileDownloadCommand = new DelegateCommand<object>(p =>
            {
                List<FileInfoModel> files = new List<FileInfoModel>();
                if (p is List<FileInfoModel> lst)
                {
                    files = lst;
                }
                else if (p is FileInfoModel fileInfo)
                {
                    files = new List<FileInfoModel> { fileInfo };
                }

                // If even one item is already queued, running or completed, nothing new starts and
                // the transfer view opens instead. A mixed selection of new and running items
                // therefore downloads none of them.
                if (files.Any(x => x.StatusDownload != DownloadStatus.None && x.StatusDownload != DownloadStatus.Stopped))
                {
                    _dialog.ShowDialog(PrismManager.TransferView);
                }
                else
                {
                    // Unless the default download folder is set in the settings, the user picks a
                    // folder first, and the download starts only on Yes.
                    if (!App.GlobalVariable.SettingConstant.IsDefault)
                    {
                        _dialog.ShowDialog(PrismManager.TransferDownloadFolderView, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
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

            // Dispatches on its parameter: the strings "ScrollChanged", "SelectionChanged",
            // "ViewSwitch" and "MoreFileInfo", the Lang menu captions, or WPF scroll and selection
            // event args. The lambda is async, so Execute returns as soon as the selection branch
            // reaches its await.
            FileActionCommand = new DelegateCommand<object>(async p =>
            {
                // Paging runs only while no first load, page load or cache load is active, and
                // while at least one of the two lists still has pages. This guard keeps the
                // re-entrant calls made by finished requests from starting overlapping fetches.
                if (p.Equals("ScrollChanged") || p is ScrollChangedEventArgs)
                {
                    if (!LoadingShare.IsLoading && !LoadingShare.IsLoadingMore && !LoadingShare.IsLoadingCache)
                    {
                        if (!LoadingShare.IsLastPage || !LoadingSubscribe.IsLastPage)
                        {
                            bool isScroll = false;

                            // Visual-tree and scroll state must be read on the UI thread. This
                            // command is also executed from ContinueWith callbacks on worker
                            // threads, hence the synchronous Dispatcher.Invoke; isScroll carries
                            // the answer back out.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (p.Equals("ScrollChanged"))
                                {
                                    // The string form carries no scroll event, so the list is
                                    // found by the name "LstFiles" in the main window, and more
                                    // pages are wanted while it still has free space. The event
                                    // form instead asks whether the scroll position is near the
                                    // bottom or space remains.
                                    var lstFile = Application.Current.MainWindow.FindChildren<ListView>().FirstOrDefault(x => x.Name.Equals("LstFiles"));
                                    if (lstFile != null)
                                    {
                                        if (UIHelper.IsListViewHasSpace(lstFile))
                                        {
                                            isScroll = true;
                                        }
                                    }
                                }
                                else if (UIHelper.IsScrollNearBottomOrHasSpace(p))
                                {
                                    isScroll = true;
                                }
                            });

                            if (isScroll)
                            {
                                // IsLoadingMore is set before the request, so further scroll
                                // events fail the guard above until the callback clears it. Both
                                // branches clear the flag on LoadingShare.
                                LoadingShare.IsLoadingMore = true;

                                // Snapshot of the current collection reference. Refresh and
                                // PageLoad replace Files with a new collection, so a callback that
                                // finds a different reference knows its page belongs to an older
                                // list and drops it.
                                var files = Files;

                                if (!LoadingShare.IsLastPage)
                                {
                                    // The share list is exhausted first. IndexPage is incremented
                                    // before the call: after a load that leaves IndexPage at 1,
                                    // the first scroll asks for page 2. The index has moved on
                                    // even if the result is later discarded.
                                    FbInterface.User_share_listAsync(1, ++LoadingShare.IndexPage, LoadingShare.Pagelimit).ContinueWith(t =>
                                    {
                                        if (files == Files && !LoadingShare.IsLoading)
                                        {
                                            var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out _, "share_list");

                                            // A null or empty page marks the share list finished,
                                            // after which scrolling moves on to the received-file
                                            // list. Items of a non-empty page take the status of
                                            // any matching transfer entry, then are appended on
                                            // the UI thread because Files is bound to the view.
                                            if (lst?.Count > 0)
                                            {
                                                lst.ToList().ForEach(x =>
                                                {
                                                    var frt = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
                                                    if (frt != null)
                                                    {
                                                        x.StatusDownload = frt.Status;
                                                    }
                                                });

                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    Files.AddRange(lst);
                                                });
                                            }
                                            else
                                            {
                                                LoadingShare.IsLastPage = true;
                                            }
                                        }

                                        // After each share page the command calls itself with
                                        // "ScrollChanged", so pages keep loading while the list
                                        // still has free space. The guard ends the chain once
                                        // neither list has pages left or no space remains.
                                        LoadingShare.IsLoadingMore = false;
                                        FileActionCommand?.Execute("ScrollChanged");
                                    });
                                }
                                else if (!LoadingSubscribe.IsLastPage)
                                {
                                    // Once the share list is finished, received files are paged
                                    // with LoadingSubscribe's own index and page size. The page is
                                    // read from the same "share_list" field. It is dropped if
                                    // LoadingSubscribe is doing a first load or if Files has been
                                    // replaced.
                                    FbInterface.User_receive_file_listAsync(++LoadingSubscribe.IndexPage, LoadingSubscribe.Pagelimit).ContinueWith(t =>
                                    {
                                        if (files == Files && !LoadingSubscribe.IsLoading)
                                        {
                                            var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out _, "share_list");

                                            if (lst?.Count > 0)
                                            {
                                                lst.ToList().ForEach(x =>
                                                {
                                                    var frt = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
                                                    if (frt != null)
                                                    {
                                                        x.StatusDownload = frt.Status;
                                                    }
                                                });

                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    Files.AddRange(lst);
                                                });
                                            }
                                            else
                                            {
                                                LoadingSubscribe.IsLastPage = true;
                                            }
                                        }

                                        // This branch clears the LoadingShare flag set above but
                                        // does not call ScrollChanged again. The next received
                                        // page therefore waits for another scroll event or another
                                        // caller of ScrollChanged.
                                        LoadingShare.IsLoadingMore = false;
                                    });
                                }
                            }
                        }
                    }
                }
                else if (p.Equals("SelectionChanged") || p is SelectionChangedEventArgs)
                {
                    // For real selection events, the IsSelected flags are synced from the added
                    // and removed items on a worker thread, and that work is awaited. Every item
                    // is cast to FileInfoModel, so the list must hold only that type.
                    if (p is SelectionChangedEventArgs arg)
                    {
                        await Task.Run(() =>
                        {
                            if (arg.AddedItems.Count > 0)
                            {
                                foreach (var add in arg.AddedItems)
                                {
                                    ((FileInfoModel)add).IsSelected = true;
                                }
                            }
                            if (arg.RemovedItems.Count > 0)
                            {
                                foreach (var add in arg.RemovedItems)
                                {
                                    ((FileInfoModel)add).IsSelected = false;
                                }
                            }
                        });
                    }

                    // Items that are uploading (StatusUpload other than None) are left out. With
                    // no selection, the metadata panel gets FileInfo, the shared root, so it
                    // always receives at least one entry.
                    List<FileInfoModel> lstSelectFile = Files.Where(x => x.IsSelected && x.StatusUpload == DownloadStatus.None).ToList();

                    if (lstSelectFile.Count == 0)
                    {
                        lstSelectFile.Add(FileInfo);
                    }

                    _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView,
                        new NavigationParameters
                        {
                            { "value" , lstSelectFile}
                        });
                }
                else if (p.Equals("ViewSwitch"))
                {
                    // Needs the journal that PageLoad's navigation records. Before the first page
                    // load, or with no FileInfo, switching does nothing.
                    if (_journal != null && FileInfo != null)
                    {
                        // The current view URI maps to an index: Details 0, Medium 1, Tiles 2,
                        // Waterfall 3. An unrecognized URI also gives 0.
                        int enumInt = 0;
                        if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileDetailsView))
                        {
                            enumInt = 0;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileMediumView))
                        {
                            enumInt = 1;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileTilesView))
                        {
                            enumInt = 2;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileWaterfallView))
                        {
                            enumInt = 3;
                        }

                        // The next index wraps modulo 4 and is cast to ShowTypeEnum. From
                        // Waterfall, 3 becomes 4 and 4 % 4 = 0; from Details, 0 becomes 1. Storing
                        // the value on FileInfo makes PageLoad choose the same view on later
                        // loads.
                        FileInfo.show_type = (ShowTypeEnum)(++enumInt % 4);

                        // The existing Files collection is passed to the new view, so items and
                        // their IsSelected flags carry over. A value outside the four cases
                        // navigates to null.
                        _regionManager.RequestNavigate(PrismManager.FileViewSharedRegionName, FileInfo.show_type switch
                        {
                            ShowTypeEnum.file => PrismManager.FileDetailsView,
                            ShowTypeEnum.dir => PrismManager.FileMediumView,
                            ShowTypeEnum.img_video => PrismManager.FileTilesView,
                            ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                            _ => null
                        }, new NavigationParameters
                        {
                            { "value" , Files}
                        });

                        // One second after the switch, ScrollChanged runs so that a view with more
                        // visible room loads further pages. The delay task is not awaited.
                        Task.Delay(1000).ContinueWith(_ =>
                        {
                            FileActionCommand?.Execute("ScrollChanged");
                        });
                    }
                }
                else if (p.Equals("MoreFileInfo"))
                {
                    // Synthesizes a right button press and release at the current cursor position,
                    // so the element under the cursor receives it as if the user had right-clicked
                    // there.
                    User32Class.mouse_event((int)(MouseEventFlags.RIGHTDOWN | MouseEventFlags.RIGHTUP), 0, 0, 0, 0);
                }
                else if (p.Equals(Lang.CloudDownload))
                {
                    _dialog.ShowDialog(PrismManager.CloudDownloadView);
                }
                else if (p.Equals(Lang.Refresh))
                {
                    // Refresh starts from fresh paging models, so both lists page again from their
                    // start. IsLoading blocks scroll paging until the first page arrives.
                    LoadingShare = new LoadingMoreModel { IsLoading = true };
                    LoadingSubscribe = new LoadingMoreModel();

                    FbInterface.User_share_listAsync(1, ++LoadingShare.IndexPage, LoadingShare.Pagelimit).ContinueWith(t =>
                    {
                        // A response that yields no FileInfoModel leaves Files as it was.
                        // Otherwise the raw response replaces the cache entry under the root's
                        // file name, and PageLoad rebuilds the list.
                        var file = IFHandle.Analyze<FileInfoModel>(t.Result, out _);

                        if (file != null)
                        {
                            FileListDatabase.SetItem(FileInfo?.file_name ?? "", t.Result);
                            PageLoad(file);
                        }

                        // IsLoading is cleared whether or not the response parsed. A second later
                        // ScrollChanged fills any remaining space. CS4014 is suppressed because
                        // that delay task is not awaited.
                        LoadingShare.IsLoading = false;

#pragma warning disable CS4014
                        Task.Delay(1000).ContinueWith(_ =>
#pragma warning restore CS4014
                        {
                            FileActionCommand?.Execute("ScrollChanged");
                        });
                    });
                }
                else
                {
                    // Menu actions work on the selected items, or on FileInfo when none are
                    // selected. Single-item actions use the first of them in Files order.
                    List<FileInfoModel> files = Files.Where(x => x.IsSelected).ToList();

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
                        // Folders first need a share created on the server: File_shareAsync is
                        // called with its fifth argument 0, where FileShareCommand passes 1. The
                        // link-list page opens after that. Plain files open that page directly.
                        if (fileInfo.is_dir == 1)
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView,
                                new DialogParameters
                                {
                                    {"task",FbInterface.File_shareAsync(new [] {fileInfo.fid_original}, fileInfo.uid_original, 0, 0, 0, 0, 1)}
                                },
                                args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        string path = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "path");

                                        if (msg.code == 1)
                                        {
                                            _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters
                                            {
                                                { "value" , PrismManager.ShareLinkLstView},
                                                {"fileInfo", fileInfo}
                                            });
                                        }
                                        else
                                        {
                                            // Same error text as in FileShareCommand: for -12001
                                            // and -12002, the returned path is appended to the
                                            // server message.
                                            if (msg.code == -12001 || msg.code == -12002)
                                            {
                                                path = $"{msg.msg}The location of the subscription file is {path}";
                                            }
                                            else
                                            {
                                                path = msg.msg;
                                            }

                                            _dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters
                                            {
                                                {"value",fileInfo },
                                                {"title",path }
                                            });
                                        }
                                    }
                                });
                        }
                        else
                        {

                            _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters
                        {
                            { "value" , PrismManager.ShareLinkLstView},
                            {"fileInfo", fileInfo}
                        });
                        }
                    }
                    else if (p.Equals(Lang.Rename))
                    {
                        //重命名
                        _dialog.ShowDialog(PrismManager.FileModifyView, new DialogParameters
                        {
                            { "value" , fileInfo},
                            {"ActionType",1 }
                        });
                    }
                    else if (p.Equals(Lang.Details))
                    {
                        //显示详细信息
                        _dialog.ShowDialog(PrismManager.PropertiesView, new DialogParameters
                        {
                            { "value" , fileInfo}
                        });
                    }
                    else if (p.Equals(Lang.History))
                    {
                        //查看历史记录
                        _dialog.ShowDialog(PrismManager.FileHistoryView, new DialogParameters
                        {
                            { "value" , fileInfo}
                        });
                    }
                    else if (p.Equals(Lang.Hidden))
                    {
                        //隐藏文件
                        if (App.GlobalVariable.UserInfo?.private_pwd?.Length == 4)
                        {
                            // Hiding requires the signed-in user to have a private password of
                            // length 4. Without one, or without a user, the password setup page of
                            // the hidden area opens instead. On success the whole list reloads
                            // through Refresh.
                            _dialog.ShowDialog(PrismManager.LoadingView,
                                new DialogParameters
                                {
                                    { "task",FbInterface.File_hideAsync(fileInfo.fid,fileInfo.fid_share,fileInfo.uid_original)}
                                },
                                args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);

                                        if (msg.code == 1)
                                        {
                                            FileActionCommand?.Execute(Lang.Refresh);
                                        }
                                        else
                                        {
                                            _dialog.ShowDialog(PrismManager.TooltipView,
                                                new DialogParameters {
                                                    {"Msg",msg }
                                                });
                                        }
                                    }
                                });
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.HiddenView, new DialogParameters
                            {
                                { "value" , PrismManager.HiddenPasswordSetView}
                            });
                        }
                    }
                    else if (p.Equals(Lang.AddToStarred) || p.Equals(Lang.Unstarred))
                    {
                        // Starring and unstarring change is_collect locally only after a code 1
                        // response. For folders the change is also published to the menu view
                        // model, under "Collect" or "CollectCancel".
                        if (p.Equals(Lang.AddToStarred))
                        {
                            //收藏文件
                            _dialog.ShowDialog(PrismManager.LoadingView,
                                new DialogParameters
                                {
                                    { "task",FbInterface.File_collectAsync(fileInfo.fid, fileInfo.uid_original, fileInfo.fid_share)}
                                },
                                args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);

                                        if (msg.code == 1)
                                        {
                                            fileInfo.is_collect = 1;
                                            if (fileInfo.is_dir == 1)
                                            {
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, dynamic>
                                                {
                                                    {"Collect", fileInfo}
                                                }));
                                            }
                                        }
                                        else
                                        {
                                            _dialog.ShowDialog(PrismManager.TooltipView,
                                                new DialogParameters {
                                                    {"Msg",msg }
                                                });
                                        }
                                    }
                                });
                        }
                        else
                        {
                            //取消收藏
                            _dialog.ShowDialog(PrismManager.LoadingView,
                                new DialogParameters
                                {
                                    { "task",FbInterface.File_collect_cancelAsync( new [] { fileInfo.fid })}
                                },
                                args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);

                                        if (msg.code == 1)
                                        {
                                            fileInfo.is_collect = 0;
                                            if (fileInfo.is_dir == 1)
                                            {
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, dynamic>
                                                {
                                                    {"CollectCancel", fileInfo}
                                                }));
                                            }
                                        }
                                        else
                                        {
                                            _dialog.ShowDialog(PrismManager.TooltipView,
                                                new DialogParameters {
                                                    {"Msg",msg }
                                                });
                                        }
                                    }
                                });
                        }
                    }
                    else if (p.Equals(Lang.PlayAsAudio))
                    {
                        //播放音频
                        App.GlobalVariable.AudioPlayer.FileInfoML = null;
                        App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Video));
                        App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(fileInfo);
                        App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
                    }
                    else if (p.Equals(Lang.MarkAsWatched) || p.Equals(Lang.MarkAsUnwatched))
                    {
                        // The request sets the opposite of the current state. An over value of 1
                        // becomes 0, and any other value, including a missing video_progress,
                        // becomes 1. Either menu caption runs this same toggle.
                        int over = fileInfo.video_progress?.over == 1 ? 0 : 1;

                        //标记视频已查看,取消视频已查看
                        _dialog.ShowDialog(PrismManager.LoadingView,
                            new DialogParameters
                            {
                                { "task", FbInterface.Video_overAsync(new [] { fileInfo.fid_original }, over) }
                            },
                            args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);

                                    if (msg.code == 1)
                                    {
                                        FileActionCommand?.Execute(Lang.Refresh);
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView,
                                            new DialogParameters {
                                                {"Msg",msg }
                                            });
                                    }
                                }
                            });
                    }
                    else if (p.Equals(Lang.Download) || p.Equals(Lang.Remove))
                    {
                        if (p.Equals(Lang.Download))
                        {
                            // Download passes the whole selection to FileDownloadCommand, which
                            // starts nothing if any item is already transferring.
                            FileDownloadCommand?.Execute(files);
                        }
                        else if (p.Equals(Lang.Remove))
                        {
                            // Remove acts on the first selected item only, switching every
                            // transfer entry with its fid_original to Stopped.
                            App.GlobalVariable.TransferFile.DownloadLst.Where(x => x.FileInfo?.fid_original == fileInfo.fid_original).ToList().ForEach(x =>
                            {
                                x.StatusSwitchCommand.Execute(DownloadStatus.Stopped);
                            });
                        }
                    }
                    else if (p.Equals(Lang.Move))
                    {
                        //将选中的文件移动到目标文件夹
                        _dialog.ShowDialog(PrismManager.FilesView,
                            new DialogParameters
                            {
                                { "value", PrismManager.FolderSelectView},
                                { "Title", "Move to" },
                                { "IsShare", files.Any(x=>x.IsShareSubscribe) }
                            },
                            args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    // The folder dialog returns the chosen target under "value".
                                    // Move sends each item's fid, and takes the source
                                    // fid_subscribe and uid_original from the first selected item
                                    // only. IsShare told the dialog whether any selected item is a
                                    // share subscription.
                                    var file = args.Parameters.GetValue<FileInfoModel>("value");
                                    var fids = files.Cast<FileInfoModel>().Select(hdr => hdr.fid).ToArray();

                                    _dialog.ShowDialog(PrismManager.LoadingView,
                                        new DialogParameters
                                        {
                                            { "task",FbInterface.File_moveAsync(fids,
                                                file.fid_original,
                                                files.First().fid_subscribe,
                                                files.First().uid_original,
                                                file.fid_share,
                                                file.uid_original
                                            )}
                                        },
                                    args =>
                                    {
                                        if (args.Result == ButtonResult.Yes)
                                        {
                                            IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);

                                            // On success the content region navigates to the
                                            // target folder, passed as "Unknown", and the new
                                            // journal is published to the main window view model.
                                            // On failure a confirming tooltip is shown.
                                            if (msg.code == 1)
                                            {
                                                //跳转到目标文件夹
                                                _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, r =>
                                                {
                                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, dynamic>
                                                    {
                                                        { "Journal" , r.Context.NavigationService.Journal }
                                                    }));
                                                }, new NavigationParameters
                                                {
                                                    {"Unknown", file}
                                                });
                                            }
                                            else
                                            {
                                                _dialog.ShowDialog(PrismManager.TooltipView,
                                                    new DialogParameters {
                                                        {"Msg",msg },
                                                        { "IsConfirm" , true}
                                                    });
                                            }
                                        }
                                    });
                                }
                            });
                    }
                    else if (p.Equals(Lang.Copy))
                    {
                        //将选中的文件复制到目标文件夹
                        _dialog.ShowDialog(PrismManager.FilesView,
                            new DialogParameters
                            {
                                { "value", PrismManager.FolderSelectView},
                                { "Title", "Copy to" }
                            },
                            args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    var file = args.Parameters.GetValue<FileInfoModel>("value");
                                    // Copy differs from Move: it sends fid_original, takes the
                                    // first item's fid_share as a source field, and does not pass
                                    // IsShare to the folder dialog.
                                    var fids = files.Cast<FileInfoModel>().Select(hdr => hdr.fid_original).ToArray();

                                    _dialog.ShowDialog(PrismManager.LoadingView,
                                        new DialogParameters
                                        {
                                            { "task", FbInterface.File_copyAsync(fids,
                                                file.fid_original,
                                                files.First().fid_share,
                                                files.First().uid_original,
                                                file.fid_share,
                                                file.uid_original
                                            )}
                                        },
                                    args =>
                                    {
                                        if (args.Result == ButtonResult.Yes)
                                        {
                                            IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);

                                            if (msg.code == 1)
                                            {
                                                //跳转到目标文件夹
                                                _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, r =>
                                                {
                                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, dynamic>
                                                    {
                                                        { "Journal" , r.Context.NavigationService.Journal }
                                                    }));
                                                }, new NavigationParameters
                                                {
                                                    {"Unknown", file}
                                                });
                                            }
                                            else
                                            {
                                                _dialog.ShowDialog(PrismManager.TooltipView,
                                                    new DialogParameters {
                                                        {"Msg",msg },
                                                        { "IsConfirm" , true}
                                                    });
                                            }
                                        }
                                    });
                                }
                            });
                    }
                    else if (p.Equals(Lang.Delete))
                    {
                        //删除文件
                        string title = string.Empty;
                        // A single item is named by its file_name. Several items are counted by
                        // kind: two files and one folder give "2 Files 1 Folder", and three
                        // folders alone give "3 Folders".
                        if (files.Count == 1)
                        {
                            title = files.First().file_name;
                        }
                        else
                        {
                            if (files.Any(x => x.is_dir == 0))
                            {
                                if (files.Count(x => x.is_dir == 0) > 1)
                                {
                                    title += $"{files.Count(x => x.is_dir == 0)} Files";
                                }
                                else
                                {
                                    title += $"{files.Count(x => x.is_dir == 0)} File";
                                }
                            }
                            if (files.Any(x => x.is_dir == 1))
                            {
                                if (!string.IsNullOrWhiteSpace(title))
                                {
                                    title += " ";
                                }
                                if (files.Count(x => x.is_dir == 1) > 1)
                                {
                                    title += $"{files.Count(x => x.is_dir == 1)} Folders";
                                }
                                else
                                {
                                    title += $"{files.Count(x => x.is_dir == 1)} Folder";
                                }
                            }
                        }

                        _dialog.ShowDialog(PrismManager.FilesDeleteView, new DialogParameters
                        {
                            {"FolderName",title}
                        },
                            args =>
                            {
                                // Only Yes in the confirmation dialog leads on to the server calls
                                // below.
                                if (args.Result == ButtonResult.Yes)
                                {
                                    Task<string> task = null;

                                    // The call is chosen per file: received items are left
                                    // through fid_org, and the user's own shared items are
                                    // deleted by fid. Several items are sent one after another.
                                    if (files.Count > 1)
                                    {
                                        task = DeleteFilesAsync(files);
                                    }
                                    else if (fileInfo.fid_org != 0)
                                    {
                                        task = FbInterface.User_receive_exitAsync(fileInfo.fid_org);
                                    }
                                    else if (fileInfo.is_shared == 1)
                                    {
                                        task = FbInterface.User_share_file_deleteAsync(1, fileInfo.fid);
                                    }

                                    _dialog.ShowDialog(PrismManager.LoadingView,
                                        new DialogParameters
                                        {
                                            { "task", task }
                                        },
                                    args =>
                                    {
                                        if (args.Result == ButtonResult.Yes)
                                        {
                                            IFHandle.Analyze<dynamic>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);

                                            // Only a code 1 response removes the items from Files.
                                            // With several items, that code comes from the last
                                            // response DeleteFilesAsync returned. After a failure
                                            // the list keeps every item, including any whose
                                            // deletion had already succeeded.
                                            if (codeMsg.code == 1)
                                            {
                                                files.ForEach(x =>
                                                {
                                                    Files.Remove(x);
                                                });
                                            }
                                            else
                                            {
                                                _dialog.ShowDialog(PrismManager.TooltipView,
                                                    new DialogParameters
                                                    {
                                                        { "Msg" , codeMsg }
                                                    });
                                            }
                                        }
                                    });
                                }
                            });
                    }
                }
            });

            // Handles presses on list items and drag moves. A plain left press on an item that is
            // already part of a multi-selection is marked handled, so the list does not collapse
            // the selection and the group can be dragged. downHandled records this for
            // MouseActionLeaveCommand.
            MouseActionCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs downArg)
                {
                    if (((MouseEventArgs)downArg).Source is FrameworkElement frameworkElement)
                    {
                        if (frameworkElement.DataContext is FileInfoModel fileInfo)
                        {
                            if (downArg.ChangedButton == MouseButton.Left)
                            {
                                if (upHandled)
                                {
                                    upHandled = false;
                                    return;
                                }

                                // A held Ctrl or Shift key lets the press through, so the list's
                                // own multi-select handling runs.
                                if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) && fileInfo.IsSelected)
                                {
                                    if (Files.Where(x => x.IsSelected).Count() > 1)
                                    {
                                        downArg.Handled = downHandled = true;
                                    }
                                }

                                // pre is the press position relative to the root element. It is
                                // recorded for every left press on an item, so the move handler
                                // can tell a drag from a click.
                                pre = ((MouseEventArgs)downArg).GetPosition(null);
                            }
                            else if (downArg.ChangedButton == MouseButton.Right)
                            {
                                // The right-click menu depends on the selection count. Several
                                // items get only Download, Move, Copy and Delete; exactly one gets
                                // the full list; with none selected, MenuSelection keeps its
                                // previous entries. Headers are the Lang strings that
                                // FileActionCommand compares its parameter against.
                                if (Files.Where(x => x.IsSelected).Count() > 1)
                                {
                                    //选中了多个
                                    MenuSelection = new List<MenuItemModel>
                                    {
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Download}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Move}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Copy}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Delete}"
                                        }
                                    };
                                }
                                else if (Files.Where(x => x.IsSelected).Count() == 1)
                                {
                                    //选中了一个
                                    MenuSelection = new List<MenuItemModel>
                                    {
                                        new MenuItemModel
                                        {
                                            // For one item, Download becomes Remove once the
                                            // download is completed, the star entry flips with
                                            // is_collect, and the watched entry offers the
                                            // opposite of video_progress.over. IsEnabled tests use
                                            // rules?.allow_x != 0, so a null rules object counts
                                            // as allowed, and IsOwner enables the entry
                                            // regardless.
                                            Header = $"{Lang.Open}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{ (fileInfo.StatusDownload != DownloadStatus.Completed ? Lang.Download : Lang.Remove)}",
                                            IsEnabled = fileInfo.IsOwner || (fileInfo.rules?.allow_download != 0)
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Share}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.SendCopy}",
                                            IsEnabled = fileInfo.IsOwner || (fileInfo.rules?.allow_copy != 0)
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{ (fileInfo.is_collect == 0 ? Lang.AddToStarred :Lang.Unstarred)}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Move}",
                                            IsEnabled = fileInfo.IsOwner || fileInfo.fid_org != 0 || (fileInfo.rules?.allow_delete != 0)
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Rename}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Details}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.PlayAsAudio}",
                                            Visibility = fileInfo.Extension == FileExtension.Video ? Visibility.Visible : Visibility.Collapsed
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{ (fileInfo.video_progress?.over == 1 ? Lang.MarkAsUnwatched : Lang.MarkAsWatched)}",
                                            Visibility = fileInfo.Extension == FileExtension.Video ? Visibility.Visible : Visibility.Collapsed
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Copy}",
                                            IsEnabled = fileInfo.IsOwner || (fileInfo.rules?.allow_copy != 0)
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.History}",
                                            Visibility = fileInfo.is_dir == 0 ? Visibility.Visible : Visibility.Collapsed
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Hidden}"
                                        },
                                        new MenuItemModel
                                        {
                                            Header = $"{Lang.Delete}",
                                            IsEnabled = fileInfo.IsOwner || (fileInfo.rules?.allow_delete != 0)
                                        }
                                    };
                                }
                            }
                        }
                    }
                }
                else if (p is MouseEventArgs moveArg)
                {
                    // A move counts as a drag only when UIHelper.IsPressedMouseMove accepts it
                    // against pre. IsDropCollect is reset before the drag, so a value left from an
                    // earlier drag is not read after this one.
                    if (UIHelper.IsPressedMouseMove(moveArg, pre))
                    {
                        moveArg.Handled = true;
                        App.GlobalVariable.IsDropCollect = false;

                        // When the selection contains a folder, the menu view model gets IsDrag
                        // true before the drag. IsDrag false is published after every drag,
                        // whether or not true was sent.
                        if (Files.Any(x=>x.IsSelected && x.is_dir == 1)) {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, dynamic>
                            {
                                { "IsDrag",true }
                            }));
                        }

                        //执行拖出数据方法，并获取拖拽操作结果
                        var dd = FileWatcher.BeginDropFile((FrameworkElement)moveArg.OriginalSource, Files.Where(x => x.IsSelected).ToList().FilesDragImageGet());
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, dynamic>
                        {
                            { "IsDrag",false }
                        }));

                        // If IsDropCollect was set while the drag ran, the drag ends by running
                        // AddToStarred, which stars only the first selected item, and no file
                        // download follows.
                        if (App.GlobalVariable.IsDropCollect)
                        {
                            FileActionCommand.Execute(Lang.AddToStarred);
                            return;
                        }

                        // With a Copy result, the last temporary path reported by
                        // FileWatcher.Watcher supplies a directory. The selection is downloaded
                        // into that directory, and the temporary file is deleted on a worker
                        // thread.
                        if (dd == DragDropEffects.Copy)
                        {
                            {
                                var filesPaths = FileWatcher.Watcher.GetTempFilePath();
                                if (filesPaths?.Length > 0)
                                {
                                    FileInfo file = new System.IO.FileInfo(filesPaths.Last());
                                    if (file != null)
                                    {
                                        if (file.Directory?.Exists == true)
                                        {
                                            //执行下载
                                            App.GlobalVariable.TransferFile.DownLoadFiles(Files.Where(x => x.IsSelected).ToList(), file.Directory.FullName);
                                            Task.Run(() => File.Delete(file.FullName));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            });

            // Finishes what the press handler began. If the press was held back, the release sets
            // upHandled and synthesizes a full left click at the cursor, so the list processes an
            // ordinary click. upHandled then makes the first handler that sees the resulting
            // press, MouseActionCommand or FileOpenCommand, skip it.
            MouseActionLeaveCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs upArg)
                {
                    if (downHandled)
                    {
                        downHandled = false;
                        if (((MouseEventArgs)upArg).Source is FrameworkElement frameworkElement)
                        {
                            if (frameworkElement.DataContext is FileInfoModel)
                            {
                                upHandled = true;
                                User32Class.mouse_event((int)(MouseEventFlags.LEFTDOWN | MouseEventFlags.LEFTUP), 0, 0, 0, 0);
                            }
                        }
                    }
                }
                else if (p is MouseEventArgs moveArg)
                {
                    // A plain move reaching this command clears downHandled, so a later release no
                    // longer synthesizes a click.
                    downHandled = false;
                }
            });
        }

        /// <summary>
        /// The folder whose contents Files shows. On this page it is the root created on first
        /// navigation, and it serves as cache key, as fallback target of menu actions and as holder
        /// of show_type.
        /// </summary>
        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            set { SetProperty(ref _fileInfo, value); }
        }

        /// <summary>
        /// Getters create empty instances on first read, so Files and the paging models are never
        /// null. Files is replaced rather than cleared on reload. That changes what the view is
        /// bound to and lets paging callbacks detect stale results by reference.
        /// </summary>
        public ObservableCollection<FileInfoModel> Files
        {
            get => _files = _files ?? new ObservableCollection<FileInfoModel>();
            set { SetProperty(ref _files, value); }
        }

        /// <summary>
        /// Paging state for the user's own share list. Its IsLoading, IsLoadingMore and
        /// IsLoadingCache flags also gate paging of the received list.
        /// </summary>
        public LoadingMoreModel LoadingShare
        {
            get => _loadingShare = _loadingShare ?? new LoadingMoreModel();
            set { SetProperty(ref _loadingShare, value); }
        }

        /// <summary>
        /// Paging state for the received-file list, which is paged only after LoadingShare reports
        /// its last page.
        /// </summary>
        public LoadingMoreModel LoadingSubscribe
        {
            get => _loadingSubscribe = _loadingSubscribe ?? new LoadingMoreModel();
            set { SetProperty(ref _loadingSubscribe, value); }
        }

        /// <summary>
        /// Context menu entries, rebuilt on a right click over an item. The ContextMenu resource
        /// gets this instance as DataContext in OnNavigatedTo.
        /// </summary>
        public List<MenuItemModel> MenuSelection
        {
            get => _menuSelection = _menuSelection ?? new List<MenuItemModel>();
            set { SetProperty(ref _menuSelection, value); }
        }

        #region 声明命令
        public DelegateCommand<object> FileOpenCommand { get; set; }
        public DelegateCommand<object> FileShareCommand { get; set; }
        public DelegateCommand<object> FileDownloadCommand { get; set; }
        public DelegateCommand<object> FileActionCommand { get; set; }
        public DelegateCommand<object> MouseActionCommand { get; set; }
        public DelegateCommand<object> MouseActionLeaveCommand { get; set; }
        #endregion

        #region 声明变量
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Used only to pass on to VideoQualityHelper.PlayVideo.
        /// </summary>
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Journal of the file-view region. It is captured after PageLoad's navigation and read by
        /// ViewSwitch to find the current view.
        /// </summary>
        private IRegionNavigationJournal _journal;

        private FileInfoModel _fileInfo;
        private ObservableCollection<FileInfoModel> _files;
        private LoadingMoreModel _loadingShare;
        private LoadingMoreModel _loadingSubscribe;
        private List<MenuItemModel> _menuSelection;

        /// <summary>
        /// Flags passed between the press and release handlers and FileOpenCommand; their protocol
        /// is described on MouseActionCommand and MouseActionLeaveCommand.
        /// </summary>
        private bool upHandled = false, downHandled = false;
        private Point pre;

        /// <summary>
        /// Incremented on every OnNavigatedTo. An earlier call that resumes after a newer one has
        /// started sees a different value and stops.
        /// </summary>
        private int _navEpoch = 0;
        #endregion

        #region 声明方法
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// True from OnNavigatedTo until OnNavigatedFrom. Both the resumed part of OnNavigatedTo
        /// and the navigation PageLoad posts to the dispatcher check it.
        /// </summary>
        private bool IsActive { get; set; }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            IsActive = false;
        }

        /// <summary>
        /// The first visit builds the root, shows the cached list at once when one parses, then
        /// fetches page 1 and reloads only if its share list differs from the cache. Later visits
        /// refetch page 1 and reload only if it differs. The method is async void and may still be
        /// running after it returns to the caller.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            IsActive = true;

            int navEpoch = ++_navEpoch;

            // The shared ContextMenu resource is pointed at this instance, so its bindings resolve
            // against this view model.
            if (Application.Current.FindResource("ContextMenuFileInfo") is ContextMenu menu)
            {
                menu.DataContext = this;
            }

            // After the yield, the rest runs only if the page is still active and no newer
            // navigation has started.
            await UIHelper.YieldBackgroundAsync();
            if (!IsActive || navEpoch != _navEpoch) return;

            //判断是否首次进入分享文件界面
            if (FileInfo == null)
            {
                FileInfo = new FileInfoModel { is_dir = 1, file_name = Lang.FileShared };

                LoadingShare = new LoadingMoreModel();
                LoadingSubscribe = new LoadingMoreModel();

                // The cache entry is the raw server response, stored under the root's file name,
                // which is the Lang.FileShared caption. A parsable entry is shown immediately with
                // IsLoadingCache set. Otherwise IsLoading is set while the first page is fetched.
                string lastTime = FileListDatabase.GetItem(FileInfo.file_name ?? "");
                var lastFile = IFHandle.Analyze<FileInfoModel>(lastTime, out _);
                if (lastFile != null)
                {
                    LoadingShare.IsLoadingCache = true;

                    PageLoad(lastFile);
                }
                else
                {
                    LoadingShare.IsLoading = true;
                }

                // The fresh first page is always requested. Its IndexPage is incremented before
                // the call, so the paging model records the page just requested.
                FbInterface.User_share_listAsync(1, ++LoadingShare.IndexPage, LoadingShare.Pagelimit).ContinueWith(t =>
                {
                    // Only the share_list parts of the fresh and cached responses are compared, as
                    // strings, and equal lists skip the reload. When nothing was cached, an empty
                    // string is parsed in place of lastTime.
                    string resultTime = $"{IFHandle.Analyze<dynamic>(t.Result, out CodeMsgModel _, "share_list")}";
                    string cacheTime = $"{IFHandle.Analyze<dynamic>(lastTime ?? string.Empty, out _, "share_list")}";

                    if (!resultTime.Equals(cacheTime))
                    {
                        var file = IFHandle.Analyze<FileInfoModel>(t.Result, out _);

                        if (file != null)
                        {
                            FileListDatabase.SetItem(FileInfo.file_name ?? "", t.Result);
                            PageLoad(file);
                        }
                    }

                    // Whichever loading flag was set above is cleared, then ScrollChanged runs to
                    // load further pages while the view has space.
                    if (LoadingShare.IsLoading)
                    {
                        LoadingShare.IsLoading = false;
                    }
                    else if (LoadingShare.IsLoadingCache)
                    {
                        LoadingShare.IsLoadingCache = false;
                    }

                    FileActionCommand?.Execute("ScrollChanged");
                });
            }
            else
            {
                // Returning visits request page 1 directly and compare the "file_list" parts of
                // the fresh and cached responses. When they match, Files and paging state stay as
                // they are and only ScrollChanged runs.
                FbInterface.User_share_listAsync(1, 1, LoadingShare.Pagelimit).ContinueWith(t =>
                {
                    var file = IFHandle.Analyze<FileInfoModel>(t.Result, out _);

                    if (file != null)
                    {
                        string lastTime = FileListDatabase.GetItem(FileInfo.file_name ?? "");

                        if (lastTime != null)
                        {
                            string resultTime = $"{IFHandle.Analyze<dynamic>(t.Result, out CodeMsgModel _, "file_list")}";

                            if (resultTime != null)
                            {
                                string lastTime2 = $"{IFHandle.Analyze<dynamic>(lastTime, out _, "file_list")}";

                                if (lastTime2 != null)
                                {
                                    if (string.Equals(resultTime, lastTime2))
                                    {
                                        FileActionCommand?.Execute("ScrollChanged");
                                        return;
                                    }
                                }
                            }
                        }

                        // Otherwise the cache is overwritten and paging restarts: IndexPage is 1
                        // because page 1 was just loaded, and the received list gets a fresh
                        // model.
                        FileListDatabase.SetItem(FileInfo.file_name ?? "", t.Result);

                        LoadingShare = new LoadingMoreModel { IndexPage = 1 };
                        LoadingSubscribe = new LoadingMoreModel();

                        PageLoad(file);
                        FileActionCommand?.Execute("ScrollChanged");
                    }
                });
            }

            // Runs right after the fetch starts, without waiting for it, so the metadata panel
            // shows the selection, or FileInfo, from the list as it is at this moment.
            FileActionCommand.Execute("SelectionChanged");
        }
        #endregion

        /// <summary>
        /// Replaces Files with the response's share_list, or an empty collection when that list is
        /// missing. It then navigates the file-view region with the new collection and copies
        /// download status from matching transfer entries. Callers run it on worker-thread
        /// continuations, so only the navigation is posted to the dispatcher.
        /// </summary>
        private void PageLoad(FileInfoModel file)
        {
            Files = new ObservableCollection<FileInfoModel>(file.share_list ?? new List<FileInfoModel>());

            //重新加载列表
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                //判断视图类型
                if (!IsActive) return;

                // The view follows FileInfo.show_type, and the navigation callback records the
                // region journal that ViewSwitch later reads. The IsActive check skips the
                // navigation if the page was left before the dispatcher ran it.
                _regionManager.RequestNavigate(PrismManager.FileViewSharedRegionName, FileInfo?.show_type switch
                {
                    ShowTypeEnum.file => PrismManager.FileDetailsView,
                    ShowTypeEnum.dir => PrismManager.FileMediumView,
                    ShowTypeEnum.img_video => PrismManager.FileTilesView,
                    ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                    _ => null
                }, args =>
                {
                    _journal = args.Context.NavigationService.Journal;
                }, new NavigationParameters
                {
                    { "value" , Files}
                });
            });

            //刷新下载状态
            Files.ToList().ForEach(x =>
            {
                // Matching uses fid_original against the first transfer entry found. Items without
                // an entry keep the status that came with the response.
                var frt = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
                if (frt != null)
                {
                    x.StatusDownload = frt.Status;
                }
            });
        }

        /// <summary>
        /// Deletes items one after another, awaiting each before the next. Items neither received
        /// (fid_org 0) nor shared (is_shared not 1) are skipped, and the first response with a code
        /// other than 1 stops the loop. The last response is returned, or null if every item was
        /// skipped. For example, with three items where the second fails, the second's response is
        /// returned and the third is never sent.
        /// </summary>
        private static async Task<string> DeleteFilesAsync(List<FileInfoModel> files)
        {
            string request = null;
            foreach (var x in files)
            {
                if (x.fid_org != 0)
                {
                    request = await FbInterface.User_receive_exitAsync(x.fid_org);
                }
                else if (x.is_shared == 1)
                {
                    request = await FbInterface.User_share_file_deleteAsync(1, x.fid);
                }
                else
                {
                    continue;
                }

                IFHandle.Analyze<dynamic>(request, out CodeMsgModel msg);
                if (msg.code != 1)
                {
                    break;
                }
            }
            return request;
        }

        /// <summary>
        /// Receives only messages keyed to this view model. A DownloadStatusChanged value that is a
        /// DownloadModel updates the first item with the same fid_original. Any other value,
        /// including null, resets every item with a status back to None.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var dictionary = message.Value;
            if (dictionary != null && dictionary.ContainsKey("DownloadStatusChanged"))
            {
                var obj = dictionary.GetValueOrDefault("DownloadStatusChanged");

                // 检查是否为DownloadModel类型
                if (obj is DownloadModel download)
                {
                    var file = Files.FirstOrDefault(x => x.fid_original == download.FileInfo?.fid_original);
                    if (file != null)
                    {
                        file.StatusDownload = download.Status;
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

        private void NavigationAfter(NavigationResult args)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, dynamic>
            {
                { "Journal" , args.Context.NavigationService.Journal }
            }));
        }
    }
}
