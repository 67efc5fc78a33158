/*
 * Shows the recycle bin's deleted items as one paged list and lets the user page, select, switch
 * views, restore, delete or empty them. Page requests go through
 * FbInterface.File_recycle_binAsync; the raw response is cached in FileListDatabase under
 * FileInfo.file_name and parsed by IFHandle.Analyze. PageLoad replaces Files and navigates the
 * recycle-bin region to one of four views, passing Files under "value". Most user actions arrive
 * through FileActionCommand as either a key string or WPF event args. Each OnNavigatedTo
 * increments an epoch, and background continuations compare it, together with IsActive, before
 * touching state.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.ViewModels
{
    /// <summary>
    /// Prism resolves this view model and keeps the same instance for every navigation, because
    /// IsNavigationTarget returns true; its fields therefore carry over between visits.
    /// </summary>
    internal class FileInfoRecycleBinViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Shows the properties-delete dialog for a FileInfoModel parameter and ignores any other
        /// parameter.
        /// </summary>
        public DelegateCommand<object> FileOpenCommand { get; set; }
        /// <summary>
        /// Takes either event args or a string key; the menu keys are the Lang headers that
        /// MouseActionCommand puts into MenuSelection.
        /// </summary>
        public DelegateCommand<object> FileActionCommand { get; set; }
        /// <summary>
        /// Rebuilds the context menu items from the number of selected files when an item is
        /// right-clicked.
        /// </summary>
        public DelegateCommand<object> MouseActionCommand { get; set; }
        /// <summary>
        /// The recycle bin's own folder entry: its file_name is the cache key, and its show_type
        /// chooses which view shows Files.
        /// </summary>
        private FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }
        private ObservableCollection<FileInfoModel> _files;
        public ObservableCollection<FileInfoModel> Files
        {
            // Created on first read, so bindings never see null; the setter swaps the whole
            // collection, and paging continuations detect that swap by reference.
            get { return _files ?? (_files = new ObservableCollection<FileInfoModel>()); }
            set { SetProperty(ref _files, value); }
        }
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            // Holds the paging state (IndexPage, Pagelimit, IsLoading, IsLoadingMore, IsLastPage);
            // a refresh replaces the whole object, which resets the page counter.
            get { return _loading ?? (_loading = new LoadingMoreModel()); }
            set { SetProperty(ref _loading, value); }
        }
        private List<MenuItemModel> _menuSelection;
        public List<MenuItemModel> MenuSelection
        {
            // Bound by the shared context menu, whose DataContext is set to this view model in
            // OnNavigatedTo.
            get { return _menuSelection ?? (_menuSelection = new List<MenuItemModel>()); }
            set { SetProperty(ref _menuSelection, value); }
        }
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// The three commands are lambdas that capture this instance and read its current Files,
        /// Loading and FileInfo each time they run, not the values at construction.
        /// </summary>
        public FileInfoRecycleBinViewModel(IDialogService dialog, IContainerExtension container,
               IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            FileOpenCommand = new DelegateCommand<object>(fileInfo =>
            {
                if (fileInfo is FileInfoModel p)
                {
                    // A Yes result only removes the item from the local list; no server call is
                    // made here.
                    _dialog.ShowDialog(PrismManager.PropertiesDeleteView, new DialogParameters { { "value", p } }, args =>
                    {
                        if ((ButtonResult)args.Result == ButtonResult.Yes)
                        {
                            Files.Remove(p);
                        }
                    });
                }
            });

            FileActionCommand = new DelegateCommand<object>(async p =>
            {
                // Triggered by real ScrollChangedEventArgs from the list, or by the string
                // "ScrollChanged", which the code sends after a load or a view switch to fill
                // leftover space.
                if (p.Equals("ScrollChanged") || p is ScrollChangedEventArgs)
                {
                    // The next page is requested only while Loading.CanUpdateData is true.
                    if (Loading.CanUpdateData)
                    {
                        bool isScroll = false;
                        // The space checks read the visual tree, so they run on the UI thread and
                        // report back through isScroll.
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            if (p.Equals("ScrollChanged"))
                            {
                                // The string trigger has no event args, so it finds the ListView
                                // named "LstFiles" in the main window and loads more only if that
                                // list still has free space.
                                var listView = UIHelper.FindChildren<ListView>(Application.Current.MainWindow).FirstOrDefault(x => x.Name.Equals("LstFiles"));
                                if (listView != null && listView.IsListViewHasSpace())
                                {
                                    isScroll = true;
                                }
                            }
                            else if (p.IsScrollNearBottomOrHasSpace())
                            {
                                isScroll = true;
                            }
                        });

                        if (isScroll)
                        {
                            // Keeps the current collection reference so a page that arrives after
                            // a refresh or a new load, which replace Files, is dropped rather than
                            // added to the new list.
                            var files = Files;
                            Loading.IsLoadingMore = true;
                            // The counter is incremented before the request: if IndexPage is 1
                            // after the first load, this scroll asks for page 2.
                            int page = ++Loading.IndexPage;
                            FbInterface.File_recycle_binAsync(page, Loading.Pagelimit, "update_desc")
                                .ContinueWith(t =>
                                {
                                    // The page is also skipped while a full load (IsLoading) is
                                    // running.
                                    if (Files == files && !Loading.IsLoading)
                                    {
                                        // Only the "file_list" field of the response is parsed;
                                        // the code out-value is not used.
                                        var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out var code, "file_list");
                                        // A page that is empty or cannot be parsed sets
                                        // IsLastPage.
                                        if (lst?.Count > 0)
                                        {
                                            App.Current.Dispatcher.Invoke(() =>
                                            {
                                                Files.AddRange(lst);
                                            });
                                        }
                                        else
                                        {
                                            Loading.IsLastPage = true;
                                        }
                                    }
                                    // Cleared on every path, including stale pages, so a later
                                    // scroll can request again.
                                    Loading.IsLoadingMore = false;
                                });
                        }
                    }
                }
                else if (p.Equals("SelectionChanged") || p is SelectionChangedEventArgs)
                {
                    // Only real event args carry item changes; the bare "SelectionChanged" string,
                    // sent from OnNavigatedTo, just republishes the current selection.
                    if (p is SelectionChangedEventArgs e)
                    {
                        // Awaited so the IsSelected flags are set before the query below reads
                        // them.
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

                    // Sends selected items whose StatusUpload is None; if there are none, the
                    // folder entry itself goes to the metadata view.
                    var lst = Files.Where(x => x.IsSelected && x.StatusUpload == Downloader.DownloadStatus.None).ToList();
                    if (lst.Count == 0)
                    {
                        lst.Add(FileInfo);
                    }
                    _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView
                        , new NavigationParameters { { "value", lst } });
                }
                else if (p.Equals("ViewSwitch"))
                {
                    if (_journal != null && FileInfo != null)
                    {
                        // Maps the current view to an index from 0 to 3 and moves one step
                        // forward, wrapping around. From the waterfall view n is 3, ++n makes 4
                        // and 4 % 4 gives 0; an unmatched view keeps n at 0 and moves to 1.
                        int n = 0;
                        if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileDetailsView))
                        {
                            n = 0;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileMediumView))
                        {
                            n = 1;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileTilesView))
                        {
                            n = 2;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileWaterfallView))
                        {
                            n = 3;
                        }
                        // The switch below maps the new show_type back to a view name; a value
                        // outside the four cases gives a null view name.
                        FileInfo.show_type = (ShowTypeEnum)(++n % 4);
                        _regionManager.RequestNavigate(PrismManager.FileViewRecycleBinRegionName, FileInfo.show_type switch
                        {
                            ShowTypeEnum.file => PrismManager.FileDetailsView,
                            ShowTypeEnum.dir => PrismManager.FileMediumView,
                            ShowTypeEnum.img_video => PrismManager.FileTilesView,
                            ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                            _ => null
                        }, new NavigationParameters { { "value", Files } });

                        // Runs the space check again a second later, after the new view has been
                        // laid out, so that a view showing more items per screen loads another
                        // page.
                        Task.Delay(1000).ContinueWith(t =>
                        {
                            FileActionCommand?.Execute("ScrollChanged");
                        });
                    }
                }
                else if (p.Equals("MoreFileInfo"))
                {
                    // Passes the flag value 24 and zero coordinates to mouse_event through
                    // User32Class; no view-model state changes.
                    User32Class.mouse_event(24, 0, 0, 0, 0);
                }
                else if (p.Equals(Lang.CloudDownload))
                {
                    // Opens the cloud download dialog with no parameters.
                    _dialog.ShowDialog(PrismManager.CloudDownloadView);
                }
                else if (p.Equals(Lang.Refresh))
                {
                    // Starts from a new LoadingMoreModel, so the request uses the incremented
                    // value of a fresh page counter.
                    Loading = new LoadingMoreModel { IsLoading = true };
                    FbInterface.File_recycle_binAsync(++Loading.IndexPage, Loading.Pagelimit, "update_desc")
                        .ContinueWith(t =>
                        {
                            // An empty key parses the whole response. On success the raw text is
                            // cached and the page is shown; on failure the current list stays and
                            // only IsLoading is cleared.
                            var file = IFHandle.Analyze<FileInfoModel>(t.Result, out var code, "");
                            if (file != null)
                            {
                                // When FileInfo is null, the empty string is used as the cache
                                // key.
                                FileListDatabase.SetItem(FileInfo?.file_name??"", t.Result);
                                App.Current.Dispatcher.Invoke(() => PageLoad(file));
                            }
                            Loading.IsLoading = false;
                        });
                }
                else if (p.Equals(Lang.Empty))
                {
                    // Empties the whole bin by passing "all" instead of file ids.
                    Loading.IsLoading = true;
                    FbInterface.File_delete_actuallyAsync("all")
                        .ContinueWith(t =>
                        {
                            // Only the code out-value is used: 1 clears the local list, any other
                            // code is shown in TooltipView.
                            IFHandle.Analyze<CodeMsgModel>(t.Result, out var code, "");
                            App.Current.Dispatcher.Invoke(() =>
                            {
                                if (code.code == 1)
                                {
                                    Files.Clear();
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", code } });
                                }
                            });
                            Loading.IsLoading = false;
                        });
                }
                else
                {
                    // The remaining keys act on the selected items, or on the folder entry when
                    // nothing is selected; fileInfo, the first of them, is the target for Details.
                    var files = Files.Where(x => x.IsSelected).ToList();
                    if (files.Count == 0)
                    {
                        files.Add(FileInfo);
                    }
                    var fileInfo = files.First();

                    if (p.Equals(Lang.Details))
                    {
                        _dialog.ShowDialog(PrismManager.PropertiesDeleteView, new DialogParameters { { "value", fileInfo } }, args =>
                        {
                            if ((ButtonResult)args.Result == ButtonResult.Yes)
                            {
                                Files.Remove(fileInfo);
                            }
                        });
                    }
                    else if (p.Equals(Lang.Delete))
                    {
                        // Builds the prompt label: one item gives its name; otherwise, for
                        // example, 3 files and 1 folder give "3 Files 1 Folder". Items whose
                        // is_dir is neither 0 nor 1 are not counted.
                        string text = string.Empty;
                        if (files.Count == 1)
                        {
                            text = files.First().file_name;
                        }
                        else
                        {
                            if (files.Any(x => x.is_dir == 0))
                            {
                                if (files.Count(x => x.is_dir == 0) > 1)
                                {
                                    text += $"{files.Count(x => x.is_dir == 0)} Files";
                                }
                                else
                                {
                                    text += $"{files.Count(x => x.is_dir == 0)} File";
                                }
                            }
                            if (files.Any(x => x.is_dir == 1))
                            {
                                if (!string.IsNullOrWhiteSpace(text))
                                {
                                    text += " ";
                                }
                                if (files.Count(x => x.is_dir == 1) > 1)
                                {
                                    text += $"{files.Count(x => x.is_dir == 1)} Folders";
                                }
                                else
                                {
                                    text += $"{files.Count(x => x.is_dir == 1)} Folder";
                                }
                            }
                        }
                        var fids = files.Cast<FileInfoModel>().Select(item => item.fid).ToArray();
                        _dialog.ShowDialog(PrismManager.AskAboutView,
                            new DialogParameters { { "value", "Are you sure delete " + text + "?" } }, args =>
                            {
                                if ((ButtonResult)args.Result == ButtonResult.Yes)
                                {
                                    // The delete request starts as the dialog parameters are
                                    // built, so LoadingView receives a running task; its Yes
                                    // result returns the response under "request".
                                    _dialog.ShowDialog(PrismManager.LoadingView,
                                        new DialogParameters { { "task", FbInterface.File_delete_actuallyAsync(fids) } }, args =>
                                        {
                                            if ((ButtonResult)args.Result == ButtonResult.Yes)
                                            {
                                                IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var code, "");
                                                if (code.code == 1)
                                                {
                                                    // Only the items captured when the command ran are
                                                    // removed, even if the selection changed during the
                                                    // dialogs.
                                                    files.ForEach(x => Files.Remove(x));
                                                }
                                                else
                                                {
                                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", code } });
                                                }
                                            }
                                        });

                                }
                            });
                    }
                    else if (p.Equals(Lang.Recovery))
                    {
                        // Runs only when something is selected, so the folder fallback never
                        // reaches recovery; each item leaves the list at once and its recovery
                        // request is started without awaiting the result.
                        if (Files.Any(x => x.IsSelected))
                        {
                            files.ForEach(x =>
                            {
                                Files.Remove(x);
                                FbInterface.File_recoveryAsync(x.fid);
                            });
                        }
                    }
                }
            });

            MouseActionCommand = new DelegateCommand<object>(p =>
            {
                // Only a right-click on an element whose DataContext is a FileInfoModel changes
                // the menu; with nothing selected, the previous MenuSelection stays.
                if (p is MouseButtonEventArgs arg)
                {
                    if (arg.Source is FrameworkElement frameworkElement)
                    {
                        if (frameworkElement.DataContext is FileInfoModel)
                        {
                            if (arg.ChangedButton == MouseButton.Right)
                            {
                                if (Files.Count(x => x.IsSelected) > 1)
                                {
                                    // The headers are the Lang strings that FileActionCommand
                                    // compares its parameter with; Details is offered only for a
                                    // single selection.
                                    MenuSelection = new List<MenuItemModel>
                                    {
                                        new MenuItemModel{ Header=Lang.Recovery },
                                        new MenuItemModel{ Header=Lang.Delete }
                                    };
                                }
                                else if (Files.Count(x => x.IsSelected) == 1)
                                {
                                    MenuSelection = new List<MenuItemModel>
                                    {
                                        new MenuItemModel{ Header=Lang.Recovery },
                                        new MenuItemModel{ Header=Lang.Details },
                                        new MenuItemModel{ Header=Lang.Delete }
                                    };
                                }
                            }
                        }
                    }
                }
            });

        }
        /// <summary>
        /// Returning true makes Prism reuse this instance, which is what lets the cached list and
        /// the journal carry over between visits.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        /// <summary>
        /// True between OnNavigatedTo and OnNavigatedFrom; every deferred callback checks it before
        /// changing state.
        /// </summary>
        private bool IsActive { get; set; }
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            IsActive = false;
        }
        /// <summary>
        /// Counts navigations. Each callback keeps the value from its own visit and quits if the
        /// value has changed: entering (epoch 1), leaving and returning (epoch 2) before the first
        /// response arrives makes that response's callback see 1 ≠ 2 and return.
        /// </summary>
        private int _navEpoch;
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            IsActive = true;
            int navEpoch = ++_navEpoch;
            // The context menu is a shared application resource, so it is pointed at this instance
            // on each visit.
            var contextMenu = Application.Current.FindResource("ContextMenuFileInfo") as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.DataContext = this;
            }
            // FileInfo is only set here, and the journal only once a page has been shown, so a
            // null value in either marks the first visit. Later visits keep the list and refresh
            // it instead.
            bool firstVisit = FileInfo == null || _journal == null;
            if (firstVisit)
            {
                // Loading starts with IsLoading true; PageLoad's navigation callback or the
                // first-load path clears it.
                FileInfo = new FileInfoModel { is_dir = 1, file_name = Lang.FileRecycle };
                Loading = new LoadingMoreModel { IsLoading = true };
            }
            // Waits until after rendering, then checks again that this visit is still current
            // before loading.
            UIHelper.RunAfterRender(() =>
            {
                if (!IsActive || navEpoch != _navEpoch)
                {
                    return;
                }
                if (firstVisit)
                {
                    StartFirstRecycleLoad(navEpoch);
                }
                else
                {
                    StartRecycleRefresh(navEpoch);
                }
                // Publishes the current selection, or the folder entry, to the metadata region on
                // every visit.
                FileActionCommand.Execute("SelectionChanged");
            });
        }

        /// <summary>
        /// Shows cached data first and then the network result. Page and limit are read on the UI
        /// thread before the background work starts. A cached response that parses is shown at
        /// once; the fresh page is then compared with the cache by its file_list text and shown
        /// only if it differs.
        /// </summary>
        private void StartFirstRecycleLoad(int navEpoch)
        {
            var fileInfo = FileInfo;
            if (fileInfo == null) return;
            int page = ++Loading.IndexPage;
            int limit = Loading.Pagelimit;

            // Both dispatcher steps run at Background priority and each repeats the active and
            // epoch check.
            Task.Run(async () =>
            {
                string request = FileListDatabase.GetItem(fileInfo.file_name ?? "");
                var cached = IFHandle.Analyze<FileInfoModel>(request, out var code, "");
                if (cached != null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (!IsActive || navEpoch != _navEpoch) return;
                        PageLoad(cached);
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }

                string result = await FbInterface.File_recycle_binAsync(page, limit, "update_desc");
                // Interpolation turns a missing field into "", so identical responses, or two
                // without a file_list, compare equal and skip a second PageLoad.
                string file_list = $"{IFHandle.Analyze<object>(result, out code, "file_list")}";
                string file_listCache = $"{IFHandle.Analyze<object>(request, out code, "file_list")}";
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!IsActive || navEpoch != _navEpoch) return;
                    FileInfoModel file = null;
                    if (!string.Equals(file_list, file_listCache))
                    {
                        file = IFHandle.Analyze<FileInfoModel>(result, out code, "");
                        if (file != null)
                        {
                            FileListDatabase.SetItem(fileInfo.file_name ?? "", result);
                            PageLoad(file);
                        }
                    }
                    // When any data was shown, PageLoad's navigation callback clears IsLoading;
                    // when none was shown, it is cleared here.
                    if (file == null && cached == null)
                    {
                        Loading.IsLoading = false;
                    }
                    FileActionCommand?.Execute("ScrollChanged");
                }, System.Windows.Threading.DispatcherPriority.Background);
            });
        }

        /// <summary>
        /// Refreshes on later visits by always fetching page 1; the list and the page counter are
        /// replaced only when file_list differs from the cached response.
        /// </summary>
        private void StartRecycleRefresh(int navEpoch)
        {
            var fileInfo = FileInfo;
            if (fileInfo == null) return;
            int limit = Loading.Pagelimit;
            FbInterface.File_recycle_binAsync(1, limit, "update_desc")
                .ContinueWith(t =>
                {
                    // Checked before parsing and again on the dispatcher, because navigation can
                    // change during either wait.
                    if (!IsActive || navEpoch != _navEpoch) return;
                    var file = IFHandle.Analyze<FileInfoModel>(t.Result, out var code, "");
                    if (file != null)
                    {
                        var cachedStr = FileListDatabase.GetItem(fileInfo.file_name ?? "");
                        if (cachedStr != null)
                        {
                            var newFileList = $"{IFHandle.Analyze<object>(t.Result, out code, "file_list")}";
                            // A missing file_list interpolates to "", so two responses without it
                            // compare equal and the reload is skipped.
                            if (newFileList != null)
                            {
                                var cachedList = $"{IFHandle.Analyze<object>(cachedStr, out code, "file_list")}";
                                if (cachedList != null && string.Equals(newFileList, cachedList))
                                {
                                    return;
                                }
                            }
                        }

                        FileListDatabase.SetItem(fileInfo.file_name ?? "", t.Result);
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (!IsActive || navEpoch != _navEpoch) return;
                            // IndexPage is set to 1 because page 1 was just loaded, so the next
                            // scroll asks for page 2.
                            Loading = new LoadingMoreModel { IndexPage = 1 };
                            PageLoad(file);
                            FileActionCommand?.Execute("ScrollChanged");
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                });
        }

        /// <summary>
        /// Replaces Files even when the view is inactive, so the data is current on return, but
        /// navigates only while active. A null file_list becomes an empty collection.
        /// </summary>
        private void PageLoad(FileInfoModel file)
        {
            Files = file.file_list ?? new ObservableCollection<FileInfoModel>();
            if (!IsActive) return;
            // An unset or unknown show_type gives a null view name.
            _regionManager.RequestNavigate(PrismManager.FileViewRecycleBinRegionName, FileInfo?.show_type switch
            {
                ShowTypeEnum.file => PrismManager.FileDetailsView,
                ShowTypeEnum.dir => PrismManager.FileMediumView,
                ShowTypeEnum.img_video => PrismManager.FileTilesView,
                ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                _ => null
            }, args =>
            {
                // Storing the journal enables ViewSwitch, and because it is non-null, later visits
                // take the refresh path.
                _journal = args.Context.NavigationService.Journal;
                Loading.IsLoading = false;
            }, new NavigationParameters { { "value", Files } });
        }
        /// <summary>
        /// Set only by PageLoad's navigation callback, and null until a page has been shown.
        /// </summary>
        private IRegionNavigationJournal _journal;
    }
}
