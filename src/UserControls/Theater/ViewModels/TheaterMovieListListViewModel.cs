/*
 * Shows a paged list of movie lists, either the user's own lists or the collected ones, chosen by
 * the "GroupType" navigation parameter. OnNavigatedTo resets paging and loads page 1. Scrolling
 * loads later pages through the same LoadPageAsync, and a sequence counter lets only the newest
 * load change state. For the Mine group, a pinned favorites entry is kept at the top while the
 * favorites count is positive. That entry is refreshed whenever the favorites editor publishes a
 * change message. Clicking an item navigates to the favorites view or to the detail view, and the
 * content region's journal is then published to the main window view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    /// <summary>
    /// 观影片单列表页 ViewModel
    /// </summary>
    internal sealed class TheaterMovieListListViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Used as the page size for both list requests and LoadingMoreModel. A page shorter than
        /// this marks the last page.
        /// </summary>
        private const int PageLimit = 50;

        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Incremented at the start of every load. A load whose number is no longer the latest
        /// drops its result and leaves the loading flags to the newer load.
        /// </summary>
        private int _loadSequence;
        private TheaterMovieListGroupType _groupType;
        /// <summary>
        /// Non-null once subscribed, which stops repeated navigations from adding duplicate
        /// subscriptions.
        /// </summary>
        private SubscriptionToken? _favoritesChangedToken;

        /// <summary>列表数据集合</summary>
        public ObservableCollection<TheaterMovieListModel> Items { get; } = new ObservableCollection<TheaterMovieListModel>();

        /// <summary>分页加载状态</summary>
        public LoadingMoreModel Loading { get; } = new LoadingMoreModel { Pagelimit = PageLimit };

        private string _title = string.Empty;

        /// <summary>页面标题</summary>
        public string Title
        {
            get => _title;
            private set => SetProperty(ref _title, value);
        }

        private bool _isLoading;

        /// <summary>加载中</summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // ShowContent and ShowLoading depend on this flag, so they are re-raised only when
                // the value actually changes.
                if (SetProperty(ref _isLoading, value))
                {
                    RaisePropertyChanged(nameof(ShowContent));
                    RaisePropertyChanged(nameof(ShowLoading));
                }
            }
        }

        private string? _errorMessage;

        /// <summary>错误提示（仅首次加载失败时展示）</summary>
        public string? ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                // ShowContent also depends on the error text.
                if (SetProperty(ref _errorMessage, value))
                    RaisePropertyChanged(nameof(ShowContent));
            }
        }

        /// <summary>展示内容区域</summary>
        public bool ShowContent => !IsLoading && string.IsNullOrEmpty(ErrorMessage);

        /// <summary>展示全屏加载</summary>
        public bool ShowLoading => IsLoading;

        public TheaterMovieListListViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            BackCommand = new DelegateCommand(GoBack);
            ScrollChangedCommand = new DelegateCommand<object>(OnScrollChanged);
            MovieListItemClickCommand = new DelegateCommand<object>(item =>
            {
                if (item is TheaterMovieListModel list)
                    NavigateToDetail(list);
            });
        }

        /// <summary>返回上一页</summary>
        public DelegateCommand BackCommand { get; }

        /// <summary>滚动触发加载更多</summary>
        public DelegateCommand<object> ScrollChangedCommand { get; }

        /// <summary>点击列表项</summary>
        public DelegateCommand<object> MovieListItemClickCommand { get; }

        /// <summary>导航进入页面时加载数据</summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _groupType = navigationContext.Parameters.GetValue<TheaterMovieListGroupType>("GroupType");
            Title = _groupType == TheaterMovieListGroupType.Mine
                ? Lang.TheaterMovieListMy
                : Lang.TheaterMovieListCollection;

            // Subscribes only for the Mine group. If the page is first shown as Collection and
            // later as Mine, the subscription is made at that later navigation.
            EnsureFavoritesSubscription();

            // Paging is reset before the reload, so a previous group's last-page state doesn't
            // block scrolling.
            Loading.IndexPage = 0;
            Loading.IsLastPage = false;
            _ = LoadPageAsync(true);
        }

        /// <summary>同一路由下重复导航仍视为有效导航</summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>导航离开页面时调用</summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>订阅收藏变更消息，保证编辑页保存后列表入口及时更新。</summary>
        private void EnsureFavoritesSubscription()
        {
            if (_favoritesChangedToken != null || _groupType != TheaterMovieListGroupType.Mine)
                return;

            // Only messages keyed to the favorites editor view model that carry
            // "TheaterFavoriteEditorChanged" get through. They are handled on the UI thread, and
            // passing false keeps only a weak reference to the subscriber.
            _favoritesChangedToken = _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
                msg => _ = RefreshFavoriteEntryAsync(),
                ThreadOption.UIThread,
                false,
                msg => msg.Key == PrismManager.TheaterFavoriteEditorViewModel &&
                       msg.Value.ContainsKey("TheaterFavoriteEditorChanged"));
        }

        /// <summary>加载片单数据</summary>
        private async Task LoadPageAsync(bool reset)
        {
            // The number this load owns. The later checks compare it with the field to detect a
            // newer load.
            var sequence = Interlocked.Increment(ref _loadSequence);
            if (reset)
            {
                IsLoading = true;
                ErrorMessage = null;
                Items.Clear();
            }

            // A reset requests page 1; otherwise the next page is requested. For example, with
            // IndexPage 2 the request is for page 3.
            var page = reset ? 1 : Loading.IndexPage + 1;
            try
            {
                // The favorites count request starts before the main list is awaited, so both run
                // at once. It is made only on a reset of the Mine group.
                Task<string>? favoriteTask = null;
                if (_groupType == TheaterMovieListGroupType.Mine && reset)
                    favoriteTask = FbInterface.Movie_movie_collect_listAsync(1, 1);
                var raw = _groupType == TheaterMovieListGroupType.Mine
                    ? await FbInterface.Movie_playlist_listAsync(page, PageLimit)
                    : await FbInterface.Movie_playlist_collect_listAsync(page, PageLimit);
                // A newer load started during the await. This load returns without touching Items,
                // and its finally block also skips the flags.
                if (sequence != _loadSequence)
                    return;

                // 收藏计数与主列表并发请求；其失败不影响主列表展示。
                if (reset && favoriteTask != null)
                    await TryInsertFavoriteEntryAsync(favoriteTask);

                if (!TheaterMovieListParser.TryParseListResponse(raw, out var result, out var list, out _))
                {
                    // The error appears only when nothing is listed, so a failed later page keeps
                    // the loaded items. A favorites entry inserted just above also counts as an
                    // item: a failed first page then shows only that entry and no error.
                    if (Items.Count == 0)
                        ErrorMessage = string.IsNullOrWhiteSpace(result.msg) ? Lang.TheaterLoadFailed : result.msg;
                    return;
                }

                // IndexPage advances only on success, so a failed page is requested again on the
                // next scroll.
                Loading.IndexPage = page;
                // For example, 30 results with a limit of 50 end paging.
                if (list.Count == 0 || list.Count < PageLimit)
                    Loading.IsLastPage = true;
                foreach (var item in list)
                    Items.Add(item);
                ErrorMessage = null;
            }
            catch (Exception ex)
            {
                // A stale load ignores its exception. A failed scroll page shows the error only
                // when the list is empty.
                if (sequence == _loadSequence && (reset || Items.Count == 0))
                    ErrorMessage = ex.Message;
            }
            finally
            {
                // Only the newest load clears the flags. This keeps the spinner up while a newer
                // load is still running.
                if (sequence == _loadSequence)
                {
                    IsLoading = false;
                    Loading.IsLoadingMore = false;
                }
            }
        }

        /// <summary>等待收藏列表响应，仅在有收藏时插入固定入口。</summary>
        private async Task TryInsertFavoriteEntryAsync(Task<string> favoriteTask)
        {
            try
            {
                // Awaits the request that LoadPageAsync already started, rather than sending a new
                // one.
                var raw = await favoriteTask;
                if (!TheaterFavoriteParser.TryParseCollectMeta(raw, out _, out var total, out var title) ||
                    total <= 0)
                {
                    return;
                }

                // Removing first keeps exactly one favorites entry, at index 0.
                RemoveFavoriteEntries();
                Items.Insert(0, TheaterMovieListModel.CreateFavoriteEntry(total, title));
            }
            catch
            {
                // 收藏入口是辅助信息；接口异常不影响“我的片单”主列表展示。
            }
        }

        /// <summary>刷新收藏；计数为 0 时移除固定入口，否则在已加载列表头部更新或补入。</summary>
        private async Task RefreshFavoriteEntryAsync()
        {
            // The subscription outlives the first navigation, so a message can arrive after the
            // page has switched to the Collection group.
            if (_groupType != TheaterMovieListGroupType.Mine)
                return;

            try
            {
                var raw = await FbInterface.Movie_movie_collect_listAsync(1, 1);
                if (!TheaterFavoriteParser.TryParseCollectMeta(raw, out _, out var total, out var title) || total <= 0)
                {
                    // A zero count, or a response that can't be parsed, removes the pinned entry.
                    RemoveFavoriteEntries();
                    return;
                }

                // An existing entry is updated in place, which keeps its position and the rest of
                // the list.
                var favorite = Items.FirstOrDefault(item => item.IsFavoriteEntry);
                if (favorite != null)
                {
                    favorite.UpdateFavoriteEntry(total, title);
                }
                else
                {
                    Items.Insert(0, TheaterMovieListModel.CreateFavoriteEntry(total, title));
                }
            }
            catch
            {
                // 收藏入口是辅助信息，更新失败不影响片单列表主功能。
            }
        }

        /// <summary>移除“我的收藏”固定展示入口。</summary>
        private void RemoveFavoriteEntries()
        {
            // Iterating backwards means RemoveAt doesn't shift the indexes still to be visited.
            for (var index = Items.Count - 1; index >= 0; index--)
            {
                if (Items[index].IsFavoriteEntry)
                    Items.RemoveAt(index);
            }
        }

        /// <summary>处理滚动加载更多</summary>
        private void OnScrollChanged(object parameter)
        {
            // Loads only when the paging model allows it and the scroll helper reports the view
            // near its bottom or with free space. IsLoadingMore is cleared in the finally block of
            // the newest load.
            if (Loading.CanUpdateData && UIHelper.IsScrollNearBottomOrHasSpace(parameter))
            {
                Loading.IsLoadingMore = true;
                _ = LoadPageAsync(false);
            }
        }

        /// <summary>导航到片单详情页</summary>
        private void NavigateToDetail(TheaterMovieListModel list)
        {
            // The favorites entry opens the favorites view with no navigation parameters.
            if (list.IsFavoriteEntry)
            {
                // 收藏固定入口复用收藏编辑页。
                _regionManager.RequestNavigate(
                    PrismManager.FileInfoContentViewRegionName,
                    PrismManager.TheaterFavoriteView,
                    args =>
                    {
                        // After navigation, the content region's journal is sent to the main
                        // window view model.
                        _eventAggregator.GetEvent<MessageSentEvent>()
                            .Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new System.Collections.Generic.Dictionary<string, object>
                            {
                                { "Journal", args.Context.NavigationService.Journal! }
                            }));
                    });
                return;
            }

            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListDetailView,
                args =>
                {
                    _eventAggregator.GetEvent<MessageSentEvent>()
                        .Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "Journal", args.Context.NavigationService.Journal! }
                        }));
                },
                new NavigationParameters { { "MovieList", list } });
        }

        /// <summary>返回上一页</summary>
        private void GoBack()
        {
            // Does nothing when the region has no journal or no earlier page.
            var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
            if (journal != null && journal.CanGoBack)
                journal.GoBack();
        }
    }
}
