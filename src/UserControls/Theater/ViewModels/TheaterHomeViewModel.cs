/*
 * Drives the theater page's five tabs: home sections, movie and TV grids, movie lists and a folder
 * browser. Each tab keeps its own cached items and loading flags, so switching tabs shows loaded
 * content at once. Loads go through LoadCurrentTabAsync or a direct loader, which sets flags by
 * load mode, calls a server endpoint, parses the reply and fills the tab's collections. Most bound
 * properties are computed from SelectedTabIndex and those flags, so each state change must be
 * followed by the matching Raise or Notify helper. Home and grid loads carry sequence counters
 * that drop late replies.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.UserControls.Theater.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    /// <summary>
    /// As INavigationAware, Prism calls OnNavigatedTo and OnNavigatedFrom when the region shows or
    /// leaves this view. IsNavigationTarget always returns true, so Prism reuses this instance, and
    /// the cached tab states, folder position and filters survive leaving the page and coming back.
    /// </summary>
    internal class TheaterHomeViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// These indices are also the positions in _tabStates and the Index of each entry in Tabs,
        /// and they are compared against SelectedTabIndex throughout. The array is indexed with
        /// them directly, so they have to stay within 0 to 4.
        /// </summary>
        public const int TabHome = 0;
        public const int TabMovies = 1;
        public const int TabTvShows = 2;
        public const int TabMovieLists = 3;
        public const int TabFolders = 4;

        private readonly IDialogService _dialog;
        /// <summary>
        /// The container is not resolved from here; it is only handed on to the playback helpers.
        /// </summary>
        private readonly IContainerExtension _container;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// One state object per tab index, holding sections, grid items, loading flags and grid
        /// paging. Only the home, movie and TV entries are read by the loaders here; the movie-list
        /// and folder tabs keep their data in the two dedicated state fields below.
        /// </summary>
        private readonly TheaterTabState[] _tabStates =
        {
            new TheaterTabState(),
            new TheaterTabState(),
            new TheaterTabState(),
            new TheaterTabState(),
            new TheaterTabState()
        };

        private readonly TheaterFolderTabState _folderState = new();
        private readonly TheaterMovieListTabState _movieListState = new();
        /// <summary>
        /// Each counter is raised with Interlocked.Increment when a load starts, and the load keeps
        /// that value. After the server replies the load compares it with the field again; a
        /// mismatch means a newer load of the same kind has begun, so the late reply is dropped.
        /// Home, movies and TV count separately.
        /// </summary>
        private int _homeLoadSequence;
        private int _moviesGridLoadSequence;
        private int _tvGridLoadSequence;
        /// <summary>
        /// Backing field for SelectedTabIndex. InitializeSelectedTab writes it directly without
        /// raising change notifications, so its callers raise them themselves when the view must
        /// update.
        /// </summary>
        private int _selectedTabIndex;
        /// <summary>
        /// True between OnNavigatedTo and OnNavigatedFrom. The deferred part of OnNavigatedTo
        /// checks it after its yield and skips its work once the page has been left.
        /// </summary>
        private bool _isTheaterActive;
        // 主页遮挡快速切 Tab 时丢弃已完成但已过期的 OnNavigatedTo 异步工作，避免卡住 UI
        private int _theaterNavEpoch;
        /// <summary>
        /// Page size for grid and folder requests. A reply shorter than this marks the last page:
        /// 50 items means another page may follow, 37 means paging stops.
        /// </summary>
        private const int GridPageLimit = 50;
        /// <summary>
        /// The active filter per grid tab. The constructor replaces these defaults with cached
        /// ones. A non-default filter switches the grid from the plain listing endpoint to the
        /// search endpoint and is also what enables load-more paging.
        /// </summary>
        private TheaterSelectedFilterModel _moviesSelectedFilter = new();
        private TheaterSelectedFilterModel _tvSelectedFilter = new();

        /// <summary>
        /// Order matches the tab constants. Each item's IsSelected is kept in step with
        /// SelectedTabIndex by InitializeSelectedTab and by the SelectedTabIndex setter.
        /// </summary>
        public ObservableCollection<TheaterTabItemModel> Tabs { get; } = new()
        {
            new TheaterTabItemModel(TabHome, Lang.TheaterTabHome),
            new TheaterTabItemModel(TabMovies, Lang.TheaterTabMovies),
            new TheaterTabItemModel(TabTvShows, Lang.TheaterTabTVShows),
            new TheaterTabItemModel(TabMovieLists, Lang.TheaterTabMovieLists),
            new TheaterTabItemModel(TabFolders, Lang.TheaterTabFolders)
        };

        public TheaterHomeViewModel(
            IDialogService dialog,
            IContainerExtension container,
            IRegionManager regionManager,
            IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // The view mode is read first. This call also builds the root breadcrumb, so the
            // folder breadcrumb bar has its root entry before the folder tab ever loads.
            LoadFolderViewModePreference();

            InitializeSelectedTab(TabHome);

            // Filters saved earlier are restored here, so the first grid load may already go
            // through the search endpoint and allow paging.
            _moviesSelectedFilter = TheaterMediaFilterCache.LoadMovieFilter();
            _tvSelectedFilter = TheaterMediaFilterCache.LoadTvFilter();

            // Refresh forces a reload of the selected tab. LoadCurrentTabAsync ignores it while a
            // load or refresh is running, and turns it into an Initial load when the tab has never
            // loaded successfully.
            RefreshCommand = new DelegateCommand(async () => await LoadCurrentTabAsync(true, TheaterTabLoadMode.Refresh));

            // Non-int parameters and clicks on the tab already selected are ignored. Selection
            // changes first, so a cached panel appears at once. A load starts only when the tab
            // has no successful load yet, and its task is not awaited.
            TabSelectCommand = new DelegateCommand<object>(index =>
            {
                if (index is int tabIndex && tabIndex != SelectedTabIndex)
                {
                    SelectedTabIndex = tabIndex;
                    if (!IsTabLoaded(tabIndex))
                    {
                        _ = LoadCurrentTabAsync();
                    }
                }
            });

            SectionMoreCommand = new DelegateCommand<object>(section =>
            {
                if (section is TheaterSectionModel model)
                {
                    NavigateToSectionList(model);
                }
            });

            ItemClickCommand = new DelegateCommand<object>(item =>
            {
                if (item is TheaterDisplayItemModel model)
                {
                    HandleItemClick(model);
                }
            });

            ItemDetailCommand = new DelegateCommand<object>(item =>
            {
                if (item is TheaterDisplayItemModel model)
                {
                    NavigateToMediaDetail(model);
                }
            });

            FolderItemClickCommand = new DelegateCommand<object>(item =>
            {
                if (item is TheaterFolderDisplayModel model)
                {
                    HandleFolderItemClick(model);
                }
            });

            FolderMoreCommand = new DelegateCommand<object>(item =>
            {
                if (item is TheaterFolderDisplayModel model)
                {
                    // The task is discarded. IgnoreFolderItemAsync reports its own failures in a
                    // tooltip, so nothing needs to be observed here.
                    _ = IgnoreFolderItemAsync(model);
                }
            });

            ShowIgnoredFilesCommand = new DelegateCommand(ShowIgnoredFilesDialog);

            FolderBreadcrumbCommand = new DelegateCommand<object>(item =>
            {
                if (item is TheaterFolderBreadcrumbItem breadcrumb)
                {
                    NavigateToBreadcrumb(breadcrumb);
                }
            });

            FolderViewModeToggleCommand = new DelegateCommand(() =>
            {
                // The mode advances by its integer value modulo 4, for example 3 becomes (3+1)%4 =
                // 0. The choice is saved, then every folder property is raised again so the
                // matching layout flag flips.
                _folderState.ViewMode = (TheaterFolderViewMode)(((int)_folderState.ViewMode + 1) % 4);
                SaveFolderViewModePreference();
                RaiseFolderPropertiesChanged();
            });

            MovieListSectionMoreCommand = new DelegateCommand<object>(section =>
            {
                if (section is TheaterMovieListSectionModel model)
                {
                    NavigateToMovieListSection(model.GroupType);
                }
            });

            MovieListItemClickCommand = new DelegateCommand<object>(item =>
            {
                if (item is TheaterMovieListModel model)
                {
                    NavigateToMovieListDetail(model);
                }
            });

            NavigateToRecommendCommand = new DelegateCommand(() =>
                TheaterMovieListNavigationHelper.NavigateToRecommend(_regionManager, _eventAggregator));

            CreateMovieListCommand = new DelegateCommand(() =>
                TheaterMovieListNavigationHelper.NavigateToMovieListEditor(_regionManager, _eventAggregator, null));

            FilterCommand = new DelegateCommand(() => _ = OpenFilterDialogAsync());
            // Scroll events drive paging for both the folder list and the two media grids through
            // OnGridScrollChanged.
            GridScrollChangedCommand = new DelegateCommand<object>(OnGridScrollChanged);

            // All five subscriptions listen on the same MessageSentEvent and differ only in their
            // filter predicates. They are delivered on the UI thread because the handlers change
            // bound collections. Passing false for keepSubscriberReferenceAlive makes the
            // aggregator hold this view model only weakly.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
                OnDownloadStatusChanged,
                ThreadOption.UIThread,
                false,
                msg => msg.Value.ContainsKey("DownloadStatusChanged"));

            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
                OnPlayProgressChanged,
                ThreadOption.UIThread,
                false,
                msg => msg.Value.ContainsKey(PrismManager.PlayProgressChanged));

            // Accepted only when the key is one of the three player window keys and the payload
            // carries "Closed".
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
                OnPlayerWindowClosed,
                ThreadOption.UIThread,
                false,
                msg => (msg.Key.Equals(PrismManager.PlayerVlcWindow) ||
                        msg.Key.Equals(PrismManager.PlayerFFmpegWindow) ||
                        msg.Key.Equals(PrismManager.PlayerMpvWindow)) &&
                       msg.Value.ContainsKey("Closed"));

            // Edits from the movie-list editor and from the favorite editor reach the same
            // handler. Each is recognised by its sender key together with its payload key.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
                OnMovieListChanged,
                ThreadOption.UIThread,
                false,
                msg => msg.Key == PrismManager.TheaterMovieListEditorViewModel &&
                       msg.Value.ContainsKey("TheaterMovieListChanged"));

            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
                OnMovieListChanged,
                ThreadOption.UIThread,
                false,
                msg => msg.Key == PrismManager.TheaterFavoriteEditorViewModel &&
                       msg.Value.ContainsKey("TheaterFavoriteEditorChanged"));
        }

        /// <summary>
        /// Both playback messages, progress changes and player windows closing, lead to the same
        /// silent home reload.
        /// </summary>
        private void OnPlayProgressChanged(KeyDictionary message)
        {
            RefreshHomeSectionsAfterPlayback();
        }

        private void OnPlayerWindowClosed(KeyDictionary message)
        {
            RefreshHomeSectionsAfterPlayback();
        }

        /// <summary>
        /// Reloads home sections in Silent mode, so no loading indicator appears and the current
        /// sections stay visible. A home tab that never loaded is left for its normal first load.
        /// The call bypasses LoadCurrentTabAsync's busy check and can overlap an initial load; the
        /// home sequence counter then keeps only the newest reply.
        /// </summary>
        private void RefreshHomeSectionsAfterPlayback()
        {
            if (!_tabStates[TabHome].IsLoaded)
            {
                return;
            }

            _ = LoadHomeSectionsAsync(TabHome, _tabStates[TabHome], true, TheaterTabLoadMode.Silent);
        }

        /// <summary>
        /// Reloads only while the movie-list tab is showing. On another tab the message is dropped,
        /// and since the tab stays marked loaded, switching to it shows the cached lists until a
        /// refresh.
        /// </summary>
        private void OnMovieListChanged(KeyDictionary message)
        {
            if (SelectedTabIndex != TabMovieLists)
            {
                return;
            }

            _ = LoadMovieListsAsync(true, TheaterTabLoadMode.Refresh);
        }

        /// <summary>
        /// Merges the offline section into the already loaded home sections again, with no server
        /// request, then raises the home panel properties.
        /// </summary>
        private void OnDownloadStatusChanged(KeyDictionary message)
        {
            if (!_tabStates[TabHome].IsLoaded)
            {
                return;
            }

            TheaterOfflineService.SetupOfflineSection(_tabStates[TabHome].Sections);
            NotifyTabStateChanged(TabHome);
        }

        /// <summary>
        /// Sets the field and the Tabs selection flags without raising property changes. Callers
        /// that need the view updated call RaiseTabSelectionPropertiesChanged afterwards, as
        /// OnNavigatedTo does.
        /// </summary>
        private void InitializeSelectedTab(int tabIndex)
        {
            _selectedTabIndex = tabIndex;

            foreach (TheaterTabItemModel tab in Tabs)
            {
                tab.IsSelected = tab.Index == tabIndex;
            }
        }

        /// <summary>
        /// SetProperty returns false for an unchanged value, so setting the current tab raises
        /// nothing. On a real change the tab-strip flags are updated, then every tab-dependent
        /// property is raised again, because opacities, visibility, hints and errors all read
        /// SelectedTabIndex.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                if (!SetProperty(ref _selectedTabIndex, value))
                {
                    return;
                }

                foreach (TheaterTabItemModel tab in Tabs)
                {
                    tab.IsSelected = tab.Index == value;
                }

                RaiseTabSelectionPropertiesChanged();
                RaisePropertyChanged(nameof(ShowCreateMovieListButton));
            }
        }

        /// <summary>
        /// These expose the collections held in the state objects, not copies. Loaders change those
        /// same collections, and the property change raised afterwards makes bindings read them
        /// again.
        /// </summary>
        public ObservableCollection<TheaterSectionModel> HomeSections => _tabStates[TabHome].Sections;
        public ObservableCollection<TheaterDisplayItemModel> MoviesGridItems => _tabStates[TabMovies].GridItems;
        public ObservableCollection<TheaterDisplayItemModel> TvShowsGridItems => _tabStates[TabTvShows].GridItems;
        public ObservableCollection<TheaterFolderDisplayModel> FolderItems => _folderState.Items;
        public ObservableCollection<TheaterFolderBreadcrumbItem> FolderBreadcrumbs => _folderState.Breadcrumbs;
        public ObservableCollection<TheaterMovieListSectionModel> MovieListSections => _movieListState.Sections;

        /// <summary>
        /// 影视主页「收藏影片单」banner 始终显示。
        /// </summary>
        public bool ShowRecommendBanner => true;

        public bool IsHomeTabSelected => SelectedTabIndex == TabHome;
        public bool IsMoviesTabSelected => SelectedTabIndex == TabMovies;
        public bool IsTvShowsTabSelected => SelectedTabIndex == TabTvShows;
        public bool ShowFilterButton => IsMoviesTabSelected || IsTvShowsTabSelected;
        /// <summary>
        /// Active only when the selected tab's filter differs from the default. For tabs without a
        /// filter GetFilterForTab returns a fresh default, so the icon is inactive there.
        /// </summary>
        public bool UseActiveFilterIcon => !TheaterSelectedFilterModel.IsDefault(GetFilterForTab(SelectedTabIndex));

        /// <summary>
        /// Raised by RaiseGridPagingPropertiesChanged at the start and end of each grid load-more.
        /// </summary>
        public bool MoviesGridLoadingMore => _tabStates[TabMovies].GridLoading.IsLoadingMore;
        public bool TvShowsGridLoadingMore => _tabStates[TabTvShows].GridLoading.IsLoadingMore;

        public bool IsMovieListsTabSelected => SelectedTabIndex == TabMovieLists;
        public bool ShowCreateMovieListButton => IsMovieListsTabSelected;
        public bool IsFoldersTabSelected => SelectedTabIndex == TabFolders;

        /// <summary>
        /// A home, movie or TV panel is alive once its tab has loaded successfully with content,
        /// whatever tab is selected. A hidden panel can therefore stay alive at opacity 0. The
        /// movie-list and folder panels also require their own tab to be selected.
        /// </summary>
        public bool IsHomePanelAlive => IsPanelAlive(TabHome);
        public bool IsMoviesPanelAlive => IsPanelAlive(TabMovies);
        public bool IsTvShowsPanelAlive => IsPanelAlive(TabTvShows);
        public bool IsMovieListsPanelAlive => IsMovieListsPanelVisible();
        public bool IsFoldersPanelAlive => IsFoldersPanelVisible();
        /// <summary>
        /// The folder chrome shows after a successful folder load and hides during an Initial load;
        /// a refresh or load-more keeps it. NavigateToFolder sets IsLoaded to false, so it also
        /// hides while each newly entered folder loads.
        /// </summary>
        public bool IsFoldersChromeVisible => SelectedTabIndex == TabFolders && _folderState.IsLoaded && !_folderState.IsLoading;
        public bool IsFolderListView => _folderState.ViewMode == TheaterFolderViewMode.List;
        public bool IsFolderTitleThumbView => _folderState.ViewMode == TheaterFolderViewMode.TitleThumb;
        public bool IsFolderPureThumbView => _folderState.ViewMode == TheaterFolderViewMode.PureThumb;
        public bool IsFolderWaterfallView => _folderState.ViewMode == TheaterFolderViewMode.Waterfall;
        /// <summary>
        /// Each flag pairs one view mode with folder panel visibility, so at most one folder layout
        /// shows at a time, and none while the panel is hidden.
        /// </summary>
        public bool ShowFolderPureThumbContent => IsFolderPureThumbView && IsFoldersPanelAlive;
        public bool ShowFolderWaterfallContent => IsFolderWaterfallView && IsFoldersPanelAlive;
        public bool ShowFolderListContent => IsFolderListView && IsFoldersPanelAlive;
        public bool ShowFolderTitleThumbContent => IsFolderTitleThumbView && IsFoldersPanelAlive;

        /// <summary>
        /// Opacity is 1 only for the selected tab's panel when it is alive and not in an Initial
        /// load. During a Refresh it stays 1, so the old content remains visible while new data is
        /// fetched.
        /// </summary>
        public double HomePanelOpacity => GetPanelOpacity(TabHome);
        public double MoviesPanelOpacity => GetPanelOpacity(TabMovies);
        public double TvShowsPanelOpacity => GetPanelOpacity(TabTvShows);
        public double MovieListsPanelOpacity => GetMovieListsPanelOpacity();
        public double FoldersPanelOpacity => GetFoldersPanelOpacity();

        /// <summary>
        /// True exactly when the matching opacity is above zero: the panel belongs to the selected
        /// tab, has content and is not in an Initial load.
        /// </summary>
        public bool IsHomePanelInteractive => HomePanelOpacity > 0;
        public bool IsMoviesPanelInteractive => MoviesPanelOpacity > 0;
        public bool IsTvShowsPanelInteractive => TvShowsPanelOpacity > 0;
        public bool IsMovieListsPanelInteractive => MovieListsPanelOpacity > 0;
        public bool IsFoldersPanelInteractive => FoldersPanelOpacity > 0;

        /// <summary>
        /// True during Initial or Refresh loads of the selected tab. Silent loads and load-more set
        /// neither flag, so they never show it. The movie-list and folder tabs read their own state
        /// objects because CurrentTabState covers only the array.
        /// </summary>
        public bool ShowTabLoading => SelectedTabIndex switch
        {
            TabMovieLists => _movieListState.IsLoading || _movieListState.IsRefreshing,
            TabFolders => _folderState.IsLoading || _folderState.IsRefreshing,
            _ => CurrentTabState.IsLoading || CurrentTabState.IsRefreshing
        };
        /// <summary>
        /// Initial-only counterpart of ShowTabLoading, so the view can tell a first load from a
        /// refresh.
        /// </summary>
        public bool IsTabInitialLoading => SelectedTabIndex switch
        {
            TabMovieLists => _movieListState.IsLoading,
            TabFolders => _folderState.IsLoading,
            _ => CurrentTabState.IsLoading
        };
        /// <summary>
        /// On home, movie and TV the empty hint waits until no load or refresh is running. On the
        /// movie-list tab the clause ends with !ShowRecommendBanner, which is always false, so the
        /// empty state never shows there. The folder tab shows it once a successful load found
        /// nothing.
        /// </summary>
        public bool ShowTabEmpty => SelectedTabIndex switch
        {
            TabMovieLists => !_movieListState.IsLoading && _movieListState.IsLoaded && _movieListState.IsEmpty && !ShowRecommendBanner,
            TabFolders => !_folderState.IsLoading && _folderState.IsLoaded && _folderState.IsEmpty,
            _ => !ShowTabLoading && CurrentTabState.IsLoaded && CurrentTabState.IsEmpty
        };
        /// <summary>
        /// Hint and error text come from whichever state object backs the selected tab. Loaders set
        /// EmptyHint on success and on Initial failure, and clear ErrorMessage on success.
        /// </summary>
        public string EmptyHint => SelectedTabIndex switch
        {
            TabMovieLists => _movieListState.EmptyHint,
            TabFolders => _folderState.EmptyHint,
            _ => CurrentTabState.EmptyHint
        };
        public string ErrorMessage => SelectedTabIndex switch
        {
            TabMovieLists => _movieListState.ErrorMessage,
            TabFolders => _folderState.ErrorMessage,
            _ => CurrentTabState.ErrorMessage
        };

        /// <summary>
        /// Indexes the array by SelectedTabIndex. It is only read in the default branches above,
        /// where the selected tab is home, movies or TV.
        /// </summary>
        private TheaterTabState CurrentTabState => _tabStates[SelectedTabIndex];

        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand FilterCommand { get; }
        public DelegateCommand<object> GridScrollChangedCommand { get; }
        public DelegateCommand<object> TabSelectCommand { get; }
        public DelegateCommand<object> SectionMoreCommand { get; }
        public DelegateCommand<object> ItemClickCommand { get; }
        public DelegateCommand<object> ItemDetailCommand { get; }
        public DelegateCommand<object> FolderItemClickCommand { get; }
        public DelegateCommand<object> FolderMoreCommand { get; }
        public DelegateCommand ShowIgnoredFilesCommand { get; }
        public DelegateCommand<object> FolderBreadcrumbCommand { get; }
        public DelegateCommand FolderViewModeToggleCommand { get; }
        public DelegateCommand<object> MovieListSectionMoreCommand { get; }
        public DelegateCommand NavigateToRecommendCommand { get; }
        public DelegateCommand CreateMovieListCommand { get; }
        public DelegateCommand<object> MovieListItemClickCommand { get; }

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Each navigation raises the epoch before yielding. If another OnNavigatedTo runs
            // meanwhile, this call resumes with an older value and returns. For example, two quick
            // navigations keep 5 and 6; the first resumes, sees 6 and exits.
            _isTheaterActive = true;
            int navEpoch = ++_theaterNavEpoch;

            // 把 OnNavigatedTo 的后续工作推迟到主界面入场动画结束之后执行：
            // 用户从媒体库切换到影视主页时右侧面板会有第一段切换动画，如果此时立刻
            // 在 UI 线程加载 10+ 个 HomeSection（每个 section 带封面、标签、进度条等），
            // 低配机器会出现明显卡顿。把重活挪到 UI IDLE 之后，动画先完成的体验不受影响，
            // 缓存数据（_tabStates 已加载过的情况）也依旧瞬时显示。
            await UIHelper.YieldBackgroundAsync();

            // Also stops if OnNavigatedFrom ran during the yield, so no load starts for a page
            // that is no longer shown.
            if (!_isTheaterActive || navEpoch != _theaterNavEpoch)
            {
                return;
            }

            // The optional "SelectedTab" parameter is applied without the setter, so it is set
            // even when equal to the current tab. The load check below then runs for whichever tab
            // ends up selected.
            if (navigationContext.Parameters.ContainsKey("SelectedTab"))
            {
                InitializeSelectedTab(navigationContext.Parameters.GetValue<int>("SelectedTab"));
                RaiseTabSelectionPropertiesChanged();
            }

            // Each tab kind keeps its loaded flag in a different place, hence the three branches.
            // A tab already loaded is shown from cache with no request.
            int selectedTabIndex = SelectedTabIndex;
            if (selectedTabIndex == TabFolders)
            {
                if (!_folderState.IsLoaded)
                {
                    _ = LoadCurrentTabAsync();
                }
            }
            else if (selectedTabIndex == TabMovieLists)
            {
                if (!_movieListState.IsLoaded)
                {
                    _ = LoadCurrentTabAsync();
                }
            }
            else if (!_tabStates[selectedTabIndex].IsLoaded)
            {
                _ = LoadCurrentTabAsync();
            }

            // The side metadata region is pointed at the file-info metadata view with the theater
            // icon, and the main window is told to show that panel. The detail navigations below
            // send HideMetadataPanel before leaving.
            _regionManager.RequestNavigate(
                PrismManager.FileInfoMetadataViewRegionName,
                PrismManager.FileInfoMetadataView,
                new NavigationParameters
                {
                    { "ModuleDetailIcon", "/Resources/Images/SidebarDetail/DetailTheater.png" }
                });

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object> { { "ShowMetadataPanel", null! } }));
        }

        /// <summary>
        /// Returning true makes Prism reuse this instance for every navigation to the view, which
        /// keeps the cached states and filters.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Only marks the page inactive. Loads already running continue and still update state, and
        /// all cached data is kept for the next visit.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _isTheaterActive = false;
        }

        /// <summary>
        /// Alive means the last successful load produced content. An Initial failure resets
        /// IsLoaded, so the panel disappears; a failed refresh keeps it.
        /// </summary>
        private bool IsPanelAlive(int tabIndex)
        {
            TheaterTabState state = _tabStates[tabIndex];
            return state.IsLoaded && !state.IsEmpty;
        }

        /// <summary>
        /// Example: movies selected, loaded with 50 items and refreshing gives 1, so the old grid
        /// stays visible, while home at the same moment gives 0 because it is not selected.
        /// </summary>
        private double GetPanelOpacity(int tabIndex)
        {
            if (SelectedTabIndex != tabIndex || !IsPanelAlive(tabIndex))
            {
                return 0;
            }

            return _tabStates[tabIndex].IsLoading ? 0 : 1;
        }

        private bool IsTabLoaded(int tabIndex)
        {
            return tabIndex switch
            {
                TabMovieLists => _movieListState.IsLoaded,
                TabFolders => _folderState.IsLoaded,
                _ => _tabStates[tabIndex].IsLoaded
            };
        }

        /// <summary>
        /// Loads the selected tab. The tab index is read once, so the loader it picks stays fixed
        /// even if the tab changes during the await. For every tab kind: a busy tab returns; a
        /// loaded tab returns unless forceRefresh; a tab not yet loaded always runs as Initial. A
        /// Refresh on a tab whose first load failed thus shows the initial loading state and clears
        /// content again if it fails.
        /// </summary>
        private async Task LoadCurrentTabAsync(
            bool forceRefresh = false,
            TheaterTabLoadMode loadMode = TheaterTabLoadMode.Initial)
        {
            int selectedTabIndex = SelectedTabIndex;
            switch (selectedTabIndex)
            {
                case TabHome:
                case TabMovies:
                case TabTvShows:
                {
                    TheaterTabState state = _tabStates[selectedTabIndex];
                    if (state.IsLoading || state.IsRefreshing)
                    {
                        return;
                    }

                    if (state.IsLoaded && !forceRefresh)
                    {
                        return;
                    }

                    if (!state.IsLoaded)
                    {
                        loadMode = TheaterTabLoadMode.Initial;
                    }

                    switch (selectedTabIndex)
                    {
                        case TabHome:
                            await LoadHomeSectionsAsync(selectedTabIndex, state, true, loadMode);
                            break;
                        case TabMovies:
                            // -8 and -9 are the fid values passed for the unfiltered movie and TV
                            // listings; OnGridScrollChanged passes the same values for load-more.
                            await LoadMediaGridAsync(selectedTabIndex, state, -8, true, loadMode);
                            break;
                        case TabTvShows:
                            await LoadMediaGridAsync(selectedTabIndex, state, -9, true, loadMode);
                            break;
                    }

                    break;
                }
                case TabMovieLists:
                    if (_movieListState.IsLoading || _movieListState.IsRefreshing)
                    {
                        return;
                    }

                    if (_movieListState.IsLoaded && !forceRefresh)
                    {
                        return;
                    }

                    if (!_movieListState.IsLoaded)
                    {
                        loadMode = TheaterTabLoadMode.Initial;
                    }

                    await LoadMovieListsAsync(true, loadMode);
                    break;
                case TabFolders:
                    if (_folderState.IsLoading || _folderState.IsRefreshing)
                    {
                        return;
                    }

                    if (_folderState.IsLoaded && !forceRefresh)
                    {
                        return;
                    }

                    if (!_folderState.IsLoaded)
                    {
                        loadMode = TheaterTabLoadMode.Initial;
                    }

                    await LoadFoldersAsync(true, loadMode);
                    break;
            }
        }

        /// <summary>
        /// Reloads the current folder from its first page, keeping the current folder and
        /// breadcrumbs.
        /// </summary>
        private async Task LoadFoldersAsync(bool notifyUi, TheaterTabLoadMode loadMode = TheaterTabLoadMode.Initial)
        {
            await LoadFolderContentsAsync(_folderState.CurrentFolderId, true, notifyUi, loadMode);
        }

        /// <summary>
        /// Loads one page of a folder. With resetPage it fetches page 1 and replaces the items;
        /// without it, it appends the page after CurrentPage and sets IsLoadingMore, which the
        /// finally block clears. The flags for the given mode are set before the request and
        /// cleared in finally.
        /// </summary>
        private async Task LoadFolderContentsAsync(int folderId, bool resetPage, bool notifyUi, TheaterTabLoadMode loadMode = TheaterTabLoadMode.Initial)
        {
            if (resetPage)
            {
                _folderState.CurrentPage = 1;
            }
            else
            {
                _folderState.IsLoadingMore = true;
            }

            // Load-more asks for the page after the last one loaded; CurrentPage moves only on success.
            int page = resetPage ? 1 : _folderState.CurrentPage + 1;
            // In Silent mode, used for load-more, no flag is set, but folder properties are still
            // raised when notifyUi is true.
            BeginFolderLoad(loadMode, notifyUi);
            try
            {
                string response = await FbInterface.Movie_dir_listAsync("video", folderId, page, GridPageLimit);
                // On a failed parse the server message is used if present, else the generic
                // failure text. Content is cleared only for an Initial load that reset the page or
                // found nothing loaded; a refresh or load-more failure keeps the items with the
                // error set.
                if (!TheaterFolderListParser.TryParseResponse(response, out CodeMsgModel error, out List<FileInfoModel> files))
                {
                    _folderState.ErrorMessage = string.IsNullOrWhiteSpace(error.msg) ? Lang.TheaterLoadFailed : error.msg;
                    if (loadMode == TheaterTabLoadMode.Initial)
                    {
                        if (resetPage || !_folderState.IsLoaded)
                        {
                            _folderState.ReplaceItems(Array.Empty<TheaterFolderDisplayModel>());
                            _folderState.IsEmpty = true;
                            _folderState.EmptyHint = Lang.TheaterNoFolders;
                            _folderState.IsLoaded = false;
                        }
                    }

                    if (notifyUi)
                    {
                        RaiseFolderPropertiesChanged();
                    }
                    // This return still runs the finally block, so flags are cleared and folder
                    // properties are raised a second time.
                    return;
                }

                _folderState.CurrentPage = page;
                // A short page is the last one, as in the media grids.
                _folderState.IsLastPage = files.Count < GridPageLimit;
                if (resetPage)
                {
                    // A reset replaces the whole list. Load-more adds to the existing collection:
                    // a second page of 50 items grows the list from 50 to 100.
                    _folderState.ReplaceItems(files.Select(file => new TheaterFolderDisplayModel(file)));
                }
                else
                {
                    foreach (FileInfoModel file in files)
                    {
                        _folderState.Items.Add(new TheaterFolderDisplayModel(file));
                    }
                }

                // IsEmpty counts the whole list, so an empty later page leaves it false while
                // still setting IsLastPage.
                _folderState.IsEmpty = _folderState.Items.Count == 0;
                _folderState.EmptyHint = Lang.TheaterNoFolders;
                _folderState.ErrorMessage = null;
                _folderState.IsLoaded = true;
            }
            catch (Exception ex)
            {
                // Exceptions follow the same clearing rule as a failed parse but show the
                // exception text. Folder properties are raised by EndFolderLoad in the finally
                // block.
                _folderState.ErrorMessage = ex.Message;
                if (loadMode == TheaterTabLoadMode.Initial)
                {
                    if (resetPage || !_folderState.IsLoaded)
                    {
                        _folderState.ReplaceItems(Array.Empty<TheaterFolderDisplayModel>());
                        _folderState.IsEmpty = true;
                        _folderState.EmptyHint = Lang.TheaterNoFolders;
                        _folderState.IsLoaded = false;
                    }
                }

                return;
            }
            finally
            {
                _folderState.IsLoadingMore = false;
                EndFolderLoad(loadMode, notifyUi);
            }
        }

        /// <summary>
        /// Entering a folder pushes it on FolderStack, which drives breadcrumbs and breadcrumb
        /// navigation. A folder with fid_org above 0 becomes SubscribeFile, the context later
        /// passed to playback and ignore requests; entering an ordinary folder keeps the context
        /// already set. Folders are addressed by fid_original.
        /// </summary>
        private void NavigateToFolder(FileInfoModel folder)
        {
            if (folder.fid_org > 0)
            {
                _folderState.SubscribeFile = folder;
            }
            _folderState.FolderStack.Push(folder);
            _folderState.CurrentFolderId = folder.fid_original;
            RebuildFolderBreadcrumbs();
            // Marking the folder state unloaded hides the panel and chrome until the new listing
            // arrives, and lets a failed first page clear the previous folder's items.
            _folderState.IsLoaded = false;
            _ = LoadFolderContentsAsync(_folderState.CurrentFolderId, true, true);
        }

        /// <summary>
        /// The root is folder id 0, with an empty stack and no subscription context.
        /// </summary>
        private void NavigateToRootFolder()
        {
            _folderState.FolderStack.Clear();
            _folderState.SubscribeFile = null;
            _folderState.CurrentFolderId = 0;
            RebuildFolderBreadcrumbs();
            _folderState.IsLoaded = false;
            _ = LoadFolderContentsAsync(0, true, true);
        }

        /// <summary>
        /// Pops the stack down to the clicked folder. Popping a subscribed folder clears
        /// SubscribeFile. Example, top first: C, B (subscribed), A. Clicking A pops C, pops B and
        /// clears the context, then finds A on top and loads it with no context. If the id is never
        /// found the stack empties and the root loads.
        /// </summary>
        private void NavigateToBreadcrumb(TheaterFolderBreadcrumbItem breadcrumb)
        {
            if (breadcrumb.IsRoot || breadcrumb.FolderId == 0)
            {
                NavigateToRootFolder();
                return;
            }

            while (_folderState.FolderStack.Count > 0)
            {
                FileInfoModel top = _folderState.FolderStack.Peek();
                if (top.fid_original == breadcrumb.FolderId)
                {
                    // A subscribed folder on top becomes the context; for an ordinary one the
                    // context set further up the path stays.
                    _folderState.SubscribeFile = top.fid_org > 0 ? top : _folderState.SubscribeFile;
                    _folderState.CurrentFolderId = top.fid_original;
                    RebuildFolderBreadcrumbs();
                    _folderState.IsLoaded = false;
                    _ = LoadFolderContentsAsync(_folderState.CurrentFolderId, true, true);
                    return;
                }
                if (_folderState.FolderStack.Pop().fid_org > 0)
                {
                    _folderState.SubscribeFile = null;
                }
            }

            NavigateToRootFolder();
        }

        /// <summary>
        /// The root entry always comes first, with id 0 and IsRoot set. Stack.Reverse enumerates
        /// from bottom to top, so the trail reads root, outermost folder, then down to the current
        /// folder. A missing name shows as empty text.
        /// </summary>
        private void RebuildFolderBreadcrumbs()
        {
            _folderState.Breadcrumbs.Clear();
            _folderState.Breadcrumbs.Add(new TheaterFolderBreadcrumbItem(0, "FEB:", true));
            foreach (FileInfoModel folder in _folderState.FolderStack.Reverse())
            {
                _folderState.Breadcrumbs.Add(new TheaterFolderBreadcrumbItem(folder.fid_original, folder.file_name ?? string.Empty, false));
            }
        }

        /// <summary>
        /// Checks run in order: directory, then video, then bound imdb entry; any other file does
        /// nothing. A video with a bound imdb entry therefore plays instead of opening details.
        /// Playback gets SubscribeFile as its folder context, and the play task is not awaited.
        /// </summary>
        private void HandleFolderItemClick(TheaterFolderDisplayModel item)
        {
            if (item.IsDirectory)
            {
                NavigateToFolder(item.File);
                return;
            }

            if (item.File.Extension == FileExtension.Video)
            {
                TheaterPlaybackHelper.PlayFolderFileAsync(item.File, _folderState.SubscribeFile, _dialog, _container, _regionManager, _eventAggregator);
                return;
            }

            if (item.File.bind_imdb_info is { } bindImdb && !string.IsNullOrWhiteSpace(bindImdb.imdb_id))
            {
                NavigateToBoundMediaDetail(item.File.bind_imdb_info);
                return;
            }
        }

        /// <summary>
        /// Turns the bound imdb record into a TheaterMediaModel, with null strings as empty and a
        /// missing rating as "0", then opens the movie or TV detail view according to IsMovie. The
        /// main window hides its metadata panel first. Once navigation completes, the callback
        /// hands the region's navigation journal to the main window; the list and detail
        /// navigations below use the same handshake.
        /// </summary>
        private void NavigateToBoundMediaDetail(ImdbInfoModel imdbInfo)
        {
            if (string.IsNullOrWhiteSpace(imdbInfo.imdb_id))
            {
                return;
            }

            TheaterMediaModel media = new()
            {
                imdb_id = imdbInfo.imdb_id,
                type = imdbInfo.type,
                title = imdbInfo.title ?? string.Empty,
                poster = imdbInfo.poster ?? string.Empty,
                year = imdbInfo.year,
                rating = imdbInfo.rating ?? "0",
                desc = imdbInfo.description ?? string.Empty,
                runtime = imdbInfo.runtime,
                cats = imdbInfo.cats ?? string.Empty,
                parent_imdb_id = imdbInfo.parent_imdb_id ?? string.Empty
            };

            string viewName = media.IsMovie ? PrismManager.TheaterMovieDetailView : PrismManager.TheaterTvDetailView;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object> { { "HideMetadataPanel", null! } }));
            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                viewName,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                },
                new NavigationParameters { { "Media", media } });
        }

        /// <summary>
        /// Chooses the owner uid and subscribed folder id for the ignore request. The current
        /// subscription context wins, then the item itself if it is subscribed; otherwise both stay
        /// 0. from_uid is used when nonzero, else uid. For example, inside a subscribed folder
        /// whose from_uid is 0 and uid is 42, the request carries 42 and that folder's
        /// fid_original.
        /// </summary>
        private async Task IgnoreFolderItemAsync(TheaterFolderDisplayModel item)
        {
            FileInfoModel file = item.File;
            int uid = 0;
            int subscribeFolderId = 0;
            if (_folderState.SubscribeFile is not null)
            {
                uid = _folderState.SubscribeFile.from_uid != 0 ? _folderState.SubscribeFile.from_uid : _folderState.SubscribeFile.uid;
                subscribeFolderId = _folderState.SubscribeFile.fid_original;
            }
            else if (file.fid_org > 0)
            {
                uid = file.from_uid != 0 ? file.from_uid : file.uid;
                subscribeFolderId = file.fid_original;
            }

            try
            {
                string response = await FbInterface.Ignore_list_addAsync("video", file.fid, uid, subscribeFolderId);
                // A reply that does not deserialize becomes code -1 with the raw response as its
                // message. Only code 1 counts as success; anything else is shown in the tooltip.
                CodeMsgModel result = JsonOperation.DeserializeObject<CodeMsgModel>(response) ?? new CodeMsgModel { code = -1, msg = response ?? string.Empty };
                if (result.code != 1)
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", result }
                    });
                    return;
                }

                // On success the item is removed locally instead of reloading the folder, so the
                // page counter and last-page flag are left unchanged.
                _folderState.Items.Remove(item);
                _folderState.IsEmpty = _folderState.Items.Count == 0;
                RaiseFolderPropertiesChanged();
            }
            catch (Exception ex)
            {
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg", new CodeMsgModel { code = -1, msg = ex.Message } }
                });
            }
        }

        /// <summary>
        /// Acts only on an OK result that carries both an action and a file. "OpenFolder" opens the
        /// folder on the folder tab with its parent chain, "OpenFile" opens the file, and any other
        /// action is ignored.
        /// </summary>
        private void ShowIgnoredFilesDialog()
        {
            _dialog.ShowDialog(PrismManager.TheaterIgnoredFilesView, null, result =>
            {
                if (result.Result != ButtonResult.OK)
                {
                    return;
                }
                string action = result.Parameters.GetValue<string>("TheaterIgnoredAction");
                FileInfoModel file = result.Parameters.GetValue<FileInfoModel>("TheaterIgnoredFile");
                if (file is null || string.IsNullOrWhiteSpace(action))
                {
                    return;
                }

                if (action == "OpenFolder")
                {
                    _ = NavigateToIgnoredFolderAsync(file);
                }
                else if (action == "OpenFile")
                {
                    OpenIgnoredSingleFile(file);
                }
            });
        }

        /// <summary>
        /// The setter raises the tab notifications but, unlike TabSelectCommand, does not call
        /// LoadCurrentTabAsync; the folder load comes from NavigateToFolder at the end of the path
        /// walk.
        /// </summary>
        private async Task NavigateToIgnoredFolderAsync(FileInfoModel folder)
        {
            // 先切换到文件夹 tab，再按父链构建面包屑并进入目标文件夹。
            SelectedTabIndex = TabFolders;
            await NavigateToFolderByPathAsync(folder);
        }

        /// <summary>
        /// Asks the server for the target's parent chain and rebuilds FolderStack so the
        /// breadcrumbs show the full path. Example: list [T, P, G] with T at index 0 pushes G, then
        /// P; NavigateToFolder then pushes T, giving root, G, P, T. Only is_dir 1 entries are
        /// pushed, and the last subscribed one pushed becomes SubscribeFile. On an empty chain, a
        /// missing target or an exception, T is pushed onto the existing stack.
        /// </summary>
        private async Task NavigateToFolderByPathAsync(FileInfoModel targetFolder)
        {
            try
            {
                var list = IFHandle.Analyze<List<FileInfoModel>>(
                    await FbInterface.File_parent_listAsync((object)targetFolder.fid),
                    out var error,
                    "list");

                if (list is null || list.Count == 0)
                {
                    NavigateToFolder(targetFolder);
                    return;
                }

                int targetIndex = list.FindIndex(x => x.fid_original == targetFolder.fid_original);
                if (targetIndex < 0)
                {
                    NavigateToFolder(targetFolder);
                    return;
                }

                // 构建面包屑栈：从链尾逐级压入目标的各级父目录，目标本身由 NavigateToFolder 压栈
                _folderState.FolderStack.Clear();
                _folderState.SubscribeFile = null;
                for (int i = list.Count - 1; i > targetIndex; i--)
                {
                    FileInfoModel parent = list[i];
                    if (parent.is_dir == 1)
                    {
                        if (parent.fid_org > 0)
                        {
                            _folderState.SubscribeFile = parent;
                        }
                        _folderState.FolderStack.Push(parent);
                    }
                }

                NavigateToFolder(targetFolder);
            }
            catch
            {
                // 父链接口异常时仅进入目标文件夹
                NavigateToFolder(targetFolder);
            }
        }

        /// <summary>
        /// Without a bound imdb id the file opens in the file-info content view. It is passed under
        /// "Unknown" with ForceFileDetailsView set, using the same hide-panel and journal handshake
        /// as the detail pages.
        /// </summary>
        private void OpenIgnoredSingleFile(FileInfoModel file)
        {
            // 已绑定 imdb 时进入影片详情，否则进入文件详情页
            if (file.bind_imdb_info is { } bind && !string.IsNullOrWhiteSpace(bind.imdb_id))
            {
                NavigateToBoundMediaDetail(bind);
                return;
            }
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object> { { "HideMetadataPanel", null! } }));
            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.FileInfoContentView,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                },
                new NavigationParameters { { "Unknown", file }, { "ForceFileDetailsView", true } });
        }

        /// <summary>
        /// Stored as an integer string under "TheaterFolderViewMode". A missing, non-numeric or
        /// undefined value falls back to TitleThumb.
        /// </summary>
        private void LoadFolderViewModePreference()
        {
            if (int.TryParse(UserInfoDatabase.GetItem("TheaterFolderViewMode"), out int modeValue)
                && Enum.IsDefined(typeof(TheaterFolderViewMode), modeValue))
            {
                _folderState.ViewMode = (TheaterFolderViewMode)modeValue;
            }
            else
            {
                _folderState.ViewMode = TheaterFolderViewMode.TitleThumb;
            }
            RebuildFolderBreadcrumbs();
        }

        /// <summary>
        /// Saved on every toggle, as the enum's integer value, so LoadFolderViewModePreference can
        /// parse it back.
        /// </summary>
        private void SaveFolderViewModePreference()
        {
            UserInfoDatabase.SetItem("TheaterFolderViewMode", ((int)_folderState.ViewMode).ToString());
        }

        /// <summary>
        /// Unlike the home, movie and TV panels, the folder panel counts as visible only while its
        /// tab is selected. The opacity below also drops to 0 during an Initial load, so a refresh
        /// or load-more keeps the list on screen.
        /// </summary>
        private bool IsFoldersPanelVisible()
        {
            return SelectedTabIndex == TabFolders && _folderState.IsLoaded && !_folderState.IsEmpty;
        }

        private double GetFoldersPanelOpacity()
        {
            if (SelectedTabIndex != TabFolders || !IsFoldersPanelVisible())
            {
                return 0;
            }

            return _folderState.IsLoading ? 0 : 1;
        }

        /// <summary>
        /// All folder-derived properties are computed on read and have no notifications of their
        /// own, so any change to _folderState must end with this call. It also raises the shared
        /// loading, empty, hint and error properties, which read the folder state while that tab is
        /// selected.
        /// </summary>
        private void RaiseFolderPropertiesChanged()
        {
            RaisePropertyChanged(nameof(FolderItems));
            RaisePropertyChanged(nameof(FolderBreadcrumbs));
            RaisePropertyChanged(nameof(IsFoldersPanelAlive));
            RaisePropertyChanged(nameof(IsFoldersChromeVisible));
            RaisePropertyChanged(nameof(FoldersPanelOpacity));
            RaisePropertyChanged(nameof(IsFoldersPanelInteractive));
            RaisePropertyChanged(nameof(IsFolderListView));
            RaisePropertyChanged(nameof(IsFolderTitleThumbView));
            RaisePropertyChanged(nameof(IsFolderPureThumbView));
            RaisePropertyChanged(nameof(IsFolderWaterfallView));
            RaisePropertyChanged(nameof(ShowFolderPureThumbContent));
            RaisePropertyChanged(nameof(ShowFolderWaterfallContent));
            RaisePropertyChanged(nameof(ShowFolderListContent));
            RaisePropertyChanged(nameof(ShowFolderTitleThumbContent));
            RaisePropertyChanged(nameof(ShowTabLoading));
            RaisePropertyChanged(nameof(IsTabInitialLoading));
            RaisePropertyChanged(nameof(ShowTabEmpty));
            RaisePropertyChanged(nameof(EmptyHint));
            RaisePropertyChanged(nameof(ErrorMessage));
        }

        /// <summary>
        /// Requests the home sections. If this is still the newest home load, it replaces the
        /// section list and merges in the offline section. IsEmpty follows the server's section
        /// count, not state.Sections after the offline merge. Failures go through ApplyLoadFailure,
        /// which clears content only in Initial mode.
        /// </summary>
        private async Task LoadHomeSectionsAsync(int tabIndex, TheaterTabState state, bool notifyUi, TheaterTabLoadMode loadMode = TheaterTabLoadMode.Initial)
        {
            int sequence = Interlocked.Increment(ref _homeLoadSequence);
            BeginTabLoad(state, tabIndex, notifyUi, loadMode);
            try
            {
                string response = await FbInterface.Movie_homeAsync("all", 1, 15);
                // The staleness check comes before parsing, so a superseded reply never touches
                // state. Its finally block still runs under the rule described there.
                if (sequence != _homeLoadSequence)
                {
                    return;
                }

                if (!TheaterSectionParser.TryParseResponse(response, out CodeMsgModel error, out List<TheaterSectionModel> sections))
                {
                    ApplyLoadFailure(state, tabIndex, string.IsNullOrWhiteSpace(error.msg) ? Lang.TheaterLoadFailed : error.msg, loadMode, notifyUi);
                    return;
                }

                state.Sections.Clear();
                foreach (TheaterSectionModel section in sections)
                {
                    state.Sections.Add(section);
                }

                // 若本机下载服务有数据，覆盖/插入「离线播放」板块
                TheaterOfflineService.SetupOfflineSection(state.Sections);
                state.IsEmpty = sections.Count == 0;
                state.EmptyHint = Lang.TheaterNoContent;
                state.ErrorMessage = null;
                state.IsLoaded = true;
            }
            catch (Exception ex)
            {
                // Same staleness check for exceptions, so an older failure cannot overwrite the
                // sections or message of a newer load.
                if (sequence != _homeLoadSequence)
                {
                    return;
                }
                ApplyLoadFailure(state, tabIndex, ex.Message, loadMode, notifyUi);
                return;
            }
            finally
            {
                // The newest home load clears the loading or refreshing flags. A superseded
                // initial load or refresh clears its own flag too: while one is up, only a silent
                // reload can replace it, and that reload never clears a flag.
                if (sequence == _homeLoadSequence || loadMode != TheaterTabLoadMode.Silent)
                {
                    EndTabLoad(state, tabIndex, notifyUi, loadMode);
                }
            }

        }

        /// <summary>
        /// Loads one page of the movie or TV grid. A full load starts at page 1, resets paging and
        /// sets flags by load mode. Load-more asks for IndexPage+1 and only runs when
        /// CanLoadMoreGrid allows it. With a non-default filter the search endpoint is used, with 1
        /// for the movie tab and 2 for TV; otherwise the listing endpoint with fid.
        /// </summary>
        private async Task LoadMediaGridAsync(int tabIndex, TheaterTabState state, int fid, bool notifyUi, TheaterTabLoadMode loadMode = TheaterTabLoadMode.Initial, bool loadMore = false)
        {
            if (loadMore)
            {
                if (!CanLoadMoreGrid(tabIndex) || !state.GridLoading.CanUpdateData)
                {
                    return;
                }

                // Load-more never touches IsLoading or IsRefreshing. It only sets
                // GridLoading.IsLoadingMore and raises the two paging properties, so the grid
                // stays fully visible.
                state.GridLoading.IsLoadingMore = true;
                if (notifyUi)
                {
                    RaiseGridPagingPropertiesChanged();
                }
            }
            else
            {
                BeginTabLoad(state, tabIndex, notifyUi, loadMode);
                state.GridLoading.IndexPage = 0;
                state.GridLoading.IsLastPage = false;
                state.GridLoading.IsLoadingMore = false;
            }

            // The counter is raised for load-more as well, so a new full load makes a pending page
            // reply stale, and the other way round.
            int sequence = tabIndex == TabMovies ? Interlocked.Increment(ref _moviesGridLoadSequence) : Interlocked.Increment(ref _tvGridLoadSequence);
            try
            {
                TheaterSelectedFilterModel filter = GetFilterForTab(tabIndex);
                bool hasActiveFilter = !TheaterSelectedFilterModel.IsDefault(filter);
                int page = loadMore ? state.GridLoading.IndexPage + 1 : 1;
                string response = hasActiveFilter
                    ? await FbInterface.Movie_searchAsync(
                        string.Empty,
                        tabIndex == TabMovies ? 1 : 2,
                        page,
                        GridPageLimit,
                        TheaterMediaFilterCatalog.ResolveYearApiValue(filter.Year) ?? string.Empty,
                        filter.Country?.country ?? string.Empty,
                        TheaterMediaFilterCatalog.BuildGenre(filter),
                        TheaterMediaFilterCatalog.BuildContentRating(filter, tabIndex == TabMovies),
                        TheaterMediaFilterCatalog.BuildSort(filter))
                    : await FbInterface.Home_dir_file_list_v2Async(fid, page, GridPageLimit);
                // A stale reply returns before touching items, and the finally block still clears
                // the flags this call set.
                if (tabIndex == TabMovies ? sequence != _moviesGridLoadSequence : sequence != _tvGridLoadSequence)
                {
                    return;
                }

                if (!TheaterSectionParser.TryParseSectionMediaListResponse(
                        response,
                        TheaterSectionType.General,
                        tabIndex == TabTvShows,
                        out CodeMsgModel error,
                        out List<TheaterDisplayItemModel> items))
                {
                    // A failed load-more page leaves the items and message unchanged and does not
                    // advance IndexPage, so the next scroll asks for the same page again.
                    if (!loadMore)
                    {
                        ApplyLoadFailure(state, tabIndex, string.IsNullOrWhiteSpace(error.msg) ? Lang.TheaterLoadFailed : error.msg, loadMode, notifyUi);
                    }
                    return;
                }

                bool isTvShow = tabIndex == TabTvShows;

                List<TheaterDisplayItemModel> pageItems = items.Select(item => TheaterDisplayItemBuilder.ApplyGridLayout(item, isTvShow)).ToList();
                // Items are cleared only after a successful parse, so a failed Refresh or Silent
                // reload keeps the old grid.
                if (!loadMore)
                {
                    state.GridItems.Clear();
                }

                // Example: page 3 returning 12 items sets IndexPage to 3 and IsLastPage to true,
                // since 12 is under 50; a full page of 50 leaves IsLastPage false.
                state.GridLoading.IndexPage = page;
                if (pageItems.Count == 0 || pageItems.Count < GridPageLimit)
                {
                    state.GridLoading.IsLastPage = true;
                }

                foreach (TheaterDisplayItemModel item in pageItems)
                {
                    state.GridItems.Add(item);
                }

                // IsEmpty counts the whole grid, so an empty later page does not make the tab look
                // empty.
                state.IsEmpty = state.GridItems.Count == 0;
                state.EmptyHint = Lang.TheaterNoContent;
                state.ErrorMessage = null;
                state.IsLoaded = true;
            }
            catch (Exception ex)
            {
                if (!loadMore)
                {
                    ApplyLoadFailure(state, tabIndex, ex.Message, loadMode, notifyUi);
                }

                return;
            }
            finally
            {
                if (loadMore)
                {
                    state.GridLoading.IsLoadingMore = false;
                    if (notifyUi)
                    {
                        RaiseGridPagingPropertiesChanged();
                    }
                }
                else
                {
                    EndTabLoad(state, tabIndex, notifyUi, loadMode);
                }
            }
        }

        /// <summary>
        /// Paging is allowed only on the movie and TV tabs and only with a non-default filter, so
        /// an unfiltered grid shows its first page only.
        /// </summary>
        private bool CanLoadMoreGrid(int tabIndex)
        {
            return (tabIndex == TabMovies || tabIndex == TabTvShows)
                && !TheaterSelectedFilterModel.IsDefault(GetFilterForTab(tabIndex));
        }

        /// <summary>
        /// Expects the view's ScrollChangedEventArgs and ignores anything else.
        /// UIHelper.IsScrollNearBottomOrHasSpace decides when a further page is requested, for
        /// folders and for the two grids.
        /// </summary>
        private void OnGridScrollChanged(object? parameter)
        {
            if (parameter is not ScrollChangedEventArgs e)
            {
                return;
            }

            if (SelectedTabIndex == TabFolders)
            {
                // The folder list pages on scroll until a short page arrives.
                if (_folderState.IsLoaded && !_folderState.IsLastPage && !_folderState.IsLoading
                    && !_folderState.IsLoadingMore && UIHelper.IsScrollNearBottomOrHasSpace(e))
                {
                    // Silent mode with resetPage false fetches CurrentPage+1 and appends it. No
                    // loading flag is set, so the panel stays visible while the page loads.
                    _ = LoadFolderContentsAsync(_folderState.CurrentFolderId, false, true, TheaterTabLoadMode.Silent);
                }

                return;
            }

            if (SelectedTabIndex is not (TabMovies or TabTvShows))
            {
                return;
            }

            TheaterTabState state = _tabStates[SelectedTabIndex];
            if (!CanLoadMoreGrid(SelectedTabIndex) || !state.GridLoading.CanUpdateData || !UIHelper.IsScrollNearBottomOrHasSpace(e))
            {
                return;
            }

            int tabIndex = SelectedTabIndex;
            // Same fid values as LoadCurrentTabAsync, here with Silent mode and loadMore set.
            int fid = tabIndex == TabMovies ? -8 : -9;
            _ = LoadMediaGridAsync(tabIndex, state, fid, true, TheaterTabLoadMode.Silent, true);
        }

        private void RaiseGridPagingPropertiesChanged()
        {
            RaisePropertyChanged(nameof(MoviesGridLoadingMore));
            RaisePropertyChanged(nameof(TvShowsGridLoadingMore));
        }

        /// <summary>
        /// Initial sets IsLoading and Refresh sets IsRefreshing, both clearing any old error;
        /// Silent changes no flag. EndFolderLoad clears the same flag, so each begin has to be
        /// paired with an end in the same mode, or the tab stays stuck in loading.
        /// </summary>
        private void BeginFolderLoad(TheaterTabLoadMode loadMode, bool notifyUi)
        {
            switch (loadMode)
            {
                case TheaterTabLoadMode.Initial:
                    _folderState.IsLoading = true;
                    _folderState.ErrorMessage = null;
                    break;
                case TheaterTabLoadMode.Refresh:
                    _folderState.IsRefreshing = true;
                    _folderState.ErrorMessage = null;
                    break;
            }

            if (notifyUi)
            {
                RaiseFolderPropertiesChanged();
            }
        }

        private void EndFolderLoad(TheaterTabLoadMode loadMode, bool notifyUi)
        {
            switch (loadMode)
            {
                case TheaterTabLoadMode.Initial:
                    _folderState.IsLoading = false;
                    break;
                case TheaterTabLoadMode.Refresh:
                    _folderState.IsRefreshing = false;
                    break;
            }

            if (notifyUi)
            {
                RaiseFolderPropertiesChanged();
            }
        }

        /// <summary>
        /// Builds the movie-list tab from own lists, collected lists and the favorite count. Only
        /// when all three give nothing does the load fail; otherwise a failed list counts as empty.
        /// The own-list section shows up to ten lists plus the favorite entry at the front, so up
        /// to eleven cards, and its Total leaves the favorite entry out. The collection section
        /// shows up to ten.
        /// </summary>
        private async Task LoadMovieListsAsync(bool notifyUi, TheaterTabLoadMode loadMode = TheaterTabLoadMode.Initial)
        {
            switch (loadMode)
            {
                case TheaterTabLoadMode.Initial:
                    _movieListState.IsLoading = true;
                    _movieListState.ErrorMessage = null;
                    break;
                case TheaterTabLoadMode.Refresh:
                    _movieListState.IsRefreshing = true;
                    _movieListState.ErrorMessage = null;
                    break;
            }

            if (notifyUi)
            {
                RaiseMovieListPropertiesChanged();
            }

            try
            {
                // All three requests start before the first await, so they run concurrently;
                // WhenAll waits for all of them before any result is read.
                Task<string> mineTask = FbInterface.Movie_playlist_listAsync(1, 11);
                Task<string> collectTask = FbInterface.Movie_playlist_collect_listAsync(1, 11);
                Task<string> favoriteTask = FbInterface.Movie_movie_collect_listAsync(1, 1);
                await Task.WhenAll(mineTask, collectTask, favoriteTask);

                bool mineOk = TheaterMovieListParser.TryParseListResponse(await mineTask, out CodeMsgModel mineCode, out List<TheaterMovieListModel> mineLists, out int mineTotal);
                bool collectOk = TheaterMovieListParser.TryParseListResponse(await collectTask, out CodeMsgModel collectCode, out List<TheaterMovieListModel> collectLists, out int collectTotal);

                // 收藏入口并入「我的影片单」板块，这里只读取收藏数量与封面。
                TheaterMovieListModel? favoriteEntry = null;
                // Only a positive favorite count produces an entry, so zero favorites adds
                // nothing; exceptions while reading this reply leave favoriteEntry null.
                try
                {
                    string favoriteResponse = await favoriteTask;
                    if (TheaterFavoriteParser.TryParseCollectMeta(favoriteResponse, out _, out int favoriteCount, out string? favoriteCoverUrl)
                        && favoriteCount > 0)
                    {
                        favoriteEntry = TheaterMovieListModel.CreateFavoriteEntry(favoriteCount, favoriteCoverUrl);
                    }
                }
                catch
                {
                    // 忽略收藏计数异常，不影响影片单板块的加载
                }

                // The error text prefers the own-list message, then the collected-list message,
                // then the generic text. In Refresh mode the previous sections stay on screen with
                // the error.
                if (!mineOk && !collectOk && favoriteEntry == null)
                {
                    _movieListState.ErrorMessage = string.IsNullOrWhiteSpace(mineCode.msg)
                        ? (string.IsNullOrWhiteSpace(collectCode.msg) ? Lang.TheaterLoadFailed : collectCode.msg)
                        : mineCode.msg;

                    if (loadMode == TheaterTabLoadMode.Initial)
                    {
                        _movieListState.Sections.Clear();
                        _movieListState.IsEmpty = true;
                        _movieListState.EmptyHint = Lang.TheaterMovieListNoContent;
                        _movieListState.IsLoaded = false;
                    }

                    return;
                }

                if (!mineOk)
                {
                    mineLists = new List<TheaterMovieListModel>();
                    mineTotal = 0;
                }

                if (!collectOk)
                {
                    collectLists = new List<TheaterMovieListModel>();
                    collectTotal = 0;
                }

                // 「我的影片单」板块顶部固定一条收藏入口
                _movieListState.Sections.Clear();
                if (mineLists.Count > 0 || favoriteEntry != null)
                {
                    List<TheaterMovieListModel> mergedItems = mineLists.Take(10).ToList();
                    if (favoriteEntry != null)
                    {
                        mergedItems.Insert(0, favoriteEntry);
                    }
                    // Total falls back to the number of lists received when the server total is 0:
                    // a total of 0 with 4 lists received gives Total 4.
                    TheaterMovieListSectionModel mineSection = new(TheaterMovieListGroupType.Mine, Lang.TheaterMovieListMy)
                    {
                        Total = mineTotal > 0 ? mineTotal : mineLists.Count,
                        Items = new ObservableCollection<TheaterMovieListModel>(mergedItems)
                    };
                    _movieListState.Sections.Add(mineSection);
                }

                if (collectLists.Count > 0)
                {
                    TheaterMovieListSectionModel collectSection = new(TheaterMovieListGroupType.Collection, Lang.TheaterMovieListCollection)
                    {
                        Total = collectTotal > 0 ? collectTotal : collectLists.Count,
                        Items = new ObservableCollection<TheaterMovieListModel>(collectLists.Take(10))
                    };
                    _movieListState.Sections.Add(collectSection);
                }

                // With no sections the tab counts as empty, though ShowTabEmpty still stays false
                // there because the banner is always shown.
                _movieListState.IsEmpty = _movieListState.Sections.Count == 0;
                _movieListState.EmptyHint = Lang.TheaterMovieListNoContent;
                _movieListState.ErrorMessage = null;
                _movieListState.IsLoaded = true;
            }
            catch (Exception ex)
            {
                _movieListState.ErrorMessage = ex.Message;
                if (loadMode == TheaterTabLoadMode.Initial)
                {
                    _movieListState.Sections.Clear();
                    _movieListState.IsEmpty = true;
                    _movieListState.EmptyHint = Lang.TheaterMovieListNoContent;
                    _movieListState.IsLoaded = false;
                }
            }
            finally
            {
                // Flags are cleared by mode as in EndTabLoad, and properties are raised even after
                // a failure or an early return.
                switch (loadMode)
                {
                    case TheaterTabLoadMode.Initial:
                        _movieListState.IsLoading = false;
                        break;
                    case TheaterTabLoadMode.Refresh:
                        _movieListState.IsRefreshing = false;
                        break;
                }

                if (notifyUi)
                {
                    RaiseMovieListPropertiesChanged();
                }
            }
        }

        /// <summary>
        /// Opens the full list view for one group, passing its GroupType, and hands the journal to
        /// the main window after navigation.
        /// </summary>
        private void NavigateToMovieListSection(TheaterMovieListGroupType groupType)
        {
            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListListView,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                },
                new NavigationParameters { { "GroupType", groupType } });
        }

        /// <summary>
        /// The favorite entry is handled first; every other list opens the list detail view with
        /// the list as its parameter.
        /// </summary>
        private void NavigateToMovieListDetail(TheaterMovieListModel list)
        {
            // 合并进「我的影片单」板块的固定收藏项：点击直接跳「我的收藏」视图
            if (list.IsFavoriteEntry)
            {
                NavigateToFavoriteList();
                return;
            }

            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListDetailView,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                },
                new NavigationParameters { { "MovieList", list } });
        }

        /// <summary>
        /// ShowRecommendBanner is always true, so this panel is visible whenever the tab is
        /// selected and loaded, even with no sections.
        /// </summary>
        private bool IsMovieListsPanelVisible()
        {
            return SelectedTabIndex == TabMovieLists
                && _movieListState.IsLoaded
                && (!_movieListState.IsEmpty || ShowRecommendBanner);
        }

        private double GetMovieListsPanelOpacity()
        {
            if (SelectedTabIndex != TabMovieLists || !IsMovieListsPanelVisible())
            {
                return 0;
            }

            return _movieListState.IsLoading ? 0 : 1;
        }

        /// <summary>
        /// Same reason as RaiseFolderPropertiesChanged: movie-list properties are computed on read
        /// and have to be raised after each change to _movieListState.
        /// </summary>
        private void RaiseMovieListPropertiesChanged()
        {
            RaisePropertyChanged(nameof(MovieListSections));
            RaisePropertyChanged(nameof(IsMovieListsPanelAlive));
            RaisePropertyChanged(nameof(MovieListsPanelOpacity));
            RaisePropertyChanged(nameof(IsMovieListsPanelInteractive));
            RaisePropertyChanged(nameof(ShowTabLoading));
            RaisePropertyChanged(nameof(IsTabInitialLoading));
            RaisePropertyChanged(nameof(ShowTabEmpty));
            RaisePropertyChanged(nameof(EmptyHint));
            RaisePropertyChanged(nameof(ErrorMessage));
        }

        private void LoadPlaceholderTab(TheaterTabState state, int tabIndex)
        {
            state.Sections.Clear();
            state.GridItems.Clear();
            state.ErrorMessage = null;
            state.EmptyHint = tabIndex == TabMovieLists ? Lang.TheaterMovieListsComingSoon : Lang.TheaterFoldersComingSoon;
            state.IsEmpty = true;
            state.IsLoading = false;
            state.IsLoaded = true;
            NotifyTabStateChanged(tabIndex);
        }

        /// <summary>
        /// Always records the message. Only an Initial failure clears sections and grid items and
        /// resets IsLoaded, which hides the panel and lets the next selection retry. A Refresh or
        /// Silent failure keeps the current content visible.
        /// </summary>
        private void ApplyLoadFailure(TheaterTabState state, int tabIndex, string message, TheaterTabLoadMode loadMode, bool notifyUi)
        {
            state.ErrorMessage = message;
            if (loadMode == TheaterTabLoadMode.Initial)
            {
                state.Sections.Clear();
                state.GridItems.Clear();
                state.IsEmpty = true;
                state.EmptyHint = Lang.TheaterNoContent;
                state.IsLoaded = false;
            }

            if (notifyUi)
            {
                NotifyTabStateChanged(tabIndex);
            }
        }

        /// <summary>
        /// Counterpart of BeginFolderLoad for the array-backed tabs. Silent loads, such as the
        /// playback refresh, set no flag, so the panel stays as it is.
        /// </summary>
        private void BeginTabLoad(TheaterTabState state, int tabIndex, bool notifyUi, TheaterTabLoadMode loadMode = TheaterTabLoadMode.Initial)
        {
            switch (loadMode)
            {
                case TheaterTabLoadMode.Initial:
                    state.IsLoading = true;
                    state.ErrorMessage = null;
                    break;
                case TheaterTabLoadMode.Refresh:
                    state.IsRefreshing = true;
                    state.ErrorMessage = null;
                    break;
            }

            if (notifyUi)
            {
                NotifyTabStateChanged(tabIndex);
            }
        }

        private void EndTabLoad(TheaterTabState state, int tabIndex, bool notifyUi, TheaterTabLoadMode loadMode = TheaterTabLoadMode.Initial)
        {
            switch (loadMode)
            {
                case TheaterTabLoadMode.Initial:
                    state.IsLoading = false;
                    break;
                case TheaterTabLoadMode.Refresh:
                    state.IsRefreshing = false;
                    break;
            }

            if (notifyUi)
            {
                NotifyTabStateChanged(tabIndex);
            }
        }

        /// <summary>
        /// Raises one tab's panel properties; the movie-list and folder tabs use their own raise
        /// helpers. When that tab is selected, the whole selection set is raised too, since the
        /// loading, empty, hint and error properties read the selected tab.
        /// </summary>
        private void NotifyTabStateChanged(int tabIndex)
        {
            switch (tabIndex)
            {
                case TabHome:
                    RaisePropertyChanged(nameof(HomeSections));
                    RaisePropertyChanged(nameof(IsHomePanelAlive));
                    RaisePropertyChanged(nameof(HomePanelOpacity));
                    RaisePropertyChanged(nameof(IsHomePanelInteractive));
                    break;
                case TabMovies:
                    RaisePropertyChanged(nameof(IsMoviesPanelAlive));
                    RaisePropertyChanged(nameof(MoviesGridItems));
                    RaisePropertyChanged(nameof(MoviesPanelOpacity));
                    RaisePropertyChanged(nameof(IsMoviesPanelInteractive));
                    break;
                case TabTvShows:
                    RaisePropertyChanged(nameof(IsTvShowsPanelAlive));
                    RaisePropertyChanged(nameof(TvShowsGridItems));
                    RaisePropertyChanged(nameof(TvShowsPanelOpacity));
                    RaisePropertyChanged(nameof(IsTvShowsPanelInteractive));
                    break;
                case TabMovieLists:
                    RaiseMovieListPropertiesChanged();
                    break;
                case TabFolders:
                    RaiseFolderPropertiesChanged();
                    break;
            }

            if (tabIndex == SelectedTabIndex)
            {
                RaiseTabSelectionPropertiesChanged();
            }
        }

        /// <summary>
        /// Every panel's opacity and visibility depend on SelectedTabIndex, so a tab change raises
        /// the properties of all five panels plus the shared ones. Any new property that reads
        /// SelectedTabIndex needs to be added here.
        /// </summary>
        private void RaiseTabSelectionPropertiesChanged()
        {
            RaisePropertyChanged(nameof(IsHomeTabSelected));
            RaisePropertyChanged(nameof(IsMoviesTabSelected));
            RaisePropertyChanged(nameof(IsTvShowsTabSelected));
            RaisePropertyChanged(nameof(ShowFilterButton));
            RaisePropertyChanged(nameof(UseActiveFilterIcon));
            RaisePropertyChanged(nameof(IsMovieListsTabSelected));
            RaisePropertyChanged(nameof(IsFoldersTabSelected));
            RaisePropertyChanged(nameof(IsHomePanelAlive));
            RaisePropertyChanged(nameof(HomeSections));
            RaisePropertyChanged(nameof(HomePanelOpacity));
            RaisePropertyChanged(nameof(IsMoviesPanelAlive));
            RaisePropertyChanged(nameof(MoviesGridItems));
            RaisePropertyChanged(nameof(MoviesPanelOpacity));
            RaisePropertyChanged(nameof(IsTvShowsPanelAlive));
            RaisePropertyChanged(nameof(TvShowsGridItems));
            RaisePropertyChanged(nameof(TvShowsPanelOpacity));
            RaisePropertyChanged(nameof(IsHomePanelInteractive));
            RaisePropertyChanged(nameof(IsMoviesPanelInteractive));
            RaisePropertyChanged(nameof(IsTvShowsPanelInteractive));
            RaisePropertyChanged(nameof(IsMovieListsPanelAlive));
            RaisePropertyChanged(nameof(MovieListsPanelOpacity));
            RaisePropertyChanged(nameof(IsMovieListsPanelInteractive));
            RaisePropertyChanged(nameof(MovieListSections));
            RaisePropertyChanged(nameof(IsFoldersPanelAlive));
            RaisePropertyChanged(nameof(IsFoldersChromeVisible));
            RaisePropertyChanged(nameof(FoldersPanelOpacity));
            RaisePropertyChanged(nameof(IsFoldersPanelInteractive));
            RaisePropertyChanged(nameof(IsFolderListView));
            RaisePropertyChanged(nameof(IsFolderTitleThumbView));
            RaisePropertyChanged(nameof(IsFolderPureThumbView));
            RaisePropertyChanged(nameof(IsFolderWaterfallView));
            RaisePropertyChanged(nameof(ShowFolderPureThumbContent));
            RaisePropertyChanged(nameof(ShowFolderWaterfallContent));
            RaisePropertyChanged(nameof(ShowFolderListContent));
            RaisePropertyChanged(nameof(ShowFolderTitleThumbContent));
            RaisePropertyChanged(nameof(FolderItems));
            RaisePropertyChanged(nameof(FolderBreadcrumbs));
            RaisePropertyChanged(nameof(ShowTabLoading));
            RaisePropertyChanged(nameof(IsTabInitialLoading));
            RaisePropertyChanged(nameof(ShowTabEmpty));
            RaisePropertyChanged(nameof(EmptyHint));
            RaisePropertyChanged(nameof(ErrorMessage));
        }

        /// <summary>
        /// Checks run in order. Genre tiles open the genre list; non-media items do nothing except
        /// compilations, which show a notice; offline items are handled locally; recent-play cards
        /// resume playback; everything else opens details. ItemDetailCommand skips all of this and
        /// always opens the detail page.
        /// </summary>
        private void HandleItemClick(TheaterDisplayItemModel item)
        {
            if (item.Kind == TheaterDisplayItemKind.Genre && item.Genre != null)
            {
                NavigateToGenreMediaList(item.Genre.name);
                return;
            }

            if (item.Kind != TheaterDisplayItemKind.Media || item.Media == null)
            {
                if (item.Kind == TheaterDisplayItemKind.Compilation)
                {
                    ShowComingSoon(Lang.TheaterMoreComingSoon);
                }

                return;
            }

            // 离线播放板块条目：点击直接处理本地离线媒体
            if (item.IsOfflineSectionItem)
            {
                TheaterDownloadHelper.HandleOfflineMediaTap(item.Media, _dialog, _regionManager, _eventAggregator);
                return;
            }

            if (item.CardLayout == TheaterCardLayout.RecentPlay)
            {
                TheaterPlaybackHelper.ContinuePlayAsync(item.Media, item.SourceSectionType, _dialog, _container, _regionManager, _eventAggregator);
                return;
            }

            NavigateToMediaDetail(item);
        }

        private void NavigateToMediaDetail(TheaterDisplayItemModel item)
        {
            if (item.Kind != TheaterDisplayItemKind.Media || item.Media == null)
            {
                return;
            }

            TheaterMediaModel media = item.Media;
            // 若是 type=3 集数条目，回退到父级剧集（type=2）作为详情页载体
            if (media.type == 3 && !string.IsNullOrWhiteSpace(media.parent_imdb_id))
            {
                // The replacement takes the parent's id and copies artwork, text and progress from
                // the episode, but not parent_imdb_id.
                media = new TheaterMediaModel
                {
                    imdb_id = media.parent_imdb_id,
                    type = 2,
                    title = media.title,
                    poster = media.poster,
                    poster_small = media.poster_small,
                    poster_big = media.poster_big,
                    banner = media.banner,
                    year = media.year,
                    rating = media.rating,
                    desc = media.desc,
                    runtime = media.runtime,
                    cats = media.cats,
                    movie_progress = media.movie_progress
                };
            }
            string viewName = media.IsMovie ? PrismManager.TheaterMovieDetailView : PrismManager.TheaterTvDetailView;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object> { { "HideMetadataPanel", null! } }));
            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                viewName,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                },
                new NavigationParameters { { "Media", media } });
        }

        /// <summary>
        /// Festival and Streaming sections show a notice; offline and favorite sections open their
        /// own views; every other type opens the generic media list with the whole section as its
        /// parameter.
        /// </summary>
        private void NavigateToSectionList(TheaterSectionModel section)
        {
            switch (section.SectionType)
            {
                case TheaterSectionType.Festival:
                case TheaterSectionType.Streaming:
                    ShowComingSoon(Lang.TheaterMoreComingSoon);
                    return;
                case TheaterSectionType.Offline:
                    NavigateToOfflineList();
                    return;
                case TheaterSectionType.Favorite:
                    NavigateToFavoriteList();
                    return;
            }

            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMediaListView,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                },
                new NavigationParameters { { "Section", section } });
        }

        private void NavigateToFavoriteList()
        {
            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterFavoriteView,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                });
        }

        private void NavigateToOfflineList()
        {
            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMediaOfflineView,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                });
        }

        /// <summary>
        /// Tabs without a filter get a new default filter on each call, so IsDefault is true for
        /// them and nothing is stored.
        /// </summary>
        private TheaterSelectedFilterModel GetFilterForTab(int tabIndex)
        {
            return tabIndex switch
            {
                TabMovies => _moviesSelectedFilter,
                TabTvShows => _tvSelectedFilter,
                _ => new TheaterSelectedFilterModel()
            };
        }

        /// <summary>
        /// Makes sure filter metadata exists before the dialog opens. Without cached metadata a
        /// loading dialog fetches it first, and a failure ends in a confirm tooltip.
        /// EnsureMetadataAsync is then called in either case for countries and categories. isMovie
        /// is read before the awaits, so it matches the tab the user clicked from.
        /// </summary>
        private async Task OpenFilterDialogAsync()
        {
            if (!ShowFilterButton)
            {
                return;
            }

            bool isMovie = SelectedTabIndex == TabMovies;

            if (!TheaterMediaFilterCache.HasCachedMetadata())
            {
                (bool loaded, string? message) = await LoadFilterMetadataWithLoadingAsync();
                if (!loaded)
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", new CodeMsgModel { code = -1, msg = string.IsNullOrWhiteSpace(message) ? Lang.TheaterLoadFailed : message } },
                        { "IsConfirm", true }
                    });
                    return;
                }
            }

            (bool isReady, string? errorMessage, List<TheaterFilterCountryModel> countries, List<string> categories) =
                await TheaterMediaFilterService.EnsureMetadataAsync();

            if (!isReady)
            {
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg", new CodeMsgModel { code = -1, msg = string.IsNullOrWhiteSpace(errorMessage) ? Lang.TheaterLoadFailed : errorMessage } },
                    { "IsConfirm", true }
                });
                return;
            }

            ShowFilterDialog(isMovie, countries, categories);
        }

        /// <summary>
        /// Turns the callback-based loading dialog into an awaitable. LoadMetadataAsync starts as
        /// the parameters are built and is handed to the view as "task". The TaskCompletionSource
        /// completes from the close callback, and any result other than Yes gives (false, empty),
        /// which the caller turns into the generic failure text.
        /// </summary>
        private Task<(bool ok, string? message)> LoadFilterMetadataWithLoadingAsync()
        {
            TaskCompletionSource<(bool ok, string? message)> tcs = new();
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                { "task", TheaterMediaFilterService.LoadMetadataAsync() }
            }, async result =>
            {
                if (result.Result != ButtonResult.Yes)
                {
                    tcs.TrySetResult((false, string.Empty));
                    return;
                }

                (bool ok, string? message, _, _) = await TheaterMediaFilterService.EnsureMetadataAsync();
                tcs.TrySetResult((ok, message));
            });
            return tcs.Task;
        }

        /// <summary>
        /// The dialog works on a clone, so a cancel leaves the current filter untouched. On Yes the
        /// result, or a default filter if none came back, is stored and cached for the tab chosen
        /// by isMovie. The grid is then marked unloaded with paging reset, so LoadCurrentTabAsync
        /// runs an Initial load and hides the old grid until the filtered page arrives.
        /// </summary>
        private void ShowFilterDialog(bool isMovie, List<TheaterFilterCountryModel> countries, List<string> categories)
        {
            _dialog.ShowDialog(
                PrismManager.TheaterMediaFilterView,
                new DialogParameters
                {
                    { "IsMovie", isMovie },
                    { "Filter", GetFilterForTab(SelectedTabIndex).Clone() },
                    { "Countries", countries },
                    { "Categories", categories }
                },
                async result =>
                {
                    if (result.Result != ButtonResult.Yes)
                    {
                        return;
                    }

                    TheaterSelectedFilterModel updatedFilter = result.Parameters.GetValue<TheaterSelectedFilterModel>("Filter") ?? new TheaterSelectedFilterModel();
                    if (isMovie)
                    {
                        _moviesSelectedFilter = updatedFilter;
                        TheaterMediaFilterCache.SaveMovieFilter(updatedFilter);
                    }
                    else
                    {
                        _tvSelectedFilter = updatedFilter;
                        TheaterMediaFilterCache.SaveTvFilter(updatedFilter);
                    }

                    RaisePropertyChanged(nameof(UseActiveFilterIcon));
                    _tabStates[SelectedTabIndex].IsLoaded = false;
                    _tabStates[SelectedTabIndex].GridLoading.IndexPage = 0;
                    _tabStates[SelectedTabIndex].GridLoading.IsLastPage = false;
                    await LoadCurrentTabAsync(true, TheaterTabLoadMode.Refresh);
                });
        }

        /// <summary>
        /// Blank genre names are ignored. Otherwise the generic media list opens with GenreName
        /// instead of a section.
        /// </summary>
        private void NavigateToGenreMediaList(string genreName)
        {
            if (string.IsNullOrWhiteSpace(genreName))
            {
                return;
            }

            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMediaListView,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.FebMainWindowViewModel,
                        new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
                },
                new NavigationParameters { { "GenreName", genreName } });
        }

        /// <summary>
        /// Shows the message through the tooltip dialog, marked with code -1.
        /// </summary>
        private void ShowComingSoon(string message)
        {
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = -1, msg = message } }
            });
        }
    }
}
