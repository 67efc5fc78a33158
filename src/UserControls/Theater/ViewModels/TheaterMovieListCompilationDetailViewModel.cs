/*
 * Shows one compilation of movie lists with paged loading. Navigation supplies a section type and
 * a TheaterCompilationModel; OnNavigatedTo updates the header and loads page 1. Scrolling near the
 * bottom then loads later pages. The section type picks the festival or streaming endpoint,
 * TheaterMovieListParser parses each response, and each page is appended to Items. A sequence
 * counter shared by all loads lets only the most recent call change state, so results of older
 * requests still in flight are dropped.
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
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// 影劇院追劇系列詳情頁 ViewModel
/// </summary>
internal sealed class TheaterMovieListCompilationDetailViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Page size sent to the API and the threshold for detecting the last page; Loading below is
    /// given the same 50 as a separate literal, so both must change together.
    /// </summary>
    private const int PageLimit = 50;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Incremented by each LoadPageAsync call; a call applies its results only while its own number
    /// is still the latest.
    /// </summary>
    private int _loadSequence;

    /// <summary>
    /// Holds the paging state shared with the scroll handler: current page index, last-page flag
    /// and load-more flag.
    /// </summary>
    public LoadingMoreModel Loading { get; } = new() { Pagelimit = 50 };
    public ObservableCollection<TheaterMovieListModel> Items { get; } = new();
    public DelegateCommand BackCommand { get; }
    public DelegateCommand<object> ScrollChangedCommand { get; }
    public DelegateCommand<object> MovieListItemClickCommand { get; }
    private bool _isLoading;
    private string? _errorMessage;
    /// <summary>
    /// Starts as an empty model so Title and BannerUrl have a value before the first navigation.
    /// </summary>
    private TheaterCompilationModel _compilation = new();
    private TheaterSectionType _sectionType = TheaterSectionType.Streaming;

    /// <summary>
    /// 目前系列
    /// </summary>
    public TheaterCompilationModel Compilation
    {
        get => _compilation;
    }

    /// <summary>
    /// 橫幅圖片 URL
    /// </summary>
    public string BannerUrl => TheaterImageUrlHelper.Resolve(_compilation.img);

    /// <summary>
    /// 抬頭標題
    /// </summary>
    public string Title => _compilation.name;

    /// <summary>
    /// 是否載入中
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // ShowContent and ShowLoading are computed from IsLoading, so they are notified here.
            if (SetProperty(ref _isLoading, value))
            {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowLoading));
            }
        }
    }

    /// <summary>
    /// 錯誤訊息
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                RaisePropertyChanged(nameof(ShowContent));
            }
        }
    }

    /// <summary>
    /// 是否顯示內容
    /// </summary>
    public bool ShowContent => !IsLoading && string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// 是否顯示載入中
    /// </summary>
    public bool ShowLoading => IsLoading;

    public TheaterMovieListCompilationDetailViewModel(
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        BackCommand = new DelegateCommand(GoBack);
        ScrollChangedCommand = new DelegateCommand<object>(OnScrollChanged);
        MovieListItemClickCommand = new DelegateCommand<object>(item =>
        {
            if (item is TheaterMovieListModel model)
            {
                TheaterMovieListNavigationHelper.NavigateToMovieListDetail(_regionManager, _eventAggregator, model);
            }
        });
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _regionManager.RequestNavigate(
            PrismManager.FileInfoMetadataViewRegionName,
            PrismManager.FileInfoMetadataView,
            new NavigationParameters
            {
                {"ModuleDetailIcon", "/Resources/Images/SidebarDetail/DetailTheater.png"}
            });

        _sectionType = navigationContext.Parameters.GetValue<TheaterSectionType>("SectionType");

        TheaterCompilationModel? compilation = navigationContext.Parameters.GetValue<TheaterCompilationModel>("Compilation");
        // When no compilation is passed, the previously shown one is kept and reloaded.
        if (compilation is not null)
        {
            _compilation = compilation;
        }

        RaiseHeaderPropertiesChanged();
        // Resets paging so a compilation whose pages were exhausted earlier can load again.
        Loading.IndexPage = 0;
        Loading.IsLastPage = false;
        // Not awaited; LoadPageAsync catches its own exceptions and reports them through
        // ErrorMessage.
        _ = LoadPageAsync(reset: true);
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// 載入指定頁
    /// </summary>
    private async Task LoadPageAsync(bool reset)
    {
        // Interlocked.Increment returns the new value. Example: a first load gets 1, a second load
        // started before it finishes gets 2, and the first then returns at the check after its
        // await.
        int sequence = Interlocked.Increment(ref _loadSequence);

        // Only a reset shows the full loading state and clears the list; a load-more keeps the
        // existing items.
        if (reset)
        {
            IsLoading = true;
            ErrorMessage = null;
            Items.Clear();
        }

        // A reset always asks for page 1; otherwise the page after the last successful one.
        // Example: after pages 1 and 2 loaded, IndexPage is 2 and page 3 is requested.
        int page = reset ? 1 : Loading.IndexPage + 1;

        try
        {
            string responseStr;

            if (_sectionType == TheaterSectionType.Festival)
            {
                responseStr = await FbInterface.Movie_festival_detailAsync(_compilation.id, page, PageLimit);
            }
            else
            {
                responseStr = await FbInterface.Movie_streaming_detailAsync(_compilation.id, page, PageLimit);
            }

            // A newer load started during the await, so this result is dropped; the finally block
            // also skips clearing the flags.
            if (sequence != _loadSequence)
            {
                return;
            }

            // On a parse failure the error is shown only when nothing is on screen. Otherwise the
            // failed page is dropped and IndexPage stays unchanged, so the next scroll asks for
            // the same page again.
            if (!TheaterMovieListParser.TryParseListResponse(responseStr, out CodeMsgModel? codeMsg, out List<TheaterMovieListModel> pageItems, out int totaldata))
            {
                if (reset || Items.Count == 0)
                {
                    // Uses the server's message unless it is blank, else the generic failure text.
                    ErrorMessage = string.IsNullOrWhiteSpace(codeMsg.msg) ? Lang.TheaterLoadFailed : codeMsg.msg;
                }
                return;
            }

            // IndexPage advances only after a successful parse.
            Loading.IndexPage = page;
            // A page shorter than PageLimit ends paging. Example: 37 items is fewer than 50, so it
            // is the last page. A full page of 50 leaves paging open, so a total that is an exact
            // multiple of 50 costs one extra request that returns 0 items.
            if (pageItems.Count == 0 || pageItems.Count < PageLimit)
            {
                Loading.IsLastPage = true;
            }

            foreach (TheaterMovieListModel item in pageItems)
            {
                Items.Add(item);
            }
        }
        catch (Exception ex)
        {
            // Exceptions follow the same rule as parse failures and are ignored when this load is
            // no longer the latest.
            if (sequence == _loadSequence && (reset || Items.Count == 0))
            {
                ErrorMessage = ex.Message;
            }
        }
        finally
        {
            // Only the latest call clears the loading flags, so an outdated call cannot hide the
            // indicator of a newer load.
            if (sequence == _loadSequence)
            {
                IsLoading = false;
                Loading.IsLoadingMore = false;
            }
        }
    }

    private void OnScrollChanged(object? parameter)
    {
        // Loading decides through CanUpdateData whether another page may be requested; the
        // IsLoadingMore flag set below is cleared in LoadPageAsync's finally block.
        if (!Loading.CanUpdateData)
        {
            return;
        }

        if (!UIHelper.IsScrollNearBottomOrHasSpace(parameter))
        {
            return;
        }

        // Set before the load starts, so Loading already reports a load in progress while the
        // request runs.
        Loading.IsLoadingMore = true;
        _ = LoadPageAsync(reset: false);
    }

    private void RaiseHeaderPropertiesChanged()
    {
        RaisePropertyChanged(nameof(Compilation));
        RaisePropertyChanged(nameof(BannerUrl));
        RaisePropertyChanged(nameof(Title));
    }

    private void GoBack()
    {
        // There is no fallback target; with no history in the region, the back command does
        // nothing.
        IRegionNavigationJournal? journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal is not null && journal.CanGoBack)
        {
            journal.GoBack();
        }
    }
}
