/*
 * Lets the user pick items from one paged listing, either media in a movies or TV section or
 * photos for a cover, and hands the choice to an editor page. OnNavigatedTo reads the purpose and
 * flags, then starts a reset load. LoadPageAsync appends one page per call, and OnScrollChanged
 * asks for the next page as the view nears the bottom. Clicks and select-all change IsSelected on
 * the items. ConfirmSelection publishes the chosen items through the event aggregator and then
 * steps back in the content region journal. _loadSequence is shared by every load so that only the
 * newest one may change the list or the paging state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// Theater 媒体选择列表ViewModel
/// </summary>
internal sealed class TheaterMovieListMediaPickerViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Page size sent with every listing request and used to spot the end: a page with fewer than
    /// 50 items marks the last page.
    /// </summary>
    private const int PageLimit = 50;

    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Each load takes the next value. A load whose value is no longer the latest discards its
    /// response and leaves IsLoading and paging alone.
    /// </summary>
    private int _loadSequence;
    private bool _isTvShowSection;
    private TheaterMovieListMediaPickerPurpose _purpose;
    private bool _singleSelect;
    private bool _isFavoritesMode;
    /// <summary>
    /// Folder id passed to the listing call. It is -1 for cover photos, otherwise -8 or -9 chosen
    /// by the IsMovies parameter, and -9 is what marks the TV section.
    /// </summary>
    private int _homeFid = -8;
    private bool _isLoading;

    public ObservableCollection<TheaterDisplayItemModel> Items { get; } = new();

    /// <summary>
    /// IndexPage holds the last page loaded (0 means none yet), and IsLastPage stops
    /// OnScrollChanged from asking for more.
    /// </summary>
    public LoadingMoreModel Loading { get; } = new() { Pagelimit = PageLimit };
    public TheaterMovieListMediaPickerViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;

        CancelCommand = new DelegateCommand(() => GoBack());
        // Done is enabled only while something is selected; selection changes and the end of each
        // load re-query this.
        DoneCommand = new DelegateCommand(ConfirmSelection, () => SelectedCount > 0);
        // Select-all is disabled in single-select (cover photo) mode and while the list is empty.
        SelectAllCommand = new DelegateCommand(ToggleSelectAll, () => !_singleSelect && Items.Count > 0);
        ItemClickCommand = new DelegateCommand<TheaterDisplayItemModel>(HandleItemClick);
        ScrollChangedCommand = new DelegateCommand<object>(OnScrollChanged);
    }

    public DelegateCommand CancelCommand { get; }
    public DelegateCommand DoneCommand { get; }
    public DelegateCommand SelectAllCommand { get; }
    public DelegateCommand<TheaterDisplayItemModel> ItemClickCommand { get; }
    public DelegateCommand<object> ScrollChangedCommand { get; }

    public string Title => _purpose == TheaterMovieListMediaPickerPurpose.CoverPhoto
        ? Lang.TheaterMovieListCoverPhotos
        : (_isTvShowSection ? Lang.TheaterTabTVShows : Lang.TheaterTabMovies);
    public bool ShowSelectAll => !_singleSelect;
    public bool IsCoverPhotoMode => _purpose == TheaterMovieListMediaPickerPurpose.CoverPhoto;
    public bool ShowMediaPickerGrid => !IsCoverPhotoMode;
    public string CancelText => Lang.Cancel;
    public string SelectAllText => IsAllSelected ? Lang.TheaterDeselectAll : Lang.TheaterSelectAll;
    public string DoneText => Lang.Done;
    /// <summary>
    /// Counted by scanning Items on every read, so nothing tells the view it changed unless
    /// RaiseSelectionPropertiesChanged is called.
    /// </summary>
    public int SelectedCount => Items.Count(item => item.IsSelected);
    /// <summary>
    /// An empty list never counts as all selected, so the select-all label then offers selecting.
    /// </summary>
    public bool IsAllSelected => Items.Count > 0 && SelectedCount == Items.Count;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }
    public bool ShowContent => !IsLoading;
    public bool HasItems => Items.Count > 0;
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        var purpose = navigationContext.Parameters.GetValue<TheaterMovieListMediaPickerPurpose>("Purpose");
        _purpose = purpose;
        // Cover photo mode is always single-select and always uses folder id -1, whatever IsMovies
        // says.
        _singleSelect = _purpose == TheaterMovieListMediaPickerPurpose.CoverPhoto;
        _isFavoritesMode = navigationContext.Parameters.ContainsKey("IsFavoritesMode") &&
                           navigationContext.Parameters.GetValue<bool>("IsFavoritesMode");
        _homeFid = _purpose == TheaterMovieListMediaPickerPurpose.CoverPhoto
            ? -1
            : (navigationContext.Parameters.GetValue<bool>("IsMovies") ? -8 : -9);
        _isTvShowSection = _homeFid == -9;
        Loading.IndexPage = 0;
        Loading.IsLastPage = false;
        RaisePropertyChanged(nameof(IsCoverPhotoMode));
        RaisePropertyChanged(nameof(ShowMediaPickerGrid));
        RaisePropertyChanged(nameof(Title));
        RaisePropertyChanged(nameof(ShowSelectAll));
        _ = LoadPageAsync(true);
    }

    /// <summary>
    /// Returning false makes Prism create a fresh view and view model for each navigation here
    /// instead of reusing this one.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    private async Task LoadPageAsync(bool reset)
    {
        // The number is taken before the first await. A reset from a new navigation, or another
        // scroll load, raises the counter and makes this load stale.
        var sequence = Interlocked.Increment(ref _loadSequence);
        if (reset)
        {
            IsLoading = true;
            Items.Clear();
            Loading.IndexPage = 0;
            Loading.IsLastPage = false;
        }

        try
        {
            // Pages are 1-based: after a reset IndexPage is 0, so page 1 is requested; on success
            // IndexPage becomes 1, and the next scroll asks for page 2.
            var page = Loading.IndexPage + 1;
            var text = await FbInterface.Home_dir_file_list_v2Async(_homeFid, page, PageLimit);

            bool ok;
            List<TheaterDisplayItemModel>? mediaItems;
            if (_purpose == TheaterMovieListMediaPickerPurpose.CoverPhoto)
                ok = TheaterSectionParser.TryParsePhotoFileListResponse(text, out _, out mediaItems);
            else
                ok = TheaterSectionParser.TryParseMediaListResponse(text, out _, out mediaItems);

            // On a parse failure the items and paging stay unchanged, so a later scroll requests
            // the same page again.
            if (!ok)
            {
                if (sequence == _loadSequence && reset)
                    IsLoading = false;
                return;
            }

            // The staleness check comes after parsing, so a stale response that parsed is still
            // dropped before it touches Items.
            if (sequence != _loadSequence)
                return;
            
            // Cleared again right before filling, so after a reset the list holds only this
            // response's items.
            if (reset)
                Items.Clear();
            
            foreach (var item in mediaItems!)
            {
                if (_purpose == TheaterMovieListMediaPickerPurpose.CoverPhoto)
                {
                    TheaterDisplayItemBuilder.ApplyPhotoCoverGridLayout(item);
                }
                else
                {
                    // A null Media or an IsMovie that is not false counts as a movie, but never in
                    // the TV section. For example, Media.IsMovie == false in the movies section
                    // gives false, and any item in the TV section gives false.
                    bool isMovie = !_isTvShowSection && item.Media?.IsMovie != false;
                    TheaterDisplayItemBuilder.ApplyGridLayout(item, _isTvShowSection);
                    TheaterDisplayItemBuilder.ApplyMovieListDetailLayout(item, isMovie);
                }
                // Items arrive unselected, so SelectedCount starts from zero for each new page.
                item.IsSelected = false;
                Items.Add(item);
            }

            Loading.IndexPage = page;
            // For example, 50 items back means more may follow; 37 items back means this was the
            // last page.
            Loading.IsLastPage = mediaItems!.Count < PageLimit;
        }
        catch
        {
            // Any exception ends paging for the current load without showing an error; the items
            // already shown stay.
            if (sequence == _loadSequence)
                Loading.IsLastPage = true;
        }
        finally
        {
            // Only the current load clears the spinner and refreshes the derived bindings and
            // command states, so a stale load finishing late cannot override them.
            if (sequence == _loadSequence)
            {
                IsLoading = false;
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(HasItems));
                DoneCommand.RaiseCanExecuteChanged();
                SelectAllCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private void OnScrollChanged(object? parameter)
    {
        if (parameter is not ScrollChangedEventArgs e)
            return;
        // IsLoading is set only by reset loads. While a scroll load runs, another scroll can start
        // a second one, and the sequence counter then lets only the newer one apply.
        if (Loading.IsLastPage || IsLoading || Items.Count == 0)
            return;
        // Fires when the bottom of the viewport is within 120 units of the end. For example,
        // offset 800 plus viewport 500 gives 1300, which is at least 1400 - 120 = 1280, so the
        // next page loads.
        if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 120)
            _ = LoadPageAsync(false);
    }

    private void HandleItemClick(TheaterDisplayItemModel? item)
    {
        if (item == null)
            return;

        // In single-select mode a click replaces any selection and confirms at once, so no Done
        // click is needed.
        if (_singleSelect)
        {
            foreach (var candidate in Items)
                candidate.IsSelected = false;
            item.IsSelected = true;
            ConfirmSelection();
            return;
        }

        item.IsSelected = !item.IsSelected;
        RaiseSelectionPropertiesChanged();
    }

    private void ToggleSelectAll()
    {
        // A partial selection turns into all selected; only a full selection turns into none.
        var target = !IsAllSelected;
        foreach (var item in Items)
            item.IsSelected = target;
        RaiseSelectionPropertiesChanged();
    }

    private void ConfirmSelection()
    {
        var selected = Items.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0)
            return;

        // For a cover only the first selected item is used. The target view model key and the
        // parameter name both switch on favorites mode and must match what the receiving editor
        // looks for.
        if (_purpose == TheaterMovieListMediaPickerPurpose.CoverPhoto)
        {
            var selected2 = selected[0];
            var selection = new TheaterMovieListCoverSelection()
            {
                PreviewUrl = selected2.ImageUrl,
                CoverFid = selected2.CoverFileFid
            };
            var key = _isFavoritesMode
                ? ObroLio.Resources.Extensions.PrismManager.TheaterFavoriteEditorViewModel
                : ObroLio.Resources.Extensions.PrismManager.TheaterMovieListEditorViewModel;
            var paramKey = _isFavoritesMode
                ? "TheaterFavoriteEditorCoverSelected"
                : "TheaterMovieListEditorCoverSelected";
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(key,
                    new Dictionary<string, object> { { paramKey, selection } }));
        }
        else
        {
            // The media case always goes to the movie list editor with the whole selected list,
            // whatever the favorites flag is.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(ObroLio.Resources.Extensions.PrismManager.TheaterMovieListEditorViewModel,
                    new Dictionary<string, object> { { "TheaterMovieListEditorAddMedias", selected } }));
        }
        
        // Confirming passes true, while Cancel uses the default false and steps back only one
        // entry.
        GoBack(true);
    }

    private void RaiseSelectionPropertiesChanged()
    {
        RaisePropertyChanged(nameof(SelectedCount));
        RaisePropertyChanged(nameof(IsAllSelected));
        RaisePropertyChanged(nameof(SelectAllText));
        DoneCommand.RaiseCanExecuteChanged();
    }

    private void GoBack(bool skipCoverPage = false)
    {
        // Navigation stops here if the region has no journal or nothing to go back to.
        var journal = _regionManager.Regions[ObroLio.Resources.Extensions.PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal?.CanGoBack != true)
            return;
        journal.GoBack();
        // For a confirmed cover photo a second journal entry is popped, but only if the journal
        // still allows going back.
        if (skipCoverPage &&
            _purpose == TheaterMovieListMediaPickerPurpose.CoverPhoto &&
            journal.CanGoBack)
            journal.GoBack();
    }
}
