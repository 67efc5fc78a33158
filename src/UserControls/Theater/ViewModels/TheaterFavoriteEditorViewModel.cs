/*
 * Backs an editor page for the user's favorites list. It pages entries from the collect-list API
 * into Items, then lets the user reorder, multi-select, delete and pick a new cover, all locally.
 * Nothing goes to the server until Save, which compares the current items with the imdb_id values
 * seen while loading, then runs the cover upload, delete and sort requests concurrently. When the
 * page is left, its state is saved in the TheaterFavoriteEditorSession draft and restored on
 * return. The cover picker hands back its result through a MessageSentEvent keyed to this view
 * model. GoBack or a successful save ends the session and clears the draft.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal sealed class TheaterFavoriteEditorViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Page size sent to the list API and mirrored into Loading.Pagelimit.
    /// </summary>
    public const int PageLimit = 50;

    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Cover chosen in the picker; stays empty until ApplyCoverSelection replaces it with a copy of
    /// the picked selection.
    /// </summary>
    private TheaterMovieListCoverSelection _cover = new();
    private bool _isEditing;
    private bool _isSaving;
    /// <summary>
    /// Set once a cover is picked; it makes save upload a cover and stops CoverPreviewUrl falling
    /// back to the initial URL.
    /// </summary>
    private bool _coverChanged;
    /// <summary>
    /// True from first entry until GoBack or a successful save; it blocks reloading when this
    /// instance is navigated to again and gates draft saving in OnNavigatedFrom.
    /// </summary>
    private bool _sessionActive;
    private bool _isLoadingMore;
    /// <summary>
    /// Incremented by every LoadPageAsync call; a response whose number no longer matches is
    /// dropped, so a reset discards results from loads still in flight.
    /// </summary>
    private int _loadSequence;
    private int _totalCount;
    private string _initialCoverUrl = string.Empty;
    private bool _isLoadingMedias;
    private bool _showMoveHint;
    /// <summary>
    /// Distinct non-blank imdb_id values received from the server; ExecuteSaveAsync compares the
    /// current items against them to find deletions.
    /// </summary>
    private readonly List<string> _originalImdbIds = new();

    public TheaterFavoriteEditorViewModel(
        IDialogService dialog,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;

        CancelCommand = new DelegateCommand(GoBack);
        // The returned task is discarded because SaveAsync handles the outcome in the dialog
        // callback; the can-execute check blocks a second save while one runs.
        SaveCommand = new DelegateCommand(() => _ = SaveAsync(), () => !_isSaving);
        OpenCoverCommand = new DelegateCommand(OpenCoverPicker);
        ToggleEditCommand = new DelegateCommand(ToggleEditMode);
        DoneEditCommand = new DelegateCommand(ExitEditMode);
        SelectAllCommand = new DelegateCommand(ToggleSelectAll, () => IsEditing && Items.Count > 0);
        DeleteSelectedCommand = new DelegateCommand(DeleteSelected, () => IsEditing && SelectedCount > 0);
        ItemClickCommand = new DelegateCommand<TheaterFavoriteDisplayModel>(HandleItemClick);
        ScrollChangedCommand = new DelegateCommand<object>(OnScrollChanged);
        // Only messages keyed to this view model reach the handler, and they are delivered on the
        // UI thread because the handler raises bound property changes; false keeps a weak
        // reference to the subscriber.
        _eventAggregator.GetEvent<MessageSentEvent>()
            .Subscribe(OnEditorMessage, ThreadOption.UIThread, false,
                msg => msg.Key == PrismManager.TheaterFavoriteEditorViewModel);
    }

    public ObservableCollection<TheaterFavoriteDisplayModel> Items { get; } = new();
    public LoadingMoreModel Loading { get; } = new() { Pagelimit = PageLimit };

    public DelegateCommand CancelCommand { get; }
    public DelegateCommand SaveCommand { get; }
    public DelegateCommand OpenCoverCommand { get; }
    public DelegateCommand ToggleEditCommand { get; }
    public DelegateCommand DoneEditCommand { get; }
    public DelegateCommand SelectAllCommand { get; }
    public DelegateCommand DeleteSelectedCommand { get; }
    public DelegateCommand<TheaterFavoriteDisplayModel> ItemClickCommand { get; }
    public DelegateCommand<object> ScrollChangedCommand { get; }

    public string Title => Lang.TheaterMyFavorites;
    public string MoveHintText => Lang.TheaterFavoriteMoveHint;

    public int TotalCount
    {
        get => _totalCount;
        private set
        {
            if (SetProperty(ref _totalCount, value))
            {
                RaisePropertyChanged(nameof(DisplayCount));
                RaisePropertyChanged(nameof(MediaCountText));
            }
        }
    }

    /// <summary>
    /// Uses the server total when known, otherwise the loaded count; with TotalCount 0 and 12
    /// loaded items this shows 12.
    /// </summary>
    public int DisplayCount => TotalCount <= 0 ? Items.Count : TotalCount;
    public string MediaCountText => DisplayCount.ToString(CultureInfo.CurrentUICulture);

    /// <summary>
    /// A picked cover with a preview wins; once a cover has been picked but has no preview, this is
    /// empty rather than the old cover URL.
    /// </summary>
    public string CoverPreviewUrl =>
        _cover.HasCover && !string.IsNullOrWhiteSpace(_cover.PreviewUrl)
            ? _cover.PreviewUrl
            : (_coverChanged ? string.Empty : _initialCoverUrl);

    public bool ShowCoverPreview => !string.IsNullOrWhiteSpace(CoverPreviewUrl);
    public bool HasItems => Items.Count > 0;
    public bool ShowEmptyMedias => !HasItems && !IsLoadingMedias;
    public bool ShowLoading => IsLoadingMedias && !HasItems;

    public bool IsLoadingMedias
    {
        get => _isLoadingMedias;
        private set
        {
            if (SetProperty(ref _isLoadingMedias, value))
            {
                RaisePropertyChanged(nameof(ShowEmptyMedias));
                RaisePropertyChanged(nameof(ShowLoading));
            }
        }
    }

    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            if (SetProperty(ref _isEditing, value))
            {
                RaisePropertyChanged(nameof(ShowNormalHeader));
                RaisePropertyChanged(nameof(ShowEditHeader));
                RaisePropertyChanged(nameof(ShowBottomDeleteBar));
                RaisePropertyChanged(nameof(ShowMoveHintOverlay));
                RaisePropertyChanged(nameof(ShowSelectEditButton));
                RaisePropertyChanged(nameof(SelectAllText));
                RaisePropertyChanged(nameof(EditHeaderTitle));
                SelectAllCommand.RaiseCanExecuteChanged();
                DeleteSelectedCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool ShowMoveHint
    {
        get => _showMoveHint;
        private set
        {
            if (SetProperty(ref _showMoveHint, value))
            {
                RaisePropertyChanged(nameof(ShowMoveHintOverlay));
            }
        }
    }

    public bool ShowMoveHintOverlay => IsEditing && ShowMoveHint;
    public bool ShowNormalHeader => !IsEditing;
    public bool ShowEditHeader => IsEditing;
    public bool ShowBottomDeleteBar => IsEditing;
    public bool ShowSelectEditButton => HasItems && !IsEditing;
    public string SelectAllText => IsAllSelected ? Lang.TheaterDeselectAll : Lang.TheaterSelectAll;
    public int SelectedCount => Items.Count(item => item.IsSelected);
    public bool IsAllSelected => Items.Count > 0 && SelectedCount == Items.Count;

    public string EditHeaderTitle =>
        SelectedCount <= 0
            ? Lang.TheaterMovieListSelectItems
            : string.Format(Lang.TheaterMovieListSelectedCount, SelectedCount);

    public string DeleteText =>
        SelectedCount <= 0
            ? Lang.Delete
            : string.Format(CultureInfo.CurrentUICulture, Lang.TheaterDeleteWithCount, SelectedCount);

    /// <summary>
    /// Three cases. An active draft is restored only if this instance has no live session, then
    /// bindings are refreshed. An instance with a live session is left untouched. Otherwise this is
    /// the first entry: optional parameters are read and page 1 is loaded.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        TheaterFavoriteEditorSession.ActiveEditor = this;

        if (TheaterFavoriteEditorSession.Draft.IsActive)
        {
            if (!_sessionActive)
                RestoreFromDraft();
            _sessionActive = true;
            RaiseCoverPropertiesChanged();
            RaiseMediaPropertiesChanged();
            return;
        }

        if (_sessionActive)
            return;

        _sessionActive = true;

        // A caller-supplied total lets the count show before the first page arrives.
        if (navigationContext.Parameters.ContainsKey("TotalCount"))
            TotalCount = navigationContext.Parameters.GetValue<int>("TotalCount");
        if (navigationContext.Parameters.ContainsKey("CoverUrl"))
        {
            _initialCoverUrl = navigationContext.Parameters.GetValue<string>("CoverUrl") ?? string.Empty;
            RaiseCoverPropertiesChanged();
        }

        Loading.IndexPage = 0;
        Loading.IsLastPage = false;
        _ = LoadPageAsync(reset: true);
    }

    /// <summary>
    /// Returning true lets Prism reuse this instance for every navigation to the view, which is why
    /// OnNavigatedTo checks _sessionActive.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // OpenCoverPicker already wrote the draft before setting this flag, so nothing is saved
        // here while the picker is open.
        if (TheaterFavoriteEditorSession.IsCoverPickerActive)
            return;

        // A session already ended by GoBack or a successful save leaves no draft behind.
        if (!_sessionActive)
            return;

        SaveDraft();
    }

    public void HideMoveHint() => ShowMoveHint = false;

    /// <summary>
    /// Does nothing outside edit mode, for equal indices, or for any index out of range. For
    /// [A,B,C] moved from 0 to 2, removing A gives [B,C] and inserting at 2 gives [B,C,A].
    /// </summary>
    public void MoveItem(int from, int to)
    {
        if (!IsEditing || from == to)
            return;
        if (from < 0 || from >= Items.Count || to < 0 || to >= Items.Count)
            return;

        var moved = Items[from];
        Items.RemoveAt(from);
        Items.Insert(to, moved);
        HideMoveHint();
    }

    /// <summary>
    /// Drag-and-drop form; a source or target that is not in Items is ignored.
    /// </summary>
    public void MoveItem(TheaterFavoriteDisplayModel source, TheaterFavoriteDisplayModel target)
    {
        int from = Items.IndexOf(source);
        int to = Items.IndexOf(target);
        if (from < 0 || to < 0)
            return;
        MoveItem(from, to);
    }

    /// <summary>
    /// A reset clears the items and baseline ids and fetches page 1; otherwise it fetches IndexPage
    /// + 1 unless the last page has been reached.
    /// </summary>
    private async Task LoadPageAsync(bool reset)
    {
        int sequence = Interlocked.Increment(ref _loadSequence);
        if (reset)
        {
            Loading.IndexPage = 0;
            Loading.IsLastPage = false;
            Items.Clear();
            _originalImdbIds.Clear();
            IsLoadingMedias = true;
        }

        if (Loading.IsLastPage)
            return;

        int page = Loading.IndexPage + 1;
        if (!reset)
            _isLoadingMore = true;

        try
        {
            string response = await FbInterface.Movie_movie_collect_listAsync(page, PageLimit);
            // A newer load began while awaiting, so this response is stale and is dropped.
            if (sequence != _loadSequence)
                return;

            if (!TheaterFavoriteParser.TryParseCollectListResponse(
                    response,
                    out var codeMsg,
                    out var rawItems,
                    out int total,
                    out string coverUrl))
            {
                // Errors surface only for reset loads. A failed later page leaves IndexPage
                // unchanged, so the next qualifying scroll retries the same page.
                if (reset)
                    ShowMessage(string.IsNullOrWhiteSpace(codeMsg.msg) ? Lang.TheaterLoadFailed : codeMsg.msg);
                return;
            }

            if (page == 1)
            {
                if (total > 0)
                    TotalCount = total;
                // The server cover fills in only when the caller passed none and the user has not
                // picked one.
                if (!_coverChanged && string.IsNullOrWhiteSpace(_initialCoverUrl))
                {
                    _initialCoverUrl = TheaterImageUrlHelper.Resolve(coverUrl);
                    RaiseCoverPropertiesChanged();
                }
            }

            Loading.IndexPage = page;
            // The end is detected only by an empty page, so a short final page still costs one
            // more request.
            if (rawItems.Count == 0)
                Loading.IsLastPage = true;

            // Entries without Media are skipped; blank or repeated imdb_id values are kept in
            // Items but are not added to the baseline.
            foreach (var item in rawItems.Where(item => item.Media != null))
            {
                var model = new TheaterFavoriteDisplayModel(item);
                Items.Add(model);
                if (!string.IsNullOrWhiteSpace(model.Media.imdb_id)
                    && !_originalImdbIds.Contains(model.Media.imdb_id))
                {
                    _originalImdbIds.Add(model.Media.imdb_id);
                }
            }

            // If neither the caller nor the server gave a positive total, the first page's count
            // is used.
            if (page == 1 && TotalCount <= 0)
                TotalCount = Items.Count;

            RaiseMediaPropertiesChanged();
        }
        catch (Exception ex)
        {
            if (reset)
                ShowMessage(ex.Message);
        }
        finally
        {
            // Only the latest load clears the flags, so an older load that finishes late cannot
            // hide a newer load's indicator.
            if (sequence == _loadSequence)
            {
                IsLoadingMedias = false;
                _isLoadingMore = false;
            }
        }
    }

    private void OnScrollChanged(object parameter)
    {
        // In edit mode, a genuine user scroll dismisses the move hint.
        if (parameter is System.Windows.Controls.ScrollChangedEventArgs scrollArgs && IsEditing && IsUserScroll(scrollArgs))
            HideMoveHint();

        if (parameter is not System.Windows.Controls.ScrollChangedEventArgs args)
            return;
        // Paging waits while any load is in flight or the list is exhausted, and it fires only on
        // downward scrolls.
        if (_isLoadingMore || Loading.IsLastPage || IsLoadingMedias)
            return;
        if (args.VerticalChange <= 0)
            return;
        // Loads when within 240 units of the bottom; with extent 2000, viewport 600 and offset
        // 1200, the remainder is 200, so the next page loads.
        if (args.ExtentHeight - args.ViewportHeight - args.VerticalOffset > 240)
            return;
        _ = LoadPageAsync(reset: false);
    }

    private async Task SaveAsync()
    {
        if (_isSaving)
            return;

        _isSaving = true;
        SaveCommand.RaiseCanExecuteChanged();

        // ExecuteSaveAsync is already running when passed to the loading dialog as "task"; the
        // callback resets _isSaving for every result but acts only on Yes, reading the response
        // string from "request".
        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
        {
            { "task", ExecuteSaveAsync() }
        }, args =>
        {
            _isSaving = false;
            SaveCommand.RaiseCanExecuteChanged();

            if (args.Result != ButtonResult.Yes)
                return;

            string request = args.Parameters.GetValue<string>("request") ?? string.Empty;
            // A response that does not parse is treated as a failure, with its raw text used as
            // the message.
            var code = JsonOperation.DeserializeObject<CodeMsgModel>(request)
                ?? new CodeMsgModel { code = -1, msg = request };
            if (code.code != 1)
            {
                ShowMessage(string.IsNullOrWhiteSpace(code.msg) ? Lang.TheaterLoadFailed : code.msg);
                return;
            }

            // _sessionActive is cleared before GoBack, so OnNavigatedFrom writes no draft for a
            // saved session.
            PublishChanged();
            TheaterFavoriteEditorSession.Clear();
            _sessionActive = false;
            ShowMessage(Lang.TheaterMovieListSaveSuccess);
            GoBack();
        });

        await Task.CompletedTask;
    }

    /// <summary>
    /// Each RunApiAsync call starts its request immediately, so up to three requests run together.
    /// The result is the first failed response, or a synthetic success if none failed or nothing
    /// needed sending.
    /// </summary>
    private async Task<string> ExecuteSaveAsync()
    {
        var operations = new List<Task<(bool success, string response)>>();

        if (_coverChanged)
        {
            // C# evaluates arguments left to right, so ResolveCoverUploadPath fills in a missing
            // width and height before _cover.Width and _cover.Height are read.
            operations.Add(RunApiAsync(() =>
                FbInterface.Movie_movie_collect_upload_coverAsync(
                    ResolveCoverUploadPath(),
                    _cover.Width,
                    _cover.Height,
                    _cover.CoverFid)));
        }

        var currentIds = Items.Select(item => item.Media.imdb_id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        // With baseline [a,b,c] and current [c,a], the delete request gets [b].
        var deletedIds = _originalImdbIds.Where(id => !currentIds.Contains(id)).ToList();
        if (deletedIds.Count > 0)
        {
            operations.Add(RunApiAsync(() => FbInterface.Movie_movie_collect_deleteAsync(deletedIds)));
        }

        // Order numbers descend, so three items get 3, 2 and 1 and the first item ranks highest;
        // the full order is sent on every save, keyed by collect_id.
        if (Items.Count > 0)
        {
            int length = Items.Count;
            var sortPayload = new List<object>();
            for (int i = 0; i < Items.Count; i++)
            {
                sortPayload.Add(new Dictionary<string, object>
                {
                    { "id", Items[i].Media.collect_id },
                    { "display_order", length - i }
                });
            }
            operations.Add(RunApiAsync(() => FbInterface.Movie_movie_collect_sortAsync(sortPayload)));
        }

        if (operations.Count == 0)
            return JsonConvertSerializeSuccess();

        var results = await Task.WhenAll(operations);
        // With no failure, FirstOrDefault yields the default tuple (false, null); the null check
        // separates that from a real failure.
        var failed = results.FirstOrDefault(item => !item.success);
        if (failed.response != null && !failed.success)
            return failed.response;

        return JsonConvertSerializeSuccess();
    }

    /// <summary>
    /// Success means the parsed code equals 1; a response that does not parse counts as failure.
    /// </summary>
    private static async Task<(bool success, string response)> RunApiAsync(
        Func<Task<string>> action)
    {
        string response = await action();
        var code = JsonOperation.DeserializeObject<CodeMsgModel>(response)
            ?? new CodeMsgModel { code = -1, msg = response };
        return (code.code == 1, response);
    }

    /// <summary>
    /// Same shape as an API success, so the save callback parses both alike.
    /// </summary>
    private static string JsonConvertSerializeSuccess()
    {
        return "{\"code\":1,\"msg\":\"ok\"}";
    }

    private void PublishChanged()
    {
        // Uses the same key as the constructor's subscription filter; this instance's handler
        // ignores the message because it lacks the cover-selected key.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.TheaterFavoriteEditorViewModel,
            new Dictionary<string, object>
            {
                { "TheaterFavoriteEditorChanged", true }
            }));
    }

    /// <summary>
    /// Prefers an existing local file, then the cached copy of the preview image; if neither
    /// exists, null goes to the upload call.
    /// </summary>
    private string? ResolveCoverUploadPath()
    {
        if (!string.IsNullOrWhiteSpace(_cover.LocalFilePath)
            && File.Exists(_cover.LocalFilePath))
        {
            TryPopulateImageSize(_cover.LocalFilePath);
            return _cover.LocalFilePath;
        }

        if (!string.IsNullOrWhiteSpace(_cover.PreviewUrl))
        {
            string path = FileHelper.CacheImagePathFind(_cover.PreviewUrl);
            if (File.Exists(path))
            {
                TryPopulateImageSize(path);
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// Leaves sizes already provided by the picker untouched; if the image cannot be read, they
    /// stay unset.
    /// </summary>
    private void TryPopulateImageSize(string path)
    {
        if (_cover.Width.HasValue && _cover.Height.HasValue)
            return;
        try
        {
            using var image = System.Drawing.Image.FromFile(path);
            _cover.Width = image.Width;
            _cover.Height = image.Height;
        }
        catch
        {
        }
    }

    private void OpenCoverPicker()
    {
        // The draft is written before the flag is set and navigation starts, because
        // OnNavigatedFrom skips saving while the flag is on.
        SaveDraft();
        TheaterFavoriteEditorSession.IsCoverPickerActive = true;
        _regionManager.RequestNavigate(
            PrismManager.FileInfoContentViewRegionName,
            PrismManager.TheaterMovieListCoverView,
            args => TheaterMovieListNavigationHelper.PublishJournal(_eventAggregator, args.Context.NavigationService.Journal),
            new NavigationParameters
            {
                { "IsFavoritesMode", true }
            });
    }

    private void ToggleEditMode()
    {
        IsEditing = true;
        // The hint stays up until the first move, selection change or user scroll.
        ShowMoveHint = true;
    }

    private void ExitEditMode()
    {
        IsEditing = false;
        ShowMoveHint = false;
        foreach (var item in Items)
            item.IsSelected = false;
        RefreshSelectionState();
    }

    private void ToggleSelectAll()
    {
        // Acts as a toggle: when every item is selected, all are cleared; otherwise all are
        // selected.
        bool selectAll = !IsAllSelected;
        foreach (var item in Items)
            item.IsSelected = selectAll;
        HideMoveHint();
        RefreshSelectionState();
    }

    private void DeleteSelected()
    {
        var selected = Items.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0)
            return;

        // Removal is local; the server delete is worked out at save time. Starting from
        // DisplayCount keeps the server total: with 120 total, 40 loaded and 3 deleted, TotalCount
        // becomes 117.
        int originalCount = DisplayCount;
        foreach (var item in selected)
            Items.Remove(item);
        TotalCount = Math.Max(0, originalCount - selected.Count);
        ExitEditMode();
        RaiseMediaPropertiesChanged();
    }

    private void HandleItemClick(TheaterFavoriteDisplayModel? item)
    {
        if (item == null || !IsEditing)
            return;
        item.IsSelected = !item.IsSelected;
        HideMoveHint();
        RefreshSelectionState();
    }

    private void RefreshSelectionState()
    {
        RaisePropertyChanged(nameof(SelectedCount));
        RaisePropertyChanged(nameof(IsAllSelected));
        RaisePropertyChanged(nameof(SelectAllText));
        RaisePropertyChanged(nameof(EditHeaderTitle));
        RaisePropertyChanged(nameof(DeleteText));
        SelectAllCommand.RaiseCanExecuteChanged();
        DeleteSelectedCommand.RaiseCanExecuteChanged();
    }

    private void OnEditorMessage(KeyDictionary message)
    {
        // Only the cover-selected payload is handled; other keys sent on this event are ignored.
        if (message.Value.TryGetValue("TheaterFavoriteEditorCoverSelected", out var objCover)
            && objCover is TheaterMovieListCoverSelection cover)
        {
            ApplyCoverSelection(cover);
        }
    }

    private void ApplyCoverSelection(TheaterMovieListCoverSelection cover)
    {
        // The selection is copied so later changes to the sender's object do not affect this
        // editor.
        _cover = new TheaterMovieListCoverSelection
        {
            LocalFilePath = cover.LocalFilePath,
            CoverFid = cover.CoverFid,
            Width = cover.Width,
            Height = cover.Height,
            PreviewUrl = cover.PreviewUrl
        };
        _coverChanged = true;
        // Clearing the flag lets the next departure save a draft and lets GoBack end the session.
        TheaterFavoriteEditorSession.IsCoverPickerActive = false;
        RaiseCoverPropertiesChanged();
    }

    private static bool IsUserScroll(System.Windows.Controls.ScrollChangedEventArgs args)
    {
        // Counts as a user scroll only when the offset moved while content and viewport sizes
        // stayed unchanged, which filters out events caused by items being added or by resizing.
        return (args.VerticalChange != 0 || args.HorizontalChange != 0)
            && args.ExtentHeightChange == 0 && args.ExtentWidthChange == 0
            && args.ViewportHeightChange == 0 && args.ViewportWidthChange == 0;
    }

    private void SaveDraft()
    {
        var draft = TheaterFavoriteEditorSession.Draft;
        draft.IsActive = true;
        draft.TotalCount = TotalCount;
        draft.CoverUrl = _initialCoverUrl;
        draft.Cover = CloneCover(_cover);
        draft.CoverChanged = _coverChanged;
        // ToList copies the lists, but the draft and this view model share the same item objects.
        draft.Items = Items.ToList();
        draft.OriginalImdbIds = _originalImdbIds.ToList();
    }

    private void RestoreFromDraft()
    {
        var draft = TheaterFavoriteEditorSession.Draft;
        TotalCount = draft.TotalCount;
        _initialCoverUrl = draft.CoverUrl;
        _cover = CloneCover(draft.Cover);
        _coverChanged = draft.CoverChanged;

        Items.Clear();
        foreach (var item in draft.Items)
            Items.Add(item);

        _originalImdbIds.Clear();
        _originalImdbIds.AddRange(draft.OriginalImdbIds);

        IsEditing = false;
        ShowMoveHint = false;
        // Marking the list finished stops scrolling from fetching more pages, so only the drafted
        // items are shown.
        Loading.IsLastPage = true;
    }

    private static TheaterMovieListCoverSelection CloneCover(TheaterMovieListCoverSelection source)
    {
        // A field-by-field copy, so the draft and the view model never share a mutable cover
        // instance.
        return new TheaterMovieListCoverSelection
        {
            LocalFilePath = source.LocalFilePath,
            CoverFid = source.CoverFid,
            Width = source.Width,
            Height = source.Height,
            PreviewUrl = source.PreviewUrl
        };
    }

    private void GoBack()
    {
        // While the picker is open, the session and draft survive, so returning from the picker
        // can restore them.
        if (!TheaterFavoriteEditorSession.IsCoverPickerActive)
        {
            TheaterFavoriteEditorSession.Clear();
            _sessionActive = false;
        }

        var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        // The journal may be missing or have no history; then the page stays put, even though the
        // session has already been cleared.
        if (journal?.CanGoBack == true)
            journal.GoBack();
    }

    private void RaiseCoverPropertiesChanged()
    {
        RaisePropertyChanged(nameof(CoverPreviewUrl));
        RaisePropertyChanged(nameof(ShowCoverPreview));
    }

    private void RaiseMediaPropertiesChanged()
    {
        RaisePropertyChanged(nameof(MediaCountText));
        RaisePropertyChanged(nameof(DisplayCount));
        RaisePropertyChanged(nameof(HasItems));
        RaisePropertyChanged(nameof(ShowSelectEditButton));
        RaisePropertyChanged(nameof(ShowEmptyMedias));
        RaisePropertyChanged(nameof(ShowLoading));
        SelectAllCommand.RaiseCanExecuteChanged();
        DeleteSelectedCommand.RaiseCanExecuteChanged();
    }

    private void ShowMessage(string message)
    {
        // Blank messages are ignored; others appear in the tooltip dialog marked with code -1.
        if (string.IsNullOrWhiteSpace(message))
            return;

        var dialogParameters = new DialogParameters();
        dialogParameters.Add("Msg", new CodeMsgModel { code = -1, msg = message });
        _dialog.ShowDialog(PrismManager.TooltipView, dialogParameters, null);
    }
}
