/*
 * Shows the recommended playlist sections fetched in one request and routes each tap to another
 * page or to playback. LoadAsync fills Sections, and a sequence counter drops responses that a
 * newer load has superseded. Play-progress messages on the event aggregator force a reload once
 * sections exist. Taps on items and on section "more" buttons go through the navigation helper,
 * and only recent-play media cards resume playback instead. The instance is reused across
 * navigations, so loaded sections stay until a refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using ObroLio.Resources.UserControls.Theater.Views;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// Theater 影视榜推荐列表ViewModel
/// </summary>
internal sealed class TheaterMovieListRecommendViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Limit passed with the single playlist request; only page 1 is ever requested.
    /// </summary>
    private const int PageLimit = 20;

    private readonly IDialogService _dialog;
    private readonly IContainerExtension _container;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Each load takes the next value; only the load holding the latest value may set the error,
    /// the sections or the spinner.
    /// </summary>
    private int _loadSequence;
    private bool _isLoading;
    private string? _errorMessage;

    public ObservableCollection<TheaterSectionModel> Sections { get; } = new();

    public TheaterMovieListRecommendViewModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        BackCommand = new DelegateCommand(GoBack);
        RefreshCommand = new DelegateCommand(() => _ = LoadAsync(true));
        SectionMoreCommand = new DelegateCommand<object>(section =>
        {
            if (section is TheaterSectionModel sectionModel)
                NavigateToSectionList(sectionModel);
        });
        ItemClickCommand = new DelegateCommand<object>(HandleItemClick);
        ItemDetailCommand = new DelegateCommand<object>(item =>
        {
            if (item is TheaterDisplayItemModel displayItem)
                HandleItemDetail(displayItem);
        });
        // Only messages carrying the PlayProgressChanged key reach the handler, and they arrive on
        // the UI thread. Passing false keeps just a weak reference, so the subscription alone does
        // not keep this view model alive.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnPlayProgressChanged, ThreadOption.UIThread, false,
            msg => msg.Value.ContainsKey(PrismManager.PlayProgressChanged));
    }

    private void OnPlayProgressChanged(KeyDictionary message)
    {
        // Before the first load has produced sections there is nothing to refresh, so the message
        // is ignored.
        if (Sections.Count == 0)
            return;
        _ = LoadAsync(true);
    }

    public DelegateCommand BackCommand { get; }
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<object> SectionMoreCommand { get; }
    public DelegateCommand<object> ItemClickCommand { get; }
    public DelegateCommand<object> ItemDetailCommand { get; }
    public string Title => Lang.TheaterMovieListRecommend;

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // SetProperty returns true only when the value really changes, and only then are the
            // dependent flags re-announced.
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
    /// Content is hidden both while loading and when an error message is set.
    /// </summary>
    public bool ShowContent => !IsLoading && string.IsNullOrEmpty(ErrorMessage);
    public bool ShowLoading => IsLoading;

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Each arrival also points the metadata region at the metadata view with the theater icon.
        _regionManager.RequestNavigate(
            PrismManager.FileInfoMetadataViewRegionName,
            PrismManager.FileInfoMetadataView,
            new NavigationParameters
            {
                { "ModuleDetailIcon", "/Resources/Images/SidebarDetail/DetailTheater.png" }
            });

        // Loads only when empty; because IsNavigationTarget returns true the instance is reused,
        // so returning here keeps the earlier sections.
        if (Sections.Count == 0)
            _ = LoadAsync(false);
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    private async Task LoadAsync(bool forceRefresh)
    {
        // A plain load is skipped while another is running. A forced one always starts and makes
        // the running one stale.
        if (IsLoading && !forceRefresh)
            return;
        var sequence = Interlocked.Increment(ref _loadSequence);
        IsLoading = true;
        ErrorMessage = null;
        // A forced refresh empties the list at once; a plain load keeps old sections until the new
        // ones arrive.
        if (forceRefresh)
            Sections.Clear();
        try
        {
            var text = await FbInterface.Movie_home_playlistAsync("all", 1, PageLimit);
            // A superseded load returns straight after the await, before parsing; the finally then
            // leaves IsLoading to the newer load.
            if (sequence != _loadSequence)
                return;
            if (!TheaterSectionParser.TryParseResponse(text, out var result, out var sections))
            {
                // The server's msg is shown when it has text; otherwise the generic load-failed
                // text is used.
                ErrorMessage = string.IsNullOrWhiteSpace(result.msg) ? Lang.TheaterLoadFailed : result.msg;
                return;
            }

            Sections.Clear();
            foreach (var section in sections)
                Sections.Add(section);
        }
        catch (Exception ex)
        {
            // The exception text becomes the visible error, but only for the current load.
            if (sequence == _loadSequence)
                ErrorMessage = ex.Message;
        }
        finally
        {
            if (sequence == _loadSequence)
                IsLoading = false;
        }
    }

    private void HandleItemClick(object? parameter)
    {
        if (parameter is not TheaterDisplayItemModel item)
            return;
        // Checked in order: genre, then compilation, then media. An item of another kind, or one
        // missing its payload, does nothing.
        if (item is { Kind: TheaterDisplayItemKind.Genre, Genre: not null })
        {
            TheaterMovieListNavigationHelper.NavigateToGenreMediaList(
                _regionManager, _eventAggregator, item.Genre.name);
            return;
        }

        if (item is { Kind: TheaterDisplayItemKind.Compilation, Compilation: not null })
        {
            // The section type tells the detail page where the compilation came from; see
            // ResolveCompilationSectionType.
            var sectionType = ResolveCompilationSectionType(item);
            TheaterMovieListNavigationHelper.NavigateToCompilationDetail(
                _regionManager, _eventAggregator, sectionType, item.Compilation);
            return;
        }

        if (item.Kind != TheaterDisplayItemKind.Media || item.Media == null)
            return;

        // Recent-play cards resume playback; the returned task is not awaited, so this handler
        // returns at once.
        if (item.CardLayout == TheaterCardLayout.RecentPlay)
        {
            TheaterPlaybackHelper.ContinuePlayAsync(
                item.Media,
                item.SourceSectionType,
                _dialog,
                _container,
                _regionManager,
                _eventAggregator);
            return;
        }
        
        TheaterMovieListNavigationHelper.NavigateToMediaDetail(
            _regionManager, _eventAggregator, item);
    }
    
    /// <summary>
    /// Unlike a click, the detail action opens the detail page even for recent-play cards.
    /// </summary>
    private void HandleItemDetail(TheaterDisplayItemModel item)
    {
        if (item.Kind != TheaterDisplayItemKind.Media || item.Media == null)
            return;
        TheaterMovieListNavigationHelper.NavigateToMediaDetail(
            _regionManager, _eventAggregator, item);
    }

    private void NavigateToSectionList(TheaterSectionModel section)
    {
        // Genre and any unlisted type both open the media list from the home playlist; only
        // Festival and Streaming open a compilation list.
        switch (section.SectionType)
        {
            case TheaterSectionType.Genre:
                TheaterMovieListNavigationHelper.NavigateToMediaListSection(
                    _regionManager, _eventAggregator, section, useHomePlaylist: true);
                break;
            case TheaterSectionType.Festival:
            case TheaterSectionType.Streaming:
                TheaterMovieListNavigationHelper.NavigateToCompilationList(
                    _regionManager, _eventAggregator, section);
                break;
            default:
                TheaterMovieListNavigationHelper.NavigateToMediaListSection(
                    _regionManager, _eventAggregator, section, useHomePlaylist: true);
                break;
        }
    }

    /// <summary>
    /// A compilation is looked up in the loaded Festival or Streaming sections by id, and Streaming
    /// is used when it is in neither.
    /// </summary>
    private TheaterSectionType ResolveCompilationSectionType(TheaterDisplayItemModel item)
    {
        if (item.Compilation == null)
            return TheaterSectionType.Streaming;

        foreach (var section in Sections)
        {
            if (section.SectionType is not (TheaterSectionType.Festival or TheaterSectionType.Streaming))
                continue;
            // The first Festival or Streaming section in display order that holds the same
            // compilation id decides the type. For example, id 7 found first in a Festival section
            // gives Festival.
            if (section.Items.Any(x => x.Compilation?.id == item.Compilation.id))
                return section.SectionType;
        }

        return TheaterSectionType.Streaming;
    }

    private void GoBack()
    {
        // Does nothing when the content region has no journal or no earlier entry.
        var journal = _regionManager.Regions[ObroLio.Resources.Extensions.PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal?.CanGoBack == true)
            journal.GoBack();
    }
}
