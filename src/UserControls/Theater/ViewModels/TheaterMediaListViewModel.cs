/*
 * Shows a paged list of theater media for a home section, a genre browse or a genre-name search,
 * and lets the user open, continue or clear items. OnNavigatedTo reads the navigation parameters,
 * picks the list mode and section kind, and starts LoadPageAsync from page 1. LoadPageAsync
 * fetches JSON from FbInterface, parses it with TheaterSectionParser and appends the results to
 * Items. Scroll events append later pages, and play-progress messages reload recent-play lists. A
 * shared sequence counter lets only the newest load change state, so a slow older response cannot
 * overwrite a newer list.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Controls;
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
using System.Threading;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal sealed class TheaterMediaListViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Serves as both the request page size and the last-page test: a page with fewer items than
    /// this ends paging.
    /// </summary>
    private const int PageLimit = 50;
    private readonly IDialogService _dialog;
    private readonly IContainerExtension _container;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Raised by every LoadPageAsync call; a load whose captured value no longer matches was
    /// superseded and must not touch Items or the loading flags.
    /// </summary>
    private int _loadSequence;
    private TheaterMediaListMode _listMode = TheaterMediaListMode.Section;
    /// <summary>
    /// Chooses the home-playlist endpoint over the plain home endpoint for section loads.
    /// </summary>
    private bool _useHomePlaylist;
    private bool _isRecentLayout;
    private bool _isTvShowSection;
    private bool _isLoading;
    private string _title = string.Empty;
    private string _errorMessage;
    /// <summary>
    /// Stays empty when no section was supplied; OnNavigatedTo then shows an error instead of
    /// loading.
    /// </summary>
    private string _sectionType = string.Empty;
    private string _genreName = string.Empty;
    private TheaterSectionType _sectionKind = TheaterSectionType.General;

    /// <summary>
    /// Paging state shared with the view: IndexPage is the last page loaded, and IsLastPage and
    /// IsLoadingMore gate further scroll loads.
    /// </summary>
    public LoadingMoreModel Loading { get; } = new()
    {
        Pagelimit = PageLimit
    };

    public ObservableCollection<TheaterDisplayItemModel> Items { get; } = new();

    public TheaterMediaListViewModel(
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;

        BackCommand = new DelegateCommand(GoBack);
        ClearCommand = new DelegateCommand(ClearAll);
        ScrollChangedCommand = new DelegateCommand<object>(OnScrollChanged);
        ItemClickCommand = new DelegateCommand<object>(HandleItemClick);
        ItemDetailCommand = new DelegateCommand<object>(item =>
        {
            if (item is TheaterDisplayItemModel model)
            {
                NavigateToMediaDetail(model);
            }
        });
        // The filter passes only messages whose dictionary holds the play-progress key, delivery
        // is marshalled to the UI thread, and false keeps just a weak reference, so the
        // subscription does not keep this view model alive.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
            OnPlayProgressChanged,
            ThreadOption.UIThread,
            false,
            msg => msg.Value.ContainsKey(PrismManager.PlayProgressChanged));
    }

    /// <summary>
    /// Reloads from page 1 so recent-play cards show current progress; other layouts, or a view
    /// that has no section yet, ignore the message.
    /// </summary>
    private void OnPlayProgressChanged(KeyDictionary message)
    {
        if (!IsRecentLayout || string.IsNullOrWhiteSpace(_sectionType))
        {
            return;
        }

        _ = LoadPageAsync(reset: true);
    }

    public DelegateCommand BackCommand { get; }
    public DelegateCommand ClearCommand { get; }
    public DelegateCommand<object> ScrollChangedCommand { get; }
    public DelegateCommand<object> ItemClickCommand { get; }
    public DelegateCommand<object> ItemDetailCommand { get; }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    /// <summary>
    /// GridLayoutMode is derived from this flag, so its change must be raised together with it.
    /// </summary>
    public bool IsRecentLayout
    {
        get => _isRecentLayout;
        private set
        {
            if (SetProperty(ref _isRecentLayout, value))
            {
                RaisePropertyChanged(nameof(GridLayoutMode));
            }
        }
    }

    public bool IsTvShowSection
    {
        get => _isTvShowSection;
        private set => SetProperty(ref _isTvShowSection, value);
    }

    public bool SupportsHistoryClear =>
        _sectionKind is TheaterSectionType.Recent or TheaterSectionType.WatchAgain;

    /// <summary>
    /// Items.Count is not observed, so every code path that changes Items raises this property and
    /// HasItems by hand.
    /// </summary>
    public bool ShowClearButton => SupportsHistoryClear && Items.Count > 0;

    public bool IsGenreBrowse => _listMode == TheaterMediaListMode.GenreBrowse;

    /// <summary>
    /// Recent layout takes precedence over genre browse; a genre-name search is neither, so it
    /// falls through to CoverOnly.
    /// </summary>
    public TheaterMediaListGridLayoutMode GridLayoutMode
    {
        get
        {
            if (IsRecentLayout)
            {
                return TheaterMediaListGridLayoutMode.RecentPlay;
            }

            if (IsGenreBrowse)
            {
                return TheaterMediaListGridLayoutMode.Genre;
            }

            return TheaterMediaListGridLayoutMode.CoverOnly;
        }
    }

    /// <summary>
    /// ShowContent and ShowLoading are computed from this flag and would go stale in the view
    /// unless they are raised here.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowLoading));
                RaisePropertyChanged(nameof(ShowBackButton));
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowBackButton));
            }
        }
    }

    /// <summary>
    /// After a failed first load, IsLoading is false but ErrorMessage is set, so content stays
    /// hidden behind the error.
    /// </summary>
    public bool ShowContent => !IsLoading && string.IsNullOrEmpty(ErrorMessage);
    public bool ShowLoading => IsLoading;
    public bool ShowBackButton => true;
    public bool HasItems => Items.Count > 0;

    /// <summary>
    /// Because IsNavigationTarget returns true, Prism reuses this instance, so each navigation here
    /// reassigns the mode, title and paging before loading.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // A genre name wins over any section parameters and always runs as a General-kind search
        // without the recent layout.
        _genreName = navigationContext.Parameters.GetValue<string>("GenreName") ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(_genreName))
        {
            _listMode = TheaterMediaListMode.GenreSearch;
            Title = _genreName;
            _sectionKind = TheaterSectionType.General;
            IsTvShowSection = false;
            IsRecentLayout = false;
            RaisePropertyChanged(nameof(IsGenreBrowse));
            RaisePropertyChanged(nameof(GridLayoutMode));
            Loading.IndexPage = 0;
            Loading.IsLastPage = false;
            _ = LoadPageAsync(reset: true);
            return;
        }

        // A section model supplies type, title, kind and the TV flag together; without one, each
        // value is read from its own parameter and the kind is parsed from the type string.
        if (navigationContext.Parameters.GetValue<TheaterSectionModel>("Section") is { } section)
        {
            ApplySection(section);
            _useHomePlaylist = navigationContext.Parameters.GetValue<bool>("UseHomePlaylist");
            _listMode = section.SectionType == TheaterSectionType.Genre
                ? TheaterMediaListMode.GenreBrowse
                : TheaterMediaListMode.Section;
        }
        else
        {
            _useHomePlaylist = navigationContext.Parameters.GetValue<bool>("UseHomePlaylist");
            _sectionType = navigationContext.Parameters.GetValue<string>("SectionType") ?? string.Empty;
            Title = navigationContext.Parameters.GetValue<string>("Title") ?? string.Empty;
            _sectionKind = TheaterSectionParser.ResolveSectionType(_sectionType);
            IsTvShowSection = navigationContext.Parameters.GetValue<bool>("IsTvShowSection");
            _listMode = _sectionKind == TheaterSectionType.Genre
                ? TheaterMediaListMode.GenreBrowse
                : TheaterMediaListMode.Section;
        }

        // Nothing can be requested without a section type, so the error replaces the list and no
        // load starts.
        if (string.IsNullOrWhiteSpace(_sectionType))
        {
            ErrorMessage = Lang.TheaterLoadFailed;
            return;
        }

        // The recent-play layout applies only in Section mode, for Recent or WatchAgain sections.
        IsRecentLayout = _listMode == TheaterMediaListMode.Section
                         && _sectionKind is TheaterSectionType.Recent or TheaterSectionType.WatchAgain;
        RaisePropertyChanged(nameof(IsGenreBrowse));
        RaisePropertyChanged(nameof(GridLayoutMode));
        // Paging is reset before loading, because the same instance may still hold the paging
        // state of an earlier list.
        Loading.IndexPage = 0;
        Loading.IsLastPage = false;
        _ = LoadPageAsync(reset: true);
    }

    /// <summary>
    /// Returning true makes Prism reuse this instance for every navigation to the view, including
    /// genre lists opened from it.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // Going on to a movie or TV detail view leaves the main window's metadata panel as it is;
        // any other target sends a null ShowMetadataPanel entry to clear it.
        var targetViewName = navigationContext.Uri?.OriginalString;
        if (string.Equals(targetViewName, PrismManager.TheaterMovieDetailView, StringComparison.Ordinal)
            || string.Equals(targetViewName, PrismManager.TheaterTvDetailView, StringComparison.Ordinal))
        {
            return;
        }

        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.FebMainWindowViewModel,
            new Dictionary<string, object?>
            {
                ["ShowMetadataPanel"] = null
            }));
    }

    private void ApplySection(TheaterSectionModel section)
    {
        _sectionType = section.type;
        Title = section.title;
        _sectionKind = section.SectionType;
        IsTvShowSection = section.IsTvShowSection;
    }

    /// <summary>
    /// A reset clears Items, shows the loading state and requests page 1; otherwise it appends page
    /// IndexPage + 1, so with IndexPage 2 it requests page 3.
    /// </summary>
    private async Task LoadPageAsync(bool reset)
    {
        var sequence = Interlocked.Increment(ref _loadSequence);
        if (reset)
        {
            IsLoading = true;
            ErrorMessage = null;
            Items.Clear();
            RaisePropertyChanged(nameof(ShowClearButton));
            RaisePropertyChanged(nameof(HasItems));
        }

        var page = reset ? 1 : Loading.IndexPage + 1;
        try
        {
            string json;
            if (_listMode == TheaterMediaListMode.GenreSearch)
            {
                json = await FbInterface.Movie_searchAsync(
                    "",
                    1,
                    page,
                    PageLimit,
                    "",
                    "",
                    _genreName,
                    "",
                    "title asc");
            }
            else
            {
                json = _useHomePlaylist
                    ? await FbInterface.Movie_home_playlistAsync(_sectionType, page, PageLimit)
                    : await FbInterface.Movie_homeAsync(_sectionType, page, PageLimit);
            }
            // Another load began while this one awaited, for example a progress reload during a
            // scroll load, so this response is dropped.
            if (sequence != _loadSequence)
            {
                return;
            }

            // Genre browse is parsed as genre tiles and a genre search as General media; section
            // mode uses the section's own kind.
            var sectionKind = _listMode == TheaterMediaListMode.GenreBrowse
                ? TheaterSectionType.Genre
                : _listMode == TheaterMediaListMode.GenreSearch
                    ? TheaterSectionType.General
                    : _sectionKind;
            if (!TheaterSectionParser.TryParseSectionMediaListResponse(
                    json,
                    sectionKind,
                    IsTvShowSection,
                    out var parsed,
                    out var items))
            {
                // A failed first page becomes the error state that hides content; a failed later
                // page keeps the loaded items and shows only a tooltip.
                if (reset || Items.Count == 0)
                {
                    ErrorMessage = string.IsNullOrWhiteSpace(parsed.msg) ? Lang.TheaterLoadFailed : parsed.msg;
                }
                else
                {
                    ShowMessage(parsed.msg);
                }

                return;
            }

            // IndexPage advances only after a successful parse, so a failed page is requested
            // again on the next scroll.
            Loading.IndexPage = page;
            // An empty page or a short one marks the end: with 50 requested and 37 returned paging
            // stops, while exactly 50 allows one more request.
            if (items.Count == 0)
            {
                Loading.IsLastPage = true;
            }
            else if (items.Count < PageLimit)
            {
                Loading.IsLastPage = true;
            }

            foreach (var item in items)
            {
                Items.Add(item);
            }
        }
        catch (Exception e)
        {
            // Exceptions become the error state only for the current load when there is nothing to
            // show; on a later page they are dropped silently.
            if (sequence == _loadSequence && (reset || Items.Count == 0))
            {
                ErrorMessage = e.Message;
            }
        }
        finally
        {
            // Only the current load clears the flags; a superseded load leaves them to the newer
            // one, which still owns them.
            if (sequence == _loadSequence)
            {
                IsLoading = false;
                Loading.IsLoadingMore = false;
                RaisePropertyChanged(nameof(ShowClearButton));
                RaisePropertyChanged(nameof(HasItems));
            }
        }
    }

    private void OnScrollChanged(object? parameter)
    {
        // Genre browse shows a single page, so scrolling never loads more.
        if (_listMode == TheaterMediaListMode.GenreBrowse)
        {
            return;
        }

        if (!Loading.CanUpdateData || !UIHelper.IsScrollNearBottomOrHasSpace(parameter))
        {
            return;
        }

        // IsLoadingMore is set before the load starts and is cleared in LoadPageAsync's finally
        // block.
        Loading.IsLoadingMore = true;
        _ = LoadPageAsync(reset: false);
    }

    private void HandleItemClick(object? parameter)
    {
        if (parameter is not TheaterDisplayItemModel item)
        {
            return;
        }

        // Genre tiles open a genre-name search list, and only media items go on to playback or
        // detail.
        if (item.Kind == TheaterDisplayItemKind.Genre && item.Genre is not null)
        {
            NavigateToGenreMediaList(item.Genre.name);
            return;
        }

        if (item.Kind != TheaterDisplayItemKind.Media || item.Media is not { } media)
        {
            return;
        }

        // In the recent layout a click continues playback directly; ItemDetailCommand is the route
        // to the detail view there.
        if (IsRecentLayout)
        {
            _ = TheaterPlaybackHelper.ContinuePlayAsync(
                media,
                _sectionKind,
                _dialog,
                _container,
                _regionManager,
                _eventAggregator);
            return;
        }

        NavigateToMediaDetail(item);
    }

    private void NavigateToGenreMediaList(string genreName)
    {
        if (string.IsNullOrWhiteSpace(genreName))
        {
            return;
        }

        // Navigates to this same view with only GenreName, and the callback passes the region's
        // journal to the main window view model.
        var parameters = new NavigationParameters
        {
            { "GenreName", genreName }
        };
        _regionManager.RequestNavigate(
            PrismManager.FileInfoContentViewRegionName,
            PrismManager.TheaterMediaListView,
            args => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object?>
                {
                    ["Journal"] = args.Context.NavigationService.Journal
                })),
            parameters);
    }

    private void NavigateToMediaDetail(TheaterDisplayItemModel item)
    {
        if (item.Kind != TheaterDisplayItemKind.Media || item.Media is not { } source)
        {
            return;
        }

        var media = source;
        // An item of type 3 that has a parent id is rebuilt as a type 2 item keyed by the parent
        // id, keeping its display fields; the source item is not changed.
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

        // IsMovie chooses between the movie and TV detail views, and the journal is passed on as
        // in the genre navigation.
        var viewName = media.IsMovie ? PrismManager.TheaterMovieDetailView : PrismManager.TheaterTvDetailView;
        var parameters = new NavigationParameters { { "Media", media } };
        _regionManager.RequestNavigate(
            PrismManager.FileInfoContentViewRegionName,
            viewName,
            args => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object?>
                {
                    ["Journal"] = args.Context.NavigationService.Journal
                })),
            parameters);
    }

    private void ClearAll()
    {
        // Only Recent and WatchAgain lists can be cleared, and only when they show items.
        if (!SupportsHistoryClear || Items.Count == 0)
        {
            return;
        }

        var (title, message) = _sectionKind switch
        {
            TheaterSectionType.Recent => (Lang.TheaterClearContinuePlayTitle, Lang.TheaterClearContinuePlayMessage),
            TheaterSectionType.WatchAgain => (Lang.TheaterClearWatchAgainTitle, Lang.TheaterClearWatchAgainMessage),
            _ => (string.Empty, string.Empty)
        };

        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        // The delete runs only when the confirmation dialog returns Yes.
        _dialog.ShowDialog(
            PrismManager.CloseConfirm,
            new DialogParameters
            {
                { "ConfirmMessage", message },
                { "Title", title },
                { "ConfirmButtonText", Lang.TheaterClear }
            },
            async args =>
            {
                if (args.Result != ButtonResult.Yes)
                {
                    return;
                }

                await DeleteHistoryAsync("all");
            });
    }

    /// <summary>
    /// A response code of 1 means success; JSON that deserializes to null is handled as code -1, so
    /// the failure tooltip is shown.
    /// </summary>
    private async Task DeleteHistoryAsync(string imdbId)
    {
        try
        {
            // Other section kinds give an empty string, and the method then returns without a
            // request or a message.
            var json = _sectionKind switch
            {
                TheaterSectionType.Recent => await FbInterface.Movie_recent_play_deleteAsync(imdbId),
                TheaterSectionType.WatchAgain => await FbInterface.Movie_watch_again_deleteAsync(imdbId),
                _ => string.Empty
            };
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var response = JsonOperation.DeserializeObject<CodeMsgModel>(json) ?? new CodeMsgModel { code = -1 };
            if (response.code != 1)
            {
                ShowMessage(string.IsNullOrWhiteSpace(response.msg) ? Lang.TheaterLoadFailed : response.msg);
                return;
            }

            // "all" empties the list and reloads from page 1; any other id removes just the
            // matching items, looping backwards so the indexes stay valid.
            if (imdbId == "all")
            {
                Items.Clear();
                Loading.IndexPage = 0;
                Loading.IsLastPage = false;
                await LoadPageAsync(reset: true);
            }
            else
            {
                for (var i = Items.Count - 1; i >= 0; i--)
                {
                    if (Items[i].Media?.imdb_id == imdbId)
                    {
                        Items.RemoveAt(i);
                    }
                }
            }

            RaisePropertyChanged(nameof(ShowClearButton));
            RaisePropertyChanged(nameof(HasItems));
        }
        catch (Exception e)
        {
            ShowMessage(e.Message);
        }
    }

    private void GoBack()
    {
        // Uses the content region's own journal, and does nothing when there is no earlier entry
        // to go back to.
        var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal?.CanGoBack == true)
        {
            journal.GoBack();
        }
    }

    /// <summary>
    /// Blank messages are dropped; others are wrapped as a code -1 CodeMsgModel for the tooltip
    /// dialog.
    /// </summary>
    private void ShowMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        _dialog.ShowDialog(PrismManager.TooltipView,
            new DialogParameters { { "Msg", new CodeMsgModel { code = -1, msg = message } } },
            null);
    }
}
