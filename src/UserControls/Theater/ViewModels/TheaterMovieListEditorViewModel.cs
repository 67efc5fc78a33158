/*
 * Runs the screen that creates a new theater movie list, when no list is passed in, or edits an
 * existing one. Navigation parameters start a session, and titles and covers come back from the
 * picker screens as MessageSentEvent messages keyed to this view model. The editor's state is
 * copied into TheaterMovieListEditorSession.Draft when media or cover change and when leaving for
 * a picker, so the same state is there on return; leaving for any other view ends the session and
 * clears the draft. Saving checks the name and titles, runs the create or edit request behind the
 * loading dialog and, on success, publishes a change message and navigates back.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    internal sealed class TheaterMovieListEditorViewModel : BindableBase, INavigationAware
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Page size for detail requests; a page shorter than this ends loading, so a list of
        /// exactly 100 titles takes three requests, the last returning none.
        /// </summary>
        private const int PageLimit = 50;

        public TheaterMovieListEditorViewModel(
            IDialogService dialog,
            IRegionManager regionManager,
            IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            CancelCommand = new DelegateCommand(GoBack);
            // Saving is blocked while _isSaving is set; SaveAsync raises CanExecuteChanged around
            // the request so the button state follows.
            SaveCommand = new DelegateCommand(
                () => SaveAsync(),
                () => !_isSaving);
            // Re-evaluated by RaiseMediaPropertiesChanged, so the cover picker opens only once at
            // least one title is in the list.
            OpenCoverCommand = new DelegateCommand(OpenCoverPicker, () => HasItems);
            AddMoviesCommand = new DelegateCommand(() => OpenMediaPicker(true));
            AddTvShowsCommand = new DelegateCommand(() => OpenMediaPicker(false));
            ToggleEditCommand = new DelegateCommand(ToggleEditMode);
            DoneEditCommand = new DelegateCommand(ExitEditMode);
            // Both edit-mode commands depend on IsEditing and on the selection, and are refreshed
            // from the IsEditing setter and from each selection change.
            SelectAllCommand = new DelegateCommand(ToggleSelectAll, () => IsEditing && Items.Count > 0);
            DeleteSelectedCommand = new DelegateCommand(DeleteSelected, () => IsEditing && SelectedCount > 0);
            ItemClickCommand = new DelegateCommand<TheaterDisplayItemModel>(HandleItemClick);

            // The filter passes only messages keyed to this view model, delivered on the UI thread
            // and held by a weak reference. PublishChanged uses the same key, so the editor also
            // receives its own change message, which OnEditorMessage ignores because it reads only
            // the add-media and cover keys.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
                OnEditorMessage,
                ThreadOption.UIThread,
                false,
                msg => msg.Key == PrismManager.TheaterMovieListEditorViewModel);
        }

        public DelegateCommand CancelCommand { get; }
        public DelegateCommand SaveCommand { get; }
        public DelegateCommand OpenCoverCommand { get; }
        public DelegateCommand AddMoviesCommand { get; }
        public DelegateCommand AddTvShowsCommand { get; }
        public DelegateCommand ToggleEditCommand { get; }
        public DelegateCommand DoneEditCommand { get; }
        public DelegateCommand SelectAllCommand { get; }
        public DelegateCommand DeleteSelectedCommand { get; }
        public DelegateCommand<TheaterDisplayItemModel> ItemClickCommand { get; }

        /// <summary>
        /// A null _movieList means a new list, and decides whether saving creates or edits.
        /// </summary>
        public bool IsCreateMode => _movieList == null;

        public string Title => Lang.TheaterMovieListEditorTitle;

        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private string _description = string.Empty;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>
        /// Picks the preview in order: a chosen cover's preview URL, then the existing list's cover
        /// when no new cover was picked, else empty. For example, picking a cover with no preview
        /// URL while editing sets _coverChanged, so the old cover is no longer shown either.
        /// </summary>
        public string CoverPreviewUrl
        {
            get
            {
                if (_cover.HasCover && !string.IsNullOrWhiteSpace(_cover.PreviewUrl))
                {
                    return _cover.PreviewUrl;
                }

                if (_movieList != null && !_coverChanged)
                {
                    return _movieList.CoverUrl;
                }

                return string.Empty;
            }
        }

        public bool ShowCoverPreview => !string.IsNullOrWhiteSpace(CoverPreviewUrl);

        public string MediaCountText => Items.Count.ToString();

        public bool HasItems => Items.Count > 0;

        /// <summary>
        /// Stays false during a load, so the empty hint does not flash before the titles arrive.
        /// </summary>
        public bool ShowEmptyMedias => !HasItems && !IsLoadingMedias;

        private bool _isLoadingMedias;
        public bool IsLoadingMedias
        {
            get => _isLoadingMedias;
            private set => SetProperty(ref _isLoadingMedias, value);
        }

        private bool _isEditing;
        public bool IsEditing
        {
            get => _isEditing;
            private set
            {
                // Dependent header, bar and command states are only refreshed when the value
                // actually changes.
                if (SetProperty(ref _isEditing, value))
                {
                    RaisePropertyChanged(nameof(ShowNormalHeader));
                    RaisePropertyChanged(nameof(ShowEditHeader));
                    RaisePropertyChanged(nameof(ShowBottomDeleteBar));
                    RaisePropertyChanged(nameof(SelectAllText));
                    RaisePropertyChanged(nameof(EditHeaderTitle));
                    SelectAllCommand.RaiseCanExecuteChanged();
                    DeleteSelectedCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ShowNormalHeader => !IsEditing;
        public bool ShowEditHeader => IsEditing;
        public bool ShowBottomDeleteBar => IsEditing;

        public string SelectAllText => IsAllSelected
            ? Lang.TheaterDeselectAll
            : Lang.TheaterSelectAll;

        /// <summary>
        /// Counted again on each read; item selection changes do not notify this class, so every
        /// method that changes a selection raises SelectedCount and its dependents itself.
        /// </summary>
        public int SelectedCount => Items.Count(item => item.IsSelected);

        /// <summary>
        /// An empty list is never "all selected", so the toggle text then offers select all.
        /// </summary>
        public bool IsAllSelected => Items.Count > 0 && SelectedCount == Items.Count;

        public string EditHeaderTitle => SelectedCount > 0
            ? string.Format(Lang.TheaterMovieListSelectedCount, SelectedCount)
            : Lang.TheaterMovieListSelectItems;

        public ObservableCollection<TheaterDisplayItemModel> Items { get; } = new ObservableCollection<TheaterDisplayItemModel>();

        /// <summary>
        /// Null in create mode; in edit mode it is the list given at navigation or restored from
        /// the draft.
        /// </summary>
        private TheaterMovieListModel? _movieList;
        private bool _isSaving;
        /// <summary>
        /// Set only by a cover picked during this session; it selects which preview is shown and
        /// whether an edit uploads a cover.
        /// </summary>
        private bool _coverChanged;
        /// <summary>
        /// True while this instance holds the session; it decides whether a draft is restored on
        /// return and whether a finished load still writes the draft.
        /// </summary>
        private bool _sessionActive;
        private TheaterMovieListCoverSelection _cover = new TheaterMovieListCoverSelection();

        /// <summary>
        /// Checks in order: an active draft, then a "MovieList" parameter for editing, then a
        /// "CreateNew" flag; with none of these the current state is left as it is.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            TheaterMovieListEditorSession.ActiveEditor = this;

            // A draft is active on return from a picker. The same instance keeps its own fields,
            // so the draft is read only when this instance is not already in the session.
            if (TheaterMovieListEditorSession.Draft.IsActive)
            {
                if (!_sessionActive)
                {
                    RestoreFromDraft();
                }

                _sessionActive = true;
                RaiseCoverPropertiesChanged();
                RaiseMediaPropertiesChanged();
                return;
            }

            // Editing an existing list: name and description are copied, and the titles are
            // fetched from the server.
            var movieList = navigationContext.Parameters.GetValue<TheaterMovieListModel>("MovieList");
            if (movieList != null)
            {
                _sessionActive = true;
                _movieList = movieList;
                Name = movieList.name;
                Description = movieList.desc;
                _coverChanged = false;
                // Not awaited, so the draft saved below may hold no titles yet; the load's finally
                // block saves the draft again once the titles are in.
                LoadExistingMediasAsync();
                RaiseCoverPropertiesChanged();
                SaveDraft();
                return;
            }

            // Resets every field, including a cover and titles left over from an earlier session,
            // so a new list starts blank.
            if (navigationContext.Parameters.GetValue<bool>("CreateNew"))
            {
                _sessionActive = true;
                _movieList = null;
                Name = string.Empty;
                Description = string.Empty;
                _cover = new TheaterMovieListCoverSelection();
                _coverChanged = false;
                Items.Clear();
                IsEditing = false;
                RaiseCoverPropertiesChanged();
                RaiseMediaPropertiesChanged();
                SaveDraft();
            }
        }

        /// <summary>
        /// Returning true lets the region reuse this instance, which is what lets its fields and
        /// _sessionActive survive a trip to the pickers.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>
        /// Going to the cover or media picker keeps the session and snapshots it; any other
        /// destination, including going back, ends the session and clears the draft.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            var uri = navigationContext.Uri?.OriginalString;
            if (string.Equals(uri, PrismManager.TheaterMovieListCoverView) ||
                string.Equals(uri, PrismManager.TheaterMovieListMediaPickerView))
            {
                SaveDraft();
                return;
            }

            _sessionActive = false;
            TheaterMovieListEditorSession.Clear();
        }

        /// <summary>
        /// Skips titles with no media or a blank imdb id, and titles whose imdb id is already in
        /// Items. Each item is added at once, so duplicates within one batch are caught too: with A
        /// already listed, a batch of A, A, B adds only B.
        /// </summary>
        internal void HandleAddMedias(IEnumerable<TheaterDisplayItemModel> medias)
        {
            foreach (var media in medias)
            {
                if (media.Media == null || string.IsNullOrWhiteSpace(media.Media.imdb_id))
                {
                    continue;
                }

                if (Items.Any(item => string.Equals(item.Media?.imdb_id, media.Media.imdb_id)))
                {
                    continue;
                }

                // A copy is stored so the picker's instances are not shared, then laid out as a
                // poster and added unselected.
                var item = PreparePosterItem(CloneDisplayItem(media));
                item.IsSelected = false;
                Items.Add(item);
            }

            RaiseMediaPropertiesChanged();
            SaveDraft();
        }

        private static TheaterDisplayItemModel PreparePosterItem(TheaterDisplayItemModel item)
        {
            // Only an explicit IsMovie of false is treated as a TV show; a null Media or a null
            // IsMovie counts as a movie.
            var isMovie = item.Media?.IsMovie != false;
            TheaterDisplayItemBuilder.ApplyGridLayout(item, isTvShow: !isMovie);

            return TheaterDisplayItemBuilder.ApplyMovieListDetailLayout(item, isMovie);
        }

        /// <summary>
        /// Marks the cover as changed, so the preview switches to it and an edit save uploads it.
        /// </summary>
        internal void ApplyCoverSelection(TheaterMovieListCoverSelection cover)
        {
            _cover = cover;
            _coverChanged = true;
            RaiseCoverPropertiesChanged();
            SaveDraft();
        }

        internal TheaterMovieListCoverSelection GetCoverSelection() => _cover;

        /// <summary>
        /// Loads pages of PageLimit (50) titles until a short page, so a save sends back the whole
        /// list. A page that fails leaves the editor empty and says so.
        /// </summary>
        private async Task LoadExistingMediasAsync()
        {
            // Create mode has no stored titles to load.
            if (_movieList == null)
            {
                return;
            }

            IsLoadingMedias = true;
            try
            {
                var medias = new List<TheaterDisplayItemModel>();
                // No upper bound; the loop ends on a short page or on a failed parse.
                for (var page = 1; ; page++)
                {
                    var json = await FbInterface.Movie_playlist_detailAsync(
                        _movieList.id,
                        page,
                        PageLimit,
                        TheaterMovieListDetailSortHelper.GetSort(TheaterMovieListDetailSort.Default),
                        TheaterMovieListDetailSortHelper.GetSortBy(TheaterMovieListDetailSort.Default));
                    // Default sort order is requested for each page; on failure the gathered
                    // titles are dropped and the server's message, or a generic one, is shown.
                    if (!TheaterMovieListParser.TryParseDetailResponse(json, out var code, out _, out var pageMedias))
                    {
                        medias.Clear();
                        ShowMessage(string.IsNullOrWhiteSpace(code.msg) ? Lang.TheaterLoadFailed : code.msg);
                        break;
                    }

                    medias.AddRange(pageMedias);
                    if (pageMedias.Count < PageLimit)
                        break;
                }

                // Cleared only after the requests return, so the items on screen stay in place
                // while they are pending.
                Items.Clear();
                // Each loaded title gets the poster layout and starts unselected.
                foreach (var media in medias)
                {
                    PreparePosterItem(media);
                    media.IsSelected = false;
                    Items.Add(media);
                }
            }
            catch
            {
            }
            finally
            {
                IsLoadingMedias = false;
                RaiseMediaPropertiesChanged();
                // A session that ended while the load ran keeps no draft, so the next opening
                // reads its own list.
                if (_sessionActive)
                    SaveDraft();
            }
        }

        /// <summary>
        /// Validation runs first: a blank name or no titles shows a message and sends nothing.
        /// </summary>
        private Task SaveAsync()
        {
            if (_isSaving)
            {
                return Task.CompletedTask;
            }

            if (string.IsNullOrWhiteSpace(Name))
            {
                ShowMessage(Lang.TheaterMovieListTitleRequired);
                return Task.CompletedTask;
            }

            if (Items.Count == 0)
            {
                ShowMessage(Lang.TheaterMovieListMediaRequired);
                return Task.CompletedTask;
            }

            _isSaving = true;
            SaveCommand.RaiseCanExecuteChanged();

            try
            {
                // Blank ids are left out: titles with ids "tt1", null and " " send only ["tt1"].
                var imdbIds = Items
                    .Select(item => item.Media?.imdb_id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id!)
                    .ToList();

                if (IsCreateMode)
                {
                    SaveCreateAsync(imdbIds);
                }
                else
                {
                    SaveEditAsync(imdbIds);
                }
            }
            finally
            {
                _isSaving = false;
                SaveCommand.RaiseCanExecuteChanged();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The cover path is resolved first so the width and height can be filled in from the image
        /// file before they are sent.
        /// </summary>
        private void SaveCreateAsync(List<string> imdbIds)
        {
            var coverPath = ResolveCoverUploadPath();

            // The create request starts as soon as the parameters are built; the loading dialog
            // gets it under "task" and returns the response under "request".
            _dialog.ShowDialog(PrismManager.LoadingView,
                new DialogParameters
                {
                    { "task", FbInterface.Movie_playlist_createAsync(Name.Trim(), Description?.Trim() ?? string.Empty, imdbIds, coverPath, _cover.Width, _cover.Height, _cover.CoverFid) },
                },
                result =>
                {
                    // Any result other than Yes, such as a dismissed dialog, leaves the editor open
                    // and shows no message.
                    if (result.Result != ButtonResult.Yes)
                    {
                        return;
                    }

                    var json = result.Parameters.GetValue<string>("request") ?? string.Empty;
                    // On failure the server's message is shown when present; the editor stays
                    // open.
                    if (!TheaterMovieListParser.TryParseCreateResponse(json, out var response, out var playlistId))
                    {
                        ShowMessage(string.IsNullOrWhiteSpace(response.msg) ? Lang.TheaterLoadFailed : response.msg);
                        return;
                    }

                    // The new list's id goes to listeners before leaving the editor.
                    PublishChanged(playlistId);
                    ShowMessage(Lang.TheaterMovieListCreateSuccess);
                    GoBack();
                });
        }

        private Task SaveEditAsync(List<string> imdbIds)
        {
            if (_movieList == null)
            {
                return Task.CompletedTask;
            }

            // ExecuteEditAsync starts here, before the dialog opens, and its response comes back
            // under "request".
            _dialog.ShowDialog(PrismManager.LoadingView,
                new DialogParameters
                {
                    { "task", ExecuteEditAsync(imdbIds) },
                },
                result =>
                {
                    if (result.Result != ButtonResult.Yes)
                    {
                        return;
                    }

                    var json = result.Parameters.GetValue<string>("request") ?? string.Empty;
                    // A response that does not deserialize becomes code -1 with the raw text as
                    // its message; only code 1 counts as success.
                    var editResult = JsonOperation.DeserializeObject<CodeMsgModel>(json) ?? new CodeMsgModel { code = -1, msg = json };
                    if (editResult.code != 1)
                    {
                        ShowMessage(string.IsNullOrWhiteSpace(editResult.msg) ? Lang.TheaterLoadFailed : editResult.msg);
                        return;
                    }

                    PublishChanged(_movieList.id);
                    ShowMessage(Lang.TheaterMovieListSaveSuccess);
                    GoBack();
                });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Uploads a changed cover first, then sends the name, description and ids. A failed cover
        /// upload returns its own response, so the list edit is not sent and the callback shows the
        /// cover error.
        /// </summary>
        private async Task<string> ExecuteEditAsync(List<string> imdbIds)
        {
            if (_movieList == null)
            {
                return string.Empty;
            }

            if (_coverChanged)
            {
                var coverPath = ResolveCoverUploadPath();
                // The path is null when neither a local file nor a cached preview exists; the fid
                // and size are passed either way.
                var coverJson = await FbInterface.Movie_playlist_upload_coverAsync(_movieList.id, coverPath, _cover.Width, _cover.Height, _cover.CoverFid);
                var coverResult = JsonOperation.DeserializeObject<CodeMsgModel>(coverJson) ?? new CodeMsgModel { code = -1, msg = coverJson };
                if (coverResult.code != 1)
                {
                    return coverJson;
                }
            }

            return await FbInterface.Movie_playlist_editAsync(
                _movieList.id,
                Name.Trim(),
                Description?.Trim() ?? string.Empty,
                imdbIds);
        }

        /// <summary>
        /// Published under the same key as the subscription filter, with the playlist id under
        /// "TheaterMovieListChanged"; the id may be null.
        /// </summary>
        private void PublishChanged(int? playlistId = null)
        {
            var dict = new Dictionary<string, object>
            {
                { "TheaterMovieListChanged", playlistId }
            };

            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.TheaterMovieListEditorViewModel, dict));
        }

        /// <summary>
        /// Prefers a local file that exists, then the cached copy of the preview URL; returns null
        /// when neither is on disk. Reading the size from the chosen file is a side effect.
        /// </summary>
        private string? ResolveCoverUploadPath()
        {
            if (!string.IsNullOrWhiteSpace(_cover.LocalFilePath) && File.Exists(_cover.LocalFilePath))
            {
                TryPopulateImageSize(_cover.LocalFilePath);
                return _cover.LocalFilePath;
            }

            if (!string.IsNullOrWhiteSpace(_cover.PreviewUrl))
            {
                var cachedPath = FileHelper.CacheImagePathFind(_cover.PreviewUrl);
                if (File.Exists(cachedPath))
                {
                    TryPopulateImageSize(cachedPath);
                    return cachedPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the size only when width or height is missing, then sets both; an image that
        /// cannot be read leaves the values as they were.
        /// </summary>
        private void TryPopulateImageSize(string path)
        {
            if (_cover.Width.HasValue && _cover.Height.HasValue)
            {
                return;
            }

            try
            {
                // Disposing the image releases the file, which System.Drawing keeps open while an
                // image loaded from it is alive.
                using var image = System.Drawing.Image.FromFile(path);
                _cover.Width = image.Width;
                _cover.Height = image.Height;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Leaving for this view counts as a picker trip in OnNavigatedFrom, so the session and
        /// draft are kept.
        /// </summary>
        private void OpenCoverPicker()
        {
            TheaterMovieListNavigationHelper.NavigateToMovieListCover(_regionManager, _eventAggregator);
        }

        private void OpenMediaPicker(bool isMovies)
        {
            TheaterMovieListNavigationHelper.NavigateToMovieListMediaPicker(_regionManager, _eventAggregator, isMovies);
        }

        /// <summary>
        /// Only enters edit mode; leaving it goes through ExitEditMode, which also clears the
        /// selection.
        /// </summary>
        private void ToggleEditMode()
        {
            IsEditing = true;
        }

        /// <summary>
        /// Clears every selection on leaving edit mode, so reentering starts with nothing chosen.
        /// </summary>
        private void ExitEditMode()
        {
            IsEditing = false;
            foreach (var item in Items)
            {
                item.IsSelected = false;
            }

            RaisePropertyChanged(nameof(SelectedCount));
            RaisePropertyChanged(nameof(IsAllSelected));
            RaisePropertyChanged(nameof(EditHeaderTitle));
            DeleteSelectedCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Selects all unless all are already selected, in which case it deselects all; with 3
        /// titles and 1 selected, all 3 become selected.
        /// </summary>
        private void ToggleSelectAll()
        {
            var selectAll = !IsAllSelected;
            foreach (var item in Items)
            {
                item.IsSelected = selectAll;
            }

            RaisePropertyChanged(nameof(SelectedCount));
            RaisePropertyChanged(nameof(IsAllSelected));
            RaisePropertyChanged(nameof(SelectAllText));
            RaisePropertyChanged(nameof(EditHeaderTitle));
            DeleteSelectedCommand.RaiseCanExecuteChanged();
        }

        private void DeleteSelected()
        {
            // A snapshot list is taken so removing items does not change the collection being
            // enumerated.
            foreach (var item in Items.Where(x => x.IsSelected).ToList())
            {
                Items.Remove(item);
            }

            ExitEditMode();
            RaiseMediaPropertiesChanged();
        }

        /// <summary>
        /// Clicks toggle selection only in edit mode; otherwise they do nothing.
        /// </summary>
        private void HandleItemClick(TheaterDisplayItemModel? item)
        {
            if (item == null)
            {
                return;
            }

            if (IsEditing)
            {
                item.IsSelected = !item.IsSelected;
                RaisePropertyChanged(nameof(SelectedCount));
                RaisePropertyChanged(nameof(IsAllSelected));
                RaisePropertyChanged(nameof(EditHeaderTitle));
                DeleteSelectedCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The two keys are checked independently, so one message can both add titles and set a
        /// cover.
        /// </summary>
        private void OnEditorMessage(KeyDictionary message)
        {
            if (message.Value.TryGetValue("TheaterMovieListEditorAddMedias", out var mediaPayload) &&
                mediaPayload is List<TheaterDisplayItemModel> medias)
            {
                HandleAddMedias(medias);
            }

            if (message.Value.TryGetValue("TheaterMovieListEditorCoverSelected", out var coverPayload) &&
                coverPayload is TheaterMovieListCoverSelection cover)
            {
                ApplyCoverSelection(cover);
            }
        }

        /// <summary>
        /// Cover and items are stored as copies so later changes in the editor do not alter the
        /// draft; the list model is stored by reference.
        /// </summary>
        private void SaveDraft()
        {
            var draft = TheaterMovieListEditorSession.Draft;
            draft.IsActive = true;
            draft.MovieList = _movieList;
            draft.Name = Name;
            draft.Description = Description;
            draft.Cover = CloneCover(_cover);
            draft.CoverChanged = _coverChanged;
            draft.Items = Items.Select(CloneDisplayItem).ToList();
        }

        /// <summary>
        /// Copies the draft's items back in, so the draft keeps its own instances; edit mode is
        /// switched off.
        /// </summary>
        private void RestoreFromDraft()
        {
            var draft = TheaterMovieListEditorSession.Draft;
            _movieList = draft.MovieList;
            Name = draft.Name;
            Description = draft.Description;
            _cover = CloneCover(draft.Cover);
            _coverChanged = draft.CoverChanged;

            Items.Clear();
            foreach (var item in draft.Items)
            {
                Items.Add(CloneDisplayItem(item));
            }

            IsEditing = false;
        }

        private static TheaterMovieListCoverSelection CloneCover(TheaterMovieListCoverSelection source) => new TheaterMovieListCoverSelection
        {
            LocalFilePath = source.LocalFilePath,
            CoverFid = source.CoverFid,
            Width = source.Width,
            Height = source.Height,
            PreviewUrl = source.PreviewUrl
        };

        /// <summary>
        /// Copies display fields and layout; Media is shared, and IsSelected is not copied.
        /// </summary>
        private static TheaterDisplayItemModel CloneDisplayItem(TheaterDisplayItemModel source) => new TheaterDisplayItemModel
        {
            Kind = source.Kind,
            CardLayout = source.CardLayout,
            Title = source.Title,
            ImageUrl = source.ImageUrl,
            Subtitle = source.Subtitle,
            Progress = source.Progress,
            ItemWidth = source.ItemWidth,
            ItemHeight = source.ItemHeight,
            ImageHeight = source.ImageHeight,
            ShowTitleBelow = source.ShowTitleBelow,
            ShowSubtitleBelow = source.ShowSubtitleBelow,
            ShowRatingOverlay = source.ShowRatingOverlay,
            ShowRatingOnRight = source.ShowRatingOnRight,
            ShowDetailButton = source.ShowDetailButton,
            ShowCenterPlayIcon = source.ShowCenterPlayIcon,
            ShowDurationOverlay = source.ShowDurationOverlay,
            ShowProgressBar = source.ShowProgressBar,
            RatingText = source.RatingText,
            DurationText = source.DurationText,
            Media = source.Media
        };

        /// <summary>
        /// Goes back in the FileInfoContentViewRegionName region's journal when it has an entry;
        /// that navigation ends the session through OnNavigatedFrom.
        /// </summary>
        private void GoBack()
        {
            var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
            if (journal != null && journal.CanGoBack)
            {
                journal.GoBack();
            }
        }

        private void RaiseCoverPropertiesChanged()
        {
            RaisePropertyChanged(nameof(CoverPreviewUrl));
            RaisePropertyChanged(nameof(ShowCoverPreview));
        }

        /// <summary>
        /// Refreshes the count, the empty state and every command whose CanExecute depends on the
        /// items.
        /// </summary>
        private void RaiseMediaPropertiesChanged()
        {
            RaisePropertyChanged(nameof(MediaCountText));
            RaisePropertyChanged(nameof(HasItems));
            RaisePropertyChanged(nameof(ShowEmptyMedias));
            OpenCoverCommand.RaiseCanExecuteChanged();
            SelectAllCommand.RaiseCanExecuteChanged();
            DeleteSelectedCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Blank messages are not shown; others open the tooltip dialog as code -1.
        /// </summary>
        private void ShowMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            _dialog.ShowDialog(PrismManager.TooltipView,
                new DialogParameters
                {
                    { "Msg", new CodeMsgModel { code = -1, msg = message } }
                });
        }
    }
}
