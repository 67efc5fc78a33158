/*
 * Shows a paged list of the user's theater favorites, fetching 50 per page from
 * FbInterface.Movie_movie_collect_listAsync and adding the parsed entries to Items. A reset load
 * starts when the view is entered with an empty list or when the favorites editor reports a
 * change. Scrolling down near the bottom appends the next page. A shared sequence counter lets
 * only the newest load change state, so a reset started while another request is pending drops
 * that request's results. IsLoading, ErrorMessage and Items drive the visibility flags. Item
 * clicks, Edit and Back navigate the FileInfoContentViewRegionName region and publish the
 * resulting journal to the main window view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Events;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    internal sealed class TheaterFavoriteViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Page size sent with every request and also given to Loading as its page limit.
        /// </summary>
        public const int PageLimit = 50;

        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Incremented at the start of every LoadPageAsync call; a load whose captured value no
        /// longer matches is stale and leaves the shared state alone.
        /// </summary>
        private int _loadSequence;
        /// <summary>
        /// True while an append (non-reset) load runs, so further scroll events cannot start
        /// another one until the finally block clears it.
        /// </summary>
        private bool _isLoadingMore;
        /// <summary>
        /// Non-null once subscribed, so repeated navigations to this view add only one handler.
        /// </summary>
        private SubscriptionToken _favoritesChangedToken;
        private int _totalCount;
        private bool _isLoading;
        private string _errorMessage;
        /// <summary>
        /// Starts empty rather than null and is set from the first page's cover image.
        /// </summary>
        private string _coverUrl = string.Empty;

        public TheaterFavoriteViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            BackCommand = new DelegateCommand(GoBack);
            EditCommand = new DelegateCommand(OpenEditor);
            ItemClickCommand = new DelegateCommand<TheaterFavoriteDisplayModel>(HandleItemClick);
            ScrollChangedCommand = new DelegateCommand<object>(OnScrollChanged);
        }

        public DelegateCommand BackCommand { get; }
        public DelegateCommand EditCommand { get; }
        public DelegateCommand<TheaterFavoriteDisplayModel> ItemClickCommand { get; }
        public DelegateCommand<object> ScrollChangedCommand { get; }
        public ObservableCollection<TheaterFavoriteDisplayModel> Items { get; } = new ObservableCollection<TheaterFavoriteDisplayModel>();
        public LoadingMoreModel Loading { get; } = new LoadingMoreModel { Pagelimit = PageLimit };

        public string TitleText => Lang.TheaterMyFavorites;
        public string DescriptionText => Lang.TheaterFavoritesListDescription;
        public string EditButtonText => Lang.TheaterMovieListEdit;

        public int TotalCount
        {
            get => _totalCount;
            private set
            {
                // DisplayCount and CountText are derived from this value, so they are re-raised
                // only when it actually changes.
                if (SetProperty(ref _totalCount, value))
                {
                    RaisePropertyChanged(nameof(DisplayCount));
                    RaisePropertyChanged(nameof(CountText));
                }
            }
        }

        /// <summary>
        /// Falls back to the loaded item count while the server total is unknown; for example,
        /// TotalCount 0 with 12 items loaded shows 12. Changes to Items do not raise this property,
        /// which is why LoadPageAsync raises it explicitly.
        /// </summary>
        public int DisplayCount => TotalCount > 0 ? TotalCount : Items.Count;
        /// <summary>
        /// Produces text with a leading space, for example " (12)" when DisplayCount is 12.
        /// </summary>
        public string CountText => string.Format(CultureInfo.CurrentUICulture, " ({0})", DisplayCount);

        public string CoverUrl
        {
            get => _coverUrl;
            private set => SetProperty(ref _coverUrl, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // All three visibility flags read IsLoading, so each is re-raised when it changes.
                if (SetProperty(ref _isLoading, value))
                {
                    RaisePropertyChanged(nameof(ShowContent));
                    RaisePropertyChanged(nameof(ShowLoading));
                    RaisePropertyChanged(nameof(ShowEmpty));
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                // ShowLoading does not read ErrorMessage, so only the other two flags are raised
                // here.
                if (SetProperty(ref _errorMessage, value))
                {
                    RaisePropertyChanged(nameof(ShowContent));
                    RaisePropertyChanged(nameof(ShowEmpty));
                }
            }
        }

        public bool ShowContent => !IsLoading && string.IsNullOrEmpty(ErrorMessage);
        /// <summary>
        /// IsLoading is set only by reset loads, which clear Items first, so this is true during a
        /// reset load and not during appends.
        /// </summary>
        public bool ShowLoading => IsLoading && Items.Count == 0;
        public bool ShowEmpty => ShowContent && Items.Count == 0;

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            EnsureFavoritesSubscription();
            // Loads only when the list is empty, so coming back to a reused instance keeps the
            // pages already loaded.
            if (Items.Count == 0)
            {
                Loading.IndexPage = 0;
                Loading.IsLastPage = false;
                _ = LoadPageAsync(true);
            }
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance for every navigation to the view, which is
        /// why OnNavigatedTo checks Items before loading.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        private void EnsureFavoritesSubscription()
        {
            if (_favoritesChangedToken != null)
            {
                return;
            }

            // Subscribes on the UI thread with keepSubscriberReferenceAlive false. The filter
            // passes only messages keyed to the editor view model that carry
            // "TheaterFavoriteEditorChanged", and each one reloads from page 1.
            _favoritesChangedToken = _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(msg =>
            {
                Loading.IndexPage = 0;
                Loading.IsLastPage = false;
                _ = LoadPageAsync(true);
            }, ThreadOption.UIThread, false, msg =>
                msg.Key == PrismManager.TheaterFavoriteEditorViewModel &&
                msg.Value.ContainsKey("TheaterFavoriteEditorChanged"));
        }

        private void HandleItemClick(TheaterFavoriteDisplayModel item)
        {
            if (item == null)
            {
                return;
            }

            NavigateToMediaDetail(item.Media);
        }

        private void OnScrollChanged(object parameter)
        {
            // No scroll-triggered load while any load is running or after the last page has been
            // reached.
            if (!(parameter is ScrollChangedEventArgs scrollChanged) || _isLoadingMore || Loading.IsLastPage || IsLoading)
            {
                return;
            }

            // Only downward movement counts; upward scrolls and ScrollChanged events caused by
            // size changes alone have a change of zero or less.
            if (scrollChanged.VerticalChange <= 0)
            {
                return;
            }

            // The gap between the bottom of the viewport and the end of the content. With extent
            // 3000, viewport 800 and offset 2000 the gap is 200, which is within 240, so the next
            // page loads. With offset 1900 the gap is 300 and the method returns.
            if (scrollChanged.ExtentHeight - scrollChanged.ViewportHeight - scrollChanged.VerticalOffset > 240)
            {
                return;
            }

            _ = LoadPageAsync(false);
        }

        private async Task LoadPageAsync(bool reset)
        {
            // The incremented value marks this call as the newest one. Interlocked makes the
            // increment atomic.
            int sequence = Interlocked.Increment(ref _loadSequence);
            if (reset)
            {
                Loading.IndexPage = 0;
                Loading.IsLastPage = false;
                Items.Clear();
                TotalCount = 0;
                ErrorMessage = null;
            }

            // Only an append can stop here, because a reset has just cleared the flag.
            if (Loading.IsLastPage)
            {
                return;
            }

            // IndexPage holds the last page loaded, so a reset requests page 1.
            int page = Loading.IndexPage + 1;
            // A reset shows the full loading state. An append sets only the private flag, so the
            // items already in the list stay visible.
            if (reset)
            {
                IsLoading = true;
            }
            else
            {
                _isLoadingMore = true;
            }

            try
            {
                string response = await FbInterface.Movie_movie_collect_listAsync(page, PageLimit);
                // A newer load started while this request was pending, so its response is dropped.
                // The finally block then leaves the busy flags to the newer load.
                if (sequence != _loadSequence)
                {
                    return;
                }

                if (!TheaterFavoriteParser.TryParseCollectListResponse(response, out CodeMsgModel result, out List<TheaterDisplayItemModel> items, out int totalCount, out string coverImage))
                {
                    // If nothing is on screen, the error replaces the content; otherwise the
                    // loaded items stay and the message is shown in a tooltip dialog.
                    if (reset || Items.Count == 0)
                    {
                        ErrorMessage = string.IsNullOrWhiteSpace(result.msg) ? Lang.TheaterLoadFailed : result.msg;
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", result }, { "IsConfirm", true } });
                    }
                    return;
                }

                // The total and the cover image are read from the first page only.
                if (page == 1)
                {
                    // A total of zero or less is ignored here and replaced by the loaded count
                    // further down.
                    if (totalCount > 0)
                    {
                        TotalCount = totalCount;
                    }
                    CoverUrl = TheaterImageUrlHelper.Resolve(coverImage);
                }

                Loading.IndexPage = page;
                // An empty page is the only end-of-list signal. A page with fewer than 50 entries
                // does not set IsLastPage, so one more request that returns nothing is needed
                // before scrolling stops loading.
                if (items.Count == 0)
                {
                    Loading.IsLastPage = true;
                }

                // Entries whose Media is null are left out of the list.
                foreach (TheaterDisplayItemModel item in items.Where(item => item.Media != null))
                {
                    Items.Add(new TheaterFavoriteDisplayModel(item));
                }

                // For example, a server total of 0 with 37 usable entries on page 1 gives
                // TotalCount 37. Later pages do not change it, so DisplayCount stays at 37.
                if (page == 1 && TotalCount <= 0)
                {
                    TotalCount = Items.Count;
                }
                // Adding to Items does not notify these properties, so they are raised after every
                // successful page.
                RaisePropertyChanged(nameof(DisplayCount));
                RaisePropertyChanged(nameof(CountText));
                ErrorMessage = null;
            }
            catch (Exception ex)
            {
                // Uses the same split as the parse-failure path. In the dialog case the exception
                // is wrapped in a CodeMsgModel with code -1.
                if (reset || Items.Count == 0)
                {
                    ErrorMessage = ex.Message;
                }
                else
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", new CodeMsgModel { code = -1, msg = ex.Message } },
                        { "IsConfirm", true }
                    });
                }
            }
            finally
            {
                // Only the newest load clears the busy flags; a stale load leaves them set for the
                // load that replaced it.
                if (sequence == _loadSequence)
                {
                    IsLoading = false;
                    _isLoadingMore = false;
                }
            }
        }

        private void OpenEditor()
        {
            // The editor session is cleared before each opening, and the editor receives the
            // current TotalCount and CoverUrl as navigation parameters.
            TheaterFavoriteEditorSession.Clear();
            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterFavoriteEditorView,
                args => _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>
                    {
                        { "Journal", args.Context.NavigationService.Journal }
                    })),
                new NavigationParameters
                {
                    { "TotalCount", TotalCount },
                    { "CoverUrl", CoverUrl }
                });
        }

        private void NavigateToMediaDetail(TheaterMediaModel media)
        {
            // A media item without an imdb_id is not opened, so clicking it does nothing.
            if (string.IsNullOrWhiteSpace(media.imdb_id))
            {
                return;
            }

            string detailView = media.IsMovie ? PrismManager.TheaterMovieDetailView : PrismManager.TheaterTvDetailView;
            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                detailView,
                args => _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>
                    {
                        { "Journal", args.Context.NavigationService.Journal }
                    })),
                new NavigationParameters
                {
                    { "Media", media }
                });
        }

        private void GoBack()
        {
            // Goes back in the region's journal when possible; otherwise it navigates to the
            // theater home view.
            IRegionNavigationJournal regionJournal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
            if (regionJournal != null && regionJournal.CanGoBack)
            {
                regionJournal.GoBack();
                return;
            }

            _regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterHomeView,
                args => _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>
                    {
                        { "Journal", args.Context.NavigationService.Journal }
                    })));
        }
    }
}
