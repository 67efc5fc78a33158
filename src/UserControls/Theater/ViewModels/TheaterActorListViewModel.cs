/*
 * Shows the paged cast list for one title, identified by an imdb id. The id comes from the
 * "ImdbId" parameter, or from the "Media" parameter's imdb_id when that is blank. Arriving resets
 * paging and loads page 1. Scroll events near the bottom load and append the next page. Loading
 * holds the last page index, the end-of-list flag and the load-more flag. A sequence counter drops
 * stale responses. Choosing an actor opens the actor detail view in the same region.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal sealed class TheaterActorListViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Used both as the request size and on Loading; a page with fewer items than this ends the
    /// list.
    /// </summary>
    private const int PageLimit = 50;

    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Each LoadPageAsync call, reset or load-more, takes a new number, and only the latest call
    /// applies its result.
    /// </summary>
    private int _loadSequence;
    private bool _isLoading;
    private string _errorMessage;
    private string _imdbId = string.Empty;
    /// <summary>
    /// Set only once actors exist for the title, so an empty or failed title is fetched again on
    /// the next visit.
    /// </summary>
    private string _loadedImdbId = string.Empty;

    public LoadingMoreModel Loading { get; } = new()
    {
        Pagelimit = PageLimit
    };

    public ObservableCollection<TheaterDetailActorItem> Actors { get; } = new();

    public TheaterActorListViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;

        BackCommand = new DelegateCommand(GoBack);
        OpenActorCommand = new DelegateCommand<object>(OpenActor);
        ScrollChangedCommand = new DelegateCommand<object>(OnScrollChanged);
    }

    public DelegateCommand BackCommand { get; }
    public DelegateCommand<object> OpenActorCommand { get; }
    public DelegateCommand<object> ScrollChangedCommand { get; }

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
    /// Does not depend on Actors, so it is true for an empty cast as well.
    /// </summary>
    public bool ShowContent => !IsLoading && string.IsNullOrEmpty(ErrorMessage);
    /// <summary>
    /// Only true while the list is empty, so a load-more keeps the existing items visible.
    /// </summary>
    public bool ShowLoading => IsLoading && Actors.Count == 0;
    public bool ShowBackButton => true;
    /// <summary>
    /// The collection does not notify this property; LoadPageAsync raises it in its finally block.
    /// </summary>
    public bool HasActors => Actors.Count > 0;

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        var imdbId = navigationContext.Parameters.GetValue<string>("ImdbId") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(imdbId))
        {
            var media = navigationContext.Parameters.GetValue<TheaterMediaModel>("Media");
            if (media != null)
            {
                imdbId = media.imdb_id;
            }
        }

        if (string.IsNullOrWhiteSpace(imdbId))
        {
            ErrorMessage = Lang.TheaterLoadFailed;
            return;
        }

        // Compared case-insensitively; returning to a title that already has actors keeps the list
        // and its paging without a reload.
        if (string.Equals(_loadedImdbId, imdbId, StringComparison.OrdinalIgnoreCase)
            && Actors.Count > 0)
        {
            _imdbId = imdbId;
            return;
        }

        _imdbId = imdbId;
        // Paging must be reset before the load, or an end flag left from the previous title would
        // block load-more.
        Loading.IndexPage = 0;
        Loading.IsLastPage = false;
        _ = LoadPageAsync(true);
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        var targetUri = navigationContext.Uri?.OriginalString;
        if (string.Equals(targetUri, PrismManager.TheaterMovieDetailView, StringComparison.Ordinal)
            || string.Equals(targetUri, PrismManager.TheaterTvDetailView, StringComparison.Ordinal)
            || string.Equals(targetUri, PrismManager.TheaterActorDetailView, StringComparison.Ordinal))
        {
            return;
        }

        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.FebMainWindowViewModel,
            new Dictionary<string, object>
            {
                ["ShowMetadataPanel"] = null
            }));
    }

    private async Task LoadPageAsync(bool reset)
    {
        var sequence = Interlocked.Increment(ref _loadSequence);
        if (reset)
        {
            IsLoading = true;
            ErrorMessage = null;
            // Clearing on reset keeps the previous title's actors from mixing with page 1.
            Actors.Clear();
        }

        // Example: after pages 1 and 2, IndexPage is 2, so the next load-more asks for page 3.
        var page = reset ? 1 : Loading.IndexPage + 1;
        try
        {
            var result = await FbInterface.Imdb_actor_listAsync(_imdbId, page, PageLimit);
            if (sequence != _loadSequence)
            {
                return;
            }

            // With nothing shown yet the failure becomes an error; otherwise the list is marked
            // ended so scrolling stops asking.
            if (!TheaterMediaDetailParser.TryParseActorList(result, out var status, out var items))
            {
                if (reset || Actors.Count == 0)
                {
                    ErrorMessage = string.IsNullOrWhiteSpace(status.msg) ? Lang.TheaterLoadFailed : status.msg;
                }
                else
                {
                    Loading.IsLastPage = true;
                }
                return;
            }

            // Advanced only after a good parse; an exception leaves it unchanged, so the next
            // load-more asks for the same page again.
            Loading.IndexPage = page;
            // Example with limit 50: 37 items end the list; exactly 50 leads to another request,
            // which may return 0 and end it then.
            if (items.Count == 0 || items.Count < PageLimit)
            {
                Loading.IsLastPage = true;
            }

            foreach (var item in items)
            {
                Actors.Add(item);
            }

            if (Actors.Count > 0)
            {
                _loadedImdbId = _imdbId;
            }
        }
        catch (Exception ex)
        {
            // A failed load-more while actors are shown stays silent and keeps the loaded items.
            if (sequence == _loadSequence && (reset || Actors.Count == 0))
            {
                ErrorMessage = ex.Message;
            }
        }
        finally
        {
            // Only the current call resets both busy flags, so an older call cannot end a newer
            // load's state.
            if (sequence == _loadSequence)
            {
                IsLoading = false;
                Loading.IsLoadingMore = false;
                RaisePropertyChanged(nameof(HasActors));
            }
        }
    }

    private void OnScrollChanged(object parameter)
    {
        // Loads nothing unless Loading allows another page and the scroll position is near the
        // bottom or leaves free space.
        if (!Loading.CanUpdateData || !UIHelper.IsScrollNearBottomOrHasSpace(parameter))
        {
            return;
        }

        // Set before the request starts and cleared in LoadPageAsync's finally block.
        Loading.IsLoadingMore = true;
        _ = LoadPageAsync(false);
    }

    private void OpenActor(object parameter)
    {
        // Skips entries flagged IsMoreItem and entries without a valid actor id.
        if (parameter is not TheaterDetailActorItem actor || actor.IsMoreItem || actor.actor_id <= 0)
        {
            return;
        }

        // The list item is passed as "Actor"; the detail view seeds its header from it before
        // fetching the full record.
        _regionManager.RequestNavigate(
            PrismManager.FileInfoContentViewRegionName,
            PrismManager.TheaterActorDetailView,
            args =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.FebMainWindowViewModel,
                    new Dictionary<string, object>
                    {
                        ["Journal"] = args.Context.NavigationService.Journal
                    }));
            },
            new NavigationParameters
            {
                { "Actor", actor }
            }
        );
    }

    private void GoBack()
    {
        var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal != null && journal.CanGoBack)
        {
            journal.GoBack();
        }
    }
}
