/*
 * Shows one movie list's header and its movies page by page, ordered by the chosen ListSort.
 * OnNavigatedTo takes the list from the "MovieList" parameter, resets paging and starts a fresh
 * load. Scrolling near the bottom appends the next page. A sort change or a
 * "TheaterMovieListChanged" message from the editor reloads from page one. Every load increments
 * _loadSequence, and only the newest request may change Items, the error text or the loading
 * flags. Header actions toggle the collected state, open the editor, or delete the list after
 * confirmation and step back in the region journal. Clicking a media item navigates to a movie or
 * TV detail view.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using ObroLio.Resources.Langs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal sealed class TheaterMovieListDetailViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// The page size sent to the server, also used to find the last page: a response with fewer
    /// than 50 items ends paging.
    /// </summary>
    private const int PageLimit = 50;
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Each LoadPageAsync call captures the incremented value. A request that finishes after a
    /// newer one started no longer matches, so it drops its result.
    /// </summary>
    private int _loadSequence;
    /// <summary>
    /// Starts as an empty model until navigation supplies one. It is replaced when a detail
    /// response carries header data.
    /// </summary>
    private TheaterMovieListModel _movieList = new();
    private TheaterMovieListDetailSort _listSort;
    private bool _isLoading;
    private string? _errorMessage;
    private bool _isCollectLoading;

    public LoadingMoreModel Loading { get; } = new() { Pagelimit = PageLimit };
    public ObservableCollection<TheaterDisplayItemModel> Items { get; } = new();

    public TheaterMovieListDetailViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        BackCommand = new DelegateCommand(GoBack);
        ScrollChangedCommand = new DelegateCommand<object>(OnScrollChanged);
        ItemClickCommand = new DelegateCommand<object>(HandleItemClick);
        // The command is disabled while a collect request runs. The IsCollectLoading setter raises
        // CanExecuteChanged so the button refreshes.
        CollectCommand = new DelegateCommand(() => _ = ToggleCollectAsync(), () => !IsCollectLoading);
        EditCommand = new DelegateCommand(OpenEdit);
        DeleteCommand = new DelegateCommand(ConfirmDelete);
        SortCommand = new DelegateCommand<object>(sort =>
        {
            // Choosing the sort already in use does nothing, so it causes no extra reload.
            if (sort is TheaterMovieListDetailSort value && value != ListSort)
            {
                ListSort = value;
                _ = LoadPageAsync(reset: true);
            }
        });
        // Runs on the UI thread and is held by a weak reference (keepSubscriberReferenceAlive is
        // false). The filter passes only the editor's messages that carry the
        // TheaterMovieListChanged entry.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMovieListChanged, ThreadOption.UIThread, false,
            msg => msg.Key == PrismManager.TheaterMovieListEditorViewModel && msg.Value.ContainsKey("TheaterMovieListChanged"));
    }

    public DelegateCommand BackCommand { get; }
    public DelegateCommand<object> ScrollChangedCommand { get; }
    public DelegateCommand<object> ItemClickCommand { get; }
    public DelegateCommand CollectCommand { get; }
    public DelegateCommand EditCommand { get; }
    public DelegateCommand DeleteCommand { get; }
    public DelegateCommand<object> SortCommand { get; }

    public TheaterMovieListModel MovieList => _movieList;
    public TheaterMovieListDetailSort ListSort
    {
        get => _listSort;
        private set => SetProperty(ref _listSort, value);
    }
    /// <summary>
    /// These header values read _movieList directly, so RaiseHeaderPropertiesChanged must run
    /// whenever the model or its fields change.
    /// </summary>
    public bool ShowOwnerActions => _movieList.IsMine;
    public bool IsCollected => _movieList.IsCollected;
    public bool ShowUserInfo => _movieList.ShowUserInfo;
    public string MovieCountText => _movieList.movie_count.ToString();
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // This setter refreshes ShowContent and ShowLoading. ShowEmptyState and HasItems are
            // raised separately by LoadPageAsync.
            if (SetProperty(ref _isLoading, value))
            {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowLoading));
            }
        }
    }
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
                RaisePropertyChanged(nameof(ShowContent));
        }
    }
    /// <summary>
    /// For example, with IsLoading false, ErrorMessage null and Items empty, ShowContent is true
    /// and so ShowEmptyState is true.
    /// </summary>
    public bool ShowContent => !IsLoading && string.IsNullOrEmpty(ErrorMessage);
    public bool ShowLoading => IsLoading;
    public bool HasItems => Items.Count > 0;
    public bool ShowEmptyState => ShowContent && !HasItems;
    public bool IsCollectLoading
    {
        get => _isCollectLoading;
        private set
        {
            if (SetProperty(ref _isCollectLoading, value))
                CollectCommand.RaiseCanExecuteChanged();
        }
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // When the parameter is missing, the previous model is kept. IsNavigationTarget returns
        // true, so this instance can be reused across navigations.
        if (navigationContext.Parameters.GetValue<TheaterMovieListModel>("MovieList") is { } movieList)
            _movieList = movieList;
        ListSort = TheaterMovieListDetailSort.Default;
        Loading.IndexPage = 0;
        Loading.IsLastPage = false;
        RaiseHeaderPropertiesChanged();
        _ = LoadPageAsync(reset: true);
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// A reset clears the items and the error and requests page 1. Otherwise it requests the page
    /// after Loading.IndexPage. For example, IndexPage 2 requests page 3; 50 items returned leaves
    /// IsLastPage false and IndexPage 3, while 12 items marks the last page.
    /// </summary>
    private async Task LoadPageAsync(bool reset)
    {
        // Interlocked gives each call its own ticket. Later checks compare against it to see
        // whether a newer load has started.
        var sequence = Interlocked.Increment(ref _loadSequence);
        if (reset)
        {
            IsLoading = true;
            ErrorMessage = null;
            Items.Clear();
            RaisePropertyChanged(nameof(HasItems));
            RaisePropertyChanged(nameof(ShowEmptyState));
        }
        var page = reset ? 1 : Loading.IndexPage + 1;
        try
        {
            var json = await FbInterface.Movie_playlist_detailAsync(_movieList.id, page, PageLimit,
                TheaterMovieListDetailSortHelper.GetSort(ListSort), TheaterMovieListDetailSortHelper.GetSortBy(ListSort));
            // A superseded result is dropped. The finally block also skips its cleanup, leaving
            // the flags for the newer request to reset.
            if (sequence != _loadSequence)
                return;
            if (!TheaterMovieListParser.TryParseDetailResponse(json, out var result, out var movieList, out var items))
            {
                // If nothing is shown yet, the error replaces the content, using the server
                // message or a default text. Otherwise the loaded items stay and a tooltip
                // appears, though a blank message shows nothing.
                if (reset || Items.Count == 0)
                    ErrorMessage = string.IsNullOrWhiteSpace(result.msg) ? Lang.TheaterLoadFailed : result.msg;
                else
                    ShowMessage(result.msg);
                return;
            }
            // A response without header data keeps the current model.
            if (movieList is not null)
            {
                _movieList = movieList;
                RaiseHeaderPropertiesChanged();
            }
            Loading.IndexPage = page;
            Loading.IsLastPage = items.Count == 0 || items.Count < PageLimit;
            foreach (var item in items)
                Items.Add(item);
        }
        catch (Exception ex)
        {
            // Exceptions surface only when no items are shown yet. A failed later page fails
            // quietly and keeps what is loaded.
            if (sequence == _loadSequence && (reset || Items.Count == 0))
                ErrorMessage = ex.Message;
        }
        finally
        {
            // Only the newest request clears the loading indicators and refreshes the
            // item-dependent properties.
            if (sequence == _loadSequence)
            {
                IsLoading = false;
                Loading.IsLoadingMore = false;
                RaisePropertyChanged(nameof(HasItems));
                RaisePropertyChanged(nameof(ShowEmptyState));
            }
        }
    }

    private void OnScrollChanged(object parameter)
    {
        // Loads more only when no load is in progress, Loading.CanUpdateData allows it, and the
        // scroll position is near the bottom or the content leaves spare space.
        if (IsLoading || !Loading.CanUpdateData || !UIHelper.IsScrollNearBottomOrHasSpace(parameter))
            return;
        Loading.IsLoadingMore = true;
        _ = LoadPageAsync(reset: false);
    }

    private void HandleItemClick(object parameter)
    {
        // Only media-kind items that carry Media data open a detail view.
        if (parameter is not TheaterDisplayItemModel item || item.Kind != TheaterDisplayItemKind.Media || item.Media is null)
            return;
        NavigateToMediaDetail(item);
    }

    private void NavigateToMediaDetail(TheaterDisplayItemModel item)
    {
        var media = item.Media;
        if (media is null)
            return;
        // A type 3 entry with a parent_imdb_id is swapped for a type 2 model that points at the
        // parent id and keeps the display fields. IsMovie on the resulting model then picks the
        // view.
        if (media.type == 3 && !string.IsNullOrWhiteSpace(media.parent_imdb_id))
        {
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
        var viewName = media.IsMovie ? PrismManager.TheaterMovieDetailView : PrismManager.TheaterTvDetailView;
        // The main window is told to hide its metadata panel before navigating. The callback then
        // hands it the region's new journal.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.FebMainWindowViewModel,
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "HideMetadataPanel", null! }
            }));
        _regionManager.RequestNavigate(
            PrismManager.FileInfoContentViewRegionName,
            viewName,
            args =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.FebMainWindowViewModel,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "Journal", args.Context.NavigationService.Journal }
                    }));
            },
            new NavigationParameters
            {
                { "Media", media }
            });
    }

    /// <summary>
    /// The early return backs up the command's CanExecute check. If the list is collected, its id
    /// is sent to the delete call as a one-element array; otherwise the collect call is used.
    /// </summary>
    private async Task ToggleCollectAsync()
    {
        if (IsCollectLoading)
            return;
        IsCollectLoading = true;
        try
        {
            var json = _movieList.IsCollected
                ? await FbInterface.Movie_playlist_collect_deleteAsync(new[] { _movieList.id })
                : await FbInterface.Movie_playlist_collectAsync(_movieList.id);
            // A null deserialization becomes code -1 with the raw response as its message. Only
            // code 1 counts as success.
            var result = JsonOperation.DeserializeObject<CodeMsgModel>(json) ?? new CodeMsgModel { code = -1, msg = json ?? string.Empty };
            if (result.code != 1)
            {
                ShowMessage(result.msg);
                return;
            }
            // Flips the local flag only after the server succeeds. For example, a collected list
            // ends with is_collect set to 0.
            _movieList.is_collect = _movieList.IsCollected ? 0 : 1;
            RaiseHeaderPropertiesChanged();
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message);
        }
        finally
        {
            IsCollectLoading = false;
        }
    }

    private void OpenEdit()
    {
        TheaterMovieListNavigationHelper.NavigateToMovieListEditor(_regionManager, _eventAggregator, _movieList);
    }

    /// <summary>
    /// Reloads from page one so the editor's changes show, and refreshes the header from the
    /// current model.
    /// </summary>
    private void OnMovieListChanged(KeyDictionary message)
    {
        _ = LoadPageAsync(reset: true);
        RaiseHeaderPropertiesChanged();
    }

    private void ConfirmDelete()
    {
        _dialog.ShowDialog(
            PrismManager.CloseConfirm,
            new DialogParameters
            {
                { "Title", Lang.TheaterMovieListDeleteTitle },
                { "ConfirmMessage", Lang.TheaterMovieListDeleteMessage },
                { "ConfirmButtonText", Lang.Delete }
            },
            async args =>
            {
                // Only a Yes confirmation deletes. The lambda is async, so the dialog callback
                // does not wait for the deletion to finish.
                if (args.Result != ButtonResult.Yes)
                    return;
                await DeleteAsync();
            });
    }

    private async Task DeleteAsync()
    {
        try
        {
            var json = await FbInterface.Movie_playlist_deleteAsync(_movieList.id);
            var result = JsonOperation.DeserializeObject<CodeMsgModel>(json) ?? new CodeMsgModel { code = -1, msg = json ?? string.Empty };
            if (result.code != 1)
            {
                ShowMessage(result.msg);
                return;
            }
            // After a successful delete the view steps back, because the list no longer exists.
            GoBack();
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message);
        }
    }

    private void GoBack()
    {
        // Does nothing when the region journal has no earlier entry.
        var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal is not null && journal.CanGoBack)
            journal.GoBack();
    }

    /// <summary>
    /// Raised together because each of these properties reads _movieList.
    /// </summary>
    private void RaiseHeaderPropertiesChanged()
    {
        RaisePropertyChanged(nameof(MovieList));
        RaisePropertyChanged(nameof(ShowOwnerActions));
        RaisePropertyChanged(nameof(IsCollected));
        RaisePropertyChanged(nameof(ShowUserInfo));
        RaisePropertyChanged(nameof(MovieCountText));
    }

    private void ShowMessage(string message)
    {
        // Blank messages are ignored. Others appear as a tooltip dialog with code -1.
        if (string.IsNullOrWhiteSpace(message))
            return;
        _dialog.ShowDialog(
            PrismManager.TooltipView,
            new DialogParameters { { "Msg", new CodeMsgModel { code = -1, msg = message } } },
            null!);
    }
}
